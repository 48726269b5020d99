/*
 * Runs the tray companion as a single instance and, only when a ping to a public site succeeds,
 * builds a machine identifier and checks for updates before opening FrmIndex. checkUpdateLoad asks
 * SoftUpdate for the server's version, which also fills SoftUpdate's shared URL fields. It
 * launches the local updater when a newer version exists and checks that updater's version and
 * byte size otherwise. A true result makes Main exit instead of showing the form. UserID is set
 * only inside checkUpdateLoad, so it stays empty when the machine is offline.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;

namespace TdxBanlv
{
    static class Program
    {
        /// <summary>
        /// Named, machine-wide mutex created with initial ownership requested; holding it in a
        /// static field keeps it referenced for as long as the form runs.
        /// </summary>
        static Mutex mutex;
        /// <summary>
        /// Processor id followed by the MAC address with colons removed, e.g. a MAC of
        /// 00:1A:2B:3C:4D:5E contributes 001A2B3C4D5E.
        /// </summary>
        public static string UserID = string.Empty;

        [STAThread]
        private static void Main()
        {
            try
            {
                mutex = new Mutex(true, "TdxBanlv");

                // A zero timeout returns at once: true when this process owns the mutex (including
                // ownership granted by the constructor), false when another instance already holds
                // it.
                if (mutex.WaitOne(0, false))
                {

                    // When the ping fails, the update check is skipped entirely and the form opens
                    // directly.
                    if (IsConnected())
                    {
                        // True means startup must stop: an update was launched, the updater file
                        // failed its check, the CPU id was unreadable, or an error occurred.
                        if (checkUpdateLoad())
                        {
                            Application.Exit();
                            return;
                        }
                    }
                }
                else
                {
                    // Tells the user the companion is already running and to look in the
                    // notification area.
                    MessageBox.Show("通达信伴侣运行中,请查看是否在右下角托盘！", "消息", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Application.Exit();
                    return;
                }
            }
            catch (Exception err)
            {
                // Any exception escaping the checks, for example from the WMI query in macid, is
                // only shown; startup still continues to the main form.
                MessageBox.Show(err.Message);
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FrmIndex());
        }

        /// <summary>
        /// 检查可用性
        /// </summary>
        /// <returns></returns>
        static bool IsConnected()
        {
            bool connStatus = false;
            try
            {
                Ping ping = new Ping();
                // Any exception, such as a failed name lookup, is caught below and counts as
                // offline.
                PingReply pingReply = ping.Send("www.baidu.com");
                if (pingReply.Status == IPStatus.Success)
                {
                    connStatus = true;
                }
            }
            catch (Exception)
            {
                connStatus = false;
            }
            return connStatus;
        }
        /// <summary>
        /// 检查更新和加载
        /// </summary>
        public static bool checkUpdateLoad()
        {
            string CPU_ID = Cpuid();
            // "unknow" is the sentinel Cpuid returns when its WMI query throws; an empty id passes
            // this check.
            if (CPU_ID == "unknow")
            {
                MessageBox.Show("客户端异常,请联系客服处理");
                return true;
            }
            else
            {
                string macID = macid();
                UserID = CPU_ID + macID.Replace(":","");
                bool isUpdate = false;
                // LoadFile becomes StartupPath\TdxBanlv.exe; downloads use only its directory.
                SoftUpdate soft = new SoftUpdate(Application.StartupPath, "TdxBanlv");

                try
                {
                    // Reading IsUpdate downloads and parses the manifest on every access and may
                    // throw; the catch below turns that into a blocked start.
                    isUpdate = soft.IsUpdate;
                    if (!System.IO.File.Exists(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TdxAutoUpdater.exe")))
                    {
                        // A missing updater forces true, so Main exits even when no newer version
                        // exists.
                        isUpdate=true;
                        MessageBox.Show("更新程序缺失或者损坏,请从新下载安装");
                    }
                    else
                    {
                        if (isUpdate == true)
                        {
                            string systemDirectory = Application.StartupPath;
                            System.Diagnostics.Process p = new System.Diagnostics.Process();
                            p.StartInfo.FileName = "TdxAutoUpdater.exe";
                            p.StartInfo.WorkingDirectory = systemDirectory;
                            p.StartInfo.CreateNoWindow = true;
                            // The updater is started without waiting; returning true lets Main
                            // close this instance so the updater can take over.
                            p.Start();
                        }
                        else
                        {
                            //额外验证自动更新程序版本必须是1.3.5.8；
                            byte[] b = System.IO.File.ReadAllBytes(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TdxAutoUpdater.exe"));
                            // Loads the updater's bytes into this process only to read its
                            // assembly version.
                            System.Version tt = System.Reflection.Assembly.Load(b).GetName().Version;
                            byte[] b1 = System.IO.File.ReadAllBytes(Application.ExecutablePath);
                            if (tt.ToString().Contains("1.3.5.8") == true && b.Length.ToString()== "16384")
                            {
                                //所有文件都正常
                            }
                            else
                            {
                                isUpdate=true;
                                MessageBox.Show("本地程序异常，请下载最新版本");
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    // Network, XML or file errors all block startup, matching the missing-file
                    // case.
                    isUpdate = true;
                    MessageBox.Show( err.Message);
                }
                return isUpdate;
            }
        }
        /// <summary>
        /// netType is compared with the AddressFamily enum name, e.g. "InterNetwork" for IPv4 or
        /// "InterNetworkV6" for IPv6; an empty string returns every address, and any other value
        /// can yield an empty list.
        /// </summary>
        public static List<string> GetLocalIpAddress(string netType)
        {
            //获取本地的IP地址
            string name = System.Net.Dns.GetHostName();
            System.Net.IPAddress[] ipadrlist = System.Net.Dns.GetHostAddresses(name);
            List<string> localIPadrs = new List<string>();
            if (netType == string.Empty)
            {
                for (int i = 0; i < ipadrlist.Length; i++)
                {
                    localIPadrs.Add(ipadrlist[i].ToString());
                }
            }
            else
            {
                for (int i = 0; i < ipadrlist.Length; i++)
                {
                    if (ipadrlist[i].AddressFamily.ToString() == netType)
                    {
                        localIPadrs.Add(ipadrlist[i].ToString());
                    }
                }
            }
            return localIPadrs;
        }
        #region 获取硬件唯一编码
        /// <summary>
        /// 取得设备硬盘的型号
        /// </summary>
        /// <returns></returns>
        private static string GetDiskID()
        {
            try
            {
                string HDid = "";
                ManagementClass cimobject1 = new ManagementClass("Win32_DiskDrive");
                ManagementObjectCollection moc1 = cimobject1.GetInstances();

                // Each drive overwrites HDid, so with several drives the last one enumerated wins;
                // no drives gives "".
                foreach (ManagementObject mo in moc1)
                {
                    HDid = (string)mo.Properties["Model"].Value;
                }
                moc1 = null;
                cimobject1 = null;
                return HDid;

            }
            catch
            {
                return "unknow";
            }
        }

        private static string GetTotalPhysicalMemory()
        {
            try
            {
                string mem = "";
                ManagementClass mos = new ManagementClass("Win32_ComputerSystem");
                ManagementObjectCollection moc = mos.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    // Value in bytes as text; the last instance enumerated wins.
                    mem = mo["TotalPhysicalMemory"].ToString();
                }
                moc = null;
                mos = null;
                return mem;
            }
            catch
            {
                return "unknow";
            }
        }

        /// <summary>
        /// Cpu序列号
        /// </summary>
        /// <returns></returns>
        private static string Cpuid()
        {
            try
            {
                //获取CPU序列号代码
                string cpuInfo = "";//cpu序列号
                ManagementClass mc = new ManagementClass("Win32_Processor");
                ManagementObjectCollection moc = mc.GetInstances();
                foreach (ManagementObject mo in moc)
                {
                    // The last processor wins; a null ProcessorId throws and is reported as
                    // "unknow".
                    cpuInfo = mo.Properties["ProcessorId"].Value.ToString();
                }
                moc = null;
                mc = null;
                return cpuInfo;
            }
            catch
            {
                return "unknow";
            }
        }

        /// <summary>
        /// mac地址
        /// </summary>
        /// <returns></returns>
        private static string macid()
        {
            // Starts as a single space, which is returned when no IP-enabled adapter is found.
            string mac = " ";
            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                // No try here, so WMI failures propagate to the caller.
                if ((bool)mo["IPEnabled"] == true)
                {
                    mac = mo["MacAddress"].ToString();
                    // The colon-separated form is 17 characters, so the loop stops at the first
                    // full-length address; a shorter one is kept only until a later match replaces
                    // it.
                    if (mac.Length >= 17)
                        break;
                }
                mo.Dispose();
            }
            return mac;
        }

        #endregion
    }
}

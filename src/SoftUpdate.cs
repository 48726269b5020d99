/*
 * Reads a remote XML manifest to decide whether a newer version exists and downloads update
 * archives beside the executable. checkUpdate runs on every read of IsUpdate. It fetches
 * tdxupdate.xml from tdupdateurl and stores URLs in public static fields that every instance
 * shares, formatting date placeholders into some of them. It then compares the manifest version
 * with the running assembly's version. The Update overloads and UpdateJJ start asynchronous
 * WebClient downloads into LoadFile's directory. Progress goes to CommonMethod.autostep, and a
 * download that completes without an error raises UpdateFinish.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml;
using System.Reflection;
using System.Windows.Forms;
using System.IO;
using System.ComponentModel;
namespace TdxBanlv
{
    public class SoftUpdate
    {
        /// <summary>
        /// Base address used when tdupdateurl still holds its "no" sentinel.
        /// </summary>
        const string updateUrl = "http://update.example";
        /// <summary>
        /// Filled from the dataurl node with {0} replaced by the current year and month (yyyyMM).
        /// </summary>
        public static string LsJJData = string.Empty;
        /// <summary>
        /// {0} becomes yyyyMM and {1} yyyyMMdd of the weekday-adjusted date computed in
        /// checkUpdate.
        /// </summary>
        public static string Jjurl = string.Empty;
        public static string Wpurl = string.Empty;
        public static string Kongjjurl = string.Empty;
        public static string Kongwpurl = string.Empty;
        public static string Skrurl = string.Empty;
        public static string Spurl = string.Empty;
        public static string Lxurl = string.Empty;
        public static string Rsize = string.Empty;
        /// <summary>
        /// "no" means no override: the first check replaces it with updateUrl, while any other
        /// value set beforehand is used as the server base.
        /// </summary>
        public static string tdupdateurl = "no";
        private string loadFile;
        private string softName;
        private bool isUpdate;
        /// <summary>
        /// Null until checkUpdate reads the manifest's version node.
        /// </summary>
        private string newVerson;
        public List<string> deleteFiles;
        /// <summary>
        /// 下载到本地的文件名(文件夹zip和exe文件的区别方法)
        /// </summary>
        string _finalZipName = string.Empty;
        public SoftUpdate()
        {

        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="file">程序文件路径</param>
        /// <param name="softName">程序文件名称</param>
        public SoftUpdate(string file, string softName)
        {
            // Joined with a backslash, so the path is Windows-style; only its directory is used
            // for downloads.
            LoadFile = file + "\\" + softName + ".exe";
            SoftName = softName;
        }
        /// <summary>
        /// 判断是否需要更新
        /// </summary>		
        public bool IsUpdate
        {
            get
            {
                // Performs a network request on each read; its exceptions reach the caller.
                checkUpdate();
                return isUpdate;
            }
        }
        /// <summary>
        /// 最新版本
        /// </summary>
        public string NewVerson
        {
            get
            {
                return newVerson;
            }
        }
        /// <summary>
        /// 程序文件路径
        /// </summary>		
        public string LoadFile
        {
            get { return loadFile; }
            set { loadFile = value; }
        }
        /// <summary>
        /// 更新程序名称
        /// </summary>		
        public string SoftName
        {
            get { return softName; }
            set { softName = value; }
        }
        /// <summary>
        /// 获取下载的zip文件名
        /// </summary>
        public string FinalZipName
        {
            get { return _finalZipName; }
            set { _finalZipName = value; }
        }
        /// <summary>
        /// 完成下载
        /// </summary>
        public event UpdateState UpdateFinish;
        /// <summary>
        /// 报告结束，调用事件
        /// </summary>
        private void ReportFinish()
        {
            // The event may have no subscribers, in which case nothing is raised.
            if (UpdateFinish != null)
                UpdateFinish.Invoke();
        }
        /// <summary>
        /// 通过下载服务器地址下载文件
        /// </summary>
        /// <param name="path">服务器路径</param>
        public void Update(string path)
        {
            try
            {
                WebClient wc = new WebClient();
                string filename = "Update_HisData.zip";
                // The archive is written next to the executable.
                filename = Path.GetDirectoryName(loadFile) + "\\" + filename;
                FinalZipName = filename;
                wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(wc_DownloadProgressChanged);
                wc.DownloadFileCompleted += new AsyncCompletedEventHandler(wc_DownloadFileCompleted);
                // Returns immediately; only setup failures such as an invalid URI land in the
                // catch, while download errors arrive later in wc_DownloadFileCompleted.
                wc.DownloadFileAsync(new Uri(path), filename);
            }
            catch
            {
                // The original exception is replaced by a fixed network-failure message.
                throw new Exception("更新出现错误，网络连接失败！");
            }
        }
        /// <summary>
        /// 通过下载服务器地址下载文件
        /// </summary>
        /// <param name="path">服务器路径</param>
        /// <param name="filename">文件名</param>
        public void Update(string path,string filename)
        {
            try
            {
                WebClient wc = new WebClient();
                // filename is only a name, joined to the executable's directory; FinalZipName is
                // not updated here.
                filename = Path.GetDirectoryName(loadFile) + "\\" + filename;
                wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(wc_DownloadProgressChanged);
                wc.DownloadFileCompleted += new AsyncCompletedEventHandler(wc_DownloadFileCompleted);
                wc.DownloadFileAsync(new Uri(path), filename);
            }
            catch
            {
                throw new Exception("更新出现错误，网络连接失败！");
            }
        }
        /// <summary>
        /// 下载龙虎数据文件
        /// </summary>
        /// <param name="path">服务器路径</param>
        public void UpdateJJ(string path)
        {
            try
            {
                WebClient wc = new WebClient();
                // Same flow as Update(path) with a different target file; FinalZipName again
                // records where the archive lands.
                string filename = "Update_Lhdata.zip";
                filename = Path.GetDirectoryName(loadFile) + "\\" + filename;
                FinalZipName = filename;
                wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(wc_DownloadProgressChanged);
                wc.DownloadFileCompleted += new AsyncCompletedEventHandler(wc_DownloadFileCompleted);
                wc.DownloadFileAsync(new Uri(path), filename);
            }
            catch
            {
                throw new Exception("更新出现错误，网络连接失败！");
            }
        }
        private void wc_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            (sender as WebClient).Dispose();
            // The client has already been disposed whatever the outcome; on error the message is
            // shown and UpdateFinish is skipped, so subscribers hear only of downloads without an
            // error.
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message);
                return;
            }
            ReportFinish();
        }
        void wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Percentage 0 to 100 stored in a shared static for other code to read.
            CommonMethod.autostep = e.ProgressPercentage;
        }
        /// <summary>
        /// 检查是否需要更新
        /// </summary>
        public void checkUpdate()
        {
            try
            {
                WebClient wc = new WebClient();
                if (tdupdateurl == "no")
                    tdupdateurl = updateUrl;
                Stream file = wc.OpenRead(tdupdateurl + "/updates/tdxupdate.xml");
                XmlDocument xDoc = new XmlDocument();
                // Disabling the resolver keeps the parser from fetching external DTDs or entities.
                xDoc.XmlResolver = null;
                // Disposes both the client and the response stream once the document is loaded.
                using (wc)
                using (file)
                    xDoc.Load(file);
                // Selects the root element only if it is named item; otherwise Node is null and
                // the loop throws, which is rethrown below.
                XmlNode Node = xDoc.SelectSingleNode("item");
                DayOfWeek week = DateTime.Now.DayOfWeek;
                int weekdayOffset = 0;
                // Weekend dates step back to Friday: Saturday by one day, Sunday by two, so a
                // Friday in the prior month also shifts the yyyyMM part.
                if (week == DayOfWeek.Saturday)
                    weekdayOffset = -1;
                else if (week == DayOfWeek.Sunday)
                    weekdayOffset = -2;
                foreach (XmlNode xNode in Node)
                {
                    // Unknown node names are ignored; a missing version node leaves newVerson null
                    // and the Version constructor below throws.
                    if (xNode.Name == "version")
                        newVerson = xNode.InnerText;
                    else if (xNode.Name == "dataurl")
                        LsJJData = string.Format(xNode.InnerText, DateTime.Now.ToString("yyyyMM"));
                    else if (xNode.Name == "lianxi")
                        Lxurl = xNode.InnerText;
                    else if (xNode.Name == "lkurl")
                        Spurl = xNode.InnerText;
                    else if (xNode.Name == "jjurl")
                        Jjurl = string.Format(xNode.InnerText, DateTime.Now.AddDays(weekdayOffset).ToString("yyyyMM"), DateTime.Now.AddDays(weekdayOffset).ToString("yyyyMMdd"));
                    else if (xNode.Name == "wpurl")
                        Wpurl = string.Format(xNode.InnerText, DateTime.Now.AddDays(weekdayOffset).ToString("yyyyMM"), DateTime.Now.AddDays(weekdayOffset).ToString("yyyyMMdd"));
                    else if (xNode.Name == "skrurl")
                        Skrurl = xNode.InnerText;
                    else if (xNode.Name == "kongjjurl")
                        Kongjjurl = xNode.InnerText;
                    else if (xNode.Name == "kongwpurl")
                        Kongwpurl = xNode.InnerText;
                }
                Version newVersion = new Version(newVerson);
                Version oldVersion = Assembly.GetExecutingAssembly().GetName().Version;
                int result = oldVersion.CompareTo(newVersion);
                if (result >= 0)
                    isUpdate = false;
                else
                    isUpdate = true;
            }
            catch (Exception ex)
            {
                // Only the message survives; the original exception type and stack are lost.
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// Returns the executable path built in the constructor.
        /// </summary>
        public override string ToString()
        {
            return loadFile;
        }
    }
}

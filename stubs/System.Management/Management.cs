// Stand-in for WMI's System.Management, which Mono does not implement. It serves only the two
// classes that the program reads, answered from this machine: Win32_Processor from /proc/cpuinfo
// and Win32_NetworkAdapterConfiguration from its network interfaces.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace System.Management
{
    public class ManagementClass
    {
        readonly string path;

        public ManagementClass(string path)
        {
            this.path = path;
        }

        public ManagementObjectCollection GetInstances()
        {
            var instances = new ManagementObjectCollection();
            // A class other than the two answered here throws NotSupportedException, where
            // System.Management throws a ManagementException.
            if (path == "Win32_Processor")
                instances.Add(new ManagementObject { Properties = { ["ProcessorId"] = new PropertyData(ProcessorId()) } });
            else if (path == "Win32_NetworkAdapterConfiguration")
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;
                    string mac = string.Join(":", adapter.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                    // IsEnabled here is whether the interface is up, whereas WMI's IPEnabled says
                    // whether TCP/IP is bound and enabled on the adapter.
                    instances.Add(new ManagementObject { Properties = {
                        ["IPEnabled"] = new PropertyData(adapter.OperationalStatus == OperationalStatus.Up),
                        ["MacAddress"] = new PropertyData(mac) } });
                }
            }
            else
                throw new NotSupportedException(path + " is not served by this stand-in");
            return instances;
        }

        /// <summary>
        /// The first processor's identification fields (x86 or Arm), each as upper-case hex.
        /// </summary>
        static string ProcessorId()
        {
            var fields = new Dictionary<string, string>();
            foreach (string line in File.ReadLines("/proc/cpuinfo").TakeWhile(l => l.Trim() != ""))
            {
                string[] pair = line.Split(new[] { ':' }, 2);
                if (pair.Length == 2)
                    fields[pair[0].Trim()] = pair[1].Trim();
            }
            string id = "";
            foreach (string name in new[] { "cpu family", "model", "stepping", "CPU implementer", "CPU variant", "CPU part", "CPU revision" })
            {
                string value;
                if (fields.TryGetValue(name, out value))
                    id += (value.StartsWith("0x") ? Convert.ToInt32(value.Substring(2), 16) : int.Parse(value)).ToString("X2");
            }
            return id;
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementObject : IDisposable
    {
        public PropertyDataCollection Properties { get; } = new PropertyDataCollection();

        public object this[string propertyName]
        {
            // A missing property throws KeyNotFoundException in this stub; System.Management
            // throws ManagementException.
            get { return Properties[propertyName].Value; }
        }

        public void Dispose()
        {
        }
    }

    public class PropertyDataCollection : Dictionary<string, PropertyData>
    {
    }

    public class PropertyData
    {
        public PropertyData(object value)
        {
            Value = value;
        }

        public object Value { get; }
    }
}

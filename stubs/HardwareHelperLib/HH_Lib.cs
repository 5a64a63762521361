// Stand-in for HardwareHelperLib, which drives Windows' device manager (a host): the machine's devices and their
// states are the lines "<name><TAB><Enabled|Disabled>" of the file devices.txt in the current folder.
using System.Collections.Generic;
using System.IO;

namespace HardwareHelperLib
{
    public class DEVICE_INFO
    {
        public string name;
        public string status;
    }

    public class HH_Lib
    {
        private const string DEVICE_FILE = "devices.txt";

        public List<DEVICE_INFO> GetAll()
        {
            List<DEVICE_INFO> devices = new List<DEVICE_INFO>();
            foreach (string line in File.ReadAllLines(DEVICE_FILE))
            {
                string[] parts = line.Split('\t');
                devices.Add(new DEVICE_INFO { name = parts[0], status = parts[1] });
            }
            return devices;
        }

        public void SetDeviceState(DEVICE_INFO device, bool enable)
        {
            List<string> lines = new List<string>();
            foreach (DEVICE_INFO each in GetAll())
            {
                lines.Add(each.name + "\t" + (each.name == device.name ? (enable ? "Enabled" : "Disabled") : each.status));
            }
            File.WriteAllLines(DEVICE_FILE, lines);
        }
    }
}

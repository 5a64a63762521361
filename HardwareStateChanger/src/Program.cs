/*
 * Joins the command-line arguments, splits them on '/' into a device name and a target state, then
 * enables or disables devices whose name matches exactly through HH_Lib. Any exception is printed
 * and sets exit code 1.
 */
using HardwareHelperLib;
using System;
using System.Collections.Generic;

namespace HardwareStateChanger
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                bool do_enable = true;
                string parameters = String.Empty;
                string deviceName = String.Empty;
                string deviceStatus = String.Empty;
                foreach (string arg in args)
                    parameters += arg + " ";

                // For example, args "/Camera /enable" join to "/Camera /enable ", which splits
                // into "", "Camera " and "enable ". Only exactly three parts are accepted.
                string[] paramParts = parameters.Split(new Char[] { '/' });
                if (paramParts.Length <= 2 || paramParts.Length > 3)
                    return;
                deviceName = paramParts[1].Trim();
                // Appending "d" turns "enable" into "enabled" so it compares with the device
                // status text.
                deviceStatus = paramParts[2].Trim() + "d";
                if (paramParts[2].Trim() == String.Empty)
                    return;

                // Any other word leaves do_enable true.
                switch (deviceStatus.ToLower())
                {
                    case "enabled":
                        do_enable = true;
                        break;
                    case "disabled":
                        do_enable = false;
                        break;
                }
                HH_Lib hl = new HH_Lib();
                List<DEVICE_INFO> listDevices = hl.GetAll();
                foreach (DEVICE_INFO di in listDevices)
                {
                    if (di.name == deviceName)
                    {
                        // Returning here also skips any later devices with the same name.
                        if (di.status.ToString().ToLower() == deviceStatus)
                            return;
                        hl.SetDeviceState(di, do_enable);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Environment.ExitCode = 1;
            }
        }
    }
}

using System.IO;
using Xunit;

namespace Tests
{
    public class HardwareStateChangerTests
    {
        static readonly string[] Devices = { "USB Camera\tEnabled", "Touch Panel\tEnabled", "Serial Port\tDisabled" };

        [Fact]
        public void DisablesAndEnablesOneDeviceByItsName()
        {
            using (new WorkFolder())
            {
                File.WriteAllLines("devices.txt", Devices);

                Programs.Run("HardwareStateChanger", "/USB", "Camera/Disable");
                Assert.Equal(new[] { "USB Camera\tDisabled", Devices[1], Devices[2] }, File.ReadAllLines("devices.txt"));

                Programs.Run("HardwareStateChanger", "/USB Camera/Enable");
                Assert.Equal(Devices, File.ReadAllLines("devices.txt"));
            }
        }

        [Fact]
        public void ChangesNothingOnAnArgumentWithAPartMissing()
        {
            using (new WorkFolder())
            {
                File.WriteAllLines("devices.txt", Devices);

                Programs.Run("HardwareStateChanger", "/USB Camera");
                Programs.Run("HardwareStateChanger", "/USB Camera/");
                Programs.Run("HardwareStateChanger", "/USB Camera/Disable/x");

                Assert.Equal(Devices, File.ReadAllLines("devices.txt"));
            }
        }
    }
}

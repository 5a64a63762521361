/*
 * Checks that the Update Manager, given one argument instead of three, logs the count and stops
 * before doing anything else.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class UpdateManagerTests
    {
        [Fact]
        public void WrongArgumentCountIsLoggedAndStops()
        {
            using (new WorkFolder())
            {
                Programs.Run("TM1800 Update Manager", "TM1800 SW 1.0.exe");

                Assert.Equal(new[] { "CTM1800Updater starting", "Illegal argument length: 1" },
                    File.ReadAllLines(@"D:\UpdateLog.txt"));
            }
        }
    }
}

/*
 * Tests the Startup Manager in four ways. Pure unit checks cover how CHmiVersionNumber labels
 * order and compare, and how ProgressWindow edits its lines. Two tests start the real program, in
 * mode B as a mono process and in mode D on a thread, then read the text file it writes until an
 * expected phrase appears.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TM1800SW;
using Xunit;

namespace Tests
{
    public class StartupManagerTests
    {
        /// <summary>
        /// Shorthand so the version assertions below stay readable.
        /// </summary>
        static CHmiVersionNumber V(string label)
        {
            return new CHmiVersionNumber(label);
        }

        // the text of a file that a running Startup Manager writes, once it holds the text looked for (10 s at most)
        static string TextOnceItHolds(string path, string expected)
        {
            string text = "";
            for (int wait = 0; wait < 10000 && !text.Contains(expected); wait += 200, Thread.Sleep(200))
            {
                if (File.Exists(path))
                    using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        text = reader.ReadToEnd();
            }
            return text;
        }

        [Fact]
        public void VersionsOrderByNumberThenSubVersionThenRRelease()
        {
            // The number outranks the state letter: 12 beats 11 even though R11z is an R release.
            // With equal numbers the sub-version decides (b over a), and only then does R rank
            // above B. B and C with the same number and sub-version are neither greater nor
            // smaller.
            Assert.True(V("B12a") > V("R11z"));
            Assert.True(V("R11z") < V("B12a"));
            Assert.True(V("B12b") > V("R12a"));
            Assert.True(V("R12a") < V("B12b"));
            Assert.True(V("R12a") > V("B12a"));
            Assert.True(V("B12a") < V("R12a"));
            Assert.False(V("B12a") > V("C12a") || V("B12a") < V("C12a"));
        }

        [Fact]
        public void VersionsAreEqualOnlyWhenStateNumberAndSubVersionAre()
        {
            Assert.True(V("R12a") == V("R12a"));
            Assert.True(V("R12a").Equals(V("R12a")));
            Assert.True(V("B12a") != V("C12a"));
            Assert.True(V("R12a") != V("R13a"));
            Assert.True(V("R12a") != V("R12b"));
            // A label with no digits where the number belongs is rejected with an exception.
            Assert.Throws<Exception>(() => V("Rabc"));
        }

        [Fact]
        public void ModeBFindsAnMsiInstallerOnAUsbDriveOtherThanE()
        {
            using (new WorkFolder())
            {
                Directory.CreateDirectory(@"D:\");
                Directory.CreateDirectory(@"F:\");
                // Two candidate installers are offered: an .exe on D: and an .msi on F:. The log
                // must report exactly one install file found.
                File.WriteAllText(@"D:\/TM1800 SW 1.0.exe", "");
                File.WriteAllText(@"F:\/TM1800 SW 2.0.msi", "");
                string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TM1800 Startup Manager.exe");
                using (Process b = Process.Start(new ProcessStartInfo("mono", "\"" + program + "\" B") { UseShellExecute = false }))
                {
                    // Mode B keeps running after it logs, so the test waits for "USB found" and
                    // then kills the process before asserting.
                    string log = TextOnceItHolds(@"D:\StartUpMgrB.txt", "USB found");
                    b.Kill();
                    Assert.Contains("Install files found: 1", log);
                    Assert.Contains("USB found", log);
                }
            }
        }

        [Fact]
        public void ProgressWindowWritesAppendsAndTakesBackLines()
        {
            using (var window = new ProgressWindow("Startup Manager (B)"))
            {
                window.Show();
                // The window's only ListBox holds its lines, so the test reads the items directly.
                var lines = window.Controls.OfType<ListBox>().Single().Items;
                window.WriteLine("Checking currently installed version.");
                window.WriteLine("Checking for connected USB ");
                // AppendText extends the last line instead of adding a new one, which gives
                // "Checking for connected USB ..".
                window.AppendText(".");
                window.AppendText(".");
                Assert.Equal(new[] { "Checking currently installed version.", "Checking for connected USB .." }, lines.Cast<string>());
                // Each ClearLast removes one whole line, so two calls empty a list of two lines.
                window.ClearLast();
                window.ClearLast();
                Assert.Empty(lines);
                window.Close();
            }
        }

        [Fact]
        public void ModeDWritesApplicationErrorsFromTheEventLogToEventLogTxt()
        {
            using (var folder = new WorkFolder())
            {
                // Points Mono's event log at a local store inside the work folder before the
                // program starts reading it.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(folder.Path, "eventlog"));
                // Mode D runs on a background thread so the test thread can write events. It gets
                // 2 s to start before any entry is written.
                new Thread(() => Programs.Run("TM1800 Startup Manager", "D")) { IsBackground = true }.Start();
                Thread.Sleep(2000);
                // WriteEntry needs a registered source, so each source is created in the
                // Application log if missing.
                foreach (string source in new[] { "Application Error", "Some Service" })
                {
                    if (!EventLog.SourceExists(source))
                        EventLog.CreateEventSource(source, "Application");
                }
                EventLog.WriteEntry("Some Service", "Service started");
                EventLog.WriteEntry("Application Error", "Faulting application name: HMI.exe", EventLogEntryType.Error);

                string text = TextOnceItHolds(@"D:\EventLog.txt", "HMI.exe");
                Assert.StartsWith("Application Error : ", text);
                Assert.Contains("Description: " + Environment.NewLine + "Faulting application name: HMI.exe", text);
                // The informational entry from the other source must not be copied; only the
                // Application Error entry is.
                Assert.DoesNotContain("Service started", text);
            }
        }
    }
}

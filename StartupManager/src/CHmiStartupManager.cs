/*
 * Starts an HMI application through a chain of processes, each stage picked by the first letter of
 * the first command-line argument. With no arguments, AutoStart copies its own executable to
 * TMUpdater.exe and launches that copy with "B". Stage B restores saved registry files, installs
 * or repairs the software from a USB drive or from D:\ if needed, then relaunches the original
 * executable with "C". Stage C applies a pending HKCU registry file, runs a system preparation
 * tool and starts RemoteServer. Mode "D" runs an endless watcher that copies Application event log
 * errors and crash report folders to D:. The stages share the m_streamWriter log and the progW
 * progress window through Log and DualLog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;


namespace TM1800SW
{
    class CHmiStartupManager
    {
        /// <summary>
        /// Shared writer for the current stage's log. It is null when no log is open, which makes
        /// Log skip writing. OpenLogFile replaces it and CloseLogFile closes it and sets it back to
        /// null.
        /// </summary>
        public StreamWriter m_streamWriter;
        /// <summary>
        /// Progress window of stage B or C. DualLog and InstallIfNeeded write to it, so it must be
        /// created before they run. Mode D never creates it and writes only through m_streamWriter.
        /// </summary>
        private ProgressWindow progW;
        /// <summary>
        /// Receives args[1] from Main whenever a second argument is given.
        /// </summary>
        private string m_strAdminPwd;
        /// <summary>
        /// Size limit checked only when a log is opened. A larger file is deleted and started
        /// fresh, so a log can grow past the limit during one run. For example, a 10,500-byte file
        /// is deleted at the next open, while a 9,000-byte file is appended to.
        /// </summary>
        private const int MAX_LOG_FILE_SIZE = 10000;

        /// <summary>
        /// WinForms dialogs such as MessageBox and ShowDialog require the single-threaded apartment
        /// model.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                CHmiStartupManager objHmiStarter = new CHmiStartupManager();

                if (args.Length == 0)
                {
                    objHmiStarter.AutoStart();
                }
                else
                {
                    // Only the upper-cased first character selects the mode, so "b" and "Bxyz"
                    // both run stage B. An empty first argument throws on indexing, and the catch
                    // below reports it.
                    char chDoWhat = args[0].ToUpper()[0];
                    if (args.Length > 1)
                    {
                        // Stored for every mode, including B, where the same argument is also read
                        // as the repair flag.
                        objHmiStarter.m_strAdminPwd = args[1];
                    }

                    switch (chDoWhat)
                    {
                        case 'B':
                            // Repair runs when the second argument starts with R, as in the "B R"
                            // that AutoStart passes when Ctrl is held.
                            objHmiStarter.TM1800TempInstance(args.Length > 1 && args[1].ToUpper()[0] == 'R');
                            break;
                        case 'C':
                            objHmiStarter.StartApplication();
                            break;
                        case 'D':
                            objHmiStarter.WatchEventLogAndDumps();
                            break;
                        default:
                            // An unknown letter ends up in the catch below and is shown to the
                            // user.
                            throw new ArgumentException(args[0]);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception that escapes any mode is shown here with its message and stack
                // trace, and then Main returns.
                ShowGenericErrMsg("Error in TM1800 Startup Manager.\n\n" + e.Message + "\n\n" + e.StackTrace + "\n\nClosing down...");
            }
        }

        private void OpenLogFile(string fileName, int maxFileSize = MAX_LOG_FILE_SIZE)
        {
            // Every log lives in the root of D:\. Rotation deletes the old file; it does not
            // rename it.
            string logFileName = @"D:\" + fileName;
            // Check existing file size:
            if (File.Exists(logFileName))
            {
                FileInfo fi = new FileInfo(logFileName);
                if (fi.Length > maxFileSize)
                {
                    fi.Delete();
                }
            }

            // Opens in append mode with ASCII encoding. Log flushes after every line, so the
            // 2000-byte buffer never holds back output.
            m_streamWriter = new StreamWriter(logFileName, true, System.Text.Encoding.ASCII, 2000);
        }

        private void CloseLogFile()
        {
            if (m_streamWriter != null)
            {
                m_streamWriter.Close();
                m_streamWriter = null;
            }
        }

        private void StartRemoteServer()
        {
            // Started hidden and not waited for, so stage C goes straight on to closing its log
            // and window.
            Process hmiProc = new Process
            {
                StartInfo =
                {
                    FileName = @"""RemoteServer.exe""",
                    WorkingDirectory = @"D:\HMI\",
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = true,
                }
            };

            hmiProc.Start();
        }

        private void AutoStart()
        {
            // Holding Alt while the program starts skips every later stage.
            if (CheckDontStartHMIKeys())
            {
                return;
            }

            // Overwrites any earlier copy. Stage B runs from the copy and later starts the
            // original file again with "C".
            File.Copy(@"D:\HMI\TM1800 Startup Manager.exe", @"D:\HMI\TMUpdater.exe", true);
            Process tempSM = new Process
            {
                StartInfo =
                {
                    FileName = @"D:\HMI\TMUpdater.exe",
                    Arguments = "B" + (CheckDoRepairKeys() ? " R" : ""),
                }
            };

            // Not waited for; this process returns from Main right after starting stage B.
            tempSM.Start();
        }

        private void TM1800TempInstance(bool repair)
        {
            // It is expected that no HMI related parameters have been changed before this point.
            // The first thing to do is backup those relevant settings.

            progW = new ProgressWindow("Startup Manager (B)");
            progW.Show();

            OpenLogFile("StartUpMgrB.txt", MAX_LOG_FILE_SIZE);
            // The separator marks the start of each run in the appended log.
            Log("===========================================");

            // We do not care about catching exceptions while the hmi is not functioning in the sense
            // of that we can start it up.
            // At any time, if something goes wrong, we can switch USB-stick, enter serial, and try again.

            RestoreReg("HKEY_CURRENT_USER");
            Log("HKCU Restored");
            // HKLM files are imported under the administrator account. HKCU files are imported as
            // the current user, because regedit writes HKEY_CURRENT_USER into the hive of
            // whichever account runs it.
            RestoreReg("HKEY_LOCAL_MACHINE", true);
            Log("HKLM Restored");

            // Blocks until any installer has exited, so stage C never starts while an installation
            // is running.
            InstallIfNeeded(repair);

            // Start the SM again and tell it to start up the application.
            Process tempSM = new Process
            {
                StartInfo =
                {
                    FileName = @"D:\HMI\TM1800 Startup Manager.exe",
                    Arguments = "C",
                }
            };

            tempSM.Start();

            CloseLogFile();
        }

        /// <summary>
        /// Builds the folder from the root of the system directory plus "Windows\". For example,
        /// C:\Windows\System32 gives C:\Windows\. If SysWOW64 exists, only that folder is searched
        /// and System32 is skipped. If the searched folder has no file whose path contains
        /// "regedit.exe", the method falls back to Windows\regedit.exe.
        /// </summary>
        private string FindRegeditExe()
        {
            string systemDir = Path.GetPathRoot(Environment.SystemDirectory) + "Windows\\";
            string regedit = systemDir + "regedit.exe";
            if (Directory.Exists(systemDir + "SysWOW64"))
            {
                foreach (string filepath in Directory.GetFiles(systemDir + "SysWOW64"))
                {
                    if (filepath.Contains("regedit.exe"))
                    {
                        return systemDir + "SysWOW64\\regedit.exe";
                    }
                }
            }
            else if (Directory.Exists(systemDir + "System32"))
            {
                foreach (string filepath in Directory.GetFiles(systemDir + "System32"))
                {
                    if (filepath.Contains("regedit.exe"))
                    {
                        return systemDir + "System32\\regedit.exe";
                    }
                }
            }

            return regedit;
        }

        /// <summary>
        /// The repair path uses only the installer already on D:\ and needs exactly one. Otherwise
        /// the loop keeps polling drives while nothing is installed on D:\ and no file list has
        /// been read from a drive. If an installer is already on D:\, the loop makes one pass.
        /// </summary>
        private void InstallIfNeeded(bool repair)
        {
            progW.WriteLine("Checking currently installed version.");

            // Installers kept on D:\ from an earlier copy stand for the installed version. Their
            // count decides repair and whether the loop must keep waiting.
            List<FileInfo> currentInstallers = GetInstallFile(@"D:\");

            string usbRootDrive = string.Empty;

            if (repair)
            {
                if (currentInstallers.Count == 1)
                {
                    UpdateSW(currentInstallers[0].Name, true);
                }
                else
                {
                    ShowGenericErrMsg("Unable to repair: " + (currentInstallers.Count == 0 ? "No installer found!" : "More than one installer found!"));
                }
                return;
            }

            List<FileInfo> installerOnStick = null;

            do
            {
                if (currentInstallers.Count == 0)
                {
                    progW.WriteLine("Caba is not installed. Please insert a USB-stick with the installation program.");
                }

                progW.WriteLine("Checking for connected USB ");
                int maxRetries = 15;
                bool assumeUsbFound = false;
                // Starting at 5 probes drive letters E: through N: (64+5 is 'E', 64+14 is 'N').
                // The loop stops at the first drive that holds at least one installer file.
                for (int retry = 5; retry < maxRetries; retry++)
                {
                    usbRootDrive = CheckUSBForInstaller(retry, ref assumeUsbFound);
                    if (assumeUsbFound)
                    {
                        break;
                    }
                }

                // It is possible that the drive was not mounted in time, so try accessing it 4 timmes in total.
                if (usbRootDrive == string.Empty)
                {
                    // No drive had an installer, so E:\ is polled as a fallback in case it mounts
                    // late.
                    usbRootDrive = @"E:\";
                }

                // Waits one second between checks while the drive root is missing. Once the root
                // exists, the file list is read with up to ten one-second retries on
                // DirectoryNotFoundException.
                for (int i = 0; i < 4; i++)
                {
                    progW.AppendText(".");
                    if (Directory.Exists(usbRootDrive))
                    {
                        DualLog("USB found, time: " + Convert.ToString(i) + "s");
                        progW.WriteLine("Checking for installer ");
                        for (int n = 0; n < 10; n++)
                        {
                            try
                            {
                                // Any list that is read, even an empty one, ends the retries and
                                // the outer loop. With an empty list, neither branch below runs,
                                // and the method returns without installing.
                                installerOnStick = GetInstallFile(usbRootDrive);
                                DualLog("Install files found: " + installerOnStick.Count.ToString());
                            }
                            catch (DirectoryNotFoundException)
                            {
                                progW.AppendText(".");
                                System.Threading.Thread.Sleep(new TimeSpan(0, 0, 1));
                                continue;
                            }
                            break;
                        }

                        if (installerOnStick != null)
                        {
                            break;
                        }
                        progW.ClearLast();
                        progW.ClearLast();
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(new TimeSpan(0, 0, 1));
                    }
                }
                progW.ClearLast();
                progW.ClearLast();
            } while (currentInstallers.Count == 0 && installerOnStick == null);

            // Exactly one installer on the drive leads to a confirmation dialog. It shows the
            // installed version ("---" if none) next to the new one.
            if (installerOnStick != null && installerOnStick.Count == 1)
            {
                if (new ConfirmInstallationForm(
                        currentInstallers.Count == 1 ? versionFromFileName(currentInstallers[0].Name) : "---", 
                        versionFromFileName(installerOnStick[0].Name)).ShowDialog() == DialogResult.OK)
                {
                    DualLog("Copying the installation file.");
                    // The copy lands in D:\, and UpdateSW installs from there using only the file
                    // name. A copy failure throws out of stage B into Main's catch, so stage C is
                    // never started.
                    CopyMsipToDestinationPath(usbRootDrive, installerOnStick[0].Name);
                    UpdateSW(installerOnStick[0].Name);
                }
            }

            if (installerOnStick != null && installerOnStick.Count > 1)
            {
                // With several candidates, nothing is copied or installed.
                ShowGenericErrMsg("Found more than one installation file on memory stick.\n" +
                    "If you want to install a software update on the TM1800\n" +
                    "make sure that the installation file (.exe or .msi)" +
                    "is the only one in the memory stick root.");
                return;
            }
        }

        /// <summary>
        /// Silently imports, one after another with regedit /S, every file in D:\HMI\REG whose full
        /// path contains the prefix. A failed import is logged by ExecuteAndWait and the loop
        /// continues.
        /// </summary>
        private void RestoreReg(string prefix, bool asAdmin = false)
        {
            if (Directory.Exists(@"D:\HMI\REG"))
            {
                DualLog("Reg restore " + prefix);
                foreach (string filepath in Directory.GetFiles(@"D:\HMI\REG\"))
                {
                    if (filepath.Contains(prefix))
                    {
                        Log(filepath);
                        ExecuteAndWait(FindRegeditExe(), @"D:\HMI\", "/S \"" + filepath + "\"", asAdmin);
                    }
                }
            }
            else
            {
                Log(prefix + " no saved file found.");
            }
        }

        private bool CheckDontStartHMIKeys()
        {
            // Reads the modifier keys at the moment of the call, not at some earlier time.
            if ((Control.ModifierKeys & Keys.Alt) == Keys.Alt)
            {
                return true;
            }
            return false;
        }

        private bool CheckDoRepairKeys()
        {
            if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The order matters. The pending HKCU file is applied first, then the preparation tool
        /// runs as administrator and is waited for, and only then is RemoteServer started without
        /// waiting. After the window closes, the process stays alive for ten more seconds before
        /// Main returns.
        /// </summary>
        public void StartApplication()
        {
            progW = new ProgressWindow("StartUpMgr (C)");
            progW.Show();

            OpenLogFile("StartUpMgrC.txt");
            Log("===========================================");

            // First, apply a new HKCU registry file if there is one
            string newHKCURegFile = @"D:\HMI\NEW_HKCU.REG";

            if (File.Exists(newHKCURegFile))
            {
                DualLog("Updating HKCU");
                ExecuteAndWait(FindRegeditExe(), @"D:\HMI\", "/S \"" + newHKCURegFile + "\"");
                // Deleted whether or not the import succeeded, because the result of
                // ExecuteAndWait is not checked. The file is therefore applied at most once.
                File.Delete(newHKCURegFile);
            }

            // Second part;
            DualLog("Prep sys disk");
            ExecuteAndWait("CABASYS_INSTALL.EXE", @"D:\HMI\", "", true);

            // Last part; Start the HMI
            DualLog("Starting RemoteServer");
            StartRemoteServer();

            CloseLogFile();
            progW.Close();
            System.Threading.Thread.Sleep(10000);
        }

        // Temporary watch dog.
        // May become permanent.
        public void WatchEventLogAndDumps()
        {
            // Uses a 20,000-byte cap. The log stays open for the life of the process.
            OpenLogFile("EventLog.txt", 20000);


            EventLog el = new EventLog();
            el.Log = "Application";
            // The handler runs each time an entry is written to the Application log. The main
            // thread then sleeps in an endless loop, so this mode never exits on its own.
            el.EntryWritten += OnEventLog;
            el.EnableRaisingEvents = true;

            while (true)
            {
                System.Threading.Thread.Sleep(500);
            }
        }

        public void OnEventLog(object source, EntryWrittenEventArgs e)
        {
            EventLogEntry entry = e.Entry;
            // Only entries from these two sources are recorded; all others are ignored.
            if (entry.Source.Equals("Application Error") || entry.Source.Equals("Windows Error Reporting"))
            {
                // Writes only the date of the entry, without the time of day.
                m_streamWriter.WriteLine(entry.Source + " : " + entry.TimeGenerated.ToShortDateString());
                m_streamWriter.WriteLine("Category: " + entry.Category);
                m_streamWriter.WriteLine("Description: ");
                m_streamWriter.Write(entry.Message);
                m_streamWriter.WriteLine();
                m_streamWriter.Flush();

                if (entry.Source.Equals("Windows Error Reporting"))
                {
                    // Each message line that contains the WER folder prefix is trimmed and, if it
                    // names an existing directory, mirrored under D:\WER\ with the same subpath.
                    // For example, ...\WER\ReportArchive\X becomes D:\WER\ReportArchive\X.
                    string[] lines = entry.Message.Split('\n');

                    foreach (string line in lines)
                    {
                        if (line.Contains(@"C:\ProgramData\Microsoft\Windows\WER\"))
                        {
                            string filepath = line.Trim();
                            if (Directory.Exists(filepath))
                            {
                                string destPath = filepath.Replace(@"C:\ProgramData\Microsoft\Windows\WER\", @"D:\WER\");
                                Directory.CreateDirectory(destPath);
                                DirectoryInfo di = new DirectoryInfo(filepath);
                                // Copies only the folder's top-level files. Files already at the
                                // destination are skipped, so a repeated event never overwrites
                                // them.
                                foreach (FileInfo file in di.GetFiles())
                                {
                                    string destFile = destPath + "\\" + file.Name;
                                    if (!File.Exists(destFile))
                                    {
                                        File.Copy(file.FullName, destFile);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false after logging when starting or waiting throws, for example because the
        /// file is missing or the credentials are rejected. Otherwise it returns true once the
        /// process exits, whatever its exit code. The admin path runs under the local
        /// "administrator" account, which needs UseShellExecute set to false. The plain path does
        /// not use the directory parameter. Because DualLog is called on failure, progW must exist.
        /// </summary>
        private bool ExecuteAndWait(string filename, string directory, string args = "", bool asAdmin = false)
        {
            try
            {
                Log("Execute " + filename + " " + args);

                Process process;
                if (asAdmin)
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.FileName = filename;
                    startInfo.Domain = "";
                    startInfo.UserName = "administrator";

                    // Process credentials must be a SecureString, so it is built one character at
                    // a time.
                    startInfo.Password = new System.Security.SecureString();
                    string input = "ADMIN_PASSWORD_PLACEHOLDER";
                    foreach (char c in input)
                    {
                        startInfo.Password.AppendChar(c);
                    }

                    // Empty arguments leave Arguments unset.
                    if (args.Length > 0)
                    {
                        startInfo.Arguments = args;
                    }

                    startInfo.UseShellExecute = false;
                    startInfo.WorkingDirectory = directory;
                    process = Process.Start(startInfo);
                }
                else
                {
                    process = Process.Start(filename, args);
                }

                process.WaitForExit();
            }
            catch (Exception e)
            {
                DualLog("Excecution failed : " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts the process under the same administrator credentials as ExecuteAndWait but does
        /// not wait for it. A true result only means the start call did not throw.
        /// </summary>
        private bool ExecuteAsAdmin(string filename, string directory, string args = "")
        {
            try
            {
                Log("Execute " + filename + " " + args);

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = filename;
                startInfo.Domain = "";
                startInfo.UserName = "administrator";
                startInfo.Password = new System.Security.SecureString();
                string input = "ADMIN_PASSWORD_PLACEHOLDER";
                foreach (char c in input)
                {
                    startInfo.Password.AppendChar(c);
                }

                if (args.Length > 0)
                {
                    startInfo.Arguments = args;
                }
                startInfo.UseShellExecute = false;
                startInfo.WorkingDirectory = directory;
                Process.Start(startInfo);
            }
            catch (Exception e)
            {
                DualLog("Excecution failed : " + e.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Stops the service first if it is registered, then runs the installer. Errors are shown
        /// in a message box and not rethrown, so stage B still goes on to launch stage C after a
        /// failed installation.
        /// </summary>
        private void UpdateSW(string installer, bool repair = false)
        {
            try
            {
                // The service is stopped only if one with this exact name is listed.
                // StopTM1800Service then does its own lookup.
                foreach (ServiceController service in ServiceController.GetServices())
                {
                    if (service.ServiceName == "TM1800 Broadcast server")
                    {
                        DualLog("Stopping the TM1800 service.");
                        StopTM1800Service();
                        break;
                    }
                }

                DualLog("Starting installation process.");

                RunTM1800Installation(installer, repair);
                DualLog("Installation done.");
            }
            catch (Exception e)
            {
                Log("Exception: " + e.Message);
                if (e.InnerException != null)
                {
                    Log("Inner exception: " + e.InnerException.Message);
                }
                ShowGenericErrMsg(e.Message + (e.InnerException != null ? "\n\nInner exception: " + e.InnerException.Message : ""));
            }
        }

        /// <summary>
        /// Makes up to five rounds. Each round returns if the service is stopped, sends Stop unless
        /// a stop is already pending, and waits up to five seconds. A timeout adds a one-second
        /// pause before the next round. After about 30 seconds at most, it kills a process with the
        /// service's name, but only when exactly one matches.
        /// </summary>
        private void StopTM1800Service()
        {
            ServiceController sc;
            try
            {
                sc = new ServiceController("TM1800 Broadcast server", Environment.MachineName);
            }
            catch (Exception e)
            {
                DualLog("Can't find the TM1800 Broadcast server service.");
                DualLog("Exception: " + e.ToString());
                DualLog(e.Message);
                return;
            }

            for (int counter = 0; counter < 5; counter++)
            {
                if (sc.Status.Equals(ServiceControllerStatus.Stopped))
                {
                    return;
                }
                DualLog("TM1800 service is running, will try to stop it.");
                if (!sc.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    sc.Stop();
                }
                DualLog("Stop command sent, will wait for status change.");

                try
                {
                    // WaitForStatus throws TimeoutException when the service has not reached
                    // Stopped within five seconds.
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 5));
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                    DualLog("Timeout in stop request.");
                    System.Threading.Thread.Sleep(new TimeSpan(0, 0, 1));
                    continue;
                }
                DualLog("The service has been stopped.");
                return;
            }

            DualLog("Service is not stopped, will try to kill it.");

            Process[] processes = Process.GetProcessesByName("TM1800 Broadcast server");
            if (processes.Length == 1)
            {
                processes[0].Kill();
            }
            else
            {
                DualLog(processes.Length < 1 ? "No process found!" : "More than one matching process found!");
            }
        }

        /// <summary>
        /// For a .msi file, it builds msiexec /i "D:\name.msi", adds REINSTALL=ALL when repairing,
        /// and adds /qb+! for basic UI with no cancel button plus a verbose log in D:\. A .msp file
        /// uses /p instead of /i. A .exe file is run directly from D:\ with empty arguments, so the
        /// repair flag has no effect there.
        /// </summary>
        private void RunTM1800Installation(string installer, bool repair)
        {
            StringBuilder sb;
            string program = "msiexec";
            try
            {
                sb = new StringBuilder();

                if (!installer.EndsWith(".exe"))
                {
                    Log("Building installation command line...");

                    // /L*V Specifies verbose log file that captures all possible information. Logs all information except for the v and x options. To include these options, use "/L*V+ logfile"

                    // Set logging path, since default is relative to installer file.
                    sb.Append("/");
                    sb.Append(installer.EndsWith(".msp") ? 'p' : 'i');
                    sb.Append(" \"D:\\");
                    sb.Append(installer);
                    sb.Append("\"");
                    if (repair)
                    {
                        sb.Append(" REINSTALL=ALL");
                    }
                    sb.Append(" /qb+! /L*V D:\\TM1800InstallLog.txt");
                }
                else
                {
                    // Just run the .exe. Individual adaption instead.
                    program = "D:\\" + installer;
                }
            }
            catch (Exception e)
            {
                throw new Exception("Error building installation commandline.", e);
            }

            try
            {
                // Only a failure to start the installer returns false; the exit code is not
                // checked. The exception thrown here is caught just below and wrapped a second
                // time.
                if (!ExecuteAndWait(program, @"D:\", sb.ToString(), true))
                {
                    throw new Exception("The installer did not run: " + program + " " + sb);
                }
            }
            catch (Exception e)
            {
                Log(e.Message);
                Log(e.StackTrace);
                throw new Exception("Error running the actual installation", e);
            }
        }

        /// <summary>
        /// Static so that Main can call it before any instance exists. Every message ends with the
        /// same shut-down and retry instructions.
        /// </summary>
        private static void ShowGenericErrMsg(string extraMsg)
        {
            string msg = "Something went wrong.";

            if (extraMsg.Equals("") || extraMsg == null)
            {
                msg += "\n\n";
            }
            else
            {
                msg += "\n\nError message:\n\n" + extraMsg;
            }

            msg += "\n\nShut down TM1800,\nFix the problem,\nInsert the memory stick,\nStart TM1800.";

            MessageBox.Show(msg, "HMIStarter");
        }

        /// <summary>
        /// Shows the password form modally and returns whatever is in its text box once the form
        /// closes, whatever the dialog result.
        /// </summary>
        private string GetAdminPwd()
        {
            PwdInputForm formPwd = new PwdInputForm();
            formPwd.ShowDialog();

            return formPwd.pwdTextBox.Text;
        }

        /// <summary>
        /// Searches only the root of the given path: matching .exe files first, then .msi. If the
        /// directory is missing, DirectoryNotFoundException is thrown, which the USB polling code
        /// catches.
        /// </summary>
        private List<FileInfo> GetInstallFile(string path)
        {
            Log("GetInstallFile: " + path);
            DirectoryInfo di = new DirectoryInfo(path);

            Log("A");
            List<FileInfo> files = new List<FileInfo>(di.GetFiles("TM1800 SW *.exe"));
            Log("B");
            files.AddRange(di.GetFiles("TM1800 SW *.msi"));
            Log("C");

            return files;
        }

        /// <summary>
        /// Reverses the space-separated parts that follow the fixed prefix. For example, a
        /// remainder of "A B.msi" gives the parts ["A","B"] and the result "B A".
        /// </summary>
        private string versionFromFileName(string filename)
        {
            string[] parts = versionPartsFromFileName(filename);
            string version = "";
            for (int i = parts.Length; i > 0; i--)
            {
                version += (version.Length > 0 ? " " : "") + parts[i - 1];
            }
            return version;
        }

        private string[] versionPartsFromFileName(string filename)
        {
            // Expects the name to start with the search prefix. GetInstallFile only returns such
            // names, each ending in an extension after the last dot.
            filename = filename.Substring("TM1800 SW ".Length);
            int nameEnd = filename.LastIndexOf('.');
            filename = filename.Substring(0, nameEnd);
            return filename.Split(' ');
        }

        /// <summary>
        /// Makes up to ten attempts, one second apart. On success, retry is set to 0 to end the
        /// loop. After the tenth failure, the exception is wrapped and thrown to the caller.
        /// </summary>
        private void CopyMsipToDestinationPath(string SourcePath, string installerFileName)
        {
            int retry = 10;
            do
            {
                retry--;
                try
                {
                    string SourceFile = SourcePath + installerFileName;
                    string NewFilePath = @"D:\" + installerFileName;
                    Log("Starting copy from " + SourceFile + " to " + NewFilePath);
                    File.Copy(SourceFile, NewFilePath, true);
                    // Resets the attributes, so that RemoveOldInstallers can delete this file once
                    // a later installer replaces it.
                    File.SetAttributes(NewFilePath, FileAttributes.Normal);
                    // Runs only after a successful copy, so the previous installers stay on D:\
                    // until a copy of the new one exists.
                    RemoveOldInstallers(installerFileName);
                    retry = 0;
                }
                catch (Exception e)
                {
                    Log("Exception: Could not copy installation file to TM1800.");
                    Log(e.Message);
                    if (retry == 0)
                    {
                        throw new Exception("Exception: failed to copy installation file to TM1800", e);
                    }
                    System.Threading.Thread.Sleep(new TimeSpan(0, 0, 1));
                }
            } while (retry > 0);
        }

        /// <summary>
        /// Deletes every installer in the root of D:\ except the named one. A failed deletion is
        /// logged and the rest are still tried, and the method returns false if any deletion
        /// failed.
        /// </summary>
        private bool RemoveOldInstallers(string newInstaller)
        {
            bool success = true;

            DualLog("Removing old installers:");

            List<FileInfo> previousInstallers = GetInstallFile(@"D:\");
            foreach (FileInfo file in previousInstallers)
            {
                try
                {
                    if (!file.Name.Equals(newInstaller))
                    {
                        DualLog("Deleting old installer: " + file.Name);
                        File.SetAttributes(file.FullName, FileAttributes.Normal);
                        File.Delete(file.FullName);
                    }
                }
                catch (Exception e)
                {
                    DualLog("Failed to delete old installation file: " + file.Name);
                    DualLog(e.Message);
                    success = false;
                }
            }

            return success;
        }

        /// <summary>
        /// Does nothing while no log is open. The fields are not zero-padded, so hour 9, minute 5,
        /// second 3 and millisecond 7 appear as "9:5:3:7".
        /// </summary>
        private void Log(string msg)
        {
            if (m_streamWriter == null)
            {
                return;
            }
            DateTime date = DateTime.Now;
            string time = date.Year + "-" + date.Month + "-" + date.Day +
                       " " + date.Hour + ":" + date.Minute + ":" + date.Second + ":" + date.Millisecond;
            m_streamWriter.WriteLine(time + " - " + msg);
            // Flushing each line keeps everything written so far on disk if the process ends
            // suddenly.
            m_streamWriter.Flush();
        }

        /// <summary>
        /// Requires progW to exist, so only stages B and C may use it.
        /// </summary>
        private void DualLog(string msg)
        {
            progW.WriteLine(msg);
            Log(msg);
        }

        /// <summary>
        /// Index 1 maps to A:, 5 to E:, and so on. Returns the drive root when it holds at least
        /// one installer file, otherwise an empty string. The flag is only set to true on success,
        /// so the caller's false value stays unchanged for a drive with no installer.
        /// </summary>
        private string CheckUSBForInstaller(int alphabetIndex, ref bool foundInstaller)
        {
            string usbRootDrive = string.Empty;
            string stringToCheck = Char.ConvertFromUtf32(64 + alphabetIndex) + ":\\";
            if (Directory.Exists(stringToCheck))
            {
                try
                {
                    Log("CheckUSBWithInstaller started");
                    List<FileInfo> files = GetInstallFile(stringToCheck);

                    if (files.Count >= 1)
                    {
                        DualLog("Install files found: " + files.Count.ToString());
                        foundInstaller = true;
                        usbRootDrive = stringToCheck;
                    }
                }
                catch (DirectoryNotFoundException)
                {
                    foundInstaller = false;
                }
            }

            return usbRootDrive;
        }

    }
}

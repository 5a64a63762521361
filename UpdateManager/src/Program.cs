/*
 * Installs a software package under an administrator account. CTM1800Updater takes a package file
 * name, an admin password and a repair flag, copies the package into place unless repairing, stops
 * the service, and starts msiexec or the .exe through RunAs. RunAs wraps CreateProcessWithLogonW
 * and turns a failed start into the Win32 error code. Each step is written to D:\UpdateLog.txt
 * with a flush after every line. Any exception ends the run with a message box.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading;
using System.IO;
using Microsoft.Win32;

namespace TM1800SW
{
    /// <summary>
    /// Starts a command line under other credentials. Of its flag constants, only
    /// LOGON_WITH_PROFILE and NORMAL_PRIORITY_CLASS are passed.
    /// </summary>
    class RunAs
    {
        const int LOGON_WITH_PROFILE = 1;
        const int LOGON_NETCREDENTIALS_ONLY = 2;
        const int CREATE_SUSPENDED = 0x4;
        const int CREATE_NEW_CONSOLE = 0x00000010;
        const int CREATE_NEW_PROCESS_GROUP = 0x00000200;
        const int CREATE_SEPARATE_WOW_VDM = 0x00000800;
        const int CREATE_UNICODE_ENVIRONMENT = 0x00000400;
        const int CREATE_DEFAULT_ERROR_MODE = 0x04000000;
        const int NORMAL_PRIORITY_CLASS = 0x0020;
        const int IDLE_PRIORITY_CLASS = 0x0040;
        const int HIGH_PRIORITY_CLASS = 0x0080;
        const int REALTIME_PRIORITY_CLASS = 0x0100;
        const int BELOW_NORMAL_PRIORITY_CLASS = 0x4000;
        const int ABOVE_NORMAL_PRIORITY_CLASS = 0x8000;
        const int STARTF_USESHOWWINDOW = 0x00000000;
        const int STARTF_USESIZE = 0x00000002;
        const int STARTF_USEPOSITION = 0x00000004;
        const int STARTF_USECOUNTCHARS = 0x00000008;
        const int STARTF_USEFILLATTRIBUTE = 0x00000010;
        const int STARTF_FORCEONFEEDBACK = 0x00000040;
        const int STARTF_FORCEOFFFEEDBACK = 0x00000080;
        const int STARTF_USESTDHANDLES = 0x00000100;
        const int STARTF_USEHOTKEY = 0x00000200;

        /// <summary>
        /// Mirrors the Win32 structure in declared order; the process and thread handles it returns
        /// must be closed by the caller.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct PROCESS_INFORMATION
        {
            internal IntPtr hProcess;
            internal IntPtr hThread;
            internal int dwProcessId;
            internal int dwThreadId;
        }

        /// <summary>
        /// CharSet.Auto with LPTStr marshals the strings to match the wide entry point. Apart from
        /// cb it is left zeroed, so the child gets default startup settings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct STARTUPINFO
        {
            internal Int32 cb;
            [MarshalAs(UnmanagedType.LPTStr)]
            internal string lpReserved;
            [MarshalAs(UnmanagedType.LPTStr)]
            internal string lpDesktop;
            [MarshalAs(UnmanagedType.LPTStr)]
            internal string lpTitle;
            internal int dwX;
            internal int dwY;
            internal int dwXSize;
            internal int dwYSize;
            internal int dwXCountChars;
            internal int dwYCountChars;
            internal int dwFillAttribute;
            internal int dwFlags;
            internal short wShowWindow;
            internal short cbReserved2;
            internal IntPtr lpReserved2;
            internal IntPtr hStdInput;
            internal IntPtr hStdOutput;
            internal IntPtr hStdError;
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a start failed. The command line
        /// is a StringBuilder because the wide CreateProcess functions may write into that buffer.
        /// With applicationName null, the program is taken from the first token of the command
        /// line.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        static internal extern bool CreateProcessWithLogonW(
            String lpszUsername,
            String lpszDomain,
            String lpszPassword,
            int dwLogonFlags,
            String applicationName,
            System.Text.StringBuilder commandLine,
            int creationFlags,
            IntPtr environment,
            String currentDirectory,
            ref STARTUPINFO sui,
            out PROCESS_INFORMATION processInfo);
        [DllImport("kernel32")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Returns the new process id, or 0 if the start failed. Only the id is kept, so both
        /// handles are closed at once. On failure no other call is made, which leaves the last
        /// error for the callers to read.
        /// </summary>
        public static int StartProcessAsUser(
            String szName,
            String szDomain,
            String szPassword,
            String szCommandLine,
            String szWorkDir)
        {
            PROCESS_INFORMATION processInfo;
            STARTUPINFO sInfo = new STARTUPINFO();
            // Win32 requires cb to hold the structure's size.
            sInfo.cb = Marshal.SizeOf(sInfo);
            System.Text.StringBuilder szArguments = new System.Text.StringBuilder();
            int processId = 0;

            szArguments.Append(szCommandLine);
            bool result = CreateProcessWithLogonW(szName, szDomain,
                                                  szPassword, LOGON_WITH_PROFILE,
                                                  null, szArguments,
                                                  NORMAL_PRIORITY_CLASS, IntPtr.Zero,
                                                  szWorkDir, ref sInfo, out processInfo);
            if (result == true)
            {
                processId = processInfo.dwProcessId;
                CloseHandle(processInfo.hProcess);
                CloseHandle(processInfo.hThread);
            }
            return processId;
        }

        /// <summary>
        /// Reopens the process by id and blocks until it exits, then returns 0 whatever the child's
        /// exit code; a failed start returns the Win32 error.
        /// </summary>
        public static int StartProcessAndWait( String szName,
            String szDomain, String szPassword,
            String szCommandLine, String szWorkDir )
        {
            int processId = StartProcessAsUser(szName, szDomain, szPassword,
                                               szCommandLine, szWorkDir);
            if (processId != 0)
            {
                Process curProcess = Process.GetProcessById(processId);
                curProcess.WaitForExit();
                return 0;
            }
            else
            {
                return Marshal.GetLastWin32Error();
            }
        }
        /// <summary>
        /// Returns 0 as soon as the process has started, without waiting, so the updater can finish
        /// while the started process keeps running.
        /// </summary>
        public static int StartProcessAndExit(String szName,
            String szDomain, String szPassword,
            String szCommandLine, String szWorkDir)
        {
            int processId = StartProcessAsUser(szName, szDomain, szPassword,
                                               szCommandLine, szWorkDir);
            if (processId != 0)
            {
                return 0;
            }
            else
            {
                return Marshal.GetLastWin32Error();
            }
        }
    }


    /// <summary>
    /// All of the work runs inside the constructor, so an instance is only a carrier for the
    /// arguments and the log writer.
    /// </summary>
    class CTM1800Updater
    {
        private string m_strMsipFileName;
        private string m_strAdminPwd;
        private bool m_bDoRepair;

        [STAThread]
        static void Main(string[] args)
        {
            // The object is discarded; its constructor has already done the update by the time it
            // returns.
            new CTM1800Updater(args);

        }
        /// <summary>
        /// Set to null by CloseLogFile, so every write below checks it first.
        /// </summary>
        public StreamWriter m_streamWriter = null;

        public CTM1800Updater(string[] args)
        {
            try
            {
                OpenLogFile();
                if (m_streamWriter != null)
                {
                    m_streamWriter.WriteLine("CTM1800Updater starting");
                    m_streamWriter.Flush();
                }

                // Exactly three arguments are required: the package file name, the admin password
                // and the repair flag. For example, one argument logs "Illegal argument length: 1"
                // and stops.
                if (args.Length != 3)
                {
                    if (m_streamWriter != null)
                    {
                        m_streamWriter.WriteLine("Illegal argument length: " + Convert.ToString(args.Length));
                        m_streamWriter.Flush();
                    }
                    CloseLogFile();
                    return;
                }

                // store the arguments in member variables
                m_strMsipFileName = args[0];
                m_strAdminPwd = args[1];
                // Only the exact string "R" selects a repair; any other third argument means a
                // normal install.
                m_bDoRepair = args[2] == "R";

                // attempt to copy msip file to D:\ on package
                if (!m_bDoRepair)
                {
                    if (m_streamWriter != null)
                    {
                        m_streamWriter.WriteLine("Copying the installation file.");
                        m_streamWriter.Flush();
                    }

                    Console.WriteLine("Copying the installation file.");
                    CopyMsipToDestinationPath();
                }

                // attempt to stop TM1800 Service on package
                Console.WriteLine("Stopping the TM1800 service.");
                if (m_streamWriter != null)
                {
                    m_streamWriter.WriteLine("Stopping the TM1800 service.");
                    m_streamWriter.Flush();
                }
                // Each step throws to the catch below on failure, so the installation is only
                // started after the copy and the service stop have succeeded.
                StopTM1800Service();

                // launch TM1800 installation as administrator.
                Console.WriteLine("Starting installation process.");
                if (m_streamWriter != null)
                {
                    m_streamWriter.WriteLine("Starting installation process.");
                    m_streamWriter.Flush();
                }
                RunTM1800Installation();
                CloseLogFile();
            }
            catch (Exception e)
            {
                if (m_streamWriter != null)
                {
                    m_streamWriter.WriteLine("Exception: " + e.Message + (e.InnerException != null ? " Inner exception: " + e.InnerException.Message : ""));
                    m_streamWriter.Flush();
                }
                ShowGenericErrMsg(e.Message + (e.InnerException != null ? "\n\nInner exception: " + e.InnerException.Message : ""));
                CloseLogFile();
            }

        }

        private void OpenLogFile()
        {
            // Opens in append mode, so each run adds to the log of earlier runs. The text is ASCII
            // with a 2000-character buffer, which is why every write is flushed.
            m_streamWriter = new StreamWriter("D:\\UpdateLog.txt", true, Encoding.ASCII, 2000);
        }

        private void CloseLogFile()
        {
            if (m_streamWriter != null)
            {
                m_streamWriter.Close();
                m_streamWriter = null;
            }
        }

        private void ShowGenericErrMsg(string extraMsg)
        {
            string msg = "Something went wrong.";
            if (extraMsg.Equals("") || extraMsg == null)
                msg += "\n\n";
            else
                msg += "\n\nError message:\n\n" + extraMsg;
            msg += "\n\nPlease restart TM1800.";
            MessageBox.Show(msg, "TM1800 Software updater");

        }

        // retry the copy if it fails.

        private void CopyMsipToDestinationPath()
        {
            string strSource;
            string strDest;

            int retryCount = 10;
            do
            {
                retryCount--;
                try
                {
                    // Plain concatenation, so both path constants must end with a separator.
                    strSource = Consts.MSIP_SOURCE_PATH + m_strMsipFileName;
                    strDest = Consts.MSIP_DESTINATION_PATH + m_strMsipFileName;

                    if (m_streamWriter != null)
                    {
                        m_streamWriter.WriteLine("Starting copy from " + strSource + " to " + strDest);
                        m_streamWriter.Flush();
                    }
                    // Overwrites any existing file. Setting the attributes to Normal clears
                    // read-only and similar flags that the copied file may carry over.
                    File.Copy(strSource, strDest, true);
                    File.SetAttributes(strDest, FileAttributes.Normal);
                    // Success ends the loop.
                    retryCount = 0;
                }
                catch (Exception e)
                {
                    if (m_streamWriter != null)
                    {
                        m_streamWriter.WriteLine("Exception: Could not copy installation file to TM1800.");
                        m_streamWriter.Flush();
                    }

                    if (retryCount == 0)
                    {
                        throw new Exception("Exception: failed to copy installation file to TM1800", e);
                    }
                    else // Sleep one second before retrying
                        System.Threading.Thread.Sleep(new TimeSpan(0, 0, 1));
                }
            } while (retryCount > 0);
        }

        /// <summary>
        /// Makes up to five attempts. The first two (retryCount 4 and 3) ask the service to stop
        /// and wait 5 s. From the third (retryCount 2) on, the polite stop is skipped and the
        /// process is killed directly. A failure on the fifth attempt throws.
        /// </summary>
        private void StopTM1800Service()
        {
            int retryCount = 5;

            do
            {
                retryCount--;
                try
                {
                    // does TM1800 service exist?
                    ServiceController c = new ServiceController(
                                    Consts.TM1800SERVICE_NAME,
                                    Environment.MachineName);
                    // A service that is already stopped needs nothing, and the loop ends.
                    if (!c.Status.Equals(ServiceControllerStatus.Stopped))
                    {
                        if (retryCount > 2)
                        {
                            // if it is running, try to shut down.
                            Console.WriteLine("TM1800 service is running, will try to stop it.");

                            c.Stop();
                            Console.WriteLine("Stop command sent, will wait for status change.");
                            if (m_streamWriter != null)
                            {
                                m_streamWriter.WriteLine(
                                    "StopTM1800Service: Stop command sent, will wait for status change.");
                                m_streamWriter.Flush();
                            }
                            // WaitForStatus throws a timeout exception if the service is not
                            // stopped within 5 s, which sends control to the retry path.
                            c.WaitForStatus(ServiceControllerStatus.Stopped,
                                new TimeSpan(0, 0, 5));
                            Console.WriteLine("Have waited, will check if service really is stopped.");
                        }

                        // check if not nice stop helped.
                        if (c.Status != ServiceControllerStatus.Stopped || retryCount <= 2)
                        {
                            Console.WriteLine("Service is not stopped, will try to kill it.");
                            if (m_streamWriter != null)
                            {
                                m_streamWriter.WriteLine(
                                    "StopTM1800Service: Service is not stopped, will try to kill it.");
                                m_streamWriter.Flush();
                            }
                            // kill process if nice stop fails.
                            Process[] ps = Process.GetProcessesByName(Consts.TM1800SERVICE_NAME);
                            if (ps.Length == 1)
                            {
                                ps[0].Kill();
                            }
                        }
                        else
                        {
                            Console.WriteLine("Service has been stopped in a nice way.");
                            if (m_streamWriter != null)
                            {
                                m_streamWriter.WriteLine(
                                    "StopTM1800Service: Service has been stopped in a nice way.");
                                m_streamWriter.Flush();
                            }
                        }
                    }
                    // Reached after a stop, a kill attempt or an already stopped service. No
                    // attempt is made to check the state again afterwards.
                    retryCount = 0;
                }
                catch (Exception e)
                {
                    // retryCount reaches 0 only on the fifth attempt, so only that failure is
                    // rethrown.
                    if (retryCount <= 0)
                    {
                        throw new Exception("Could not stop TM1800 Service.", e);
                    }
                    else
                    {
                        if (m_streamWriter != null)
                        {
                            m_streamWriter.WriteLine(
                                "StopTM1800Service: Could not stop TM1800 Service, retry operation.");
                            m_streamWriter.Flush();
                        }
                        System.Threading.Thread.Sleep(new TimeSpan(0, 0, 1)); // Sleep one second before retrying
                    }
                }
            } while (retryCount > 0);

        }

        #region RunTM1800Installation

        /// <summary>
        /// Builds the installer command line and starts it under the admin account without waiting
        /// for it to finish.
        /// </summary>
        private void RunTM1800Installation()
        {
            StringBuilder sb;

            // build installtion command line.
            try
            {
                sb = new StringBuilder();
                // For example, "TM1800 SW 2.0.msi" without repair gives: msiexec /i
                // "<destination>TM1800 SW 2.0.msi" /qb+! /L*V D:\TM1800InstallLog.txt.
                if (!m_strMsipFileName.EndsWith(".exe"))
                {
                    Console.WriteLine("Building installation command line...");
                    sb.Append("msiexec /");
                    // A .msp file is applied as a patch (/p); anything else that is not an .exe is
                    // installed with /i.
                    sb.Append(m_strMsipFileName.EndsWith(".msp") ? 'p' : 'i');
                    sb.Append(" \"" + Consts.MSIP_DESTINATION_PATH);
                    sb.Append(m_strMsipFileName);
                    sb.Append("\"");
                    if (m_bDoRepair)
                    {
                        // REINSTALL=ALL tells msiexec to reinstall every feature of the already
                        // installed product.
                        sb.Append(" REINSTALL=ALL");
                    }
                    // /qb+! shows basic progress UI, a final dialog and no cancel button; /L*V
                    // writes a verbose log of everything.
                    sb.Append(" /qb+! /L*V D:\\TM1800InstallLog.txt");
                }
                else
                {
                    // An .exe is started directly with no arguments, so the repair flag has no
                    // effect on it.
                    sb.Append("\"" + Consts.MSIP_DESTINATION_PATH);
                    sb.Append(m_strMsipFileName);
                    sb.Append("\"");
                }
            }
            catch (Exception e)
            {
                throw new Exception("Error building installation commandline.", e);
            }



            // run installation in new process.
            try
            {
                Console.WriteLine("Starting the actual installation...");
                // Runs in the destination folder under the admin account; a non-zero result is the
                // Win32 error from the failed start.
                int error = RunAs.StartProcessAndExit(Consts.ADMIN_USER_NAME, Consts.DOMAIN,
                                            m_strAdminPwd, sb.ToString(),
                                            Consts.MSIP_DESTINATION_PATH);
                if (error != 0)
                {
                    throw new Exception("The installation could not be started, error " + error);
                }

            }
            catch (Exception e)
            {
                // Also wraps the exception thrown just above, so the message box shows this text
                // with the start error as inner message.
                throw new Exception("Error running the actual installation", e);
            }
        }
 
        #endregion

    }
}

/*
 * Starts a TCP server process from command-line options. Main builds a RemoteServer, whose
 * constructor parses switches into the port, driver name, IP address and trace level fields and
 * then sets the logger level. RunServer hands those fields to a TcpServer wrapping a new
 * DriverServer. Any switch not given leaves its field at its initializer.
 */
using System;
using System.Diagnostics;

namespace RemoteCommunication {
    public class RemoteServer {
        /// <summary>
        /// Never set unless /LOG is given, so it then keeps the enum default TraceLevel.Off (value
        /// 0) when the logger level is set.
        /// </summary>
        TraceLevel traceLevel;
        [STAThread]
        static void Main(string[] args) {

            RemoteServer s = new RemoteServer(args);
            s.RunServer();

        }
        int port = 6000;
        string driverName = @"\\.\Amadspdriver0";

        string ipAddress = "";

        RemoteServer() { }
        public RemoteServer(string[] args) {
            try {
                // If parsing throws, for example on a non-numeric port, the constructor returns
                // before the log level is set. Fields assigned before the failing argument keep
                // their new values, and Main still calls RunServer.
                ParseCommandLine(args);
            } catch(Exception) {
                // can catch here without logging, since log file not open yet
                Console.WriteLine("Errors in command line");
                return;
            }

            try {
                DebugUtility.Logger.SetLogLevel(traceLevel);
                DebugUtility.Logger.Write(TraceLevel.Info,
                    "port: {0} driver: {1} traceLevel: {2} ipAddress: {3}",
                    this.port,
                    driverName, traceLevel.ToString(), ipAddress);
            } catch(Exception) {
                // write to console so message will appear anyway
                Console.WriteLine("Errors calling Logger");
                // do not want this to break operations, log will just not work
            }
        }

        void RunServer() {
            DebugUtility.Logger.Write(
                TraceLevel.Verbose,
                DebugUtility.Logger.LogCategory.ENTRY);

            TcpServer tcps;
            // With no IP address the server is built from the port and driver name; with one, the
            // driver name is not passed at all.
            if(ipAddress == "")
                tcps = new TcpServer(new DriverServer(), port, driverName);
            else
                tcps = new TcpServer(new DriverServer(), port, ipAddress, port);
            Console.WriteLine("Starting up RemoteServer on port: {0}", port);

            try {
                tcps.Start();
            } catch(Exception e) {
                DebugUtility.Logger.Write(
                    TraceLevel.Error,
                    "Starting RemoteServer failed with error:\n"
                    + e.Message);
                DebugUtility.Logger.WriteException(TraceLevel.Error, e);
            } finally {
                // The finally block runs whether Start returns or throws, so Stop is called in
                // both cases.
                DebugUtility.Logger.Write(
                    TraceLevel.Info,
                    "Stopping RemoteServer");
                tcps.Stop();
            }

            DebugUtility.Logger.Write(
                TraceLevel.Verbose,
                DebugUtility.Logger.LogCategory.EXIT);
        }

        /// <summary>
        /// A switch either carries its value, as in /p6001, or stands bare with the value as the
        /// next argument, as in /p then 6001. Only the test is upper-cased, so switches match in
        /// any case while values keep their own.
        /// </summary>
        void ParseCommandLine(string[] args) {

            bool portNumberSpecified = false;
            bool logLevelSpecified = false;
            bool driverNameSpecified = false;
            bool ipAddressSpecified = false;
            foreach(string arg in args) {
                if(arg.ToUpper().StartsWith("/IP")) {
                    if(arg.Length == 3)
                        ipAddressSpecified = true;
                    else
                        ipAddress = arg.Substring(3, arg.Length - 3);
                    continue;
                }
                if(arg.ToUpper().StartsWith("/LOG")) {
                    if(arg.Length == 4)
                        logLevelSpecified = true;
                    else
                        traceLevel = (TraceLevel)int.Parse(arg.Substring(
                            4,
                            arg.Length - 4));
                    continue;
                }
                if(arg.ToUpper().StartsWith("/P")) {
                    if(arg.Length == 2)
                        portNumberSpecified = true;
                    else
                        port = int.Parse(arg.Substring(2, arg.Length - 2));
                    continue;
                }
                if(arg.ToUpper().StartsWith("/D")) {
                    if(arg.Length == 2)
                        driverNameSpecified = true;
                    else
                        driverName = arg.Substring(2, arg.Length - 2);
                    continue;
                }

                // value given as a separate argument after its switch
                if(logLevelSpecified) {
                    // Pending bare switches are filled in the fixed order log, port, driver, IP,
                    // not the order given. So /P /LOG 3 4 sets the trace level to 3 and the port
                    // to 4. An argument with no pending switch is ignored.
                    traceLevel = (TraceLevel)int.Parse(arg);
                    logLevelSpecified = false;
                    continue;
                }
                if(portNumberSpecified) {
                    port = int.Parse(arg);
                    portNumberSpecified = false;
                    continue;
                }
                if(driverNameSpecified) {
                    driverName = arg;
                    driverNameSpecified = false;
                    continue;
                }
                if(ipAddressSpecified) {
                    ipAddress = arg;
                    ipAddressSpecified = false;
                    continue;
                }
            }
        }
    }
}

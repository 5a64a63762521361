/*
 * Static trace logger that drops any message whose level is above a global TraceLevel and adds the
 * calling class and method, taken from the stack, to each one it keeps. Each line goes to every
 * listener in the process-wide Trace.Listeners collection, stamped with the time and the thread
 * id. The first write lazily registers a numbered log file and the console as listeners. The level
 * starts at Off, so SetLogLevel must be called before Error, Warning, Info or Verbose calls
 * produce output. Public writes run under one shared lock, and WriteException also prints the
 * frames of an exception's stack trace.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;

namespace DebugUtility
{
    public class Logger
    {
        private const string  EXIT_SIGN = " --";
        private const string  ENTRY_SIGN = " ++";

        private static FileStream fileStream = null;
        private static TextWriter consoleTextWriter = null;
        /// <summary>
        /// Shared by every call and overwritten each time. The public writes only touch it inside
        /// the lock on syncObject, including through GetMethodName.
        /// </summary>
        private static StackTrace stackTrace = null;
        private static TraceLevel traceLevel = TraceLevel.Off;
        private static readonly object syncObject = new object();

        public enum LogCategory { ENTRY, EXIT };

        public Logger()
        {
        }

        /// <summary>
        /// Picks the first unused index, so if log_0.log and log_1.log already exist, i ends at 2
        /// and the file is logs\log_2.log under the current directory.
        /// </summary>
        private static void AddLogFile()
        {
            string extension = ".log";
            // Builds the folder with backslash separators rather than Path.Combine.
            string logPath = Directory.GetCurrentDirectory() + "\\logs\\";

            if (!Directory.Exists(logPath))
            {
                Directory.CreateDirectory(logPath);
            }

            string fileName = "log_";

            logPath = Path.Combine(logPath, fileName);
            int i = 0;
            while (File.Exists(logPath + i.ToString() + extension))
            {
                i++;
            }
            logPath += i.ToString() + extension;

            fileStream = new FileStream(logPath, FileMode.Create, FileAccess.Write, FileShare.Write);

            TextWriterTraceListener streamListener = new TextWriterTraceListener(fileStream);
            // The listener goes into the global Trace.Listeners, so other Trace output in the
            // process also reaches this file.
            Trace.Listeners.Add(streamListener);
        }

        private static void AddConsoleOutput()
        {
            consoleTextWriter = Console.Out;
            TextWriterTraceListener consoleListener = new TextWriterTraceListener(consoleTextWriter);
            Trace.Listeners.Add(consoleListener);
        }

        /// <summary>
        /// Both null checks start true once per process, which registers the file and console
        /// listeners before the first line is written. The fields then stay set.
        /// </summary>
        private static void Write(string message)
        {
            if (fileStream == null)
            {
                AddLogFile();
            }

            if (consoleTextWriter == null)
            {
                AddConsoleOutput();
            }

            DateTime currentTime = System.DateTime.Now;
            // Parts are not zero-padded, so 09:05:03.007 prints as 9:5:3:7.
            String time = "" + currentTime.Hour + ":" + currentTime.Minute + ":" + currentTime.Second + ":" + currentTime.Millisecond;

            String threadId = AppDomain.GetCurrentThreadId().ToString();

            // Writes to every registered listener, including any added elsewhere, and flushes each
            // one so lines are on disk or screen right away.
            foreach (TraceListener listener in Trace.Listeners)
            {
                listener.WriteLine(time + " T: " + threadId + " " + message);
                listener.Flush();
            }
        }

        private static void Write(string format, params object[] args)
        {
            string message = string.Format(format, args);
            Write(message);
        }

        public static void Write(TraceLevel level, string message)
        {
            // TraceLevel runs Off=0, Error=1, Warning=2, Info=3, Verbose=4. With Warning set,
            // Error and Warning pass but Info does not.
            if (level <= traceLevel)
            {
                lock (syncObject)
                {
                    stackTrace = new System.Diagnostics.StackTrace();
                    // Frame 0 is this method, so frame 1 is the method that called Logger.Write.
                    String className = stackTrace.GetFrame(1).GetMethod().ReflectedType.FullName;
                    String methodName = stackTrace.GetFrame(1).GetMethod().Name;

                    String header = className + "." + methodName + " - ";
                    
                    if (level == TraceLevel.Error)
                    {
                        // Left-pads the header with '#' to 40 characters so errors stand out. A
                        // header already 40 or more characters long is unchanged.
                        header = header.PadLeft(40, '#');
                    }

                    Write(header + message);
                }
            }
        }

        public static void Write(TraceLevel level, LogCategory category)
        {
            if (level <= traceLevel)
            {
                lock (syncObject)
                {
                    stackTrace = new System.Diagnostics.StackTrace();
                    String className = stackTrace.GetFrame(1).GetMethod().ReflectedType.FullName;
                    String methodName = stackTrace.GetFrame(1).GetMethod().Name;

                    String header = className + "." + methodName + " ";
                    // Any category other than ENTRY or EXIT leaves the header without a sign.
                    switch (category)
                    {
                        case LogCategory.ENTRY:
                            header += ENTRY_SIGN;
                            break;
                        case LogCategory.EXIT:
                            header += EXIT_SIGN;
                            break;
                    }

                    if (level == TraceLevel.Error)
                    {
                        header = header.PadLeft(40, '#');
                    }

                    Write(header);
                }
            }
        }

        public static void Write(TraceLevel level, string format, params object[] args)
        {
            if (level <= traceLevel)
            {
                lock (syncObject)
                {
                    stackTrace = new System.Diagnostics.StackTrace();
                    String className = stackTrace.GetFrame(1).GetMethod().ReflectedType.FullName;
                    String methodName = stackTrace.GetFrame(1).GetMethod().Name;

                    String header = className + "." + methodName + " - ";
                    // string.Format throws if the format refers to more arguments than args holds.
                    string message = string.Format(format, args);
                                        
                    if (level == TraceLevel.Error)
                    {
                        header = header.PadLeft(40, '#');
                    }
                    
                    Write(header + message);
                }
            }
        }
        
        private static string GetMethodName()
        {
            stackTrace = new System.Diagnostics.StackTrace();
            // Frame 2 skips this method and WriteException to reach the method that reported the
            // exception.
            String className = stackTrace.GetFrame(2).GetMethod().ReflectedType.FullName;
            String methodName = stackTrace.GetFrame(2).GetMethod().Name;

            String header = className + "." + methodName + " - ";
            return header;
        }
        
        public static void WriteException(TraceLevel level, Exception ex)
        {
            if (level <= traceLevel)
            {
                lock (syncObject)
                {
                    // Only the exception message is written here, without a caller header.
                    Write(ex.Message);
                    string separator = "".PadRight(10, '#');
                    Write(GetMethodName() + separator + "EXCEPTION" + separator);

                    // Passing true captures file, line and column data for the exception's own
                    // frames.
                    stackTrace = new System.Diagnostics.StackTrace(ex, true);

                    // Prints at most five frames, from index 4 down to the throw site at 0.
                    // Indexes past the end of the trace give null and are skipped.
                    for (int i= 4; i>=0; i--)
                    {
                        StackFrame frame = stackTrace.GetFrame(i);
                        if (frame == null || frame.GetMethod() == null)
                        {
                            continue;
                        }

                        MethodBase method = frame.GetMethod();
                        String className = method.ReflectedType.FullName;
                        String methodName = method.Name;

                        String header = className + "." + methodName + " - ";

                        // Without debug symbols the file is null and the line and column are 0.
                        String file = frame.GetFileName();
                        int line = frame.GetFileLineNumber();
                        int column = frame.GetFileColumnNumber();

                        Write("File: {0}", file);
                        Write("Method: {0}", header);
                        Write("Line: {0}", line);
                        Write("Column: {0}", column);
                        Write(separator);
                    }
                }
            }
        }

        /// <summary>
        /// Not locked, and it only affects calls made after it.
        /// </summary>
        public static void SetLogLevel(TraceLevel level)
        {
            traceLevel = level;
        }
    }
}

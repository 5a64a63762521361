using System.Diagnostics;
using System.IO;
using DebugUtility;
using Xunit;

namespace Tests
{
    public class LoggerTests
    {
        [Fact]
        public void WritesOnlyAtOrUnderTheLevelSetWithEntryAndExitHeaders()
        {
            var output = new StringWriter();
            var listener = new TextWriterTraceListener(output);
            Trace.Listeners.Add(listener);
            try
            {
                Logger.SetLogLevel(TraceLevel.Info);
                Logger.Write(TraceLevel.Verbose, "too detailed");
                Logger.Write(TraceLevel.Info, "shown {0}", 1);
                Logger.Write(TraceLevel.Warning, Logger.LogCategory.ENTRY);
                Logger.Write(TraceLevel.Error, Logger.LogCategory.EXIT);
            }
            finally
            {
                Logger.SetLogLevel(TraceLevel.Off);
                Trace.Listeners.Remove(listener);
            }

            string[] lines = output.ToString().TrimEnd().Split('\n');
            Assert.Equal(3, lines.Length);
            Assert.EndsWith("LoggerTests.WritesOnlyAtOrUnderTheLevelSetWithEntryAndExitHeaders - shown 1", lines[0].TrimEnd());
            Assert.EndsWith("WritesOnlyAtOrUnderTheLevelSetWithEntryAndExitHeaders  ++", lines[1].TrimEnd());
            Assert.EndsWith("WritesOnlyAtOrUnderTheLevelSetWithEntryAndExitHeaders  --", lines[2].TrimEnd());
        }
    }
}

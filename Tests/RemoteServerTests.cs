using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DebugUtility;
using RemoteCommunication;
using Xunit;

namespace Tests
{
    public class RemoteServerTests
    {
        public RemoteServerTests()
        {
            Hmi.Display("None");
        }

        [Fact]
        public void ReadsItsCommandLine()
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            var listener = new TextWriterTraceListener(output);
            Trace.Listeners.Add(listener);
            Console.SetOut(output);
            try
            {
                new RemoteServer(new[] { "/P", "x6001" });
                new RemoteServer(new[] { "/P6001", "/D", "Board1", "/LOG", "3", "/IP127.0.0.1" });
            }
            finally
            {
                Console.SetOut(console);
                Logger.SetLogLevel(TraceLevel.Off);
                Trace.Listeners.Remove(listener);
            }

            Assert.StartsWith("Errors in command line", output.ToString());
            Assert.Contains("port: 6001 driver: Board1 traceLevel: Info ipAddress: 127.0.0.1", output.ToString());
        }

        [Fact]
        public void ServesDriverOrdersOnTheBoard()
        {
            using (new RunningServer(new TcpServer(new DriverServer(), 17001, RunningServer.Board)))
            using (var wire = new WireClient(17001))
            {
                var driver = new DSDriverRemote("127.0.0.1", 17001);
                short[] words = { 11, -2, 3333 };
                short[] read;
                int bytes;
                Assert.True(driver.WriteDspDataMemory(100, 3, 1, words));
                Assert.True(driver.ReadDspDataMemory(100, 3, 1, out read, out bytes));
                Assert.Equal(words, read);

                short[] config, boardConfig;
                var board = new DSDriverLocal(RunningServer.Board);
                board.GetMachineConfig(out boardConfig, out bytes);
                board.Close();
                Assert.True(driver.GetMachineConfig(out config, out bytes));
                Assert.Equal(boardConfig, config);

                short[] message = new short[7];
                Assert.True(driver.GetSyncMessage(ref message, 14));
                Assert.Equal(7, message.Length);

                Assert.True(driver.InitializeHardware());
                Assert.True(driver.ReadDspDataMemory(100, 3, 1, out read, out bytes));
                Assert.Equal(new short[3], read);

                byte status;
                Assert.Equal(250, wire.Confirmation);
                wire.Send(1);
                Assert.Equal(252, wire.Receive(out status)[0]);
                wire.Send(1, AM_CONST.CCGETHWVERSION);
                Assert.Equal(new byte[32], wire.Receive(out status));
                Assert.Equal(1, status);
                wire.Send(1, AM_CONST.IOCTL_AMADSPDRIVER_DSP_RESET);
                Assert.Equal(252, wire.Receive(out status)[0]);
                driver.Close();
            }
        }

        [Fact]
        public void RelaysOrdersToAnotherRemoteServer()
        {
            using (new RunningServer(new TcpServer(new DriverServer(), 17011, RunningServer.Board)))
            using (new RunningServer(new TcpServer(new DriverServer(), 17012, "127.0.0.1", 17011)))
            {
                var sync = new DSDriverRemote("127.0.0.1", 17012);
                var async = new DSDriverRemote("127.0.0.1", 17012);
                short[] read, message = new short[7];
                int bytes;
                Assert.True(sync.WriteDspDataMemory(7, 2, 0, new short[] { 5, 6 }));
                Assert.True(async.GetSyncMessage(ref message, 14));
                Assert.True(sync.ReadDspDataMemory(7, 2, 0, out read, out bytes));
                Assert.Equal(new short[] { 5, 6 }, read);
                sync.Close();
                async.Close();
            }
        }

        [Fact]
        public void ClosesTheRelayConnectionWhenTheHandshakeFails()
        {
            var listener = new TcpListener(IPAddress.Loopback, 17013);
            listener.Start();
            var relay = new DSDriverRemote("127.0.0.1", 17013);
            new Thread(() => relay.InitializeHardware()) { IsBackground = true }.Start();
            using (Socket server = listener.AcceptSocket())
            {
                server.Send(new byte[] { 7, 1, 0, 0, 0, 0, 0, 0, 0, 0 });
                server.ReceiveTimeout = 3000;
                Assert.Equal(0, server.Receive(new byte[10]));
            }
            listener.Stop();
        }

        [Fact]
        public void AcceptsTwoConfirmedClientsAndDropsSilentOnes()
        {
            using (new RunningServer(new TcpServer(new DriverServer(), 17021, RunningServer.Board)))
            using (var first = new WireClient(17021))
            using (var second = new WireClient(17021))
            using (var third = new WireClient(17021))
            {
                Assert.Equal(250, first.Confirmation);
                Assert.Equal(250, second.Confirmation);
                Assert.Equal(0, third.Confirmation);
                Assert.False(first.DroppedWithin(4000));
                Assert.True(first.DroppedWithin(2500));
                Assert.True(second.DroppedWithin(500));
            }
        }

        [Fact]
        public void DropsALoneClientAsHung()
        {
            using (new RunningServer(new TcpServer(new DriverServer(), 17031, RunningServer.Board)))
            using (var lone = new WireClient(17031))
            {
                lone.Send(1);
                lone.Receive(out _);
                Assert.False(lone.DroppedWithin(2000));
                Assert.True(lone.DroppedWithin(2500));
            }
        }

        [Fact]
        public void DropsAClientWhoseFirstPacketIsNotAnOrderOrWhoseWriteIsTooLong()
        {
            using (new RunningServer(new TcpServer(new DriverServer(), 17041, RunningServer.Board)))
            {
                using (var wrong = new WireClient(17041))
                using (var other = new WireClient(17041))
                {
                    wrong.Send(7);
                    Assert.True(wrong.DroppedWithin(1000));
                }
                using (var writer = new WireClient(17041))
                using (var other = new WireClient(17041))
                {
                    other.Send(1);
                    writer.Send(1, AM_CONST.IOCTL_AMADSPDRIVER_DSP_WRITE_DM, new short[4 + 1021]);
                    Assert.True(writer.DroppedWithin(1000));
                }
            }
        }

        [Fact]
        public void AWriteCutShortLeavesTheBoardMemoryAsItWas()
        {
            using (new RunningServer(new TcpServer(new DriverServer(), 17045, RunningServer.Board)))
            using (var wire = new WireClient(17045))
            {
                var board = new DSDriverLocal(RunningServer.Board);
                short[] read;
                int bytes;
                board.WriteDspDataMemory(300, 2, 1, new short[] { 1, 2 });
                // address 300, 2 words, module 1: the first word comes, the second does not
                wire.SendPart(9 + 12 + 8 + 2, AM_CONST.IOCTL_AMADSPDRIVER_DSP_WRITE_DM, 300, 0, 2, 1, 9, 9);
                Thread.Sleep(500);
                board.ReadDspDataMemory(300, 2, 1, out read, out bytes);
                board.Close();
                Assert.Equal(new short[] { 1, 2 }, read);
            }
        }

        [Fact]
        public void FailingOrdersAnswerStatus0()
        {
            using (new RunningServer(new TcpServer(new DriverServer(), 17051, RunningServer.Board)))
            using (new RunningServer(new TcpServer(new DriverServer(), 17052, @"\\.\NoSuchBoard")))
            {
                var board = new DSDriverRemote("127.0.0.1", 17051);
                var noBoard = new DSDriverRemote("127.0.0.1", 17052);
                short[] read;
                int bytes;
                Assert.False(board.ReadDspDataMemory(0, 2, 99, out read, out bytes));
                Assert.Equal(4, bytes);
                Assert.False(noBoard.ReadDspDataMemory(0, 2, 0, out read, out bytes));
                Assert.Equal(4, bytes);
                board.Close();
                noBoard.Close();
            }
        }

        [Fact]
        public void LightsThePanelAndSwitchesItOffAfterTheLastClientWithTheHmiOff()
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                using (new RunningServer(new TcpServer(new DriverServer(), 17061, RunningServer.Board)))
                {
                    using (var first = new WireClient(17061))
                    using (var second = new WireClient(17061))
                    {
                        first.Send(1);
                        second.Send(1);
                        first.Receive(out _);
                        second.Receive(out _);
                        Thread.Sleep(1000);
                    }
                    Thread.Sleep(2000);
                    Assert.DoesNotContain("Panel diodes: 0x0000", output.ToString());
                    Thread.Sleep(2500);
                }
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("Panel diodes: 0x0FFF", output.ToString());
            Assert.EndsWith("Panel diodes: 0x0000", output.ToString().TrimEnd());
        }
    
        [Fact]
        public void ClosesTheHmiWhileAClientIsJoinedAndStartsItAgainAfter()
        {
            Hmi.Display(null);
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/AmzServer") + ":" + path);
            try
            {
                using (new WorkFolder())
                {
                    Directory.CreateDirectory(@"D:/HMI\");
                    using (new RunningServer(new TcpServer(new DriverServer(), 17071, RunningServer.Board)))
                    {
                        Assert.True(Desktop.Shows("AmazonServer", true));
                        using (var first = new WireClient(17071))
                        using (var second = new WireClient(17071))
                        {
                            first.Send(1);
                            second.Send(1);
                            first.Receive(out _);
                            second.Receive(out _);
                            Assert.True(Desktop.Shows("AmazonServer", false));
                            Thread.Sleep(1000);
                        }
                        Assert.True(Desktop.Shows("AmazonServer", true));
                    }
                }
            }
            finally
            {
                Desktop.Close("AmazonServer");
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void ServesClientsWhenTheHmiProgramDoesNotStart()
        {
            Hmi.Display(null);
            using (new WorkFolder())
            {
                Directory.CreateDirectory(@"D:/HMI\");
                using (new RunningServer(new TcpServer(new DriverServer(), 17081, RunningServer.Board)))
                using (var client = new WireClient(17081))
                {
                    client.Send(1);
                    Assert.Equal(252, client.Receive(out _)[0]);
                    Thread.Sleep(500);
                }
            }
        }
    }
}

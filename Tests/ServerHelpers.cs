using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using RemoteCommunication;
using Xunit;

namespace Tests
{
    // A TcpServer started as RemoteServer starts it, on a thread of its own; Stop must end its Start.
    sealed class RunningServer : IDisposable
    {
        public const string Board = @"\\.\Amadspdriver0";
        readonly TcpServer server;
        readonly Thread thread;
        Exception failure;

        public RunningServer(TcpServer tcpserver)
        {
            server = tcpserver;
            thread = new Thread(() => { try { server.Start(); } catch (Exception e) { failure = e; } }) { IsBackground = true };
            thread.Start();
            Thread.Sleep(500);
        }

        public void Dispose()
        {
            server.Stop();
            Assert.True(thread.Join(2000));
            Assert.Null(failure);
        }
    }

    // The HMI setting in HKLM, kept in a registry folder of the tests' own (MONO_REGISTRY_PATH).
    static class Hmi
    {
        static Hmi()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "registry-" + Guid.NewGuid().ToString("N")));
        }

        public static void Display(string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Welvovio\TM1800"))
            {
                if (value == null)
                    key.DeleteValue("Display", false);
                else
                    key.SetValue("Display", value);
            }
        }
    }

    // The windows on the display, seen through RemoteServer's User32.
    static class Desktop
    {
        // whether a window with this caption is up (or gone) within 15 s
        public static bool Shows(string caption, bool up)
        {
            for (int wait = 0; wait < 15000; wait += 200, Thread.Sleep(200))
                if ((User32.FindWindowByCaption(IntPtr.Zero, caption) != IntPtr.Zero) == up)
                    return true;
            return false;
        }

        public static void Close(string caption)
        {
            User32.SendMessage(User32.FindWindowByCaption(IntPtr.Zero, caption), User32.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
        }
    }

    // A client that speaks the wire protocol byte by byte.
    sealed class WireClient : IDisposable
    {
        readonly TcpClient tcp;
        readonly BinaryReader reader;
        readonly BinaryWriter writer;
        public readonly byte Confirmation;

        public WireClient(int port)
        {
            tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 10000 };
            reader = new BinaryReader(tcp.GetStream());
            writer = new BinaryWriter(tcp.GetStream());
            byte[] confirmation = reader.ReadBytes(10);
            Confirmation = confirmation.Length == 10 ? confirmation[0] : (byte)0;
        }

        // a packet: type, len, maxlen, dummy, then the order (controlCode, inLength, outLength) and its input
        public void Send(byte type, uint controlcode = 0, params short[] input)
        {
            writer.Write(Packet(type, controlcode, input));
        }

        // the first bytes of an order alone, then the connection closes
        public void SendPart(int bytes, uint controlcode, params short[] input)
        {
            writer.Write(Packet(1, controlcode, input), 0, bytes);
            tcp.Close();
        }

        static byte[] Packet(byte type, uint controlcode, short[] input)
        {
            var packet = new BinaryWriter(new MemoryStream());
            packet.Write(type);
            packet.Write((short)(controlcode == 0 ? 0 : 9 + 12 + input.Length * 2));
            packet.Write((short)2069);
            packet.Write(0);
            if (controlcode != 0)
            {
                packet.Write(controlcode);
                packet.Write(input.Length * 2);
                packet.Write(0);
                foreach (short word in input)
                    packet.Write(word);
            }
            return ((MemoryStream)packet.BaseStream).ToArray();
        }

        // the answer: its type, then the status and data of a type-1 answer
        public byte[] Receive(out byte status)
        {
            byte type = reader.ReadByte();
            short len = reader.ReadInt16();
            reader.ReadBytes(6);
            status = type == 1 ? reader.ReadByte() : (byte)0;
            if (type != 1)
                return new[] { type, reader.ReadByte() };
            reader.ReadByte();
            return reader.ReadBytes(reader.ReadInt32());
        }

        // whether the server closes the connection within the time given
        public bool DroppedWithin(int milliseconds)
        {
            tcp.Client.ReceiveTimeout = milliseconds;
            try
            {
                return tcp.Client.Receive(new byte[100]) == 0;
            }
            catch (SocketException e)
            {
                return e.SocketErrorCode != SocketError.TimedOut && e.SocketErrorCode != SocketError.WouldBlock;
            }
        }

        public void Dispose()
        {
            tcp.Close();
        }
    }
}

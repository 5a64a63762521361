using System;
using DebugUtility;
using TraceLevel = System.Diagnostics.TraceLevel;

namespace RemoteCommunication
{
	// DSDriverRemote is the IDriver of a board served by another RemoteServer:
	//		each call is one order to it, sent and answered through a TcpDriverClient.
	public class DSDriverRemote : IDriver
	{
		private const byte STATUS_OK = 0x1;
		private const byte DATA_PACKET = 0x1;
		private const int PACKET_HEADER_LENGTH = 9;		// type, len, maxlen, dummy
		private const int ORDER_HEADER_LENGTH = 12;		// controlCode, inLength, outLength

		private TcpDriverClient client;
		private SyncMessageRequest syncMessageRequest;
		private object syncObject = new object();

		public DSDriverRemote(string ipaddress, int port)
		{
			Logger.Write(TraceLevel.Verbose, Logger.LogCategory.ENTRY);
			client = new TcpDriverClient(ipaddress, port);
			syncMessageRequest = new SyncMessageRequest(this);
			Logger.Write(TraceLevel.Verbose, Logger.LogCategory.EXIT);
		}

		public bool IsOnline()
		{
			return client.Online;
		}

		public bool GetMachineConfig(out short[] machineconfig, out int bytesreturned)
		{
			OutData outdata;
			bool done = Order(AM_CONST.IOCTL_AMADSPDRIVER_GET_MACHINE_CONFIG, null, 0, 0, out outdata);
			machineconfig = Words(outdata);
			bytesreturned = outdata.bytesReturned;
			return done;
		}

		public bool GetSyncMessage(ref short[] messagedata, ushort messagesize)
		{
			OutData outdata;
			if (!Order(AM_CONST.IOCTL_AMADSPDRIVER_GET_MESSAGE, null, 0, messagesize, out outdata))
			{
				return false;
			}
			messagedata = Words(outdata);
			return true;
		}

		public bool GetSyncMessageAsync(ref short[] messagedata, ushort messagesize)
		{
			return syncMessageRequest.Wait(ref messagedata, messagesize);
		}

		public void CancelAsyncMessage()
		{
			client.DisconnectFromServer();
			syncMessageRequest.Cancel();
		}

		public bool ReadDspDataMemory(int memoryaddress, short buffersize, short modulenumber, out short[] readdata, out int bytesreturned)
		{
			OutData outdata;
			bool done = Order(AM_CONST.IOCTL_AMADSPDRIVER_DSP_READ_DM, DSDriverLocal.MemoryOrder(memoryaddress, buffersize, modulenumber, null), DSDriverLocal.MEMORY_ORDER_LENGTH, buffersize * sizeof(short), out outdata);
			readdata = Words(outdata);
			bytesreturned = outdata.bytesReturned;
			return done;
		}

		public bool WriteDspDataMemory(int memoryaddress, short buffersize, short modulenumber, short[] writedata)
		{
			OutData outdata;
			return Order(AM_CONST.IOCTL_AMADSPDRIVER_DSP_WRITE_DM, DSDriverLocal.MemoryOrder(memoryaddress, buffersize, modulenumber, writedata), DSDriverLocal.MEMORY_ORDER_LENGTH + buffersize * sizeof(short), 0, out outdata);
		}

		public bool ReadDspProgramMemory(int memoryaddress, short buffersize, short modulenumber, out short[] readdata)
		{
			OutData outdata;
			bool done = Order(AM_CONST.IOCTL_AMADSPDRIVER_DSP_READ_PM, DSDriverLocal.MemoryOrder(memoryaddress, buffersize, modulenumber, null), DSDriverLocal.MEMORY_ORDER_LENGTH, buffersize * sizeof(short), out outdata);
			readdata = Words(outdata);
			return done;
		}

		public bool WriteProgramMemory(int memoryaddress, short buffersize, short modulenumber, short[] writedata)
		{
			OutData outdata;
			return Order(AM_CONST.IOCTL_AMADSPDRIVER_DSP_WRITE_PM, DSDriverLocal.MemoryOrder(memoryaddress, buffersize, modulenumber, writedata), DSDriverLocal.MEMORY_ORDER_LENGTH + buffersize * sizeof(short), 0, out outdata);
		}

		public bool InitializeHardware()
		{
			OutData outdata;
			return Order(AM_CONST.IOCTL_AMADSPDRIVER_INITIALIZE_HARDWARE, null, 0, 0, out outdata);
		}

		public void Close()
		{
			client.DisconnectFromServer();
		}

		// sends one order as DriverServer reads it and reads its answer, connecting first when not online
		private bool Order(uint controlcode, byte[] memoryorder, int inlength, int outlength, out OutData outdata)
		{
			InData indata = new InData(2048);
			indata.controlCode = controlcode;
			indata.inLength = inlength;
			indata.outLength = outlength;
			if (memoryorder != null)
			{
				indata.byteDataArray = memoryorder;
			}

			DataPacket packet = new DataPacket(2060);
			packet.type = DATA_PACKET;
			packet.len = (short)(PACKET_HEADER_LENGTH + ORDER_HEADER_LENGTH + inlength);	// TcpDriverClient sends len bytes
			packet.maxlen = 2069;
			packet.byteDataArray = StructConverter.StructToByteArray(indata);

			lock (syncObject)
			{
				outdata = new OutData(0);
				return (client.Online || client.ConnectToServer())
					&& client.SendPackage(packet)
					&& client.StartReceive()
					&& client.ReceivePackage(out outdata)
					&& outdata.status == STATUS_OK;
			}
		}

		private static short[] Words(OutData outdata)
		{
			short[] words = new short[outdata.bytesReturned / sizeof(short)];
			Buffer.BlockCopy(outdata.byteDataArray, 0, words, 0, words.Length * sizeof(short));
			return words;
		}
	}
}

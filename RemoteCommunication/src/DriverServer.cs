/*
 * Handles one TCP client connection by turning its request packets into calls on the server's
 * driver objects (DriverS, DriverA) and writing reply packets back on the same stream.
 * OnNewConnection wraps the socket in a stream with a binary reader and writer. OnAcceptConnection
 * sends a CONN_SUCC packet, starts a 5-second timer that drops a client that never sends a data
 * packet, and arms a zero-length async read. Each OnReceiveData call reads a packet type and
 * header, lets ExecuteOrder decode a control code and call the driver, replies with a heartbeat or
 * a data packet, and re-arms the read. Caught errors mostly go through HandleException to
 * server.DropConnection, which leads to OnDropConnection setting disconnectOngoing and closing the
 * socket, streams and timer.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Timers;
using System.IO;

using DebugUtility;

namespace RemoteCommunication
{
	public class DriverServer : TcpServiceProvider
	{
		#region constants
		/// <summary>
		/// Status bytes ExecuteOrder writes into outdata.status from the boolean result of a driver
		/// call.
		/// </summary>
		private const byte STATUS_FAIL = 0x0;
		private const byte STATUS_OK = 0x1;
		#endregion

		#region member fields
		TcpServer server;
		Socket client;
		/// <summary>
		/// Target of the zero-length BeginRead calls; with a count of 0 nothing is stored here, and
		/// packet bytes are read through reader instead.
		/// </summary>
		byte[] buffer;
		NetworkStream stream;
		BinaryReader reader;
		BinaryWriter writer;
		/// <summary>
		/// Set by OnDropConnection; once true, OnReceiveData sends no replies and stops re-arming
		/// the read, which ends the receive loop.
		/// </summary>
		bool disconnectOngoing = false;
		/// <summary>
		/// Stays false until the first type 0x01 packet; until then any other packet type drops the
		/// connection and the timeout timer keeps running.
		/// </summary>
		bool validClient = false;

		private System.Timers.Timer clientTimer;
		#endregion
		
		#region construction
		/// <summary>
		/// Only logs; every connection field is filled in later by OnNewConnection.
		/// </summary>
		public DriverServer()
		{
			Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.ENTRY);
			Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.EXIT);
		}
		#endregion


		#region public override
		public override void OnNewConnection(Socket tcpclient, TcpServer tcpserver)
		{
			Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.ENTRY);
			buffer = new byte[4 * sizeof(byte)];
			client = tcpclient;
			server = tcpserver;
			// ownsSocket is false, so closing the stream leaves the socket open, which is why
			// OnDropConnection closes client separately.
			stream = new NetworkStream(tcpclient, FileAccess.ReadWrite, false);
			reader = new BinaryReader(stream);
			writer = new BinaryWriter(stream);
			Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.EXIT);
		}

		/// <summary>
		/// Returns a new, unconnected instance rather than a copy of this one's fields, so no
		/// socket, stream or flag state is shared.
		/// </summary>
		public override object Clone()
		{
			Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.ENTRY);
			return new DriverServer();
		}

		public override void OnAcceptConnection(AsyncCallback datareadycallback)
		{
			Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.ENTRY);
			// The CONN_SUCC confirmation goes out before the timeout and the first read are set
			// up.
			SendConfirmationToClient((byte)DataPacket.PacketType.CONN_SUCC);


			try
			{
				// 5000 ms; only OnReceiveData (first valid packet) stops it, and OnDropConnection
				// closes it.
				clientTimer = new System.Timers.Timer(5000);
				clientTimer.Elapsed += new ElapsedEventHandler(OnClientTimeout);
				clientTimer.Start();
				// The zero-byte read serves only as a callback trigger with this as state;
				// OnReceiveData then pulls the actual bytes through reader.
				stream.BeginRead(buffer, 0, 0, datareadycallback, this);
			}
			catch (Exception exc)
			{
				Logger.WriteException(System.Diagnostics.TraceLevel.Error, exc);
				this.HandleException(exc);
			}

			Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.EXIT);
		}

		/// <summary>
		/// Runs when the timer elapses before a type 0x01 packet has validated the client.
		/// </summary>
		private void OnClientTimeout(object sender, System.Timers.ElapsedEventArgs e)
		{
			Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.ENTRY);
			Logger.Write(System.Diagnostics.TraceLevel.Info, "dropping client...");
			server.DropConnection(this);
			Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.EXIT);
		}


		public override void OnReceiveData(System.IAsyncResult ar, AsyncCallback datareadycallback)
		{
			Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.ENTRY);
			try
			{
				stream.EndRead(ar);
				OutData outdata = new OutData(2048);

				// Default when no byte is pending after the read completes; 0xfd falls into the
				// drop cases below.
				byte type = 0xfd;
				if (stream.DataAvailable) { type = reader.ReadByte(); }

				// Before validation only 0x01 is accepted; every other type, including 0x00, drops
				// the connection at once.
				if (!validClient && type != 0x01)
				{
					server.DropConnection(this);
					Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.EXIT);
					return;
				}

				switch (type)
				{
					// connection droped
					case 0xfb:
					// 0xfb, 0xfc and 0xfd all mean the connection is gone and drop it without
					// replying.
					case 0xfc:
					case 0xfd:
						server.DropConnection(this);
						break;


					// data to process
					case 0x01:
						// The first data packet validates the client, stops the timeout and tells
						// the server the client has joined.
						if (!validClient)
						{
							Logger.Write(System.Diagnostics.TraceLevel.Info, "client accepted");
							validClient = true;
							clientTimer.Stop();
							server.SignalJoin();
						}
						// Header after the type byte: 2-byte len, 2-byte maxlen and a 4-byte
						// field, 9 bytes in all with the type byte, matching the 9-byte overhead
						// used when sending; maxlen and dummy are read only to advance the stream.
						short len = reader.ReadInt16();
						short maxlen = reader.ReadInt16();
						int dummy = reader.ReadInt32();

						// need more bytes to process this packet
						if (len > 0) { ExecuteOrder(ref outdata); }

						// Reply choice: 0 bytes returned gets a heartbeat, a positive count gets a
						// FROM_SERV data packet, and a disconnect in progress gets nothing; only a
						// negative count reaches the final drop branch.
						if (outdata.bytesReturned == 0 && !disconnectOngoing)
						{
							// send empty dataPacket back to client
							SendConfirmationToClient((byte)DataPacket.PacketType.HEARTBEAT);
						}
						else if (outdata.bytesReturned > 0 && !disconnectOngoing)
						{
							// send our data to client
							SendDataToClient(ref outdata, (byte)DataPacket.PacketType.FROM_SERV);
						}
						else if (disconnectOngoing)
						{
							Logger.Write(System.Diagnostics.TraceLevel.Info, "disconnect ongoing - ignoring client request");
						}
						else
						{
							Logger.Write(System.Diagnostics.TraceLevel.Error, "unknown case - dropping client");
							server.DropConnection(this);
						}
						break;

					// Sends no reply, though the read is still re-armed below.
					case 0x00:
						// no data to process?!
						// do not send anything back
						break;

					// Reached only for a validated client, since the earlier check drops
					// unvalidated ones.
					default:
						Logger.Write(System.Diagnostics.TraceLevel.Error, "received (unknown tcp-string) - sending acknowledge");
						SendConfirmationToClient((byte)DataPacket.PacketType.HEARTBEAT);
						break;
				}
				// Skipped after a drop so no read is started on a closed stream.
				if (!disconnectOngoing)
				{
					stream.BeginRead(buffer, 0, 0, datareadycallback, this);
				}
			}
			// exception-handling
			catch (System.IO.IOException ioex)
			{
				// Both exception branches end in HandleException, which drops the connection.
				Logger.Write(System.Diagnostics.TraceLevel.Warning, "IOException");
				this.HandleException(ioex);
			}
			catch (Exception ex)
			{
				Logger.Write(System.Diagnostics.TraceLevel.Warning, ex.Message);
				this.HandleException(ex);
			}
			Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.EXIT);
		}
		#endregion


		#region private-helper

		/// <summary>
		/// Acts only for HEARTBEAT and CONN_SUCC; any other type is silently ignored.
		/// </summary>
		private void SendConfirmationToClient(byte type)
		{
			Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.ENTRY);
			if (type == (byte)DataPacket.PacketType.HEARTBEAT || type == (byte)DataPacket.PacketType.CONN_SUCC)
			{
				DataPacket packet = new DataPacket(2060);
				packet.type = type;
				// One payload byte, the first byte of the Unicode encoding of the marker string,
				// so 1 + 9 = 10 bytes are written.
				packet.len = 1;
				packet.maxlen = 2069;
				System.Array.Copy(System.Text.Encoding.Unicode.GetBytes("¤"), packet.byteDataArray, packet.len);
				try
				{
					// Writes only the first len + 9 bytes of the serialised packet: the header and
					// the used part of the payload, not the whole buffer.
					writer.Write(StructConverter.StructToByteArray(packet), 0, packet.len + 9 /* 9 bytes = overhead */);
				}
				catch (System.Exception exc)
				{
					Logger.WriteException(System.Diagnostics.TraceLevel.Error, exc);
					this.HandleException(exc);
				}
			}
			Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.EXIT);
		}

		/// <summary>
		/// Acts only for FROM_SERV; any other type is silently ignored.
		/// </summary>
		private void SendDataToClient(ref OutData outdata, byte type)
		{
			Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.ENTRY);
			if (type == (byte)DataPacket.PacketType.FROM_SERV)
			{
				DataPacket packet = new DataPacket(2060);
				packet.type = type;
				// Copies the first bytesReturned + 6 bytes of the serialised OutData; for example
				// 32 bytes returned gives len 38 and a 47-byte write.
				packet.len = (short)(outdata.bytesReturned + 6);
				System.Array.Copy(StructConverter.StructToByteArray(outdata), 0, packet.byteDataArray, 0, packet.len);
				try
				{
					writer.Write(StructConverter.StructToByteArray(packet), 0, packet.len + 9);
				}
				catch (System.Exception exc)
				{
					Logger.WriteException(System.Diagnostics.TraceLevel.Error, exc);
					this.HandleException(exc);
				}
			}
			Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.EXIT);
		}

		/// <summary>
		/// Reads 12 bytes (control code, inLength, outLength), then 8 more (address, size, module)
		/// when inLength &gt; 0, and dispatches on the control code, filling outdata for
		/// OnReceiveData to send.
		/// </summary>
		private void ExecuteOrder(ref OutData outdata)
		{
			Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.ENTRY);
			InData indata = new InData(2048);
			WriteData wd = new WriteData(1020);

			try
			{
				indata.controlCode = reader.ReadUInt32();
				indata.inLength = reader.ReadInt32();
				indata.outLength = reader.ReadInt32();
			}
			catch (System.Exception exc)
			{
				Logger.Write(System.Diagnostics.TraceLevel.Error, "inData leaving...");
				Logger.WriteException(System.Diagnostics.TraceLevel.Error, exc);
				this.HandleException(exc);
			}

			if (indata.inLength > 0)
			{
				try
				{
					wd.memoryAddress = reader.ReadInt32();
					wd.bufferSize = reader.ReadInt16();
					wd.moduleNumber = reader.ReadInt16();
				}
				catch (System.Exception exc)
				{
					Logger.Write(System.Diagnostics.TraceLevel.Error, "writeData leaving...");
					Logger.WriteException(System.Diagnostics.TraceLevel.Error, exc);
					this.HandleException(exc);
				}
			}

			if (indata.controlCode == AM_CONST.IOCTL_AMADSPDRIVER_DSP_WRITE_DM)
			{
				// inLength covers the 8-byte address/size/module header plus 16-bit words; for
				// example inLength 28 gives (28 - 8) / 2 = 10 words.
				int num = (indata.inLength - 8) / 2;
				// Drops the client rather than reading more words than shortDataArray can hold.
				if (num > wd.shortDataArray.Length)
				{
					Logger.Write(System.Diagnostics.TraceLevel.Error, "WRITE_DM length out of range: {0}", indata.inLength.ToString());
					server.DropConnection(this);
					Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.EXIT);
					return;
				}
				try
				{
					for (int r_cnt = 0; r_cnt < num; r_cnt++)
					{
						wd.shortDataArray[r_cnt] = reader.ReadInt16();
					}
				}
				catch (System.Exception exc)
				{
					Logger.Write(System.Diagnostics.TraceLevel.Error, "WRITE_DM leaving...");
					Logger.WriteException(System.Diagnostics.TraceLevel.Error, exc);
					this.HandleException(exc);
					Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.EXIT);
					return;
				}
				outdata.status = server.DriverS.WriteDspDataMemory(wd.memoryAddress, wd.bufferSize, wd.moduleNumber, wd.shortDataArray) ? STATUS_OK : STATUS_FAIL;
				// A write reports only status, so OnReceiveData sends a heartbeat reply because 0
				// bytes are returned.
				outdata.bytesReturned = 0;
			}
			else if (indata.controlCode == AM_CONST.IOCTL_AMADSPDRIVER_DSP_READ_DM)
			{
                // Uses the address, size and module read above; the driver replaces shortDataArray
                // and sets the byte count, and exactly that many bytes are copied.
                outdata.status = server.DriverS.ReadDspDataMemory(wd.memoryAddress, wd.bufferSize, wd.moduleNumber, out wd.shortDataArray, out outdata.bytesReturned) ? STATUS_OK : STATUS_FAIL;
				System.Array.Copy(StructConverter.ShortArrayToByteArray(wd.shortDataArray), 0, outdata.byteDataArray, 0, outdata.bytesReturned);
			}
			else if (indata.controlCode == AM_CONST.IOCTL_AMADSPDRIVER_INITIALIZE_HARDWARE)
			{
				// Sets neither status nor bytesReturned, so the reply depends on how OutData(2048)
				// starts out.
				server.DriverS.InitializeHardware();
			}
			else if (indata.controlCode == AM_CONST.IOCTL_AMADSPDRIVER_GET_MESSAGE)
			{
				bool returnEarly = false;

				// 7 shorts = 14 bytes of sync message.
				ushort memBytes = sizeof(short) * 7;
				short[] retArray = new short[memBytes / 2];

				// Loops until the driver reports a message or the client looks gone; this blocks
				// inside the receive callback, so no further packets from this client are handled
				// meanwhile.
				while (!returnEarly && this.ClientConnected())
				{
					Logger.Write(System.Diagnostics.TraceLevel.Verbose, "waiting for sync message");
					returnEarly = server.DriverA.GetSyncMessageAsync(ref retArray, memBytes);
				}

				// A vanished client cancels the pending driver request before dropping; otherwise
				// all 14 bytes are returned with STATUS_OK.
				if (!ClientConnected())
				{
					server.DriverA.CancelAsyncMessage();
					server.DropConnection(this);
				}
				else if (returnEarly)
				{
					outdata.status = STATUS_OK;
					outdata.bytesReturned = memBytes;
					System.Array.Copy(StructConverter.ShortArrayToByteArray(retArray), outdata.byteDataArray, memBytes);
				}
			}
			else if (indata.controlCode == AM_CONST.IOCTL_AMADSPDRIVER_GET_MACHINE_CONFIG)
			{
				short[] retArray;
				// bytesReturned comes from the driver, while the copy length comes from the array
				// size the driver returned.
				outdata.status = server.DriverS.GetMachineConfig(out retArray, out outdata.bytesReturned) ? STATUS_OK : STATUS_FAIL;
				System.Array.Copy(StructConverter.ShortArrayToByteArray(retArray), 0, outdata.byteDataArray, 0, retArray.Length * 2);
			}
			else if (indata.controlCode == AM_CONST.CCGETHWVERSION)
			{
				//have to send back hw nr -> only zeroes cause of spiwatdog abortion in prototyp-version
				Logger.Write(System.Diagnostics.TraceLevel.Info, "CCGETHWVERSION ignoring order sending zeroes back");
				// 32 zero bytes are returned with STATUS_OK instead of a hardware number.
				byte[] hwnr = new byte[32];
				outdata.status = STATUS_OK;
				outdata.bytesReturned = 32;
				System.Array.Copy(hwnr, 0, outdata.byteDataArray, 0, hwnr.Length);
			}
			else
			{
				// Unknown codes are only logged by name; outdata is left as it was.
				string cname = this.GetControlCodeName(indata.controlCode);
				Logger.Write(System.Diagnostics.TraceLevel.Error, "unknown control code: {0}", cname);
			}
			Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.EXIT);
		}

		/// <summary>
		/// Poll with SelectRead is true when data is pending or the peer has closed; this returns
		/// true only when the socket is not readable and Available is 0, so a pending incoming byte
		/// also yields false.
		/// </summary>
		private bool ClientConnected()
		{
			bool read = false;
			int available = 0;

			try
			{
				read = client.Poll(1, SelectMode.SelectRead);
				available = client.Available;
			}
			catch (System.Exception exc)
			{
				Logger.WriteException(System.Diagnostics.TraceLevel.Error, exc);
				this.HandleException(exc);
				return false;
			}

			if (!read)
			{
				return available == 0;
			}
			return false;
		}

		/// <summary>
		/// Ignores the exception's details and always drops this connection.
		/// </summary>
		private void HandleException(Exception ex)
		{
			Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.ENTRY);
			Logger.Write(System.Diagnostics.TraceLevel.Error, "drop this connection...");
			server.DropConnection(this);
			Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.EXIT);
		}

		#endregion


		#region OnDropConnection()
		/// <summary>
		/// Sets disconnectOngoing first so a running OnReceiveData does not re-arm its read, then
		/// closes and nulls each resource; errors here are only logged, so cleanup stops at the
		/// first failing step.
		/// </summary>
		public override void OnDropConnection()
		{
			Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.ENTRY);
			disconnectOngoing = true;
			try
			{
				if (client != null)
				{
					// RemoteEndPoint is read for the log before the socket is closed.
					Logger.Write(System.Diagnostics.TraceLevel.Info, "closing client: {0}", client.RemoteEndPoint.ToString());
					client.Close();
					client = null;
				}
				if (stream != null)
				{
					stream.Close();
					stream = null;
				}
				if (reader != null)
				{
					reader.Close();
					reader = null;
				}
				if (writer != null)
				{
					writer.Close();
					writer = null;
				}
				if (clientTimer != null)
				{
					clientTimer.Close();
					clientTimer = null;
				}
			}
			catch (System.Exception exc)
			{
				Logger.WriteException(System.Diagnostics.TraceLevel.Error, exc);
			}
			Logger.Write(System.Diagnostics.TraceLevel.Verbose, Logger.LogCategory.EXIT);
		}
		#endregion

		/// <summary>
		/// Maps a known control code to its constant name for logging; anything else becomes
		/// "unknown - " plus the decimal value, for example "unknown - 5".
		/// </summary>
		private string GetControlCodeName(uint controlcode)
		{
			if (controlcode == AM_CONST.IOCTL_AMADSPDRIVER_CALBOX_PRESENT)
				return "IOCTL_AMADSPDRIVER_CALBOX_PRESENT";
			if (controlcode == AM_CONST.IOCTL_AMADSPDRIVER_CALBOX_READ_EEPROM)
				return "IOCTL_AMADSPDRIVER_CALBOX_READ_EEPROM";
			if (controlcode == AM_CONST.IOCTL_AMADSPDRIVER_CALBOX_SET_RANGE)
				return "IOCTL_AMADSPDRIVER_CALBOX_SET_RANGE";
			if (controlcode == AM_CONST.IOCTL_AMADSPDRIVER_CALBOX_WRITE_EEPROM)
				return "IOCTL_AMADSPDRIVER_CALBOX_WRITE_EEPROM";
			if (controlcode == AM_CONST.IOCTL_AMADSPDRIVER_DSP_READ_DM)
				return "IOCTL_AMADSPDRIVER_DSP_READ_DM";
			if (controlcode == AM_CONST.IOCTL_AMADSPDRIVER_DSP_READ_PM)
				return "IOCTL_AMADSPDRIVER_DSP_READ_PM";
			if (controlcode == AM_CONST.IOCTL_AMADSPDRIVER_DSP_RESET)
				return "IOCTL_AMADSPDRIVER_DSP_RESET";
			if (controlcode == AM_CONST.IOCTL_AMADSPDRIVER_DSP_WRITE_DM)
				return "IOCTL_AMADSPDRIVER_DSP_WRITE_DM";
			if (controlcode == AM_CONST.IOCTL_AMADSPDRIVER_DSP_WRITE_PM)
				return "IOCTL_AMADSPDRIVER_DSP_WRITE_PM";
			if (controlcode == AM_CONST.IOCTL_AMADSPDRIVER_GATHER_PERF_DATA)
				return "IOCTL_AMADSPDRIVER_GATHER_PERF_DATA";
			if (controlcode == AM_CONST.IOCTL_AMADSPDRIVER_GET_MACHINE_CONFIG)
				return "IOCTL_AMADSPDRIVER_GET_MACHINE_CONFIG";
			if (controlcode == AM_CONST.IOCTL_AMADSPDRIVER_GET_MESSAGE)
				return "IOCTL_AMADSPDRIVER_GET_MESSAGE";
			if (controlcode == AM_CONST.IOCTL_AMADSPDRIVER_INIT_FPGA)
				return "IOCTL_AMADSPDRIVER_INIT_FPGA";
			if (controlcode == AM_CONST.IOCTL_AMADSPDRIVER_INITIALIZE_HARDWARE)
				return "IOCTL_AMADSPDRIVER_INITIALIZE_HARDWARE";
			if (controlcode == AM_CONST.IOCTL_AMADSPDRIVER_READ_MEASURED_DATA)
				return "IOCTL_AMADSPDRIVER_READ_MEASURED_DATA";
			if (controlcode == AM_CONST.IOCTL_AMADSPDRIVER_READ_PORT)
				return "IOCTL_AMADSPDRIVER_READ_PORT";
			if (controlcode == AM_CONST.IOCTL_AMADSPDRIVER_SET_EVENT)
				return "IOCTL_AMADSPDRIVER_SET_EVENT";
			if (controlcode == AM_CONST.IOCTL_AMADSPDRIVER_WRITE_COMMAND)
				return "IOCTL_AMADSPDRIVER_WRITE_COMMAND";
			if (controlcode == AM_CONST.IOCTL_AMADSPDRIVER_WRITE_CONFIGDATA_TO_FPGA)
				return "IOCTL_AMADSPDRIVER_WRITE_CONFIGDATA_TO_FPGA";
			if (controlcode == AM_CONST.IOCTL_AMADSPDRIVER_WRITE_PORT)
				return "IOCTL_AMADSPDRIVER_WRITE_PORT";
			if (controlcode == AM_CONST.CCGETHWVERSION)
				return "CCGETHWVERSION";

			return "unknown - " + controlcode.ToString();
		}
	}
}

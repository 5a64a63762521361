/*
 * Blocking TCP client built on async stream calls, each followed by a wait on an event.
 * ConnectToServer opens the socket, then waits up to 8 seconds for ConnectCallback to read a
 * 10-byte reply and accept it only if its type is CONN_SUCC. After that, SendPackage writes one
 * marshaled packet and waits up to 8 seconds, while StartReceive blocks until data arrives and
 * ReceivePackage then parses one frame through the shared reader. Every caught error goes through
 * HandleException, which disconnects, so the Online value each call returns is how callers learn
 * of failure.
 */
using System;
using System.Threading;
using DebugUtility;
using TraceLevel = System.Diagnostics.TraceLevel;

namespace RemoteCommunication
{
	public class TcpDriverClient
	{
		private string host;

		private int port;

		private System.Net.Sockets.TcpClient server;

		private System.IO.BinaryReader reader;

		private System.IO.BinaryWriter writer;

		private System.Net.Sockets.NetworkStream stream;

		private AsyncCallback	receiveDataCallback;
		private AsyncCallback	connectDoneCallback;
		private AsyncCallback	sentDataCallback;
		
		/// <summary>
		/// Each event is reset before its async call starts and set by the matching callback, so
		/// the caller's WaitOne returns once that callback has run.
		/// </summary>
		private ManualResetEvent receivedDone;
		private ManualResetEvent connectDone;
		private ManualResetEvent sentDone;

		/// <summary>
		/// Becomes true only in ConnectToServer; DisconnectFromServer clears it, and every handled
		/// error reaches that method through HandleException.
		/// </summary>
		private bool online;
		public bool Online { get { return online; } }

		/// <summary>
		/// Shared by all calls: zero-length reads use it only as a target, and
		/// CopyTcpPacketToBuffer replaces it with a new array sized to each outgoing packet.
		/// </summary>
		private byte[] buffer = new byte[4];

		/// <summary>
		/// Largest payload ReceivePackage accepts in a FROM_SERV frame, and the capacity given to
		/// each OutData.
		/// </summary>
		private const int MaxOutDataLength = 2048;

		public TcpDriverClient(string hostaddress, int portnumber)
		{
			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.ENTRY );
			
			host = hostaddress;
			port = portnumber;
			
			this.receivedDone = new ManualResetEvent( false );
			this.connectDone = new ManualResetEvent( false );
			this.sentDone = new ManualResetEvent( false );

			this.sentDataCallback = new AsyncCallback( this.SentCallback );
			this.receiveDataCallback = new AsyncCallback( this.ReceivedCallback );
			this.connectDoneCallback = new AsyncCallback( this.ConnectCallback);

			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.EXIT );
		}

		/// <summary>
		/// Closes writer, reader and stream in that order on finalization; the TcpClient itself is
		/// closed only by DisconnectFromServer.
		/// </summary>
		~TcpDriverClient()
		{
			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.ENTRY );
			
			if (null != writer)
			{
				writer.Close();
			}
			if (null !=reader)
			{
				reader.Close();
			}
			if (null != stream)
			{
				stream.Close(); 
			}

			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.EXIT );
		}

		// connect to server
		public bool ConnectToServer()
		{
			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.ENTRY );
			
			// create TcpClient object and connect to drvr on specified port
			try 
			{
				// This constructor resolves the host and connects synchronously, so an unreachable
				// server fails here and the method returns false after disconnecting.
				server = new System.Net.Sockets.TcpClient(host, port);

				server.SendTimeout = 5000;
			}
			catch (Exception ex) 
			{
				Logger.WriteException( TraceLevel.Error, ex );
				HandleException(ex);
				return false;
			}
			
			// create network stream on which to read/write
			try 
			{
				stream = server.GetStream();
				// Reader and writer share the one stream with the system default encoding;
				// ConnectCallback and ReceivePackage both read through this reader.
				reader = new System.IO.BinaryReader(stream, System.Text.Encoding.Default);
				writer = new System.IO.BinaryWriter(stream, System.Text.Encoding.Default);
			} 
			catch (Exception ex) 
			{
				Logger.WriteException( TraceLevel.Error, ex );
				HandleException(ex);
				return false;
			}

			// wait on reply
			try 
			{
				this.connectDone.Reset();
				// A zero-length read completes once data arrives without consuming any, so
				// ConnectCallback can read the whole reply through reader.
				stream.BeginRead( buffer, 0, 0, new AsyncCallback(this.ConnectCallback), this ); 
				// If ConnectCallback saw a type other than CONN_SUCC it disconnects instead of
				// signalling, so this wait runs the full 8 seconds and returns false.
				online = connectDone.WaitOne(8000, true);
				if (!online)
				{
					DisconnectFromServer();
				}
			} 
			catch (Exception ex) 
			{
				Logger.WriteException( TraceLevel.Error, ex );
				HandleException(ex);
				online = false;
			}
			
			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.EXIT );
			return online;
		}
		
		public void DisconnectFromServer()
		{
			// Callbacks and the calling thread can both reach this method; a second call finds
			// server null and does nothing.
			lock (this)
			{
				Logger.Write( TraceLevel.Verbose, Logger.LogCategory.ENTRY );
				
				if (server != null)
				{
					Logger.Write(TraceLevel.Info, "disconnect...");
					try 
					{
						server.Close();
						server = null;
					}
					finally
					{
						// Cleared in finally so Online reads false even when Close throws; that
						// exception still propagates and server then stays set.
						online = false;
					}
				}
			}

			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.EXIT );
		}
		
		#region Send/Receive Methods

		public bool SendPackage( DataPacket packet )
		{
			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.ENTRY );
			
			// Must run before BeginWrite because it replaces buffer; only the first packet.len
			// marshaled bytes are sent.
			CopyTcpPacketToBuffer( packet, ref buffer );
			
			// send packet and wait on reply
			try 
			{
				this.sentDone.Reset();
				stream.BeginWrite( buffer, 0, buffer.Length,this.sentDataCallback, this );

				// The timeout is thrown here so the catch below logs it and disconnects like any
				// other send failure, making the method return false.
				if (false == sentDone.WaitOne(8000,true))
				{
					string message = "SendPackage - connection timed out";

					Logger.Write(TraceLevel.Error, "connection timed out");
					throw new System.IO.IOException(message);
				}
			} 
			catch (Exception ex) 
			{
				Logger.WriteException( TraceLevel.Error, ex );
				HandleException(ex);
			}
			
			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.EXIT );
			return this.Online;
		}

		/// <summary>
		/// waits until data is available on the socket
		/// </summary>
		public bool StartReceive()
		{
			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.ENTRY );
			
			this.receivedDone.Reset();

			try 
			{
				// Waits for incoming data without taking any, leaving the whole frame for
				// ReceivePackage; there is no timeout, so only ReceivedCallback ends the wait.
				stream.BeginRead( buffer, 0, 0, this.receiveDataCallback, this );
				receivedDone.WaitOne();
			} 
			catch (ThreadAbortException) 
			{
				// An aborted wait is only logged and does not disconnect, so Online can still be
				// true afterwards.
				Logger.Write(TraceLevel.Warning, "canceled when waiting to receive");

			} 
			catch (Exception ex) 
			{
				Logger.Write(TraceLevel.Error, "error waiting to receive");
				Console.WriteLine(ex.Message);
				Logger.WriteException(TraceLevel.Error, ex);
				HandleException(ex);
			}
			
			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.EXIT );
			return this.Online;
		}

		public bool ReceivePackage( out OutData outdata )
		{
			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.ENTRY );

			DataPacket returnPacket = new DataPacket(2060);
			outdata = new OutData(MaxOutDataLength);

			try
			{
				// The first byte picks the frame layout; both known layouts then carry a 2-byte
				// len, 2-byte maxlen and 4-byte field, read little-endian by BinaryReader.
				returnPacket.type = reader.ReadByte(); 
				switch (returnPacket.type)
				{
					case (byte)DataPacket.PacketType.FROM_SERV:
					{
						// read the received data packet
						returnPacket.len = reader.ReadInt16();
						returnPacket.maxlen = reader.ReadInt16();
						returnPacket.dummy = reader.ReadInt32();

						outdata.status = reader.ReadByte();
						outdata.dummy = reader.ReadByte();
						outdata.bytesReturned = reader.ReadInt32();

						// For example, a bytesReturned of 3000 exceeds 2048 and throws, so the
						// connection drops and status ends as 0 instead of an oversized payload
						// being read.
						if (outdata.bytesReturned < 0 || outdata.bytesReturned > MaxOutDataLength)
						{
							throw new System.IO.IOException("ReceivePackage - invalid data length " + outdata.bytesReturned);
						}

						outdata.byteDataArray = reader.ReadBytes(outdata.bytesReturned);
					}
					break;
					case (byte)DataPacket.PacketType.HEARTBEAT:
					{
						// read the received data packet
						returnPacket.len = reader.ReadInt16();
						returnPacket.maxlen = reader.ReadInt16();
						returnPacket.dummy = reader.ReadInt32();
						returnPacket.byteDataArray = reader.ReadBytes(1); //heartbeat has one char messages		
									
						// A heartbeat is reported as status 1 with bytesReturned 0, and outdata
						// gets no byte data.
						outdata.status = 1;
						outdata.bytesReturned = 0;
					}
					break;
					default:
					{
						Logger.Write(TraceLevel.Error, "unknown packet received...");
						throw new System.IO.IOException("ReceivePackage - unknown packet type " + returnPacket.type);
					}
				}
			}
			catch(Exception ex)
			{
				Logger.WriteException(TraceLevel.Error, ex);
				HandleException(ex);
				// Status 0 marks a failed read; HandleException has already disconnected, so the
				// method returns false as well.
				outdata.status = 0;
			}

			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.EXIT );
			return this.Online;
		}
		#endregion Send/Receive Methods


		#region callback methods
		
		private void ReceivedCallback(IAsyncResult ar)
		{
			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.ENTRY );
			
			try 
			{
				// A disposed stream or IOException here, as after a disconnect, is logged as a
				// cancellation without calling HandleException again; the event is set either way.
				stream.EndRead(ar);
			} 
			catch (ObjectDisposedException) 
			{
				Logger.Write(TraceLevel.Warning, "canceled when reading data from stream");
			}
			catch (System.IO.IOException)
			{
				Logger.Write(TraceLevel.Warning, "thread canceled when reading data from stream");
			}
			catch (Exception ex) 
			{
				Logger.WriteException(TraceLevel.Error, ex);
				HandleException(ex);
			}
			
			receivedDone.Set();
			
			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.EXIT );
		}
		
		private void ConnectCallback(IAsyncResult ar)
		{
			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.ENTRY );
			
			// Defaults to CONN_REQ so any failure before the type byte is read counts as a
			// rejected connection below.
			byte packettype = (byte)DataPacket.PacketType.CONN_REQ;
			try 
			{
				stream.EndRead(ar);
				// Reads the 10-byte reply (type, two 2-byte fields, one 4-byte field, one byte)
				// and keeps only the type.
				packettype = reader.ReadByte();
				reader.ReadInt16();
				reader.ReadInt16();
				reader.ReadInt32();
				reader.ReadByte();
			} 
			catch (Exception ex) 
			{
				Logger.WriteException(TraceLevel.Error, ex);
				HandleException(ex);
			}

			// check returned packet is valid ie right type etc
			// if ok, set connecteddone
			// else disconnect from server
			if (packettype != (byte)DataPacket.PacketType.CONN_SUCC)
			{
				Logger.Write(TraceLevel.Error, "wrong packet type received - disconnect");
				DisconnectFromServer();
			}
			else
			{
				this.connectDone.Set();
			}

			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.EXIT );
		}

		private void SentCallback(IAsyncResult ar)  
		{
			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.ENTRY );
			
			try 
			{
				stream.EndWrite(ar);
			} 
			catch (Exception ex) 
			{
				Logger.WriteException(TraceLevel.Error, ex);
				HandleException(ex);
			}
			
			// Set even after a failed EndWrite so SendPackage stops waiting at once; the
			// disconnect from HandleException makes it return false.
			sentDone.Set();
			
			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.EXIT );
		}

		#endregion callback methods

		#region Helper methods

		// exception handling
		protected void HandleException(Exception ex)
		{
			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.ENTRY );
			
			// Every handled error ends the connection; the exception itself is not inspected.
			DisconnectFromServer();

			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.EXIT );
		}

		private void CopyTcpPacketToBuffer(DataPacket packet, ref byte[] buffer)
		{
			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.ENTRY );
						
			// marshall the object to get the byte array
			byte[] tmpbytarr = StructConverter.StructToByteArray(packet);

			// copy the byte array into a 'channel buffer'
			buffer = new byte[packet.len];

			try 
			{
				// If packet.len exceeds the marshaled size, BlockCopy throws, the connection
				// drops, and buffer stays a zero-filled array of packet.len bytes.
				Buffer.BlockCopy(tmpbytarr, 0, buffer, 0, packet.len);
			} 
			catch (Exception ex) 
			{
				Logger.WriteException(TraceLevel.Error, ex);
				HandleException(ex);
			}

			Logger.Write( TraceLevel.Verbose, Logger.LogCategory.EXIT );
		}
		#endregion Helper methods
	}

}

using System;
using System.Net.Sockets;

namespace RemoteCommunication
{
	// TcpServiceProvider serves one client connection of a TcpServer:
	//		the server clones its provider for each connection it accepts.
	public abstract class TcpServiceProvider : ICloneable
	{
		public abstract object Clone();

		// a client has connected on this socket
		public abstract void OnNewConnection(Socket tcpclient, TcpServer tcpserver);

		// the connection is accepted: start reading, calling back datareadycallback when data comes
		public abstract void OnAcceptConnection(AsyncCallback datareadycallback);

		// data has come
		public abstract void OnReceiveData(IAsyncResult ar, AsyncCallback datareadycallback);

		// the server drops this connection
		public abstract void OnDropConnection();
	}
}

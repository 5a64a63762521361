/*
 * Event data holding one read-only flag, set at construction, marking a new client.
 */
using System;

namespace RemoteCommunication
{
	public class ServerEventArgs : EventArgs
	{
		private bool newClient;
		public bool NewClient { get { return newClient; } }

		public ServerEventArgs(bool newclient)
		{
		    newClient = newclient;
		}
	}
}

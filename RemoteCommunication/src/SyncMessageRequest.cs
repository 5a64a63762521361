using System.Threading;
using System.Threading.Tasks;

namespace RemoteCommunication
{
	// SyncMessageRequest is the open request for a driver's next sync message behind GetSyncMessageAsync:
	//		each call waits a bounded time for it, and a request that got no message stays open for the next call.
	internal class SyncMessageRequest
	{
		private const int WAIT_TIME = 500;

		private IDriver driver;
		private Task<short[]> request = null;
		private object syncObject = new object();

		internal SyncMessageRequest(IDriver idriver)
		{
			driver = idriver;
		}

		internal bool Wait(ref short[] messagedata, ushort messagesize)
		{
			Task<short[]> open;
			lock (syncObject)
			{
				if (request == null)
				{
					request = Task.Run(() => GetSyncMessage(messagesize));
				}
				open = request;
			}

			if (!open.Wait(WAIT_TIME))
			{
				return false;
			}

			lock (syncObject)
			{
				if (request == open)
				{
					request = null;
				}
			}

			if (open.Result == null)
			{
				return false;
			}
			messagedata = open.Result;
			return true;
		}

		// forget the open request, once the driver has ended it
		internal void Cancel()
		{
			lock (syncObject)
			{
				request = null;
			}
		}

		private short[] GetSyncMessage(ushort messagesize)
		{
			short[] messagedata = new short[messagesize / 2];
			if (driver.GetSyncMessage(ref messagedata, messagesize))
			{
				return messagedata;
			}
			// a failed request is a wait with no message too
			Thread.Sleep(WAIT_TIME);
			return null;
		}
	}
}

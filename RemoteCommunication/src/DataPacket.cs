using System.Runtime.InteropServices;

namespace RemoteCommunication
{
	// DataPacket is what goes over the wire: a 9 byte header and the data behind it.
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct DataPacket
	{
		public enum PacketType : byte
		{
			FROM_SERV = 1,		// data from the server
			CONN_REQ = 249,		// nothing received yet
			CONN_SUCC = 250,	// the server has accepted the connection
			HEARTBEAT = 252		// an order done, with nothing to return
		}

		public byte type;
		public short len;
		public short maxlen;
		public int dummy;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 2060)]
		public byte[] byteDataArray;

		public DataPacket(int size)
		{
			type = 0;
			len = 0;
			maxlen = 0;
			dummy = 0;
			byteDataArray = new byte[size];
		}
	}
}

using System.Runtime.InteropServices;

namespace RemoteCommunication
{
	// OutData is the answer to an order: its status and the bytes it returns.
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct OutData
	{
		public byte status;
		public byte dummy;
		public int bytesReturned;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 2048)]
		public byte[] byteDataArray;

		public OutData(int size)
		{
			status = 0;
			dummy = 0;
			bytesReturned = 0;
			byteDataArray = new byte[size];
		}
	}
}

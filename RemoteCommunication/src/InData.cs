using System.Runtime.InteropServices;

namespace RemoteCommunication
{
	// InData is an order: the driver's control code, the lengths of its input and output, and its input.
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct InData
	{
		public uint controlCode;
		public int inLength;
		public int outLength;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 2048)]
		public byte[] byteDataArray;

		public InData(int size)
		{
			controlCode = 0;
			inLength = 0;
			outLength = 0;
			byteDataArray = new byte[size];
		}
	}
}

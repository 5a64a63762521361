using System.Runtime.InteropServices;

namespace RemoteCommunication
{
	// WriteData is the input of a memory order: where, how many words, on which module, and the words to write.
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct WriteData
	{
		public int memoryAddress;
		public short bufferSize;
		public short moduleNumber;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1020)]
		public short[] shortDataArray;

		public WriteData(int size)
		{
			memoryAddress = 0;
			bufferSize = 0;
			moduleNumber = 0;
			shortDataArray = new short[size];
		}
	}
}

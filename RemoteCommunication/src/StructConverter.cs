using System;
using System.Runtime.InteropServices;

namespace RemoteCommunication
{
	public class StructConverter
	{
		// the bytes of a sequential structure, as the wire carries them
		public static byte[] StructToByteArray(object structure)
		{
			int size = Marshal.SizeOf(structure);
			byte[] bytes = new byte[size];
			IntPtr buffer = Marshal.AllocHGlobal(size);
			try
			{
				Marshal.StructureToPtr(structure, buffer, false);
				Marshal.Copy(buffer, bytes, 0, size);
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
			return bytes;
		}

		public static byte[] ShortArrayToByteArray(short[] shorts)
		{
			byte[] bytes = new byte[shorts.Length * sizeof(short)];
			Buffer.BlockCopy(shorts, 0, bytes, 0, bytes.Length);
			return bytes;
		}
	}
}

namespace RemoteCommunication
{
	// IDriver is an abstract interface for DSDriver functions.
	//		The interface exists to provide an object to either a DSDriver,
	//		either locally on the controller, or remotely through TCP/IP.

	public interface IDriver
	{
		// remote DSDriver methods

		// get the machine config
		bool GetMachineConfig (out short[] machineconfig, out int bytesreturned);
				
		// get the sync data - synchronously
		bool GetSyncMessage(ref short[] messagedata, ushort messagesize);

		// getting sync messages asynchronously
		bool GetSyncMessageAsync(ref short[] messagedata, ushort messagesize);
		void CancelAsyncMessage();
		
		// read and write DSP data memory
		bool ReadDspDataMemory(int memoryaddress, short buffersize, short modulenumber, out short[] readdata, out int bytesreturned);
		bool WriteDspDataMemory(int memoryaddress, short buffersize, short modulenumber, short[] writedata);

		// read and write DSP program memory
		bool ReadDspProgramMemory(int memoryaddress, short buffersize, short modulenumber , out short[] readdata);
		bool WriteProgramMemory(int memoryaddress , short buffersize , short modulenumber , short[] writedata);

		// initialize the hardware
		bool InitializeHardware();

		// close the DSDriver
		void Close();		

		bool IsOnline();
	}
}

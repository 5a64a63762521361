using System;
using System.Runtime.InteropServices;

namespace RemoteCommunication
{
   class User32
   {
        internal const uint WM_CLOSE = 0x10;

		/// <param name="ZeroOnly">
		/// The name of the class, NULL allowed
		/// </param>
		/// <param name="lpWindowName">
		/// The apps caption
		/// </param>
		/// <returns>
		/// The apps window handle
		/// </returns>
		[DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true)]
		internal static extern IntPtr FindWindowByCaption(IntPtr ZeroOnly, string lpWindowName);
		
        /// <param name="hWnd">
        /// The Window handle to send the message to
        /// </param>
        /// <param name="Msg">
        /// The windows message to send to
        /// </param>
        /// <param name="wParam">
        /// The dword param passed in spefic to the message
        /// </param>
        /// <param name="lParam">
        /// The lparam passed in specific to the message.
        /// </param>
        [DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
        internal static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
   }
}

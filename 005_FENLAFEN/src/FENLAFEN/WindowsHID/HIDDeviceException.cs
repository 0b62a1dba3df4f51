using System;
using System.Runtime.InteropServices;

namespace FENLAFEN.WindowsHID
{
    /// <summary>
    /// A failed HID call, with the Windows error code of the last failing function in the message.
    /// </summary>
    internal class HIDDeviceException : Exception
    {
        internal HIDDeviceException(string strMessage)
            : base(strMessage)
        {
        }

        internal static HIDDeviceException GenerateWithWinError(string strMessage)
        {
            return new HIDDeviceException(String.Format("{0} (Win32 error 0x{1:X8})", strMessage, Marshal.GetLastWin32Error()));
        }
    }
}

/*
 * P/Invoke declarations for hid.dll that get the HID interface class GUID, read a device's
 * capabilities, exchange feature reports and read its strings. A device handle from CreateFile
 * goes to HidD_GetPreparsedData, and the resulting pointer is passed to HidP_GetCaps. It is then
 * released through HidD_FreePreparsedData, which also sets the caller's variable to IntPtr.Zero.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FENLAFEN.Win32
{
    /// <summary>
    /// Wrapper for API functions provided by hid.dll. Windows only: on other systems every call
    /// throws DllNotFoundException. The string functions take the buffer size in bytes.
    /// </summary>
    internal class Win32HID
    {
        #region API Functions
        /// <summary>
        /// The returned GUID is the interface class to pass to SetupDiGetClassDevs when listing HID
        /// devices.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern void HidD_GetHidGuid(out Guid lpHidGuid);

        /// <summary>
        /// On success the caller owns lpPreparsedData until it is handed to HidD_FreePreparsedData.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetPreparsedData(IntPtr hDevice, out IntPtr lpPreparsedData);

        /// <summary>
        /// Kept private so callers go through the ref wrapper below, which clears their pointer.
        /// </summary>
        [DllImport("hid.dll", EntryPoint = "HidD_FreePreparsedData", SetLastError = true)]
        private static extern bool FreePreparsedData(IntPtr lpPreparsedData);

        /// <summary>
        /// Frees the preparsed data and clears the caller's pointer.
        /// </summary>
        internal static bool HidD_FreePreparsedData(ref IntPtr lpPreparsedData)
        {
            bool isSuccess = FreePreparsedData(lpPreparsedData);
            // The pointer is cleared even when the free fails, so the caller never keeps a freed
            // pointer.
            lpPreparsedData = IntPtr.Zero;
            return isSuccess;
        }

        /// <summary>
        /// Returns HIDP_STATUS_SUCCESS (0x00110000) on success.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern int HidP_GetCaps(IntPtr lpPreparsedData, out HidCaps oCapabilities);

        /// <summary>
        /// Byte 0 of the buffer is the report ID, and the length is the full feature report length,
        /// as DeviceInfo.init passes FeatureReportByteLength.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_SetFeature(IntPtr hDevice, byte[] lpReportBuffer, int nReportBufferLength);

        /// <summary>
        /// The caller sets byte 0 to the report ID to read, and the device's report fills the
        /// buffer.
        /// </summary>
        [DllImport("hid.dll", SetLastError = true)]
        internal static extern bool HidD_GetFeature(IntPtr hDevice, byte[] lpReportBuffer, int nReportBufferLength);

        /// <summary>
        /// A StringBuilder with a capacity of 127 characters is passed with a length of 254.
        /// </summary>
        [DllImport("hid.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool HidD_GetProductString(IntPtr hDevice, StringBuilder lpBuffer, int nBufferLength);

        [DllImport("hid.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool HidD_GetManufacturerString(IntPtr hDevice, StringBuilder lpBuffer, int nBufferLength);

        [DllImport("hid.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool HidD_GetSerialNumberString(IntPtr hDevice, StringBuilder lpBuffer, int nBufferLength);

        [DllImport("hid.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool HidD_GetIndexedString(IntPtr hDevice, int nStringIndex, StringBuilder lpBuffer, int nBufferLength);
        #endregion

        #region Native Structs
        /// <summary>
        /// HIDP_CAPS. Only the three report lengths are read, but the whole native layout is
        /// declared because HidP_GetCaps fills all of it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct HidCaps
        {
            public UInt16 Usage;
            public UInt16 UsagePage;
            public UInt16 InputReportByteLength;
            public UInt16 OutputReportByteLength;
            public UInt16 FeatureReportByteLength;
            /// <summary>
            /// The 17 reserved UInt16 values keep the counts below at the offsets HidP_GetCaps
            /// writes. Changing SizeConst shifts every later field.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)] public UInt16[] Reserved;
            public UInt16 NumberLinkCollectionNodes;
            public UInt16 NumberInputButtonCaps;
            public UInt16 NumberInputValueCaps;
            public UInt16 NumberInputDataIndices;
            public UInt16 NumberOutputButtonCaps;
            public UInt16 NumberOutputValueCaps;
            public UInt16 NumberOutputDataIndices;
            public UInt16 NumberFeatureButtonCaps;
            public UInt16 NumberFeatureValueCaps;
            public UInt16 NumberFeatureDataIndices;
        }
        #endregion
    }
}

using System;
using System.Collections.Generic;
using FENLAFEN.Win32;

namespace FENLAFEN.WindowsHID
{
    /// <summary>
    /// The pad's device information (report 0x1A), read once when the device is opened. Each
    /// sub-index is asked for with a SET of {1A, sub-index}, whose ACK (report 0x01) is read, and
    /// then a GET of report 0x1A. TABLE keeps each answer as the whole feature report
    /// {1A, sub-index, length, data…}; ProductName is the answer to sub-index 1 without its report
    /// ID, so it starts with the 2-byte header {sub-index, length}.
    /// </summary>
    internal class DeviceInfo
    {
        private const byte DEVICE_INFORMATION_REPORT = 0x1A;
        private const byte PRODUCT_NAME_INDEX = 0x01;

        /// <summary>
        /// Product name, serial number and device flags.
        /// </summary>
        private static readonly byte[] INFORMATION_INDEXES = new byte[] { 0x01, 0x02, 0x03 };

        internal byte[] ProductName = new byte[2];
        internal Dictionary<int, byte[]> TABLE = new Dictionary<int, byte[]>();

        /// <summary>
        /// A sub-index the pad does not answer is left out of TABLE; nothing here throws for it.
        /// </summary>
        internal void init(IntPtr hidHandle)
        {
            ProductName = new byte[2];
            TABLE.Clear();

            int reportLength = 64;
            IntPtr lpData = IntPtr.Zero;
            if (Win32HID.HidD_GetPreparsedData(hidHandle, out lpData))
            {
                Win32HID.HidCaps hidCaps;
                if (Win32HID.HidP_GetCaps(lpData, out hidCaps) == 0x00110000 && hidCaps.FeatureReportByteLength > 0)
                {
                    reportLength = hidCaps.FeatureReportByteLength;
                }
                Win32HID.HidD_FreePreparsedData(ref lpData);
            }

            foreach (byte index in INFORMATION_INDEXES)
            {
                byte[] request = new byte[reportLength];
                request[0] = DEVICE_INFORMATION_REPORT;
                request[1] = index;
                if (!Win32HID.HidD_SetFeature(hidHandle, request, request.Length))
                {
                    continue;
                }

                byte[] ack = new byte[reportLength];
                ack[0] = MTPPSCRAConstants.COMMAND_RESPONSE_ACK;
                Win32HID.HidD_GetFeature(hidHandle, ack, ack.Length);

                byte[] report = new byte[reportLength];
                report[0] = DEVICE_INFORMATION_REPORT;
                if (Win32HID.HidD_GetFeature(hidHandle, report, report.Length))
                {
                    TABLE[index] = report;
                }
            }

            if (TABLE.ContainsKey(PRODUCT_NAME_INDEX))
            {
                byte[] report = TABLE[PRODUCT_NAME_INDEX];
                ProductName = new byte[report.Length - 1];
                Array.Copy(report, 1, ProductName, 0, ProductName.Length);
            }
        }
    }
}

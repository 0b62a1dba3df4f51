/*
 * Device class that turns a command array into HID feature report traffic and republishes the base
 * class callbacks as events. SendData reads the first byte as an operation: SET writes a feature
 * report and then reads the reply, and GET reads a feature report into a 64-byte buffer. GET
 * results reach subscribers through FeatureReportReceived. Input reports arrive through
 * InputReportReceived on a separate task, and connection changes arrive through StateChanged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using FENLAFEN;
using FENLAFEN.Win32;

namespace FENLAFEN.WindowsHID
{
    class MTPPHIDDevice : PPHIDDevice
    {

        /// <summary>
        /// Static entry point over the base class's FindDevices.
        /// </summary>
        internal static List<HIDDeviceInformation> GetDevices(UInt16 vid, UInt16[] pidArray) 
        {
            return FindDevices(vid, pidArray);
        }

        /// <summary>
        /// Needs at least two bytes, the operation byte plus a payload of one or more, otherwise it
        /// returns false. Example: { OPERATION_GET, 0x05 } gives payload { 0x05 }, which is resized
        /// to 64 bytes with zeros after it and filled in place by GetFeatureReport. An unknown
        /// operation byte returns false.
        /// </summary>
        internal Boolean SendData(byte[] data)
        {
            Boolean isSuccess = false;

            if (data != null)
            {
                int iDataLength1 = data.Length - 1;
                if (iDataLength1 >= 1)
                {
                    byte byOperation = data[0];

                    // Strip the operation byte.
                    byte[] inputdata = new byte[iDataLength1];
                    Array.Copy(data, 1, inputdata, 0, iDataLength1);

                    if (byOperation == MTPPSCRAConstants.OPERATION_SET)
                    {
                        isSuccess = SetFeatureReport(inputdata);
                        // After a successful SET, a 64-byte GET buffer whose first byte is
                        // COMMAND_RESPONSE_ACK reads the reply; true only when both succeed.
                        byte[] outputBuffer = new byte[64];
                        outputBuffer[0] = MTPPSCRAConstants.COMMAND_RESPONSE_ACK;
                        isSuccess = isSuccess && GetFeatureReport(outputBuffer);
                    }
                    else if (byOperation == MTPPSCRAConstants.OPERATION_GET)
                    {
                        // Array.Resize keeps the payload at the front, so the first payload byte
                        // goes out as the report ID. A payload longer than 64 bytes is cut to 64.
                        Array.Resize<byte>(ref inputdata, (64));
                        isSuccess = GetFeatureReport(inputdata);
                    }
                    else if (byOperation == 0x11)
                    {
                        // Queries the string selected by data[1] into strToken; cases 0 and 1 do
                        // nothing. The text is not used afterwards and isSuccess stays false, so
                        // this branch returns false.
                        if (data.Length >= 2)
                        {
                            StringBuilder strToken = new StringBuilder(64);
                            switch (data[1])
                            {
                                case 0:
                                    break;
                                case 1:
                                    break;
                                case 2:
                                    if (HidD_GetIndexedString(m_hHandle, 6, strToken, 64))
                                    {
                                    }
                                    break;
                                case 3:
                                    if (HidD_GetManufacturerString(m_hHandle, strToken, 64))
                                    {
                                    }
                                    break;
                                case 4:
                                    if (HidD_GetProductString(m_hHandle, strToken, 64))
                                    {
                                    }
                                    break;
                                case 5:
                                    if (HidD_GetSerialNumberString(m_hHandle, strToken, 64))
                                    {
                                    }
                                    break;
                                case 6:
                                    if (HidD_GetIndexedString(m_hHandle, 4, strToken, 64))
                                    {
                                    }
                                    break;
                                case 7:
                                    if (HidD_GetIndexedString(m_hHandle, 5, strToken, 64))
                                    {
                                    }
                                    break;
                            }
                        }
                    }
                }
            }

            return isSuccess;
        }

        internal delegate void ReportHandler(byte[] data);
        internal event ReportHandler FeatureReportReceived;
        internal event ReportHandler InputReportReceived;
        internal delegate void StateHandler(Boolean isConnected);
        internal event StateHandler StateChanged;

        /// <summary>
        /// Runs synchronously on the thread that called GetFeatureReport, so for SendData the
        /// subscriber sees the reply before SendData returns.
        /// </summary>
        protected override void HandleFeatureReportDataReceived(byte[] data)
        {
            if (FeatureReportReceived != null)
            {
                FeatureReportReceived(data);
            }
        }

        protected override void HandleInputReportDataReceived(byte[] data)
        {
            if (InputReportReceived != null)
            {
                // Raised on a separate task so a slow subscriber does not hold up the read loop.
                // The task reads the event again and skips the call if it has become null since.
                Task.Run(() => { this.InputReportReceived?.Invoke(data); });
            }
        }

        /// <summary>
        /// Raised synchronously from SetConnected, so it can fire on the caller of Open or Close,
        /// or on the read loop's continuation thread.
        /// </summary>
        protected override void HandleStateChanged(Boolean isConnected)
        {
            if (StateChanged != null)
            {
                StateChanged(isConnected);
            }
        }
        /// <summary>
        /// Adds nothing to the base disposal, which closes only the stream.
        /// </summary>
        protected override void Dispose(bool bDisposing)
        {
            base.Dispose(bDisposing);
        }
    }
}

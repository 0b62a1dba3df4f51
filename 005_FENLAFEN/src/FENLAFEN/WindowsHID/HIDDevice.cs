/*
 * Wraps a Windows HID device handle: static helpers list present HID interfaces through SetupAPI
 * and match their paths against vid/pid text. An instance opens one path for exclusive overlapped
 * read/write, reads its report lengths and wraps the handle in an async FileStream. Open starts a
 * background read loop that hands a copy of each input report to HandleInputReportDataReceived
 * until Close cancels it or a read fails. Feature reports go through HidD_SetFeature and
 * HidD_GetFeature on the same handle, and GET results are passed to
 * HandleFeatureReportDataReceived. Connection changes all pass through SetConnected, which calls
 * HandleStateChanged only on a real transition.
 */
using FENLAFEN;
using FENLAFEN.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FENLAFEN.WindowsHID
{
    internal abstract class PPHIDDevice : Win32HID, IDisposable
    {
        private FileStream m_fileStream;
        /// <summary>
        /// Raw handle from Open. Once Open succeeds the FileStream owns it through a SafeFileHandle
        /// created with ownsHandle true, so closing the stream also closes the handle.
        /// </summary>
        protected IntPtr m_hHandle;
        private int m_inputReportLength;
        private int m_outputReportLength;
        private int m_featureReportLength;
        private bool m_isConnected;
        /// <summary>
        /// Set by Open before the read thread starts, so ReadInput's loop runs while m_isConnected
        /// is still false. Close and the end of ReadInput clear it.
        /// </summary>
        private bool m_tryConnect;
        /// <summary>
        /// Shared read buffer sized to the input report length. Every read reuses it, so receivers
        /// get a copy rather than this array.
        /// </summary>
        private byte[] m_arrInputReport;
        private IAsyncResult m_pendingAsyncRead;
        /// <summary>
        /// Created by the read loop; Close cancels it to abort a pending ReadAsync.
        /// </summary>
        private CancellationTokenSource m_cancellationTokenSource;
        internal DeviceInfo m_DeviceInfo = new DeviceInfo();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closes the stream, and with it the handle, only on explicit disposal. Unlike Close it
        /// neither cancels the read nor changes connection state.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
                if (m_fileStream != null)
                {
                    m_fileStream.Close();
                    m_fileStream = null;
                }
            }
        }

        internal PPHIDDevice()
        {
            m_isConnected = false;
        }

        /// <summary>
        /// Tears down in a fixed order: it cancels first so the pending ReadAsync ends and
        /// ReadInput reports the disconnect, then flushes and closes the stream. Exceptions from
        /// closing are swallowed, and the finally always clears the handle, the connected flag
        /// (calling HandleStateChanged if it was set) and m_tryConnect. The return value is always
        /// true.
        /// </summary>
        internal Boolean Close()
        {
            try
            {
                if (m_fileStream != null)
                {
                    try
                    {
                        if (m_cancellationTokenSource != null)
                            m_cancellationTokenSource.Cancel();

                        m_fileStream.Flush();
                        m_fileStream.Close();
                    }
                    catch (IOException)
                    {
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception)
                    {
                    }
                    finally
                    {
                        m_fileStream = null;
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                m_hHandle = System.IntPtr.Zero;
                SetConnected(false);
                m_tryConnect = false;
            }

            return true;
        }

        /// <summary>
        /// Returns false without throwing when CreateFile fails, and throws HIDDeviceException when
        /// the preparsed data cannot be read. Report lengths from HidP_GetCaps size both the stream
        /// buffer and the input array. The preparsed data is freed in finally whether or not the
        /// setup throws.
        /// </summary>
        internal Boolean Open(string strPath)
        {
            // 0xC0000000 is GENERIC_READ | GENERIC_WRITE. Share mode 0 gives exclusive access, and
            // FILE_FLAG_OVERLAPPED matches the FileStream opened below with isAsync true.
            m_hHandle = Win32Device.CreateFile(strPath, 0xC0000000, 0, IntPtr.Zero, Win32Device.OPEN_EXISTING, Win32Device.FILE_FLAG_OVERLAPPED, IntPtr.Zero);
            if (m_hHandle != Win32Device.InvalidHandleValue)
            {
                m_DeviceInfo.init(m_hHandle);
                IntPtr lpData = IntPtr.Zero;
                if (HidD_GetPreparsedData(m_hHandle, out lpData))
                {
                    try
                    {
                        HidCaps hidCaps;
                        HidP_GetCaps(lpData, out hidCaps);
                        m_inputReportLength = hidCaps.InputReportByteLength;
                        m_outputReportLength = hidCaps.OutputReportByteLength;
                        m_featureReportLength = hidCaps.FeatureReportByteLength;
                        m_fileStream = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(m_hHandle, true), FileAccess.ReadWrite, m_inputReportLength, true);
                        m_arrInputReport = new byte[m_inputReportLength];
                        // Must be set before the thread starts because SetConnected(true) only
                        // runs afterwards; otherwise ReadInput's loop condition could be false on
                        // entry and the loop would end at once.
                        m_tryConnect = true;

                        // Thread takes a void delegate, so the async lambda runs ReadInput on this
                        // thread only up to its first await. The rest continues as continuations
                        // on the thread pool.
                        Thread thMain = new Thread(async () => await ReadInput());
                        thMain.Start();

                        SetConnected(true);
                    }
                    finally
                    {
                        if (lpData != IntPtr.Zero)
                        {
                            HidD_FreePreparsedData(ref lpData);
                            lpData = IntPtr.Zero;
                        }
                    }
                }
                else
                {
                    // Built first so it carries GetPreparsedData's error, not CloseHandle's.
                    HIDDeviceException exception = HIDDeviceException.GenerateWithWinError("GetPreparsedData failed");
                    Win32Device.CloseHandle(m_hHandle);
                    m_hHandle = IntPtr.Zero;
                    throw exception;
                }
            }
            else
            {
                m_hHandle = IntPtr.Zero;
            }

            return m_isConnected;
        }

        /// <summary>
        /// Close, Open and both read loops may pass the same value repeatedly, but
        /// HandleStateChanged fires only on a change: once false to true in Open, then once true to
        /// false.
        /// </summary>
        private void SetConnected(Boolean isConnected)
        {
            if (m_isConnected != isConnected)
            {
                m_isConnected = isConnected;
                HandleStateChanged(m_isConnected);
            }
        }

        /// <summary>
        /// Keeps one ReadAsync outstanding at a time. The loop ends normally when both flags are
        /// false, while cancellation from Close or an I/O error lands in the catch. Either way the
        /// device ends disconnected and m_tryConnect is cleared.
        /// </summary>
        private async Task ReadInput()
        {
            if (m_fileStream == null)
            {
                return;
            }

            try
            {
                m_cancellationTokenSource = new CancellationTokenSource();
                while (m_isConnected || m_tryConnect)
                {
                    int readBytes = await m_fileStream.ReadAsync(m_arrInputReport, 0, m_inputReportLength, m_cancellationTokenSource.Token);
                    if (readBytes > 0)
                    {
                        // Cloned because the next ReadAsync overwrites m_arrInputReport while the
                        // receiver may still hold the data. The clone always has the full report
                        // length, even when fewer bytes were read.
                        HandleInputReportDataReceived((byte[])m_arrInputReport.Clone());
                    }
                }

                SetConnected(false);
            }
            catch (Exception)
            {
                SetConnected(false);
            }

            m_tryConnect = false;
        }

        /// <summary>
        /// Read loop that runs only while m_isConnected is true and treats any failure or
        /// zero-length read as a disconnect, which also ends the loop. Unlike ReadInput it copies
        /// just the bytes read and dispatches each report on its own task, so the loop does not
        /// wait for the handler.
        /// </summary>
        private async Task BeginAsyncReadTask()
        {
            if (m_fileStream == null)
            {
                return;
            }

            try
            {
                m_cancellationTokenSource = new CancellationTokenSource();
                while (m_isConnected)
                {
                    int iReadLength = m_inputReportLength;
                    try
                    {
                        Task<int> readTask = m_fileStream.ReadAsync(m_arrInputReport, 0, m_inputReportLength, m_cancellationTokenSource.Token);
                        await readTask;
                        iReadLength = readTask.Result;
                    }
                    catch (TaskCanceledException)
                    {
                        // A cancelled read does not disconnect here directly, but the zero length
                        // then reaches the else branch below, which does.
                        iReadLength = 0;
                    }
                    catch (OperationCanceledException)
                    {
                        iReadLength = 0;
                        SetConnected(false);
                    }
                    catch (IOException)
                    {
                        iReadLength = 0;
                        SetConnected(false);
                    }
                    catch (Exception)
                    {
                        iReadLength = 0;
                        SetConnected(false);
                    }

                    if (iReadLength > 0)
                    {
                        byte[] inputBuffer = new byte[iReadLength];
                        Array.Copy(m_arrInputReport, inputBuffer, iReadLength);

                        if (inputBuffer.Length > 0)
                        {
                            Task.Run(() => { this.HandleInputReportDataReceived(inputBuffer); });
                        }
                    }
                    else
                    {
                        // Empty report read. Forcefully mark device as disconnected.
                        SetConnected(false);
                    }
                }
            }
            catch (TaskCanceledException)
            {
                SetConnected(false);
            }
            catch (OperationCanceledException)
            {
                SetConnected(false);
            }
            catch (IOException)
            {
                SetConnected(false);
            }
            catch (Exception)
            {
                SetConnected(false);
            }
        }

        /// <summary>
        /// Returns false without calling the driver for an empty array; a null array throws,
        /// because data.Length is read before the try. Failures inside the try, such as data longer
        /// than the padded buffer making Array.Copy throw, come back as false.
        /// </summary>
        protected Boolean SetFeatureReport(byte[] data)
        {
            Boolean isSuccess = false;
            if (data.Length != 0)
            {
                try
                {
                    // With a feature report length of 64 and 3 data bytes, buf is 65 bytes: the
                    // data in positions 0 to 2 and zeros after.
                    Byte[] buf = BuildFeatureReportData(data);
                    isSuccess = HidD_SetFeature(m_hHandle, buf, buf.Length);
                }
                catch (Exception )
                {
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// HidD_GetFeature fills the caller's array in place, so its length sets how much is read
        /// and its first byte is sent as the report ID. On success a copy of the whole buffer goes
        /// to HandleFeatureReportDataReceived. Exceptions from that handler are swallowed and the
        /// result stays true.
        /// </summary>
        protected Boolean GetFeatureReport(byte[] data)
        {
            Boolean isSucccess = false;

            Byte[] buf = data;
            // Outside any try: a null array throws straight to the caller.
            isSucccess = HidD_GetFeature(m_hHandle, buf, buf.Length);
            if (isSucccess)
            {
                try
                {
                    int iDataLength = buf.Length;
                    if (iDataLength > 0)
                    {
                        byte[] inputBuffer = new byte[iDataLength];
                        Array.Copy(buf, 0, inputBuffer, 0, iDataLength);
                        this.HandleFeatureReportDataReceived(inputBuffer);
                    }
                }
                catch (Exception )
                {
                }
            }


            return isSucccess;
        }
        /// <summary>
        /// The result is always one byte longer than the feature report length from HidP_GetCaps.
        /// Null or empty input yields a buffer of that size filled with zeros.
        /// </summary>
        protected byte[] BuildFeatureReportData(byte[] data)
        {
            byte[] buf = new byte[m_featureReportLength + 1];
            Array.Clear(buf, 0, buf.Length);
            if (data != null && data.Length != 0)
            {
                Array.Copy(data, 0, buf, 0, data.Length);
            }

            return buf;
        }

        protected virtual void HandleFeatureReportDataReceived(byte[] data)
        {
        }

        protected virtual void HandleInputReportDataReceived(byte[] data)
        {
        }

        protected virtual void HandleStateChanged(Boolean isConnected)
        {
        }
        internal static string FindDevice(int nVid, int nPid)
        {
            // Lower-case four-digit hex, e.g. nVid 0x1A2B and nPid 0x3C give "vid_1a2b&pid_003c".
            // The IndexOf below is case-sensitive.
            string strSearch = string.Format("vid_{0:x4}&pid_{1:x4}", nVid, nPid);
            Guid gHidGUID;
            HidD_GetHidGuid(out gHidGUID);

            // The device info set is destroyed in finally, which also covers the early return of a
            // matching path.
            IntPtr saveDevInfo = Win32Device.SetupDiGetClassDevs(ref gHidGUID, null, IntPtr.Zero, Win32Device.DIGCF_PRESENT | Win32Device.DIGCF_INTERFACEDEVICE);
            try
            {
                Win32Device.DeviceInterfaceData did = new Win32Device.DeviceInterfaceData();

                did.Size = Marshal.SizeOf(did);

                // Returns the first matching path in enumeration order. The loop stops when
                // SetupDiEnumDeviceInterfaces returns false past the last interface, and the
                // method then returns null.
                for (int i = 0; Win32Device.SetupDiEnumDeviceInterfaces(saveDevInfo, 0, ref gHidGUID, (uint)i, ref did); i++)
                {
                    String strPath = Win32DeviceHelper.GetDevicePath(saveDevInfo, ref did);

                    if (strPath.IndexOf(strSearch) >= 0)
                    {
                        return strPath;
                    }
                }
            }
            finally
            {
                Win32Device.SetupDiDestroyDeviceInfoList(saveDevInfo);
            }
            return null;
        }

        /**
      * Return the index of the PID value in nPidArray that matches the device path.
      */
        public static int getDevicePidIndex(String strDevicePath, UInt16 nVid, UInt16[] nPidArray)
        {
            // -1 means no PID matched. It is also the result when strDevicePath or nPidArray is
            // null, since the exception is caught. The earliest matching array entry wins.
            int iWhichPIDMatchedDevicePath = -1;

            try
            {
                for (int i = 0; i < nPidArray.Length; i++)
                {
                    string strSearch = String.Format("vid_{0:x4}&pid_{1:x4}", nVid, nPidArray[i]);

                    if (strDevicePath.IndexOf(strSearch) >= 0)
                    {
                        iWhichPIDMatchedDevicePath = i;
                        break;
                    }
                }
            }
            catch (Exception )
            {
                iWhichPIDMatchedDevicePath = -1;
            }

            return iWhichPIDMatchedDevicePath;
        }

        /// <summary>
        /// Builds one HIDDeviceInformation per present interface whose path matches any PID in
        /// nPidArray, in enumeration order. Each match is opened briefly to read its strings, then
        /// closed. Interface index iCount is also used as the device info index for
        /// SetupDiEnumDeviceInfo.
        /// </summary>
        internal static List<HIDDeviceInformation> FindDevices(UInt16 nVid, UInt16[] nPidArray)
        {
            List<HIDDeviceInformation> ldi_list = new List<HIDDeviceInformation>();

            Int32 iCount = 0;
            Guid gHidGUID;
            HidD_GetHidGuid(out gHidGUID);
            IntPtr saveDevInfo = Win32Device.SetupDiGetClassDevs(ref gHidGUID, null, IntPtr.Zero, Win32Device.DIGCF_PRESENT | Win32Device.DIGCF_INTERFACEDEVICE);
            try
            {
                Win32Device.DevInfoData devInfoData = new Win32Device.DevInfoData();
                devInfoData.Size = (uint)Marshal.SizeOf(devInfoData);
                Win32Device.DeviceInterfaceData did = new Win32Device.DeviceInterfaceData();
                did.Size = Marshal.SizeOf(did);

                for (; Win32Device.SetupDiEnumDeviceInterfaces(saveDevInfo, 0, ref gHidGUID, (uint)iCount, ref did); iCount++)
                {
                    Win32Device.SetupDiEnumDeviceInfo(saveDevInfo, (uint)iCount, ref devInfoData);
                    String strDevicePath = Win32DeviceHelper.GetDevicePath(saveDevInfo, ref did);

                    int iFoundPIDIndex = getDevicePidIndex(strDevicePath, nVid, nPidArray);
                    if (iFoundPIDIndex >= 0)
                    {
                        HIDDeviceInformation deviceInformation = new HIDDeviceInformation();
                        Win32Device.DevPropKey devPropKey = Win32Device.DEVPKEY_Device_Node_Status;
                        UInt32 devPropType = 0;
                        byte[] DeviceGuid = new byte[16];
                        UInt32 propSize = 16;
                        Win32Device.SetupDiGetDevicePropertyW(saveDevInfo, ref devInfoData, ref devPropKey, ref devPropType, DeviceGuid, 16, ref propSize, 0);

                        deviceInformation.DevicePath = strDevicePath;
                        deviceInformation.ProductId = nPidArray[iFoundPIDIndex];
                        // No read/write access and shared, so a pad already opened exclusively by
                        // Open still answers the string queries.
                        IntPtr DeviceHandle = Win32Device.CreateFile(strDevicePath, 0, (UInt32)(Win32Device.ShareModes.FileShareRead | Win32Device.ShareModes.FileShareWrite), IntPtr.Zero, Win32Device.OPEN_EXISTING, Win32Device.FILE_FLAG_OVERLAPPED, IntPtr.Zero);
                        StringBuilder strBuild = new StringBuilder(128);
                        if (HidD_GetProductString(DeviceHandle, strBuild, 128))
                        {
                            deviceInformation.FriendlyName = strBuild.ToString();
                        }

                        // Product string kept separately for the numbered names below. It copies
                        // the builder's current text even when the product query failed.
                        String strReturn_ProductName = String.Concat(strBuild.ToString(), "");

                        // When this query succeeds, FriendlyName holds the serial string instead
                        // of the product string.
                        if (HidD_GetSerialNumberString(DeviceHandle, strBuild, 128))
                        {
                            deviceInformation.FriendlyName = strBuild.ToString();
                        }

                        // Unique ID Index
                        if (HidD_GetIndexedString(DeviceHandle, 6, strBuild, 128))
                        {
                            deviceInformation.HardwareId = strBuild.ToString();
                        }

                        Win32Device.CloseHandle(DeviceHandle);

                        // Numbering scans earlier entries while the name changes. With existing
                        // names "Pad" and "Pad 1" and product string "Pad", a new "Pad" first
                        // matches "Pad" and becomes "Pad 1", then matches "Pad 1" and becomes "Pad
                        // 2".
                        int count = 0;
                        foreach (HIDDeviceInformation ldi1 in ldi_list)
                        {
                            if (ldi1.FriendlyName == deviceInformation.FriendlyName)
                            {
                                count++;
                                deviceInformation.FriendlyName = String.Concat(strReturn_ProductName, " ", count);
                            }
                        }
                        ldi_list.Add(deviceInformation);
                    }
                }
            }
            finally
            {
                Win32Device.SetupDiDestroyDeviceInfoList(saveDevInfo);
            }
            return ldi_list;
        }
    }

    /// <summary>
    /// Result record of FindDevices, which fills DevicePath, ProductId, FriendlyName and
    /// HardwareId.
    /// </summary>
    class HIDDeviceInformation
    {
        internal string DevicePath { get; set; }
        internal string FriendlyName { get; set; }
        internal string HardwareId { get; set; }
        internal string InstanceId { get; set; }
        internal string ParentInstanceId { get; set; }
        internal ushort ProductId { get; set; }
    }
}

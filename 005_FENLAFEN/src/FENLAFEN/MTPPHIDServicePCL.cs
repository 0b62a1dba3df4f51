/*
 * Drives a PIN pad over USB HID through the shared service interface. Devices are enumerated by
 * the vendor and pad product ID constants and cached in a static list. setAddress searches that
 * list to turn a friendly name or device path into the path that connect opens. Feature and input
 * reports from the device both go to the command handler, and device state events become service
 * states. sendData first lets simulateReport1A answer report-0x1A commands locally, and passes any
 * other command to the device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace FENLAFEN {
    public class MTPPHIDServicePCL: MTPPBaseService {
        /// <summary>
        /// First byte of the acknowledgement built locally for a set operation.
        /// </summary>
        private const byte ACK_RESPONSE_ID = 1;

        private FENLAFEN.WindowsHID.MTPPHIDDevice m_hidDevice;
        /// <summary>
        /// Holds the last enumeration result and is shared by all instances. Every
        /// requestDeviceList call replaces it, even with an empty list, and setAddress searches it.
        /// </summary>
        static List<MTDeviceInformation> MTDeviceList;

        public MTPPHIDServicePCL() {
        }

        ~MTPPHIDServicePCL()
        {
        }

        private void handleCommandResponse(Byte[] data)
        {
            if (m_commandDataHandler != null)
            {
                m_commandDataHandler.Invoke(data);
            }
        }

        /// <summary>
        /// Exceptions thrown by the command handler are swallowed here, so they never reach the
        /// device code that raised the event.
        /// </summary>
        protected void OnFeatureReportReceived(byte[] data)
        {
            try {
                if (data != null && data.Length > 0) {
                    handleCommandResponse (data);
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// Uses the same routing as feature reports; both kinds of report reach the handler
        /// unchanged.
        /// </summary>
        protected void OnInputReportReceived(byte[] data)
        {
            try {
                if (data != null && data.Length > 0) {
                    handleCommandResponse (data);
                }
            } catch (Exception) {
            }
        }

        protected void OnStateChanged(bool isConnected)
        {
            if (isConnected == true)
                setState(MTServiceState.SERVICE_CONNECTED);
            else
                setState(MTServiceState.SERVICE_DISCONNECTED);
        }

        protected void setStateDisconnected()
        {
            setState(MTServiceState.SERVICE_DISCONNECTED);
        }

        /// <summary>
        /// Pads without a name are called "TelsaLio HID PCI PED n", with n counting from 1 in list
        /// order; the third pad gets 3.
        /// </summary>
        public static void requestDeviceList (Action<MTConnectionType, List<MTDeviceInformation>> deviceListEventHandler)
        {
            List<FENLAFEN.WindowsHID.HIDDeviceInformation> deviceList = FENLAFEN.WindowsHID.MTPPHIDDevice.GetDevices(MTDeviceConstants.VID_TELSALIO, MTDeviceConstants.PID_PINPAD);

            if (deviceList.Count > 0)
            {
                List<MTDeviceInformation> devices = new List<MTDeviceInformation> ();

                // Counts only non-null entries, so the numbers in default names follow the
                // reported list, not the raw enumeration.
                int n = 0;

                foreach (FENLAFEN.WindowsHID.HIDDeviceInformation d in deviceList)
                {
                    if (d != null)
                    {
                        MTDeviceInformation device = new MTDeviceInformation();

                        if (device != null)
                        {
                            n++;

                            device.Id = d.InstanceId;
                            device.Name = d.FriendlyName;
                            device.Address = d.DevicePath;
                            device.ProductId = d.ProductId;

                            if ((String.IsNullOrWhiteSpace(device.Name) == true))
                            {
                                device.Name = (String.Format("TelsaLio HID PCI PED {0}", n));
                            }

                            devices.Add(device);
                        }
                    }
                }

                MTDeviceList = devices;

                if (deviceListEventHandler != null)
                {
                    deviceListEventHandler.Invoke(MTConnectionType.HID, devices);
                }
            }
            else
            {
                // Unlike the BLE service, this clears the cache when nothing is found.
                MTDeviceList = new List<MTDeviceInformation>();

                if (deviceListEventHandler != null)
                {
                    deviceListEventHandler.Invoke(MTConnectionType.HID, new List<MTDeviceInformation>());
                }
            }
        }

        /// <summary>
        /// Answers report-0x1A commands locally, but only for a product whose name contains "IPAD".
        /// command[0] 0x01 returns {0x01, 0, 0x1A}. command[0] 0x00 returns the TABLE entry for
        /// command[2], with byte 1 set to command[2]. True means the response is delivered here
        /// (within the wait or after it); false means sendData passes the command on to the device.
        /// </summary>
        bool simulateReport1A(byte[] command)
        {
            try
            {
                // The product name is decoded as ASCII from its third byte on. Trailing NUL and
                // space characters are trimmed before the "IPAD" test.
                string product = Encoding.ASCII.GetString(m_hidDevice.m_DeviceInfo.ProductName, 2, m_hidDevice.m_DeviceInfo.ProductName.Length - 2);

                if (product.TrimEnd(new char[] { '\0', ' ' }).Contains("IPAD") &&
                    command.Length > 2 &&
                      command[1] == 0x1a)
                {
                    // Maps a report ID to a stored response array.
                    Dictionary<int, byte[]> dic = m_hidDevice.m_DeviceInfo.TABLE;

                    TaskCompletionSource<int> tcs = new TaskCompletionSource<int>();

                    Task.Run(() =>
                    {

                        // Starts as 64 zero bytes, so an operation byte that is neither set nor
                        // get delivers an all-zero response.
                        byte[] response = new byte[64];

                        if (command[0] == MTPPSCRAConstants.OPERATION_SET)
                        {
                            response[0] = ACK_RESPONSE_ID;
                            response[1] = 0;
                            response[2] = 0x1a;
                        }
                        else if (command[0] == MTPPSCRAConstants.OPERATION_GET)
                        {
                            // With no TABLE entry, the zero-filled array is returned with byte 1
                            // replaced below. For example, command {get, 0x1A, 0x05} yields 64
                            // bytes whose byte 1 is 0x05.
                            response[1] = 0x1a;

                            if (dic.ContainsKey(command[2]))
                            {
                                response = dic[command[2]];
                            }

                            response[1] = command[2];
                        }

                        handleCommandResponse(response);

                        // Completing the source lets the caller's wait return before the timeout.
                        tcs.SetResult(0);
                    });

                    // Waits at most 1000 ms. The task delivers the response even after a timeout,
                    // so the command is not sent to the device either way.
                    tcs.Task.Wait(1000);

                    return true;
                }
            }
            catch {

            }

            // Any exception while checking, such as a null product name, lands here and makes
            // sendData pass the command to the device.
            return false;
        }

        /// <summary>
        /// An empty address selects the first pad matching the TelsaLio VID and PID.
        /// </summary>
        public override void connect()
        {
            if (String.IsNullOrEmpty(m_address))
            {
                List<FENLAFEN.WindowsHID.HIDDeviceInformation> deviceList = FENLAFEN.WindowsHID.MTPPHIDDevice.GetDevices(MTDeviceConstants.VID_TELSALIO, MTDeviceConstants.PID_PINPAD);

                if (deviceList.Count > 0)
                {
                    m_address = deviceList[0].DevicePath;
                }
            }

            // Assigned directly, without a notice, so the next setState(CONNECTING) always
            // notifies, even when the previous state was CONNECTING.
            m_state = MTServiceState.SERVICE_DISCONNECTED;

            try {
                // A device left from an earlier connect is released before it is replaced.
                if (m_hidDevice != null)
                {
                    m_hidDevice.Close();
                }

                m_hidDevice = new FENLAFEN.WindowsHID.MTPPHIDDevice ();

                // The handlers are attached before Open, so reports and state events raised while
                // the device is opening reach this service.
                m_hidDevice.FeatureReportReceived += OnFeatureReportReceived;
                m_hidDevice.InputReportReceived += OnInputReportReceived;
                m_hidDevice.StateChanged += OnStateChanged;
            } catch(Exception) {
            }

            if (m_hidDevice != null)
            {
                setState(MTServiceState.SERVICE_CONNECTING);

                try {
                    setState(MTServiceState.SERVICE_CONNECTING);

                    // On success the state stays CONNECTING, and CONNECTED arrives only through
                    // the device's StateChanged event.
                    if (m_hidDevice.Open(m_address) == true)
                    {
                        return;
                    }
                } catch {
                    // A throwing Open and a false return both end at DISCONNECTED. After a throw,
                    // the second setState below does nothing, so the handler hears DISCONNECTED
                    // once.
                    setState(MTServiceState.SERVICE_DISCONNECTED);
                }
            }

            setState(MTServiceState.SERVICE_DISCONNECTED);
        }

        public override void disconnect()
        {
            if (m_hidDevice != null)
            {
                setState(MTServiceState.SERVICE_DISCONNECTING);
                try
                {
                    // The finally block resets the state and drops the device even when Close
                    // throws, and that exception still reaches the caller.
                    m_hidDevice.Close();
                }
                finally
                {
                    setState(MTServiceState.SERVICE_DISCONNECTED);
                    m_hidDevice = null;
                }
            }
        }

        public override void sendData(Byte[] data)
        {
            // Without a device the data is dropped, and send failures are swallowed, so callers
            // get no error signal.
            if (m_hidDevice != null)
            {
                try
                {
                    if (!simulateReport1A(data))
                    {
                        m_hidDevice.SendData(data);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Accepts a friendly name or a device path, compared without regard to case, and stores
        /// the matching device path. The cached list is tried first. If it is empty or has no
        /// match, the devices are enumerated again and searched once more. A blank address selects
        /// the first device found. No match stores an empty address, which connect then resolves to
        /// the first device.
        /// </summary>
        public override void setAddress(string address)
        {
            if (MTDeviceList != null && MTDeviceList.Count > 0 && !String.IsNullOrWhiteSpace(address))
            {
                foreach (MTDeviceInformation d in MTDeviceList)
                {
                    if (String.Compare(d.Name, address, true) == 0)
                    {
                        base.setAddress(d.Address);
                        return;
                    }
                    else if (String.Compare(d.Address, address, true) == 0)
                    {
                        base.setAddress(d.Address);
                        return;
                    }
                }
            }
            
            // requestDeviceList invokes this handler before it returns, so the address is set by
            // the time setAddress returns; each return inside the lambda leaves only the lambda.
            MTPPHIDServicePCL.requestDeviceList((MTConnectionType type, List<MTDeviceInformation> list) => { 

                    if (MTDeviceList != null && MTDeviceList.Count > 0)
                    {
                        if (String.IsNullOrWhiteSpace(address))
                        {
                            base.setAddress(MTDeviceList[0].Address);
                        }
                        else
                        {
                            foreach (MTDeviceInformation d in MTDeviceList)
                            {
                                if (String.Compare(d.Name, address, true) == 0)
                                {
                                    base.setAddress(d.Address);
                                    return;
                                }
                                else if (String.Compare(d.Address, address, true) == 0)
                                {
                                    base.setAddress(d.Address);
                                    return;
                                }
                            }
                        }
                    }

                    base.setAddress("");
                }
            );
        }

        protected override void getResponse(UInt32 responseId)
        {
            if (m_hidDevice != null)
            {
                // Asks the device for the response with this ID. Only the low byte of responseId
                // is sent, for example 0x1A for 0x11A.
                Byte[] resp = new Byte[] { MTPPSCRAConstants.OPERATION_GET, (byte)responseId };

                m_hidDevice.SendData(resp);
            }
        }

    }
}

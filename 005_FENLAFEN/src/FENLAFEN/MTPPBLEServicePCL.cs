/*
 * Wraps a Bluetooth LE device behind the shared service interface. requestDeviceList finds the
 * devices that offer a given service GUID and reports them as name and address pairs. connect
 * creates the device object and passes it the stored address, the device ID and two callbacks.
 * OnStateChanged turns the device's connected flag into service states. OnNotificationReceived
 * reads the waiting response from the device and forwards it to the command handler, and sendData
 * writes raw bytes to the device that connect created.
 */
using System;
using System.Collections.Generic;

namespace FENLAFEN {
    public class MTPPBLEServicePCL: MTPPBaseService {
        /// <summary>
        /// Holds the last non-empty enumeration result and is shared by all instances; an empty
        /// enumeration leaves it unchanged.
        /// </summary>
        static List<MTDeviceInformation> MTDeviceList;
        private FENLAFEN.WindowsBLE.MTPPBLEDevice m_bleDevice;

        public MTPPBLEServicePCL() {
        }

        ~MTPPBLEServicePCL()
        {
        }

        protected void OnStateChanged(bool state)
        {
            if (state == true)
                setState(MTServiceState.SERVICE_CONNECTED);
            else
                setState(MTServiceState.SERVICE_DISCONNECTED);
        }

        /// <summary>
        /// A notification only signals that a response is waiting. When its first byte is nonzero,
        /// the response itself is fetched with ReadData. An empty notification, a zero first byte,
        /// or a null or empty read delivers nothing.
        /// </summary>
        protected void OnNotificationReceived(byte[] data)
        {
            int payloadLength = data.Length;

            if (payloadLength > 0)
            {
                byte responseByte = 0;

                if (payloadLength >= 1)
                {
                    responseByte = data[0];
                }

                if (responseByte > 0)
                {
                    byte[] responseData = m_bleDevice.ReadData();

                    if (responseData != null && responseData.Length > 0)
                    {
                        handleCommandResponse(responseData);
                    }
                }
            }
        }

        private void handleCommandResponse(Byte[] data)
        {
            if (m_commandDataHandler != null)
            {
                m_commandDataHandler.Invoke(data);
            }
        }

        public static void requestDeviceList (Guid serviceGuid, Action<MTConnectionType, List<MTDeviceInformation>> deviceListEventHandler)
        {
            List<FENLAFEN.WindowsBLE.BLEDeviceInformation> deviceList = FENLAFEN.WindowsBLE.MTPPBLEDevice.GetDevices(serviceGuid);

            if (deviceList.Count > 0)
            {
                List<MTDeviceInformation> devices = new List<MTDeviceInformation> ();

                foreach (FENLAFEN.WindowsBLE.BLEDeviceInformation d in deviceList)
                {
                    // Null entries are skipped, so the reported list can be shorter than the
                    // enumeration.
                    if (d != null)
                    {
                        MTDeviceInformation device = new MTDeviceInformation();

                        if (device != null)
                        {
                            device.Name = d.FriendlyName;
                            device.Address = d.DevicePath;
                            devices.Add(device);
                        }
                    }
                }

                MTDeviceList = devices;

                if (deviceListEventHandler != null)
                {
                    deviceListEventHandler.Invoke(MTConnectionType.BLE, devices);
                }
            }
            else
            {
                if (deviceListEventHandler != null)
                {
                    deviceListEventHandler.Invoke(MTConnectionType.BLE, new List<MTDeviceInformation>());
                }
            }
        }

        /// <summary>
        /// Each call replaces the device object. The state stays CONNECTING until the device
        /// reports through OnStateChanged.
        /// </summary>
        public async override void connect()
        {
            m_bleDevice = new FENLAFEN.WindowsBLE.MTPPBLEDevice();

            if (m_bleDevice != null)
            {
                setState(MTServiceState.SERVICE_CONNECTING);
                m_bleDevice.connect(m_address, m_deviceID, OnStateChanged, OnNotificationReceived);
            }
        }

        /// <summary>
        /// Only DISCONNECTING is set here; in this class DISCONNECTED is set only through
        /// OnStateChanged.
        /// </summary>
        public async override void disconnect()
        {
            if (m_bleDevice != null)
            {
                setState(MTServiceState.SERVICE_DISCONNECTING);
                
                m_bleDevice.Close();
            }
        }

        public override void sendData(Byte[] data)
        {
            // Null or empty data is dropped without a write.
            if (data != null && data.Length > 0)
            {
                  m_bleDevice.WriteData(data);
            }
        }
    }
}

/*
 * Wraps the base BLE device with a stored settings record so a connection can be started, or
 * restarted, on a background task. The four-argument connect saves the path, id and both handlers,
 * then queues a task that calls the parameterless connect, which passes them to the base Open. The
 * caller gets no result back and learns of success only through the state handler. Discovery and
 * disconnect forward straight to the base class.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FENLAFEN.WindowsBLE
{
    class MTPPBLEDevice : PPBLEDevice
    {
        /// <summary>
        /// Kept so the parameterless connect can reopen with the same arguments.
        /// </summary>
        internal class ConnectionSettings
        {
            public string DevicePath;
            public string DeviceID;
            public Action<bool> StateChangedEventHandler;
            public Action<byte[]> NotificationReceivedEventHandler;
        }

        private ConnectionSettings m_connectionSettings; 


       
        internal static List<BLEDeviceInformation> GetDevices(Guid interfaceUUID)
        {
            return PPBLEDevice.FindDevices(interfaceUUID);
        }



        protected override void Dispose(bool bDisposing)
        {
            base.Dispose(bDisposing);
        }


        internal void connect()
        {
            // Without a stored record, as before the four-argument connect has run, nothing
            // happens.
            if (this.m_connectionSettings != null)
            {
                base.Open(
                this.m_connectionSettings.DevicePath,
                this.m_connectionSettings.DeviceID,
                this.m_connectionSettings.StateChangedEventHandler,
                this.m_connectionSettings.NotificationReceivedEventHandler);
            }
        }

        internal void connect(
            string devicePath,
            string deviceID,
            Action<bool> stateChangedEventHandler,
            Action<byte[]> notificationReceivedEventHandler)
        {
            this.m_connectionSettings = new ConnectionSettings();
            this.m_connectionSettings.DevicePath = devicePath;
            this.m_connectionSettings.DeviceID = deviceID;
            this.m_connectionSettings.StateChangedEventHandler = stateChangedEventHandler;
            this.m_connectionSettings.NotificationReceivedEventHandler = notificationReceivedEventHandler;

            // Open runs on a pool task and this method returns at once; Open's bool result is
            // dropped.
            Task.Factory.StartNew((Object obj) =>
            {
                MTPPBLEDevice device = obj as MTPPBLEDevice;
                if (device == null)
                {
                    return;
                }
                device.connect();

                return;
            }, this);
        }

        internal void disconnect()
        {
            this.Close();
        }
    }
}

/*
 * Connects to a BLE reader through the Windows GATT and SetupAPI functions, then writes to it,
 * reads from it and receives its value-change notifications. Open takes a device handle and finds
 * a service holding all four length and data characteristics, opening a second handle for it. It
 * then drains stale notify data, registers a value-changed callback, subscribes through the first
 * descriptor, reports the state and starts a watcher task. Each write sends a one-byte length to
 * one characteristic and then the block to another. Notifications go from GattEventCallback to the
 * notification handler. Close, guarded by m_closing, releases everything and reports false.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using FENLAFEN.Win32;
using static FENLAFEN.Win32.Win32BLE;

namespace FENLAFEN.WindowsBLE
{
    abstract class PPBLEDevice : Win32Device, IDisposable
    {
        /// <summary>
        /// Handle from OpenFile on the device path; Open fails when it is zero.
        /// </summary>
        private IntPtr m_hDevice = IntPtr.Zero;
        /// <summary>
        /// Second handle on the same path, opened only when a service with all four characteristics
        /// is found; every GATT read, write and registration below goes through it.
        /// </summary>
        private IntPtr m_hGattService = IntPtr.Zero;
        /// <summary>
        /// Registration handle from RegisterGattCallback; zero means there is nothing to
        /// unregister.
        /// </summary>
        private IntPtr m_hGattEvent = IntPtr.Zero;
        /// <summary>
        /// Set only through SetState, so it becomes true only when a state handler exists; read by
        /// isConnected.
        /// </summary>
        private bool m_state;
        private string m_devicePath;
        private string m_deviceID;
        /// <summary>
        /// Set while Close runs so a second concurrent Close returns early and the watcher loop
        /// sees the device as disconnected.
        /// </summary>
        private bool m_closing = false;
        private readonly object m_closeLock = new object();
        /// <summary>
        /// Attribute handle of the notify-length characteristic, compared against every
        /// value-changed event in GattEventCallback.
        /// </summary>
        private uint m_hNotifyLenCharacteristic;
        private BthLeGattCharacteristic m_writeLenCharacteristic;
        private BthLeGattCharacteristic m_writeDataCharacteristic;
        private BthLeGattCharacteristic m_notifyLenCharacteristic;
        private BthLeGattCharacteristic m_readDataCharacteristic;
        /// <summary>
        /// Held in a field so the delegate handed to native code stays reachable for the garbage
        /// collector while the registration lives.
        /// </summary>
        public BthLeGattEventCallback m_gattEventCallBack;

        internal PPBLEDevice()
        {
            m_state = false;   
        }

        protected Action<bool> m_stateChangedEventHandler;
        protected Action<byte[]> m_notificationReceivedEventHandler;

        /// <summary>
        /// Returns true only when every step succeeds; when a step fails, Close releases whatever
        /// was taken. Exceptions are caught, and the value reached so far is returned.
        /// </summary>
        internal bool Open(
            string devicePath,
            string deviceID,
            Action<bool> stateChangedEventHandler,
            Action<byte[]> notificationReceivedEventHandler)
        {
            bool returnValue = false;

            // Kept in fields because GetGattService reopens m_devicePath and getDeviceInstanceId
            // matches against it.
            m_devicePath = devicePath;
            m_deviceID = deviceID;
            m_stateChangedEventHandler = stateChangedEventHandler;
            m_notificationReceivedEventHandler = notificationReceivedEventHandler;

            try
            {
                m_hDevice = OpenFile(m_devicePath);
                if (m_hDevice != IntPtr.Zero)
                {
                    returnValue = true;
                }

                if (returnValue)
                {
                    returnValue = GetGattService(m_hDevice, m_deviceID);
                }

                // Sometimes the old data is cached in the characteristic and it will be started
                // sending right after registered the notification callback.
                // In order to avoid getting the old data from the hardware, we read the notification
                // length until it returns zero before register notification callback.
                bool keepReading = true;
                // A failed read also gives length zero, so the loop ends when nothing can be read.
                // Example: lengths 3 then 0 read one stale data value and stop.
                do
                {
                    byte length = this.ReadNotifyLen();
                    if (0 < length)
                    {
                        this.ReadData();
                    }
                    keepReading = (0 < length);
                } while (keepReading);


                // Next register the notification callback
                if (returnValue)
                {
                    // The callback is registered before the descriptor write, so a notification
                    // sent right after subscribing already has a handler.
                    returnValue = RegisterGattCallback(m_notifyLenCharacteristic);
                }
                if (returnValue)
                {
                    returnValue = RegisterGattDescriptorEvent(m_notifyLenCharacteristic);
                }
               

                if (returnValue)
                {
                    // SetState changes m_state only when a state handler exists; without one
                    // isConnected stays false and the watcher closes the device at once.
                    SetState(returnValue);

                    if (returnValue)
                    {
                        StartConnectionWatcher();
                    }
                }
                else
                {
                    Close();
                }
            }
            catch (Exception ignore)
            {

            }

            return returnValue;
        }


        internal void StartConnectionWatcher()
        {
            // Runs on a pool task for the life of the connection. It checks presence through the
            // node status, then waits in five one-second steps, checking isConnected after each,
            // so a Close ends the loop within about a second. Every exit path closes the device.
            Task.Factory.StartNew((Object obj) =>
            {
                PPBLEDevice device = obj as PPBLEDevice;
                if( device == null )
                {
                    return;
                }

                bool bConnected = true;
                // Resolved once; every presence check reuses this id.
                string instanceId = device.getDeviceInstanceId();

                while( bConnected && isConnected() )
                {
                    bool deviceConnected = device.isDeviceConnected(instanceId);
                    if( !deviceConnected )
                    {
                        bConnected = false;
                    }
                    else
                    {
                        // Five steps of one second give a presence check about every five seconds.
                        for(int loop=0; loop<5; loop++ )
                        {
                            System.Threading.Thread.Sleep(1000);
                            if( !isConnected() )
                            {
                                bConnected = false;
                                break;
                            }
                        }
                    }
                }
                device.Close();

                return;
            },this);
        }

        internal bool isConnected()
        {
            if (m_state == false)
            {
                return false;
            }
            if (m_closing)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps this reader-service path to its parent HID interface device. It finds the reader
        /// entry whose path equals m_devicePath (case-sensitive), then the HID entry whose instance
        /// id matches that entry's parent instance id, ignoring case. Returns an empty string when
        /// either match fails.
        /// </summary>
        internal string getDeviceInstanceId()
        {
            List<BLEDeviceInformation> hidDevices = MTPPBLEDevice.GetDevices(MTDeviceConstants.UUID_SCRA_BLE_DEVICE_INTERFACE);
            List<BLEDeviceInformation> pcscDevices = MTPPBLEDevice.GetDevices(MTDeviceConstants.UUID_PPSCRA_BLE_DEVICE_READER_SERVICE);
            if (pcscDevices.Count > 0)
            {
                foreach (BLEDeviceInformation device in pcscDevices)
                {
                    if (device == null)
                    {
                        continue;
                    }
                    if (this.m_devicePath.CompareTo(device.DevicePath) == 0)
                    {
                        foreach (BLEDeviceInformation hidDevice in hidDevices)
                        {
                            if (hidDevice == null)
                            {
                                continue;
                            }
                            if (String.Compare(hidDevice.InstanceId, device.ParentInstanceId, true) == 0)
                            {
                                return hidDevice.InstanceId;
                            }
                        }
                        // Stops after the first reader entry with a matching path, even when no
                        // HID parent matched.
                        break;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Filters present HID interface devices by the instance id and looks only at the first
        /// result. Returns true when its node status has bit 0x02000000 clear, and false when no
        /// device is found.
        /// </summary>
        internal bool isDeviceConnected(string instanceId)
        { 
            bool bContinue = false;
            Guid hidUUID = MTDeviceConstants.UUID_SCRA_BLE_DEVICE_INTERFACE;
            int index = 0;

            IntPtr hDevInfoSet = SetupDiGetClassDevsW(ref hidUUID, instanceId, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            try
            {
                DevInfoData devInfoData = new DevInfoData();
                // SetupAPI requires Size to hold the structure size before the enumeration call.
                devInfoData.Size = (UInt32)Marshal.SizeOf(devInfoData);

                if (SetupDiEnumDeviceInfo(hDevInfoSet, (UInt32)index, ref devInfoData))
                {
                    DevPropKey devPropKey = DEVPKEY_Device_Node_Status;
                    uint status = Win32DeviceHelper.GetDevicePropertyInt(hDevInfoSet, ref devInfoData, ref devPropKey);
                    if ((status & 0x02000000) != 0x02000000)
                    {
                        bContinue = true;
                    }
                }
            }
            finally
            {
                // Released in finally so an exception while reading the property still frees the
                // list.
                SetupDiDestroyDeviceInfoList(hDevInfoSet);
            }

            return bContinue;
        }


        private void SetState(bool state)
        {
            if (m_stateChangedEventHandler != null)
            {
                m_state = state;
                m_stateChangedEventHandler(m_state);
            }
        }



       
        /// <summary>
        /// Opens an existing device for read and write and shares read and write access, which lets
        /// Open and GetGattService both open the same path.
        /// </summary>
        protected IntPtr OpenFile(string path)
        {
            return CreateFile(
                path,
                DesiredAccess.GenericRead | DesiredAccess.GenericWrite,
                ShareModes.FileShareRead | ShareModes.FileShareWrite,
                IntPtr.Zero,
                CreationDisposition.OpenExisting,
                0,
                IntPtr.Zero);
        }

        /// <summary>
        /// Uses the size-then-fill pattern at two levels: a call with no buffer returns the count,
        /// then a second call fills a native buffer of that many structures. Services are scanned
        /// from last to first, and each one's characteristics are matched against four UUIDs. The
        /// first service holding all four opens m_hGattService and ends the search; otherwise false
        /// is returned.
        /// </summary>
        protected bool GetGattService(IntPtr hDevice, string deviceID)
        {
            bool bContinue = false;

            ushort countServices = 0;
            BluetoothGATTGetServices(hDevice, 0, IntPtr.Zero, ref countServices, BLUETOOTH_GATT_FLAG_NONE);
            if (countServices > 0)
            {
                ushort countReceivedServices = 0;
                BthLeGattService[] gattServices = new BthLeGattService[countServices];
                
                IntPtr dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BthLeGattService)) * countServices);
                try
                {
                    if (BluetoothGATTGetServices(hDevice, countServices, dataPtr, ref countReceivedServices, BLUETOOTH_GATT_FLAG_NONE) == HRESULT_SUCCESS)
                    {
                        if (countReceivedServices > 0)
                        {
                            for (int index = 0; index < countReceivedServices; index++)
                            {
                                // Element i starts at i times the structure size; for example, the
                                // third element sits at 2 * size.
                                IntPtr ptr = dataPtr + Marshal.SizeOf(typeof(BthLeGattService)) * index;
                                gattServices[index] = (BthLeGattService)Marshal.PtrToStructure(ptr, typeof(BthLeGattService));
                            }
                        }
                    }
                    if (countReceivedServices > 0)
                    {
                        string devicePath = "";
                        for (int serviceIndex = countReceivedServices - 1; serviceIndex >= 0; serviceIndex--)
                        {
                            devicePath = m_devicePath;
                            if (string.IsNullOrEmpty(devicePath) == false)
                            {
                                ushort countCharacteristics = 0;
                                // Points into the native service buffer rather than the copied
                                // array, so it is valid only until dataPtr is freed in the outer
                                // finally.
                                IntPtr pGattService = dataPtr + Marshal.SizeOf(typeof(BthLeGattService)) * serviceIndex;
                                BluetoothGATTGetCharacteristics(hDevice, pGattService, 0, IntPtr.Zero, ref countCharacteristics, BLUETOOTH_GATT_FLAG_NONE);
                                if (countCharacteristics > 0)
                                {
                                    BthLeGattCharacteristic[] gattCharacteristics = new BthLeGattCharacteristic[countCharacteristics];
                                    ushort countReceivedCharacteristics = 0;
                                    IntPtr characteristicDataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BthLeGattCharacteristic)) * countCharacteristics);
                                    try
                                    {
                                        if (BluetoothGATTGetCharacteristics(hDevice, pGattService, countCharacteristics, characteristicDataPtr, ref countReceivedCharacteristics, BLUETOOTH_GATT_FLAG_NONE) == HRESULT_SUCCESS)
                                        {
                                            if (countReceivedCharacteristics > 0)
                                            {
                                                bool writeLenCharacteristicFound = false;
                                                bool writeDataCharacteristicFound = false;
                                                bool notifyLenCharacteristicFound = false;
                                                bool readDataCharacteristicFound = false;

                                                for (int characteristicIndex = 0; characteristicIndex < countReceivedCharacteristics; characteristicIndex++)
                                                {
                                                    
                                                    IntPtr ptr = characteristicDataPtr + Marshal.SizeOf(typeof(BthLeGattCharacteristic)) * characteristicIndex;
                                                    gattCharacteristics[characteristicIndex] = (BthLeGattCharacteristic)Marshal.PtrToStructure(ptr, typeof(BthLeGattCharacteristic));

                                                    // A characteristic is stored as soon as its UUID
                                                    // matches, so a service holding only some of the
                                                    // four can leave entries in the fields; all four are
                                                    // overwritten once a service holding every one is
                                                    // scanned.
                                                    if (gattCharacteristics[characteristicIndex].CharacteristicUuid.LongUuid == MTDeviceConstants.UUID_PPSCRA_BLE_DEVICE_WRITE_LEN)
                                                    {
                                                        m_writeLenCharacteristic = gattCharacteristics[characteristicIndex];
                                                        writeLenCharacteristicFound = true;
                                                    }
                                                    if (gattCharacteristics[characteristicIndex].CharacteristicUuid.LongUuid == MTDeviceConstants.UUID_PPSCRA_BLE_DEVICE_WRITE_DATA)
                                                    {
                                                        m_writeDataCharacteristic = gattCharacteristics[characteristicIndex];
                                                        writeDataCharacteristicFound = true;
                                                    }
                                                    if (gattCharacteristics[characteristicIndex].CharacteristicUuid.LongUuid == MTDeviceConstants.UUID_PPSCRA_BLE_DEVICE_NOTIFY_LEN)
                                                    {
                                                        m_notifyLenCharacteristic = gattCharacteristics[characteristicIndex];
                                                        notifyLenCharacteristicFound = true;
                                                    }
                                                    if (gattCharacteristics[characteristicIndex].CharacteristicUuid.LongUuid == MTDeviceConstants.UUID_PPSCRA_BLE_DEVICE_READ_DATA)
                                                    {
                                                        m_readDataCharacteristic = gattCharacteristics[characteristicIndex];
                                                        readDataCharacteristicFound = true;
                                                    }
                                                }
                                                if (writeLenCharacteristicFound && writeDataCharacteristicFound && notifyLenCharacteristicFound && readDataCharacteristicFound)
                                                {
                                                    m_hGattService = OpenFile(devicePath);
                                                    if (m_hGattService != IntPtr.Zero)
                                                    {
                                                        bContinue = true;
                                                        // Leaves the service loop; both finally blocks still
                                                        // free their native buffers.
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        Marshal.FreeHGlobal(characteristicDataPtr);
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(dataPtr);
                }
            }

            return bContinue;
        }

        /// <summary>
        /// Registers GattEventCallback for value changes on the given characteristic; a failed call
        /// returns false and leaves m_hGattEvent zero.
        /// </summary>
        protected bool RegisterGattCallback(BthLeGattCharacteristic characteristic)
        {
            bool bContinue = false;

            int sizeGattValueChangedRegistration = Marshal.SizeOf(typeof(BluetoothGattValueChangedEventRegistration));
            int sizeGattCharacteristic = Marshal.SizeOf(typeof(BthLeGattCharacteristic));
           
            BluetoothGattValueChangedEventRegistration  bleGattValueChangedEventRegistration = new BluetoothGattValueChangedEventRegistration();
            // Registers for exactly one characteristic, the one passed in.
            bleGattValueChangedEventRegistration.NumCharacteristics = 1;
            bleGattValueChangedEventRegistration.Characteristics = characteristic;

            IntPtr hcontext = new IntPtr(0);
            IntPtr hBTGATTEvent = new IntPtr(0);
            UInt32 eventFlags = BluetoothGattFlagConnectionAuthenticated;

            this.m_gattEventCallBack = new BthLeGattEventCallback(GattEventCallback);
            if (BluetoothGATTRegisterEvent(
                m_hGattService,
                BthLeGattEventType.CharacteristicValueChangedEvent,
                ref bleGattValueChangedEventRegistration,
                m_gattEventCallBack,
                hcontext,
                ref hBTGATTEvent,
                eventFlags) == HRESULT_SUCCESS)
            {
                m_hGattEvent = hBTGATTEvent;
                // Stored only on success; GattEventCallback drops events whose handle differs.
                m_hNotifyLenCharacteristic = characteristic.AttributeHandle;
                bContinue = true;
            }
            return bContinue;
        }

        /// <summary>
        /// Subscribes to notifications by writing a client characteristic configuration value to
        /// the characteristic's first descriptor. The count query is tried with the authenticated
        /// flag and then without it; the value write is tried without it and then with it. Returns
        /// true only when the write succeeds, and false when no descriptors are reported.
        /// </summary>
        protected bool RegisterGattDescriptorEvent(BthLeGattCharacteristic characteristic)
        {
            bool bContinue = false;

            ushort countDescriptors = 0;
            IntPtr hcontext = new IntPtr(0);

            // The descriptor calls take the characteristic by pointer, so it is copied into
            // unmanaged memory that is freed before returning.
            IntPtr ptrCharacteristic = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BthLeGattCharacteristic)));
            Marshal.StructureToPtr(characteristic, ptrCharacteristic, false);
            var result = BluetoothGATTGetDescriptors(m_hGattService, ptrCharacteristic, 0, hcontext, ref countDescriptors, BluetoothGattFlagConnectionAuthenticated);
            if (result != HRESULT_SUCCESS)
            {
                result = BluetoothGATTGetDescriptors(m_hGattService, ptrCharacteristic, 0, hcontext, ref countDescriptors, BLUETOOTH_GATT_FLAG_NONE);
            }
            if (countDescriptors > 0)
            {
                BthLeGattDescriptor[] gattDescriptors = new BthLeGattDescriptor[countDescriptors];
                IntPtr dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(BthLeGattDescriptor)) * countDescriptors);
                ushort countReceivedDescriptors = 0;
                result = BluetoothGATTGetDescriptors(
                    m_hGattService,
                    ptrCharacteristic,
                    countDescriptors,
                    dataPtr,
                    ref countReceivedDescriptors,
                    BluetoothGattFlagConnectionAuthenticated);
                if (countReceivedDescriptors > 0)
                {
                    // Only the first descriptor is read and written; any others are ignored.
                    gattDescriptors[0] = (BthLeGattDescriptor)Marshal.PtrToStructure(dataPtr, typeof(BthLeGattDescriptor));

                    BthLeGattDescriptorValue descriptorValue = new BthLeGattDescriptorValue();
                    descriptorValue.DescriptorType = BthLeGattDescriptorType.ClientCharacteristicConfiguration;
                    // Notify on and indicate off, so the device sends values as notifications
                    // rather than as acknowledged indications.
                    descriptorValue.ClientCharacteristicConfiguration.IsSubscribeToNotification = 1;
                    descriptorValue.ClientCharacteristicConfiguration.IsSubscribeToIndication = 0;

                    result = BluetoothGATTSetDescriptorValue(m_hGattService, ref gattDescriptors[0], ref descriptorValue, BLUETOOTH_GATT_FLAG_NONE);
                    if (result != HRESULT_SUCCESS)
                    {
                        result = BluetoothGATTSetDescriptorValue(m_hGattService, ref gattDescriptors[0], ref descriptorValue, BluetoothGattFlagConnectionAuthenticated);
                    }
                    if (result == HRESULT_SUCCESS)
                    {
                        bContinue = true;
                    }
                }
                Marshal.FreeHGlobal(dataPtr);
            }
            Marshal.FreeHGlobal(ptrCharacteristic);
            return bContinue;
        }

        /// <summary>
        /// Forces a read from the device into an 8192-byte (0x2000) native buffer, then copies
        /// DataSize bytes from the marshaled value's Data array. Returns null when no count is
        /// reported, when DataSize is zero, or when an exception occurs.
        /// </summary>
        public byte[] ReadCharacteristicValue(BthLeGattCharacteristic characteristic)
        {
            byte[] data = null;
            ushort valueDataSize = 0;
            IntPtr hcontext = new IntPtr(0);
            IntPtr ptrCharacteristic = Marshal.AllocHGlobal(Marshal.SizeOf(characteristic));
            Marshal.StructureToPtr(characteristic, ptrCharacteristic, false);
            UInt32 eventFlags = BluetoothGattFlagForceReadFromDevice;
            valueDataSize = 0x2000;
            if (valueDataSize > 0)
            {
                BthLeGattCharacteristicValue characteristicValue = new BthLeGattCharacteristicValue(); 
                IntPtr dataPtr = Marshal.AllocHGlobal(valueDataSize);
                try
                {
                    ushort countEvents = 0;
                    var result = BluetoothGATTGetCharacteristicValue(m_hGattService, ptrCharacteristic, valueDataSize, dataPtr, ref countEvents, eventFlags);
                    // Nothing is copied unless the call reports a nonzero count in countEvents,
                    // whatever its result code.
                    if (countEvents > 0)
                    {
                        characteristicValue = (BthLeGattCharacteristicValue)Marshal.PtrToStructure(dataPtr, typeof(BthLeGattCharacteristicValue));
                        int size = (int)characteristicValue.DataSize;
                        if (size > 0)
                        {
                            data = new byte[size];
                            Array.Copy(characteristicValue.Data, 0, data, 0, size);
                        }
                    }
                }
                catch (Exception ignore)
                {
                }
                finally
                {
                    Marshal.FreeHGlobal(dataPtr);
                }
            }
            Marshal.FreeHGlobal(ptrCharacteristic);
            return data;
        }

        /// <summary>
        /// Builds the native value layout of a 4-byte length followed by the bytes. For example,
        /// three bytes make a 7-byte buffer whose first four bytes hold 3. Null or empty data
        /// returns false without a native call.
        /// </summary>
        public bool WriteCharacteristicValue(BthLeGattCharacteristic characteristic, byte[] data)
        {
            bool bSuccess = false;
            if (data != null)
            {
                if (data.Length > 0)
                {
                    int size = data.Length;
                    IntPtr pData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(uint)) + size);
                    try
                    {
                        Marshal.WriteInt32(pData, size);
                        IntPtr ptr = pData + Marshal.SizeOf(typeof(uint));
                        Marshal.Copy(data, 0, ptr, size);

                        if (BluetoothGATTSetCharacteristicValue(m_hGattService, ref characteristic, pData, 0, BLUETOOTH_GATT_FLAG_NONE) == HRESULT_SUCCESS)
                        {
                            bSuccess = true;
                        }
                    }
                    catch (Exception ignore)
                    {
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(pData);
                    }
                }
            }
            return bSuccess;
        }

        public byte[] ReadData()
        {
            return ReadCharacteristicValue(m_readDataCharacteristic);
        }

        /// <summary>
        /// Only the first byte of the notify-length value is used; a failed or empty read gives 0,
        /// which ends Open's drain loop.
        /// </summary>
        public byte ReadNotifyLen()
        {
            byte[] data = ReadCharacteristicValue(m_notifyLenCharacteristic);
            if (data != null)
            {
                return data[0];
            }
            return 0;
        }

        /// <summary>
        /// Splits data into blocks of at most 65 bytes and sends them in order, stopping at the
        /// first failed block. For example, 150 bytes go as 65, 65 and 20. Empty data sends nothing
        /// and returns true.
        /// </summary>
        public bool WriteData(byte[] data)
        {
            bool bSuccess = true;
            int blockSize = 65;
            int totalLength = data.Length;
            int offset = 0;
            while (offset < totalLength)
            {
                int blockLength = totalLength - offset;
                if (blockLength > blockSize)
                {
                    blockLength = blockSize;
                }
                if (blockLength <= 0)
                {
                    break;
                }
                byte[] dataBlock = new byte[blockLength];
                Array.Copy(data, offset, dataBlock, 0, blockLength);
                offset += blockLength;

                bSuccess = WriteDataBlock(dataBlock);
                if (bSuccess == false)
                {
                    break;
                }
            }
            return bSuccess;
        }

        /// <summary>
        /// Sends the block length as one byte to the write-length characteristic, then sends the
        /// block to the write-data characteristic only if that write succeeded. The 65-byte cap in
        /// WriteData keeps the length within one byte.
        /// </summary>
        private bool WriteDataBlock(byte[] data)
        {
            bool bSuccess = false;

            int length = 0;
            if (data != null)
            {
                length = data.Length;
                if (length > 0)
                {
                    byte[] lengthData = new byte[1];
                    lengthData[0] = (byte)length;
                    bSuccess = WriteCharacteristicValue(m_writeLenCharacteristic, lengthData);
                    if (bSuccess)
                    {
                        bSuccess = WriteCharacteristicValue(m_writeDataCharacteristic, data);
                    }
                }
            }

            return bSuccess;
        }

         
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Unregisters the event and closes the two handles; the state is left to Close.
        /// </summary>
        protected virtual void Dispose(bool bDisposing)
        {
            if (m_hGattEvent != IntPtr.Zero)
            {
                BluetoothGATTUnregisterEvent(m_hGattEvent, 0);
                m_hGattEvent = IntPtr.Zero;
            }
            if (m_hGattService != IntPtr.Zero)
            {
                try
                {
                    CloseHandle(m_hGattService);
                }
                catch (Exception ignore)
                {

                }
                m_hGattService = IntPtr.Zero;
            }
            if (m_hDevice != IntPtr.Zero)
            {
                try
                {
                    CloseHandle(m_hDevice);
                }
                catch (Exception ignore)
                {

                }
                m_hDevice = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Releases the event registration first, then the service handle it was made on, then the
        /// device handle. Each field is zeroed so a repeat call skips it. Then it reports false
        /// through SetState and clears m_closing, so the object can be opened and closed again.
        /// Returns true in every case.
        /// </summary>
        internal bool Close()
        {
            lock (m_closeLock)
            {
                // A concurrent caller, such as the watcher task, returns here while the first
                // Close is still running.
                if (m_closing == true)
                {
                    return true;
                }
                m_closing = true;
            }

            if (m_hGattEvent != IntPtr.Zero)
            {
                uint flags = 0;
                try
                {
                    BluetoothGATTUnregisterEvent(m_hGattEvent, flags);
                }
                catch (Exception ignore)
                {

                }
                m_hGattEvent = IntPtr.Zero;
            }

            if (m_hGattService != IntPtr.Zero)
            {
                try
                {
                    CloseHandle(m_hGattService);
                }
                catch (Exception ignore)
                {

                }
                m_hGattService = IntPtr.Zero;
            }
            if (m_hDevice != IntPtr.Zero)
            {
                try
                {
                    CloseHandle(m_hDevice);
                }
                catch (Exception ignore)
                {

                }
                m_hDevice = IntPtr.Zero;
            }

            SetState(false);
            m_closing = false;

            return true;
        }

        protected void HandleDeviceRemoved()
        {
        }

        /// <summary>
        /// Returns one entry per interface of each present device exposing interfaceUUID, so a
        /// device with two such interfaces yields two entries sharing its instance id. An empty
        /// list means none were found.
        /// </summary>
        public static List<BLEDeviceInformation> FindDevices(Guid interfaceUUID)
        {
            List<BLEDeviceInformation> devices = new List<BLEDeviceInformation>();

            int deviceIndex = 0;
            int interfaceIndex = 0;

            String szDevicePath;
            String szFriendlyName;
            String szHardwareId;
            String szInstanceId = "";

            DevPropKey key;

            IntPtr hDevInfoSet = SetupDiGetClassDevsW(ref interfaceUUID, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            try
            {
                DevInfoData spDevInfoData = new DevInfoData();
                spDevInfoData.Size = (UInt32)Marshal.SizeOf(spDevInfoData);

                DeviceInterfaceData spDevInterfaceData = new DeviceInterfaceData();
                spDevInterfaceData.Size = Marshal.SizeOf(spDevInterfaceData);

                while (SetupDiEnumDeviceInfo(hDevInfoSet, (UInt32)deviceIndex, ref spDevInfoData))
                {
                    UInt32 requiredSize = 0;

                    // The instance id is read into a fixed 2048-byte buffer; requiredSize minus
                    // one drops the terminating null.
                    int MAX_DEV_LEN = 2048;
                    IntPtr buffer = Marshal.AllocHGlobal(MAX_DEV_LEN);
                    if (SetupDiGetDeviceInstanceId(hDevInfoSet, ref spDevInfoData, buffer, (UInt32)MAX_DEV_LEN, ref requiredSize) == true)
                    {
                        if (requiredSize > 0)
                        {
                            szInstanceId = Marshal.PtrToStringAnsi(buffer, (int)requiredSize-1);
                        }
                    }
                    Marshal.FreeHGlobal(buffer);


                    interfaceIndex = 0;
                    while (SetupDiEnumDeviceInterfaces(hDevInfoSet, ref spDevInfoData, ref interfaceUUID, (UInt32)interfaceIndex, ref spDevInterfaceData))
                    {
                        szDevicePath = Win32DeviceHelper.GetDevicePath(hDevInfoSet, ref spDevInterfaceData);
                        if (String.IsNullOrWhiteSpace(szDevicePath))
                        {
                            // The index is advanced before continue, otherwise the same interface
                            // would be fetched again and again.
                            interfaceIndex++;
                            continue;
                        }

                        BLEDeviceInformation device = new BLEDeviceInformation();
                        device.DevicePath = szDevicePath;

                        szFriendlyName = Win32DeviceHelper.GetDeviceRegistryProperty(hDevInfoSet, ref spDevInfoData, SPDRP_FRIENDLYNAME);
                        device.FriendlyName = szFriendlyName;

                        szHardwareId = Win32DeviceHelper.GetDeviceRegistryProperty(hDevInfoSet, ref spDevInfoData, SPDRP_HARDWAREID);
                        device.HardwareId = szHardwareId;

                        device.InstanceId = szInstanceId;

                        key = DEVPKEY_Device_Parent_InstanceId;
                        device.ParentInstanceId = Win32DeviceHelper.GetDeviceProperty(hDevInfoSet, ref spDevInfoData, ref key);


                        // When the friendly name is blank, the parent instance is looked up among
                        // present HID interface devices, and the first match's friendly name
                        // replaces it.
                        if (string.IsNullOrWhiteSpace(device.FriendlyName))
                        {
                            // try again with parent instance id
                            Guid hidUUID = MTDeviceConstants.UUID_SCRA_BLE_DEVICE_INTERFACE;
                            IntPtr hDevInfoSet2 = SetupDiGetClassDevsW(ref hidUUID, device.ParentInstanceId, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
                            DevInfoData devInfoData2 = new DevInfoData();
                            devInfoData2.Size = (UInt32)Marshal.SizeOf(devInfoData2);
                            if (SetupDiEnumDeviceInfo(hDevInfoSet2, 0, ref devInfoData2))
                            {
                                device.FriendlyName = Win32DeviceHelper.GetDeviceRegistryProperty(hDevInfoSet2, ref devInfoData2, SPDRP_FRIENDLYNAME);
                            }
                            // This second list is released for each device, whether or not the
                            // parent was found.
                            SetupDiDestroyDeviceInfoList(hDevInfoSet2);
                        }

                        devices.Add(device);
                            
                        interfaceIndex++;
                    }

                    deviceIndex++;
                }

            }
            finally
            {
                SetupDiDestroyDeviceInfoList(hDevInfoSet);
            }

            return devices;
        }

        /// <summary>
        /// Marshals the value pointer into a characteristic-value structure and hands its Data
        /// array to the notification handler when the array is non-empty. dataValueSize is only
        /// tested for zero and never read.
        /// </summary>
        protected void NotificationCharacteristicValueChanged(IntPtr dataValueSize, IntPtr lpDataValue)
        {
            if (dataValueSize != IntPtr.Zero)
            {
                if (lpDataValue != IntPtr.Zero)
                {
                    BthLeGattCharacteristicValue characteristicValue = (BthLeGattCharacteristicValue)Marshal.PtrToStructure(lpDataValue, typeof(BthLeGattCharacteristicValue));
                    byte[] data = characteristicValue.Data;
                    if ((m_notificationReceivedEventHandler != null) && (data != null) && (data.Length > 0))
                    {
                        m_notificationReceivedEventHandler(data);
                    }
                }
            }
        }


        /// <summary>
        /// Registered through BluetoothGATTRegisterEvent and invoked from native code. It forwards
        /// only value-changed events carrying the stored notify-length attribute handle and drops
        /// every other event.
        /// </summary>
        internal void GattEventCallback(BthLeGattEventType nEventType, IntPtr lpEventOutParameter, IntPtr lpContext)
        {
            if (nEventType == BthLeGattEventType.CharacteristicValueChangedEvent)
            {
                BluetoothGattValueChangedEvent characteristicValueChangedEvent = (BluetoothGattValueChangedEvent)Marshal.PtrToStructure(lpEventOutParameter, typeof(BluetoothGattValueChangedEvent));
                if (characteristicValueChangedEvent.ChangedAttributeHandle == m_hNotifyLenCharacteristic)
                {
                    this.NotificationCharacteristicValueChanged(characteristicValueChangedEvent.CharacteristicValueDataSize, characteristicValueChangedEvent.CharacteristicValue);
                }
            }
        }


    }
}

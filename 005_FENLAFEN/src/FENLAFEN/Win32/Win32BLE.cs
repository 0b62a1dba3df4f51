using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace FENLAFEN.Win32
{
    /// <summary>
    /// Wrapper for API functions provided by bluetoothapis.dll.
    /// </summary>
    internal class Win32BLE
    {
        #region Constants
        /// <summary>
        /// Value indicating how to interpret the nFlags parameter of various Bluetooth LE APIs, 
        /// such as BluetoothGattGetIncludedServices.
        /// </summary>
        internal const UInt32 BluetoothGattFlagNone = 0x00000000;

        /// <summary>
        /// Value indicating how to interpret the nFlags parameter of various Bluetooth LE APIs,
        /// such as BluetoothGattGetIncludedServices.
        /// </summary>
        internal const UInt32 BluetoothGattFlagConnectionEncrypted = 0x00000001;

        /// <summary>
        /// Value indicating how to interpret the nFlags parameter of various Bluetooth LE APIs,
        /// such as BluetoothGattGetIncludedServices.
        /// </summary>
        internal const UInt32 BluetoothGattFlagConnectionAuthenticated = 0x00000002;

        /// <summary>
        /// Value indicating how to interpret the nFlags parameter of various Bluetooth LE APIs,
        /// such as BluetoothGattGetIncludedServices.
        /// </summary>
        internal const UInt32 BluetoothGattFlagForceReadFromDevice = 0x00000004;

        /// <summary>
        /// Value indicating how to interpret the nFlags parameter of various Bluetooth LE APIs,
        /// such as BluetoothGattGetIncludedServices.
        /// </summary>
        internal const UInt32 BluetoothGattFlagForceReadFromCache = 0x00000008;

        /// <summary>
        /// Value indicating how to interpret the nFlags parameter of various Bluetooth LE APIs,
        /// such as BluetoothGattGetIncludedServices.
        /// </summary>
        internal const UInt32 BluetoothGattFlagSignedWrite = 0x00000010;

        /// <summary>
        /// Value indicating how to interpret the nFlags parameter of various Bluetooth LE APIs,
        /// such as BluetoothGattGetIncludedServices.
        /// </summary>
        internal const UInt32 BluetoothGattFlagWriteWithoutResponse = 0x00000020;

        /// <summary>
        /// Value indicating how to interpret the nFlags parameter of various Bluetooth LE APIs,
        /// such as BluetoothGattGetIncludedServices.
        /// </summary>
        internal const UInt32 BluetoothGattFlagReturnAll = 0x00000040;
        #endregion

        #region API Functions
        /// <summary>
        /// Enumerates the primary services of the remote Bluetooth LE device with the option of querying 
        /// only the cache, forcing a live query to the Bluetooth radio, or querying over an authenticated 
        /// or encrypted link.
        /// </summary>
        /// <param name="lpDevice">Device handle.</param>
        /// <param name="nServicesBufferCount">Number of BthLeGattService structures in the buffer.</param>
        /// <param name="lpServicesBuffer">Buffer containing any returned data.</param>
        /// <param name="nServicesBufferActual">Number of BthLeGattService structures available. 
        /// Even if the size of the buffer specified by the nServicesBufferCount parameter is insufficient to 
        /// contain all of the data available, the value contained in this parameter represents all of the data available 
        /// to be read. The nServicesBufferActual parameter must be distinct from the nServicesBufferCount 
        /// parameter. Behavior is undefined if they point to the same memory.</param>
        /// <param name="nFlags">Specifies GATT flags.</param>
        /// <returns>Returns ERROR_SUCCESS if the operation completes successfully.</returns>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern UInt32 BluetoothGATTGetServices(
            IntPtr lpDevice, UInt16 nServicesBufferCount, 
            IntPtr lpServicesBuffer, ref UInt16 nServicesBufferActual, UInt32 nFlags);

        /// <summary>
        /// Enumerates the primary services of the remote Bluetooth LE device with the option of querying 
        /// only the cache, forcing a live query to the Bluetooth radio, or querying over an authenticated 
        /// or encrypted link.
        /// </summary>
        /// <param name="lpDevice">Device handle.</param>
        /// <param name="nServicesBufferCount">Number of BthLeGattService structures in the buffer.</param>
        /// <param name="lpServicesBuffer">Buffer containing any returned data.</param>
        /// <param name="nServicesBufferActual">Number of BthLeGattService structures available. 
        /// Even if the size of the buffer specified by the nServicesBufferCount parameter is insufficient to 
        /// contain all of the data available, the value contained in this parameter represents all of the data available 
        /// to be read. The nServicesBufferActual parameter must be distinct from the nServicesBufferCount 
        /// parameter. Behavior is undefined if they point to the same memory.</param>
        /// <param name="nFlags">Specifies GATT flags.</param>
        /// <returns>Returns ERROR_SUCCESS if the operation completes successfully.</returns>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern UInt32 BluetoothGATTGetServices(
            IntPtr lpDevice, UInt16 nServicesBufferCount,
            [Out] BthLeGattService[] lpServicesBuffer, ref UInt16 nServicesBufferActual, UInt32 nFlags);

        /// <summary>
        /// Returns a list of characteristics for a Bluetooth LE service.
        /// </summary>
        /// <param name="lpDevice">Device handle.</param>
        /// <param name="oService">BthLeGattService structure to retrieve the characteristics for.</param>
        /// <param name="nCharacteristicsBufferCount">Size, in characteristics, of the buffer pointed to by the
        /// lpCharacteristicsBuffer parameter.</param>
        /// <param name="lpCharacteristicsBuffer">Buffer to receive service characteristics.</param>
        /// <param name="nCharacteristicsBufferActual">Number of characteristics returned in the lpCharacteristicsBuffer buffer.</param>
        /// <param name="nFlags">Flags to control the behavior of this function when the data is returned by using user supplied space.</param>
        /// <returns>Returns ERROR_SUCCESS if the operation completes successfully.</returns>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern UInt32 BluetoothGATTGetCharacteristics(
            IntPtr lpDevice, IntPtr oService, UInt16 nCharacteristicsBufferCount,
            IntPtr lpCharacteristicsBuffer, ref UInt16 nCharacteristicsBufferActual, UInt32 nFlags);

        /// <summary>
        /// Returns a list of characteristics for a Bluetooth LE service.
        /// </summary>
        /// <param name="lpDevice">Device handle.</param>
        /// <param name="oService">BthLeGattService structure to retrieve the characteristics for.</param>
        /// <param name="nCharacteristicsBufferCount">Size, in characteristics, of the buffer pointed to by the
        /// lpCharacteristicsBuffer parameter.</param>
        /// <param name="lpCharacteristicsBuffer">Buffer to receive service characteristics.</param>
        /// <param name="nCharacteristicsBufferActual">Number of characteristics returned in the lpCharacteristicsBuffer buffer.</param>
        /// <param name="nFlags">Flags to control the behavior of this function when the data is returned by using user supplied space.</param>
        /// <returns>Returns ERROR_SUCCESS if the operation completes successfully.</returns>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern UInt32 BluetoothGATTGetCharacteristics(
            IntPtr lpDevice, BthLeGattService oService, UInt16 nCharacteristicsBufferCount,
            IntPtr lpCharacteristicsBuffer, ref UInt16 nCharacteristicsBufferActual, UInt32 nFlags);

        /// <summary>
        /// Returns a list of characteristics for a Bluetooth LE service.
        /// </summary>
        /// <param name="lpDevice">Device handle.</param>
        /// <param name="oService">BthLeGattService structure to retrieve the characteristics for.</param>
        /// <param name="nCharacteristicsBufferCount">Size, in characteristics, of the buffer pointed to by the
        /// lpCharacteristicsBuffer parameter.</param>
        /// <param name="lpCharacteristicsBuffer">Buffer to receive service characteristics.</param>
        /// <param name="nCharacteristicsBufferActual">Number of characteristics returned in the lpCharacteristicsBuffer buffer.</param>
        /// <param name="nFlags">Flags to control the behavior of this function when the data is returned by using user supplied space.</param>
        /// <returns>Returns ERROR_SUCCESS if the operation completes successfully.</returns>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern UInt32 BluetoothGATTGetCharacteristics(
            IntPtr lpDevice, BthLeGattService oService, UInt16 nCharacteristicsBufferCount,
            ref BthLeGattCharacteristic lpCharacteristicsBuffer, ref UInt16 nCharacteristicsBufferActual, 
            UInt32 nFlags);

        /// <summary>
        /// Returns a list of descriptors for a Bluetooth LE service.
        /// </summary>
        /// <param name="lpDevice">Device handle.</param>
        /// <param name="oCharacteristic">BthLeGattCharacteristic structure to retrieve the descriptors for.</param>
        /// <param name="nDescriptorsBufferCount">Size, in characteristics, of the buffer
        /// pointed to by the lpDescriptorsBuffer parameter.</param>
        /// <param name="lpDescriptorsBuffer">Buffer to receive service descriptors.</param>
        /// <param name="nDescriptorsBufferActual">Number of services returned in the lpDescriptorsBuffer buffer.</param>
        /// <param name="nFlags">Flags to control the behavior of this function when the data is returned by using user supplied space. 
        /// This parameter is reserved and must always be set to zero.</param>
        /// <returns>Returns ERROR_SUCCESS if the operation completes successfully.</returns>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern UInt32 BluetoothGATTGetDescriptors(
            IntPtr lpDevice, IntPtr oCharacteristic, UInt16 nDescriptorsBufferCount,
            IntPtr lpDescriptorsBuffer, ref UInt16 nDescriptorsBufferActual, UInt32 nFlags);

        /// <summary>
        /// Returns a list of descriptors for a Bluetooth LE service.
        /// </summary>
        /// <param name="lpDevice">Device handle.</param>
        /// <param name="oCharacteristic">BthLeGattCharacteristic structure to retrieve the descriptors for.</param>
        /// <param name="nDescriptorsBufferCount">Size, in characteristics, of the buffer
        /// pointed to by the lpDescriptorsBuffer parameter.</param>
        /// <param name="lpDescriptorsBuffer">Buffer to receive service descriptors.</param>
        /// <param name="nDescriptorsBufferActual">Number of services returned in the lpDescriptorsBuffer buffer.</param>
        /// <param name="nFlags">Flags to control the behavior of this function when the data is returned by using user supplied space. 
        /// This parameter is reserved and must always be set to zero.</param>
        /// <returns>Returns ERROR_SUCCESS if the operation completes successfully.</returns>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern UInt32 BluetoothGATTGetDescriptors(
            IntPtr lpDevice, BthLeGattCharacteristic oCharacteristic, UInt16 nDescriptorsBufferCount,
            IntPtr lpDescriptorsBuffer, ref UInt16 nDescriptorsBufferActual, UInt32 nFlags);

        /// <summary>
        /// Returns a list of descriptors for a Bluetooth LE service.
        /// </summary>
        /// <param name="lpDevice">Device handle.</param>
        /// <param name="oCharacteristic">BthLeGattCharacteristic structure to retrieve the descriptors for.</param>
        /// <param name="nDescriptorsBufferCount">Size, in characteristics, of the buffer
        /// pointed to by the lpDescriptorsBuffer parameter.</param>
        /// <param name="lpDescriptorsBuffer">Buffer to receive service descriptors.</param>
        /// <param name="nDescriptorsBufferActual">Number of services returned in the lpDescriptorsBuffer buffer.</param>
        /// <param name="nFlags">Flags to control the behavior of this function when the data is returned by using user supplied space. 
        /// This parameter is reserved and must always be set to zero.</param>
        /// <returns>Returns ERROR_SUCCESS if the operation completes successfully.</returns>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern UInt32 BluetoothGATTGetDescriptors(
            IntPtr lpDevice, BthLeGattCharacteristic oCharacteristic, UInt16 nDescriptorsBufferCount,
            ref BthLeGattDescriptor lpDescriptorsBuffer, ref UInt16 nDescriptorsBufferActual, 
            UInt32 nFlags);

        /// <summary>
        /// Retrieves the value of a Bluetooth LE characteristic.
        /// </summary>
        /// <param name="lpDevice">Device handle.</param>
        /// <param name="oCharacteristic">BthLeGattCharacteristic structure that identifies the characteristic.</param>
        /// <param name="nCharacteristicValueDataSize">Size, in bytes, of the buffer pointed to by the lpCharacteristicValue parameter.</param>
        /// <param name="oCharacteristicValue">BthLeGattCharacteristicValue structure containing the characteristic value.</param>
        /// <param name="nCharacteristicValueSizeRequired">Number of bytes required in the oCharacteristicValue buffer.</param>
        /// <param name="nFlags">Value indicating how to interpret the nFlags parameter.</param>
        /// <returns>Returns ERROR_SUCCESS if the operation completes successfully.</returns>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern UInt32 BluetoothGATTGetCharacteristicValue(
            IntPtr lpDevice, IntPtr oCharacteristic, UInt32 nCharacteristicValueDataSize,
            IntPtr oCharacteristicValue, ref UInt16 nCharacteristicValueSizeRequired, UInt32 nFlags);

        /// <summary>
        /// Retrieves the value of a Bluetooth LE characteristic.
        /// </summary>
        /// <param name="lpDevice">Device handle.</param>
        /// <param name="oCharacteristic">BthLeGattCharacteristic structure that identifies the characteristic.</param>
        /// <param name="nCharacteristicValueDataSize">Size, in bytes, of the buffer pointed to by the lpCharacteristicValue parameter.</param>
        /// <param name="oCharacteristicValue">BthLeGattCharacteristicValue structure containing the characteristic value.</param>
        /// <param name="nCharacteristicValueSizeRequired">Number of bytes required in the oCharacteristicValue buffer.</param>
        /// <param name="nFlags">Value indicating how to interpret the nFlags parameter.</param>
        /// <returns>Returns ERROR_SUCCESS if the operation completes successfully.</returns>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern UInt32 BluetoothGATTGetCharacteristicValue(
            IntPtr lpDevice, BthLeGattCharacteristic oCharacteristic, UInt32 nCharacteristicValueDataSize,
            IntPtr oCharacteristicValue, ref UInt16 nCharacteristicValueSizeRequired, UInt32 nFlags);

        /// <summary>
        /// Retrieves the value of a Bluetooth LE characteristic.
        /// </summary>
        /// <param name="lpDevice">Device handle.</param>
        /// <param name="oCharacteristic">BthLeGattCharacteristic structure that identifies the characteristic.</param>
        /// <param name="nCharacteristicValueDataSize">Size, in bytes, of the buffer pointed to by the lpCharacteristicValue parameter.</param>
        /// <param name="oCharacteristicValue">BthLeGattCharacteristicValue structure containing the characteristic value.</param>
        /// <param name="nCharacteristicValueSizeRequired">Number of bytes required in the oCharacteristicValue buffer.</param>
        /// <param name="nFlags">Value indicating how to interpret the nFlags parameter.</param>
        /// <returns>Returns ERROR_SUCCESS if the operation completes successfully.</returns>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern UInt32 BluetoothGATTGetCharacteristicValue(
            IntPtr lpDevice, BthLeGattCharacteristic oCharacteristic, UInt32 nCharacteristicValueDataSize,
            ref BthLeGattCharacteristicValue oCharacteristicValue, ref UInt16 nCharacteristicValueSizeRequired, 
            UInt32 nFlags);

        /// <summary>
        /// Sets the value of a Bluetooth LE characteristic.
        /// </summary>
        /// <param name="lpDevice">Device handle.</param>
        /// <param name="oCharacteristic">BthLeGattCharacteristic structure that identifies the characteristic.</param>
        /// <param name="oCharacteristicValue">BthLeGattCharacteristicValue structure containing the characteristic value.</param>
        /// <param name="nReliableWriteContext">Application-defined value representing the context of a reliable write operation,
        /// which can be made of one or more calls BluetoothGATTSetCharacteristicValue.</param>
        /// <param name="nFlags">Value indicating how to interpret the nFlags parameter.</param>
        /// <returns>Returns ERROR_SUCCESS if the operation completes successfully.</returns>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern UInt32 BluetoothGATTSetCharacteristicValue(
            IntPtr lpDevice, ref BthLeGattCharacteristic oCharacteristic, IntPtr oCharacteristicValue,
            UInt64 nReliableWriteContext, UInt32 nFlags);

        /// <summary>
        /// Sets the value of a Bluetooth LE characteristic.
        /// </summary>
        /// <param name="lpDevice">Device handle.</param>
        /// <param name="oCharacteristic">BthLeGattCharacteristic structure that identifies the characteristic.</param>
        /// <param name="oCharacteristicValue">BthLeGattCharacteristicValue structure containing the characteristic value.</param>
        /// <param name="nReliableWriteContext">Application-defined value representing the context of a reliable write operation,
        /// which can be made of one or more calls BluetoothGATTSetCharacteristicValue.</param>
        /// <param name="nFlags">Value indicating how to interpret the nFlags parameter.</param>
        /// <returns>Returns ERROR_SUCCESS if the operation completes successfully.</returns>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern UInt32 BluetoothGATTSetCharacteristicValue(
            IntPtr lpDevice, ref BthLeGattCharacteristic oCharacteristic, ref BthLeGattCharacteristicValue oCharacteristicValue,
            UInt64 nReliableWriteContext, UInt32 nFlags);

        /// <summary>
        /// Sets the value of a Bluetooth LE characteristic. This function causes the device to send a GATT_WRITE
        /// operation to the remote Bluetooth LE device but does not modify the service or characteristic objects passed
        /// as parameters. 
        /// </summary>
        /// <param name="lpDevice">Device handle.</param>
        /// <param name="oDescriptor">BthLeGattDescriptor structure that identifies the characteristic.</param>
        /// <param name="oDescriptorValue">BthLeGattDescriptorValue structure that contains the descriptor value.</param>
        /// <param name="nFlags">Flags specifying usage of BthLe GATT APIs.</param>
        /// <returns>Returns ERROR_SUCCESS upon successfully setting the characteristic value.</returns>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern UInt32 BluetoothGATTSetDescriptorValue(
            IntPtr lpDevice, IntPtr oDescriptor, IntPtr oDescriptorValue, UInt32 nFlags);

        /// <summary>
        /// Sets the value of a Bluetooth LE characteristic. This function causes the device to send a GATT_WRITE
        /// operation to the remote Bluetooth LE device but does not modify the service or characteristic objects passed
        /// as parameters. 
        /// </summary>
        /// <param name="lpDevice">Device handle.</param>
        /// <param name="oDescriptor">BthLeGattDescriptor structure that identifies the characteristic.</param>
        /// <param name="oDescriptorValue">BthLeGattDescriptorValue structure that contains the descriptor value.</param>
        /// <param name="nFlags">Flags specifying usage of BthLe GATT APIs.</param>
        /// <returns>Returns ERROR_SUCCESS upon successfully setting the characteristic value.</returns>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern UInt32 BluetoothGATTSetDescriptorValue(
            IntPtr lpDevice, IntPtr oDescriptor, ref BthLeGattDescriptorValue oDescriptorValue, UInt32 nFlags);

        /// <summary>
        /// Sets the value of a Bluetooth LE characteristic. This function causes the device to send a GATT_WRITE
        /// operation to the remote Bluetooth LE device but does not modify the service or characteristic objects passed
        /// as parameters. 
        /// </summary>
        /// <param name="lpDevice">Device handle.</param>
        /// <param name="oDescriptor">BthLeGattDescriptor structure that identifies the characteristic.</param>
        /// <param name="oDescriptorValue">BthLeGattDescriptorValue structure that contains the descriptor value.</param>
        /// <param name="nFlags">Flags specifying usage of BthLe GATT APIs.</param>
        /// <returns>Returns ERROR_SUCCESS upon successfully setting the characteristic value.</returns>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        public static extern UInt32 BluetoothGATTSetDescriptorValue(
            IntPtr lpDevice, ref BthLeGattDescriptor oDescriptor, ref BthLeGattDescriptorValue oDescriptorValue, UInt32 nFlags);

        /// <summary>
        /// Registers a callback for Bluetooth LE events.
        /// </summary>
        /// <param name="lpService">BthLeGattService structure specifying a service to register the event against.</param>
        /// <param name="nEventType">BthLeGattEventType enumeration value specifying the BthLe event type</param>
        /// <param name="lpEventParameterIn">Header of BthLe event parameter input structure providing additional event parameters.</param>
        /// <param name="lpCallback">Pointer to an application-defined BthLeGattEventCallback function.</param>
        /// <param name="lpCallbackContext">Pointer to an application-defined context information.</param>
        /// <param name="lpEventHandle">Handle corresponding to the event CCCD handle.</param>
        /// <param name="nFlags">Flags specifying usage of BthLe GATT APIs.</param>
        /// <returns>Returns ERROR_SUCCESS upon successfully registering the event.</returns>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        public static extern UInt32 BluetoothGATTRegisterEvent(
            IntPtr lpService, BthLeGattEventType nEventType, IntPtr lpEventParameterIn,
            IntPtr lpCallback,
            IntPtr lpCallbackContext, ref IntPtr lpEventHandle, UInt32 nFlags);

        /// <summary>
        /// Registers a callback for Bluetooth LE events.
        /// </summary>
        /// <param name="lpService">BthLeGattService structure specifying a service to register the event against.</param>
        /// <param name="nEventType">BthLeGattEventType enumeration value specifying the BthLe event type</param>
        /// <param name="lpEventParameterIn">Header of BthLe event parameter input structure providing additional event parameters.</param>
        /// <param name="lpCallback">Pointer to an application-defined BthLeGattEventCallback function.</param>
        /// <param name="lpCallbackContext">Pointer to an application-defined context information.</param>
        /// <param name="lpEventHandle">Handle corresponding to the event CCCD handle.</param>
        /// <param name="nFlags">Flags specifying usage of BthLe GATT APIs.</param>
        /// <returns>Returns ERROR_SUCCESS upon successfully registering the event.</returns>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern UInt32 BluetoothGATTRegisterEvent(
            IntPtr lpService, BthLeGattEventType nEventType, IntPtr lpEventParameterIn, 
            ref BthLeGattEventCallback lpCallback,
            IntPtr lpCallbackContext, ref IntPtr lpEventHandle, UInt32 nFlags);

        /// <summary>
        /// Registers a callback for Bluetooth LE events.
        /// </summary>
        /// <param name="lpService">BthLeGattService structure specifying a service to register the event against.</param>
        /// <param name="nEventType">BthLeGattEventType enumeration value specifying the BthLe event type</param>
        /// <param name="lpEventParameterIn">Header of BthLe event parameter input structure providing additional event parameters.</param>
        /// <param name="lpCallback">Pointer to an application-defined BthLeGattEventCallback function.</param>
        /// <param name="lpCallbackContext">Pointer to an application-defined context information.</param>
        /// <param name="lpEventHandle">Handle corresponding to the event CCCD handle.</param>
        /// <param name="nFlags">Flags specifying usage of BthLe GATT APIs.</param>
        /// <returns>Returns ERROR_SUCCESS upon successfully registering the event.</returns>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern UInt32 BluetoothGATTRegisterEvent(
            IntPtr lpService, BthLeGattEventType nEventType, 
            ref BluetoothGattValueChangedEventRegistration oEventParameterIn,
            BthLeGattEventCallback lpCallback,
            IntPtr lpCallbackContext, ref IntPtr lpEventHandle, UInt32 nFlags);

        /// <summary>
        /// Registers a callback for Bluetooth LE events.
        /// </summary>
        /// <param name="lpService">BthLeGattService structure specifying a service to register the event against.</param>
        /// <param name="nEventType">BthLeGattEventType enumeration value specifying the BthLe event type</param>
        /// <param name="lpEventParameterIn">Header of BthLe event parameter input structure providing additional event parameters.</param>
        /// <param name="lpCallback">Pointer to an application-defined BthLeGattEventCallback function.</param>
        /// <param name="lpCallbackContext">Pointer to an application-defined context information.</param>
        /// <param name="lpEventHandle">Handle corresponding to the event CCCD handle.</param>
        /// <param name="nFlags">Flags specifying usage of BthLe GATT APIs.</param>
        /// <returns>Returns ERROR_SUCCESS upon successfully registering the event.</returns>
        [DllImport("bluetoothapis.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        internal static extern UInt32 BluetoothGATTRegisterEvent(
            IntPtr lpService, BthLeGattEventType nEventType,
            ref BluetoothGattValueChangedEventRegistration oEventParameterIn,
            [MarshalAs(UnmanagedType.FunctionPtr)] IntPtr lpCallback,
            IntPtr lpCallbackContext, ref IntPtr lpEventHandle, UInt32 nFlags);

        /// <summary>
        /// Unregisters a callback for Bluetooth LE events.
        /// </summary>
        /// <param name="lpEventHandle">Handle corresponding to the event CCCD handle.</param>
        /// <param name="nFlags">Specifies GATT flags.</param>
        /// <returns>Returns ERROR_SUCCESS upon successfully unregistering the event.</returns>
        [DllImport("bluetoothapis.dll", SetLastError = true)]
        internal static extern UInt32 BluetoothGATTUnregisterEvent(IntPtr lpEventHandle, UInt32 nFlags);
        #endregion

        #region Utility Functions
        /// <summary>
        /// Copies data from an unmanaged pointer to a managed BthLeGattCharacteristicValue object.
        /// </summary>
        /// <param name="lpCharacteristicValue">Unmanaged pointer representing the unmanaged source.</param>
        /// <returns>Returns a managed BthLeGattCharacteristicValue object representing the destination.</returns>
        internal static BthLeGattCharacteristicValue MarshalIntPtrToCharacteristicValue(IntPtr lpCharacteristicValue)
        {
            // DataSize starts at zero so that a null pointer gives an empty value with Data left
            // null.
            var oCharacteristicValue = new BthLeGattCharacteristicValue();
            oCharacteristicValue.DataSize = 0;
            if (lpCharacteristicValue != IntPtr.Zero)
            {
                // The unmanaged block starts with a 4-byte size, followed immediately by the value
                // bytes. Data is sized to exactly that count rather than the 512 used by the
                // marshalled layout.
                Int32 nCharacteristicValueDataSize = Marshal.ReadInt32(lpCharacteristicValue);
                oCharacteristicValue.DataSize = (UInt32)nCharacteristicValueDataSize;
                if (oCharacteristicValue.DataSize > 0)
                {
                    // Moves past the 4-byte size field to reach the first value byte. For example,
                    // a block at address 0x1000 has its first value byte at 0x1004.
                    IntPtr lpFirstCharacteristicBytePtr = lpCharacteristicValue + Marshal.SizeOf(typeof(UInt32));
                    oCharacteristicValue.Data = new Byte[nCharacteristicValueDataSize];
                    Marshal.Copy(lpFirstCharacteristicBytePtr, oCharacteristicValue.Data, 0, (Int32)oCharacteristicValue.DataSize);
                }
            }

            return oCharacteristicValue;
        }
        #endregion

        #region Native Structs
        /// <summary>
        /// The BluetoothGattValueChangedEventRegistration structure represents an events registration whereby the user is 
        /// interested in all value change events for a set of characteristics. This is different from characteristic level 
        /// registration whereby the characteristic to be monitored for change is obtained by enumeration.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BluetoothGattValueChangedEventRegistration
        {
            /// <summary>
            /// Size, in <see cref="BthLeGattCharacteristic"/> structures, of the buffer pointed to by the 
            /// <see cref="Characteristics"/> member.
            /// </summary>
            public UInt32 NumCharacteristics;

            /// <summary>
            /// First <see cref="BthLeGattCharacteristic"/> structures specifying a set of Bluetooth LE characteristics
            /// to register the events against.
            /// </summary>
            public BthLeGattCharacteristic Characteristics;
        }

        /// <summary>
        /// The BluetoothGattValueChangedEvent structure represents the info on the changed attribute along with the 
        /// attribute's new value.
        /// </summary>
        internal struct BluetoothGattValueChangedEvent
        {
            /// <summary>
            /// Changed attribute's handle.
            /// </summary>
            public UInt16 ChangedAttributeHandle;

            /// <summary>
            /// Size, in bytes, of the buffer pointed to by the <see cref="CharacteristicValue"/> member.
            /// </summary>
            public IntPtr CharacteristicValueDataSize;

            /// <summary>
            /// Buffer containing the characteristic's value.
            /// </summary>
            public IntPtr CharacteristicValue;
        }

        /// <summary>
        /// Information about a characteristic of a Bluetooth LE device.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BthLeGattCharacteristic
        {
            /// <summary>
            /// With Pack = 1 the fields are laid out without padding. This layout has to match the
            /// native structure byte for byte, so adding, removing or reordering fields breaks
            /// every call that passes this struct.
            /// </summary>
            public UInt32 ServiceHandle;
            public BthLeUuid CharacteristicUuid;
            public UInt16 AttributeHandle;
            public UInt16 CharacteristicValueHandle;
            /// <summary>
            /// Each flag is marshalled as one byte, where a nonzero value means true.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)] public Byte IsBroadcastable;
            [MarshalAs(UnmanagedType.I1)] public Byte IsReadable;
            [MarshalAs(UnmanagedType.I1)] public Byte IsWritable;
            [MarshalAs(UnmanagedType.I1)] public Byte IsWritableWithoutResponse;
            [MarshalAs(UnmanagedType.I1)] public Byte IsSignedWritable;
            [MarshalAs(UnmanagedType.I1)] public Byte IsNotifiable;
            [MarshalAs(UnmanagedType.I1)] public Byte IsIndicatable;
            [MarshalAs(UnmanagedType.I1)] public Byte HasExtendedProperties;
        }

        /// <summary>
        /// Characteristic descriptor information for an extended properties descriptor.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BthLeGattCharacteristicExtendedProperties
        {
            /// <summary>
            /// All characteristic values shall be verified to ensure desired behavior during the long 
            /// characteristic value write procedure.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)] public Byte IsReliableWriteEnabled;

            /// <summary>
            /// Server shall allow longer characteristic values (greater than 22 bytes) to be written using the 
            /// Write Long Characteristic Values procedure.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)] public Byte IsAuxiliariesWritable;
        }

        /// <summary>
        /// Information about a characteristic descriptor that describes the presentation format of the 
        /// characteristic value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BthLeGattCharacteristicFormat
        {
            /// <summary>
            /// Format of the characteristic's value.
            /// </summary>
            public Byte Format;

            /// <summary>
            /// If format of the characteristic's value is integer, this value scales the characteristic's 
            /// integer value to meaningful value, using (Value x 10^Exponent.
            /// </summary>
            public Byte Exponent;

            /// <summary>
            /// UUID representing the characteristic's unit.
            /// </summary>
            public BthLeUuid Unit;

            /// <summary>
            /// Characteristic's value namespace.
            /// </summary>
            public Byte Namespace;

            /// <summary>
            /// UUID representing the characteristic's value namespace description.
            /// </summary>
            public BthLeUuid Description;
        }

        /// <summary>
        /// Characteristic value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BthLeGattCharacteristicValue
        {
            /// <summary>
            /// Size in bytes of the value retrieved.
            /// </summary>
            public UInt32 DataSize;

            /// <summary>
            /// First byte of the value retrieved.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)] public Byte[] Data;
        }

        /// <summary>
        /// Characteristic descriptor information for a client configuration descriptor.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BthLeGattClientCharacteristicConfiguration
        {
            /// <summary>
            /// Indication if the characteristic's value is to be subscribed for notifications.
            /// TRUE indicates that value notifications would be sent to the client.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)] public Byte IsSubscribeToNotification;

            /// <summary>
            /// Indication if the characteristic's value is to be subscribed for indications.
            /// TRUE indicates that value indications would be sent to the client.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)] public Byte IsSubscribeToIndication;
        }

        /// <summary>
        /// Information about a descriptor of a Bluetooth LE device.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BthLeGattDescriptor
        {
            /// <summary>
            /// Handle identifying service to which the characteristic descriptor belongs to.
            /// </summary>
            public UInt16 ServiceHandle;

            /// <summary>
            /// Handle identifying characteristic within the service, to which the descriptor belongs to.
            /// </summary>
            public UInt16 CharacteristicHandle;

            /// <summary>
            /// Characteristic descriptor type.
            /// </summary>
            public BthLeGattDescriptorType DescriptorType;

            /// <summary>
            /// Characteristic descriptor UUID.
            /// </summary>
            public BthLeUuid DescriptorUuid;

            /// <summary>
            /// Attribute handle.
            /// </summary>
            public UInt16 AttributeHandle;
        }

        /// <summary>
        /// Characteristic descriptor type.
        /// </summary>
        internal enum BthLeGattDescriptorType
        {
            /// <summary>
            /// Identifies that characteristic descriptor is type extended properties descriptor.
            /// See <see cref="BthLeGattCharacteristicExtendedProperties"/>.
            /// </summary>
            CharacteristicExtendedProperties = 0x00,

            /// <summary>
            /// Identifies that characteristic descriptor is type user description descriptor.
            /// </summary>
            CharacteristicUserDescription,

            /// <summary>
            /// Identifies that characteristic descriptor is type client configuration descriptor.
            /// See <see cref="BthLeGattClientCharacteristicConfiguration"/>.
            /// </summary>
            ClientCharacteristicConfiguration,

            /// <summary>
            /// Identifies that characteristic descriptor is type server configuration descriptor.
            /// </summary>
            ServerCharacteristicConfiguration,

            /// <summary>
            /// Identifies that characteristic descriptor is type format descriptor.
            /// See <see cref="BthLeGattCharacteristicFormat"/>.
            /// </summary>
            CharacteristicFormat,

            /// <summary>
            /// Identifies that characteristic descriptor is type aggregate format descriptor.
            /// </summary>
            CharacteristicAggregateFormat,

            /// <summary>
            /// Identifies that characteristic descriptor is type custom descriptor.
            /// </summary>
            CustomDescriptor
        };

        /// <summary>
        /// Characteristic descriptor value.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct BthLeGattDescriptorValue
        {
            /// <summary>
            /// Characteristic descriptor type. Defines valid member in the union.
            /// </summary>
            [FieldOffset(0x00)] public BthLeGattDescriptorType DescriptorType;

            /// <summary>
            /// Descriptor's UUID.
            /// </summary>
            [FieldOffset(0x04)] public BthLeUuid DescriptorUuid;

            /// <summary>
            /// Characteristic extended properties.
            /// </summary>
            [FieldOffset(0x18)] public BthLeGattCharacteristicExtendedProperties CharacteristicExtendedProperties;

            /// <summary>
            /// Client characteristic configuration.
            /// </summary>
            [FieldOffset(0x18)] public BthLeGattClientCharacteristicConfiguration ClientCharacteristicConfiguration;

            /// <summary>
            /// Server characteristic configuration.
            /// </summary>
            [FieldOffset(0x18)] public BthLeGattServerCharacteristicConfiguration ServerCharacteristicConfiguration;

            /// <summary>
            /// Characteristic presentation format.
            /// </summary>
            [FieldOffset(0x18)] public BthLeGattCharacteristicFormat CharacteristicFormat;

            /// <summary>
            /// Byte Order- Little Endian, i.e. little byte first and big byte in last.
            /// Size in bytes of descriptor's value.
            /// </summary>
            [FieldOffset(0x43)] public UInt32 DataSize;

            /// <summary>
            /// Pointer to user data buffer. Valid only for user description, custom raw value
            /// </summary>
            [FieldOffset(0x47)] public IntPtr Data;
        }

        /// <summary>
        /// Points to an application-defined BthLeGattEventCallback function.
        /// </summary>
        /// <param name="nEventType">Defines various registrable types of a BthLe event.</param>
        /// <param name="lpEventOutParameter">EventOutParameter of event information object.</param>
        /// <param name="lpContext">Context information.</param>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate void BthLeGattEventCallback(
            BthLeGattEventType nEventType, IntPtr lpEventOutParameter, IntPtr lpContext);

        /// <summary>
        /// Defines various registrable types of a BthLe event.
        /// </summary>
        internal enum BthLeGattEventType
        {
            /// <summary>
            /// Zero is the only event type defined. It is the value passed to register for
            /// characteristic value change notifications.
            /// </summary>
            CharacteristicValueChangedEvent = 0x00000,
        };

        /// <summary>
        /// Characteristic descriptor information for a server configuration descriptor.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct BthLeGattServerCharacteristicConfiguration
        {
            /// <summary>
            /// Indication if the characteristic's value is to be broadcast.
            /// </summary>
            [MarshalAs(UnmanagedType.I1)] public Byte IsBroadcast;
        }

        /// <summary>
        /// Information about a service of a Bluetooth LE device.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct BthLeGattService
        {
            /// <summary>
            /// The service structure is handed to the characteristic enumeration functions and
            /// read from the service array, so its layout has to match the native one: a 16-bit
            /// handle with natural alignment, 24 bytes in all.
            /// </summary>
            public BthLeUuid ServiceUuid;
            public UInt16 AttributeHandle;
        }

        /// <summary>
        /// Bluetooth LE UUID
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct BthLeUuid
        {
            /// <summary>
            /// If true, the union contains field ShortUuid
            /// Otherwise, the union contains field LongUuid
            /// </summary>
            [FieldOffset(0x00)] public bool IsShortUuid;

            /// <summary>
            /// Contains 16-bit UUID - short UUID
            /// </summary>
            [FieldOffset(0x04)] public UInt16 ShortUuid;

            /// <summary>
            /// Contains 128-bit UUID - long UUID
            /// </summary>
            [FieldOffset(0x04)] public Guid LongUuid;
        }

        /// <summary>
        /// Layout-compatible with the System.Guid type.
        /// </summary>
        internal struct GUID
        {
            /// <summary>
            /// Four fields totalling 16 bytes: 4 + 2 + 2 + 8.
            /// </summary>
            public Int32 Data1;
            public Int16 Data2;
            public Int16 Data3;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public Byte[] Data4;
        }

        /// <summary>
        /// Union of a short and a long UUID.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        internal struct UuidValue
        {
            /// <summary>
            /// Short UUID
            /// </summary>
            [FieldOffset(0x00)] public UInt16 ShortUuid;

            /// <summary>
            /// Long UUID
            /// </summary>
            [FieldOffset(0x00)] public Guid LongUuid;
        }
        #endregion
    }
}

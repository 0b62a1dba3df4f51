using System;
using System.Runtime.InteropServices;

namespace FENLAFEN.Win32
{
    /// <summary>
    /// Wrapper for the device functions of kernel32.dll and setupapi.dll. Windows only: on other
    /// systems every call throws DllNotFoundException.
    /// </summary>
    internal class Win32Device
    {
        #region Constants
        internal const UInt32 OPEN_EXISTING = 3;
        internal const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;
        internal static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

        /// <summary>
        /// Flags of SetupDiGetClassDevs. DIGCF_INTERFACEDEVICE is the older name of
        /// DIGCF_DEVICEINTERFACE.
        /// </summary>
        internal const UInt32 DIGCF_PRESENT = 0x00000002;
        internal const UInt32 DIGCF_DEVICEINTERFACE = 0x00000010;
        internal const UInt32 DIGCF_INTERFACEDEVICE = DIGCF_DEVICEINTERFACE;

        /// <summary>
        /// Properties read by SetupDiGetDeviceRegistryProperty.
        /// </summary>
        internal const UInt32 SPDRP_HARDWAREID = 0x00000001;
        internal const UInt32 SPDRP_FRIENDLYNAME = 0x0000000C;

        /// <summary>
        /// Device properties read by SetupDiGetDeviceProperty: the node status flags (a UInt32)
        /// and the instance ID of the parent device (a string).
        /// </summary>
        internal static readonly DevPropKey DEVPKEY_Device_Node_Status = new DevPropKey { fmtid = new Guid("4340a6c5-93fa-4706-972c-7b648008a5a7"), pid = 2 };
        internal static readonly DevPropKey DEVPKEY_Device_Parent_InstanceId = new DevPropKey { fmtid = new Guid("4340a6c5-93fa-4706-972c-7b648008a5a7"), pid = 8 };

        /// <summary>
        /// The Bluetooth LE functions of Win32BLE return ERROR_SUCCESS (0) on success and take
        /// their flags as a UInt32.
        /// </summary>
        internal const UInt32 BLUETOOTH_GATT_FLAG_NONE = Win32BLE.BluetoothGattFlagNone;
        internal const UInt32 HRESULT_SUCCESS = 0x00000000;

        [Flags]
        internal enum DesiredAccess : uint
        {
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000,
        }

        [Flags]
        internal enum ShareModes : uint
        {
            FileShareRead = 0x00000001,
            FileShareWrite = 0x00000002,
        }

        internal enum CreationDisposition : uint
        {
            OpenExisting = 3,
        }
        #endregion

        #region API Functions
        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr CreateFile(
            string lpFileName, UInt32 dwDesiredAccess, UInt32 dwShareMode, IntPtr lpSecurityAttributes,
            UInt32 dwCreationDisposition, UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr CreateFile(
            string lpFileName, DesiredAccess dwDesiredAccess, ShareModes dwShareMode, IntPtr lpSecurityAttributes,
            CreationDisposition dwCreationDisposition, UInt32 dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr hObject);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr SetupDiGetClassDevs(ref Guid lpClassGuid, string lpEnumerator, IntPtr hwndParent, UInt32 nFlags);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr SetupDiGetClassDevsW(ref Guid lpClassGuid, string lpEnumerator, IntPtr hwndParent, UInt32 nFlags);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr lpDeviceInfoSet);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInfo(IntPtr lpDeviceInfoSet, UInt32 nMemberIndex, ref DevInfoData oDeviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInterfaces(
            IntPtr lpDeviceInfoSet, IntPtr lpDeviceInfoData, ref Guid lpInterfaceClassGuid,
            UInt32 nMemberIndex, ref DeviceInterfaceData oDeviceInterfaceData);

        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiEnumDeviceInterfaces(
            IntPtr lpDeviceInfoSet, ref DevInfoData oDeviceInfoData, ref Guid lpInterfaceClassGuid,
            UInt32 nMemberIndex, ref DeviceInterfaceData oDeviceInterfaceData);

        /// <summary>
        /// For callers that pass 0 for "no device info data"; the value goes on as a pointer.
        /// </summary>
        internal static bool SetupDiEnumDeviceInterfaces(
            IntPtr lpDeviceInfoSet, UInt32 lpDeviceInfoData, ref Guid lpInterfaceClassGuid,
            UInt32 nMemberIndex, ref DeviceInterfaceData oDeviceInterfaceData)
        {
            return SetupDiEnumDeviceInterfaces(lpDeviceInfoSet, new IntPtr(lpDeviceInfoData), ref lpInterfaceClassGuid, nMemberIndex, ref oDeviceInterfaceData);
        }

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceInterfaceDetail(
            IntPtr lpDeviceInfoSet, ref DeviceInterfaceData oDeviceInterfaceData, IntPtr lpDeviceInterfaceDetailData,
            UInt32 nDeviceInterfaceDetailDataSize, ref UInt32 nRequiredSize, IntPtr lpDeviceInfoData);

        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceRegistryPropertyW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceRegistryProperty(
            IntPtr lpDeviceInfoSet, ref DevInfoData oDeviceInfoData, UInt32 nProperty, ref UInt32 nPropertyRegDataType,
            byte[] lpPropertyBuffer, UInt32 nPropertyBufferSize, ref UInt32 nRequiredSize);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetupDiGetDevicePropertyW(
            IntPtr lpDeviceInfoSet, ref DevInfoData oDeviceInfoData, ref DevPropKey oPropertyKey, ref UInt32 nPropertyType,
            byte[] lpPropertyBuffer, UInt32 nPropertyBufferSize, ref UInt32 nRequiredSize, UInt32 nFlags);

        /// <summary>
        /// The ANSI form: the buffer receives single-byte characters and nRequiredSize counts the
        /// terminating null.
        /// </summary>
        [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInstanceIdA", CharSet = CharSet.Ansi, SetLastError = true)]
        internal static extern bool SetupDiGetDeviceInstanceId(
            IntPtr lpDeviceInfoSet, ref DevInfoData oDeviceInfoData, IntPtr lpDeviceInstanceId,
            UInt32 nDeviceInstanceIdSize, ref UInt32 nRequiredSize);
        #endregion

        #region Native Structs
        /// <summary>
        /// SP_DEVICE_INTERFACE_DATA; Size must be set to its marshalled size before use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DeviceInterfaceData
        {
            public int Size;
            public Guid InterfaceClassGuid;
            public int Flags;
            public IntPtr Reserved;
        }

        /// <summary>
        /// SP_DEVINFO_DATA; Size must be set to its marshalled size before use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DevInfoData
        {
            public UInt32 Size;
            public Guid ClassGuid;
            public UInt32 DevInst;
            public IntPtr Reserved;
        }

        /// <summary>
        /// DEVPROPKEY: a property set and the property's id within it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct DevPropKey
        {
            public Guid fmtid;
            public UInt32 pid;
        }
        #endregion
    }
}

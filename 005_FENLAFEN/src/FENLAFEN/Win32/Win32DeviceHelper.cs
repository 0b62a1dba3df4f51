using System;
using System.Runtime.InteropServices;
using System.Text;
using static FENLAFEN.Win32.Win32Device;

namespace FENLAFEN.Win32
{
    /// <summary>
    /// Reads strings and numbers out of SetupAPI, asking first for the size and then for the
    /// data. A failed read gives an empty string or 0.
    /// </summary>
    internal static class Win32DeviceHelper
    {
        /// <summary>
        /// The path that CreateFile opens, from SP_DEVICE_INTERFACE_DETAIL_DATA_W.
        /// </summary>
        internal static string GetDevicePath(IntPtr lpDeviceInfoSet, ref DeviceInterfaceData oDeviceInterfaceData)
        {
            UInt32 requiredSize = 0;
            SetupDiGetDeviceInterfaceDetail(lpDeviceInfoSet, ref oDeviceInterfaceData, IntPtr.Zero, 0, ref requiredSize, IntPtr.Zero);
            if (requiredSize == 0)
            {
                return String.Empty;
            }

            IntPtr buffer = Marshal.AllocHGlobal((int)requiredSize);
            try
            {
                // cbSize is the size of the fixed part, a UInt32 and one character: 8 in a 64-bit
                // process, 6 in a 32-bit one. The path starts right after the UInt32.
                Marshal.WriteInt32(buffer, (IntPtr.Size == 8) ? 8 : 6);
                if (SetupDiGetDeviceInterfaceDetail(lpDeviceInfoSet, ref oDeviceInterfaceData, buffer, requiredSize, ref requiredSize, IntPtr.Zero))
                {
                    return Marshal.PtrToStringUni(buffer + 4);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

            return String.Empty;
        }

        /// <summary>
        /// A REG_SZ property, or the first string of a REG_MULTI_SZ one such as SPDRP_HARDWAREID.
        /// </summary>
        internal static string GetDeviceRegistryProperty(IntPtr lpDeviceInfoSet, ref DevInfoData oDeviceInfoData, UInt32 nProperty)
        {
            UInt32 regDataType = 0;
            UInt32 requiredSize = 0;
            SetupDiGetDeviceRegistryProperty(lpDeviceInfoSet, ref oDeviceInfoData, nProperty, ref regDataType, null, 0, ref requiredSize);
            if (requiredSize == 0)
            {
                return String.Empty;
            }

            byte[] buffer = new byte[requiredSize];
            if (SetupDiGetDeviceRegistryProperty(lpDeviceInfoSet, ref oDeviceInfoData, nProperty, ref regDataType, buffer, requiredSize, ref requiredSize))
            {
                return FirstString(buffer, (int)requiredSize);
            }

            return String.Empty;
        }

        /// <summary>
        /// A DEVPROP_TYPE_STRING device property, such as DEVPKEY_Device_Parent_InstanceId.
        /// </summary>
        internal static string GetDeviceProperty(IntPtr lpDeviceInfoSet, ref DevInfoData oDeviceInfoData, ref DevPropKey oPropertyKey)
        {
            UInt32 propertyType = 0;
            UInt32 requiredSize = 0;
            SetupDiGetDevicePropertyW(lpDeviceInfoSet, ref oDeviceInfoData, ref oPropertyKey, ref propertyType, null, 0, ref requiredSize, 0);
            if (requiredSize == 0)
            {
                return String.Empty;
            }

            byte[] buffer = new byte[requiredSize];
            if (SetupDiGetDevicePropertyW(lpDeviceInfoSet, ref oDeviceInfoData, ref oPropertyKey, ref propertyType, buffer, requiredSize, ref requiredSize, 0))
            {
                return FirstString(buffer, (int)requiredSize);
            }

            return String.Empty;
        }

        /// <summary>
        /// A DEVPROP_TYPE_UINT32 device property, such as DEVPKEY_Device_Node_Status.
        /// </summary>
        internal static UInt32 GetDevicePropertyInt(IntPtr lpDeviceInfoSet, ref DevInfoData oDeviceInfoData, ref DevPropKey oPropertyKey)
        {
            UInt32 propertyType = 0;
            UInt32 requiredSize = 0;
            byte[] buffer = new byte[4];
            if (SetupDiGetDevicePropertyW(lpDeviceInfoSet, ref oDeviceInfoData, ref oPropertyKey, ref propertyType, buffer, (UInt32)buffer.Length, ref requiredSize, 0))
            {
                return BitConverter.ToUInt32(buffer, 0);
            }

            return 0;
        }

        /// <summary>
        /// UTF-16 text up to the first null character.
        /// </summary>
        private static string FirstString(byte[] buffer, int length)
        {
            string text = Encoding.Unicode.GetString(buffer, 0, Math.Min(length, buffer.Length));
            int end = text.IndexOf('\0');
            return (end >= 0) ? text.Substring(0, end) : text;
        }
    }
}

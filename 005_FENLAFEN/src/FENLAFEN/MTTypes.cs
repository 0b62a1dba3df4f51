using System;

namespace FENLAFEN
{
    /// <summary>
    /// What every transport service offers; MTPPBaseService implements it and each transport
    /// overrides the parts it needs.
    /// </summary>
    public interface IMTService
    {
        MTServiceState getState();
        void setServiceUUID(Guid serviceGuid);
        void initialize(
            Action<MTServiceState> serviceStateHandler,
            Action<Byte[]> commandDataHandler,
            Action<Byte[]> cardDataEventHandler,
            Action<MTCardDataError> cardDataErrorHandler);
        void initialize(
            Action<MTServiceState> serviceStateHandler,
            Action<Byte[]> commandDataHandler,
            Action<Byte[]> deviceDataHandler,
            Action<Byte[]> cardDataEventHandler,
            Action<MTCardDataError> cardDataErrorHandler);
        void setAddress(string address);
        void setDeviceID(string deviceID);
        void connect();
        void disconnect();
        void sendData(Byte[] data);
        long getBatteryLevel();
        string getDeviceName();
        string getFirmwareID();
        string getDeviceSerial();
        string getCapMagnePrint();
        string getCapMagnePrintEncryption();
        string getCapMagneSafe20Encryption();
        string getCapMagStripeEncryption();
        string getCapMSR();
        string getCapTracks();
        bool isOutputChannelConfigurable();
        bool isServiceEMV();
        bool isServiceOEM();
    }

    /// <summary>
    /// One set of states under two spellings: Serial and TLS12 use the short names, NET, HID and
    /// BLE the SERVICE_ ones. Each pair has the same value, so they compare equal.
    /// </summary>
    public enum MTServiceState
    {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
        Disconnecting = 3,

        SERVICE_DISCONNECTED = Disconnected,
        SERVICE_CONNECTING = Connecting,
        SERVICE_CONNECTED = Connected,
        SERVICE_DISCONNECTING = Disconnecting,
    }

    /// <summary>
    /// Argument of the card data error handler; no transport raises one.
    /// </summary>
    public enum MTCardDataError
    {
    }

    /// <summary>
    /// The values are fixed because the type travels as a number in the web API's JSON.
    /// </summary>
    public enum MTConnectionType
    {
        NONE = 0,
        HID = 1,
        BLE = 2,
        TCPIP = 3,
        Simulation = 4,
    }

    /// <summary>
    /// Connection state as the device SDK reports it to its users.
    /// </summary>
    public enum MTConnectionState
    {
        Disconnected = 0,
        Connecting = 1,
        Error = 2,
        Connected = 3,
        Disconnecting = 4,
    }

    /// <summary>
    /// One entry of a requestDeviceList answer.
    /// </summary>
    public class MTDeviceInformation
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public ushort ProductId { get; set; }
    }

    public static class MTDeviceConstants
    {
        public const long BATTERY_LEVEL_NA = -1;

        /// <summary>
        /// USB ids of the PIN pad, as in device paths such as "vid_0801&amp;pid_0011".
        /// </summary>
        public const UInt16 VID_TELSALIO = 0x0801;
        public static readonly UInt16[] PID_PINPAD = new UInt16[] { 0x0011 };

        /// <summary>
        /// Windows' interface class of Bluetooth LE devices, the parent of each GATT service.
        /// </summary>
        public static readonly Guid UUID_SCRA_BLE_DEVICE_INTERFACE = new Guid("781aee18-7733-4ce4-add0-91f41c67b592");

        /// <summary>
        /// The pad's GATT service and characteristic UUIDs, the project's own; a pad must offer
        /// them for the BLE path to find it.
        /// </summary>
        public static readonly Guid UUID_PPSCRA_BLE_DEVICE_READER_SERVICE = new Guid("68f953a8-848d-48b4-943d-ce3f24f8fd9c");
        public static readonly Guid UUID_PPSCRA_BLE_DEVICE_WRITE_LEN = new Guid("5f70af11-26cd-42ad-9aed-9cc0ff380001");
        public static readonly Guid UUID_PPSCRA_BLE_DEVICE_WRITE_DATA = new Guid("5f70af11-26cd-42ad-9aed-9cc0ff380002");
        public static readonly Guid UUID_PPSCRA_BLE_DEVICE_NOTIFY_LEN = new Guid("5f70af11-26cd-42ad-9aed-9cc0ff380003");
        public static readonly Guid UUID_PPSCRA_BLE_DEVICE_READ_DATA = new Guid("5f70af11-26cd-42ad-9aed-9cc0ff380004");
    }

    /// <summary>
    /// First byte of a host-to-device message: 00 reads (get) a report, 01 writes (set) one. A set
    /// is answered by report 01, the ACK.
    /// </summary>
    public static class MTPPSCRAConstants
    {
        public const byte OPERATION_GET = 0x00;
        public const byte OPERATION_SET = 0x01;
        public const byte COMMAND_RESPONSE_ACK = 0x01;
    }
}

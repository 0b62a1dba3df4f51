using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using FENLAFEN;
using TelsaLio;

namespace MTPPSCRANET
{
    /// <summary>
    /// The PIN pad, on one of FENLAFEN's transports, chosen by the address prefix: IP:// TCP,
    /// TLS12:// TLS 1.2, COM:// serial, anything else HID (Windows only).
    ///
    /// Wire protocol; every byte is defined here, once (stubs/PinPadStandIn follows it):
    /// Host to device: [00, id, ...] reads (GET) report id, [01, id, ...] writes (SET) it. Device to
    /// host: reports [id, ...], as the service hands them over (TCP and TLS strip the frame's type
    /// byte: 02 response to a get or an ACK, 03 input report).
    /// Every SET is acknowledged by report 01 [status][id]: status 00 OK, 80 security error, 81 not
    /// idle, 82 data error, 83 length error, 84 PAN exists. A GET is answered by a report with its id.
    ///
    /// SET commands (one byte per parameter unless a size is given; waits in seconds):
    ///   02 end session         [message id]
    ///   03 request card        [wait][message id][tones]                        -> block 22
    ///   05 request signature   [wait][tones][options]                           -> block 23
    ///   10 host data block     [more][n][n bytes], n &lt;= 58: the data of the next A1 or A4, in
    ///                          order, more = 01 while blocks follow; any other command uses the
    ///                          blocks sent just before it and empties them
    ///   11 manual card entry   [wait][tones][options]                           -> block 22
    ///   A1 EMV tags            [00 get | 01 set][tag type][operation][database][transaction type];
    ///                          operation: TagOperation; data: get the tags to read (none: all),
    ///                          set the TLV to write, or the tags to delete      -> block A1 (not
    ///                          after DELETE_TAG or ERASE_ALL_TAGS)
    ///   A2 start EMV           [card type][confirm wait][PIN wait][tones][options][amount n12, 6]
    ///                          [transaction type][cash back n12, 6][additional, 29]
    ///                          -> block A3 (ARQC), or AB if the transaction ends without one
    ///   A4 acquirer response   data: the ARPC (2-byte length, TLV)              -> block AB; without
    ///                          a transaction in progress only the ACK
    ///   30 extended command    [extended command bytes] -> input report 30 [status][response]
    ///   any other id: a raw command (sendSpecialCommand), acknowledged like the rest.
    /// GET reports: 1A device information [sub-index]: 01 -> 1A 01 [len][product name, ASCII],
    ///   02 -> 1A 02 [len][serial, 12 bytes], 03 -> 1A 03 01 [flags: bit 0 OEM];
    ///   30 [extended command bytes] -> 30 [status][response]; an unknown id -> [id][82].
    /// Input reports:
    ///   20 device state   [device state][session state][device status][certificate status]
    ///                     [hardware status][ICC master session key status] -> onDeviceStateUpdated
    ///   21 display done   [status]                       -> onDisplayRequestComplete
    ///   25 key input      [status][key]                  -> onKeyInput
    ///   28 progress       [operation status][item][percent] -> onProgressUpdated
    ///   29 data block     [type][operation status][more][n][n bytes], n &lt;= 58, in order, more =
    ///                     01 while blocks of the same item follow. Types:
    ///     22 card data: records [field][len][bytes]; fields 01-03 masked tracks 1-3 (ASCII), 04-06
    ///        encrypted tracks 1-3, 07 encrypted MagnePrint, 08 MagnePrint status, 09 KSN, 0A serial
    ///        number, 0B card status (1 byte)                    -> onCardRequestComplete
    ///     23 signature: (x, y) pairs, 2 bytes each, big-endian; FFFF FFFF lifts the pen
    ///                                                           -> onSignatureArrived
    ///     24 PIN data -> onPinRequestComplete (as hex)     26 clear-text entry -> onClearTextUserDataEntry
    ///     A1 EMV tags, TLV -> onEMVTagsComplete            A3 ARQC, 2-byte length + TLV -> onEMVDataComplete
    ///     A5 CA public key -> onGetCAPublicKey             A6 ATR -> onPowerUpICC
    ///     A7 APDU -> onAPDUArrived                         AB batch, 2-byte length + TLV -> onEmvTransactionComplete
    /// Every report is also raised, as received, through onDataReady.
    ///
    /// Methods that return int return 0 once the device has acknowledged the command, whatever its
    /// status (getStatusCode), and -1 when the device is not open or sends no ACK in time. Events
    /// are raised on the transport's thread; openDevice and closeDevice drop every subscriber.
    /// </summary>
    public class MTPPSCRA
    {
        private const string COM_HEADER = "COM://";
        private const int OPEN_TIMEOUT = 5000;
        private const int REPLY_TIMEOUT = 3000;
        private const int DATA_BLOCK_SIZE = 58;
        private const string DEFAULT_FIELD_SEPARATOR = "|";

        private const byte CMD_END_SESSION = 0x02;
        private const byte CMD_REQUEST_CARD = 0x03;
        private const byte CMD_REQUEST_SIGNATURE = 0x05;
        private const byte CMD_HOST_DATA_BLOCK = 0x10;
        private const byte CMD_MANUAL_CARD = 0x11;
        private const byte CMD_EMV_TAGS = 0xA1;
        private const byte CMD_START_EMV = 0xA2;
        private const byte CMD_ACQUIRER_RESPONSE = 0xA4;

        private const byte REPORT_DEVICE_STATE = 0x20;
        private const byte REPORT_DISPLAY = 0x21;
        private const byte REPORT_KEY_INPUT = 0x25;
        private const byte REPORT_PROGRESS = 0x28;
        private const byte REPORT_DATA_BLOCK = 0x29;

        private const byte BLOCK_CARD = 0x22;
        private const byte BLOCK_SIGNATURE = 0x23;
        private const byte BLOCK_PIN = 0x24;
        private const byte BLOCK_CLEAR_TEXT = 0x26;
        private const byte BLOCK_EMV_TAGS = 0xA1;
        private const byte BLOCK_ARQC = 0xA3;
        private const byte BLOCK_CA_PUBLIC_KEY = 0xA5;
        private const byte BLOCK_ATR = 0xA6;
        private const byte BLOCK_APDU = 0xA7;
        private const byte BLOCK_BATCH = 0xAB;

        public event OnCardRequestCompleteEvent onCardRequestComplete;
        public event OnEMVCompleteDataCompleteEvent onEMVDataComplete;
        public event OnEMVTransactionCompleteEvent onEmvTransactionComplete;
        public event OnSignatureArriveCompleteEvent onSignatureArrived;
        public event OnPowerUpICCCompleteEvent onPowerUpICC;
        public event OnAPDUArriveCompleteEvent onAPDUArrived;
        public event OnEMVTagsCompleteEvent onEMVTagsComplete;
        public event OnGetCAPublicKeyCompleteEvent onGetCAPublicKey;
        public event OnPINRequestCompleteEvent onPinRequestComplete;
        public event OnDeviceStateUpdateCompleteEvent onDeviceStateUpdated;
        public event OnDisplayRequestCompleteEvent onDisplayRequestComplete;
        public event OnDeviceConnectionStateChanged onDeviceConnectionStateChanged;
        public event OnClearTextUserDataEntryCompleteEvent onClearTextUserDataEntry;
        public event OnKeyInputCompleteEvent onKeyInput;
        public event OnProgressUpdateEvent onProgressUpdated;
        public event OnDataReadyCompleteEvent onDataReady;

        private volatile IMTService m_Service;
        private volatile bool m_bOpened;

        // One command at a time waits for its reply (an ACK, or the answer to a get).
        private readonly object m_CommandLock = new object();
        private readonly ManualResetEvent m_ReplyEvent = new ManualResetEvent(false);
        private volatile int m_PendingAck = -1;
        private volatile int m_PendingGet = -1;
        private volatile byte[] m_Reply;
        private int m_StatusCode;

        private readonly List<byte> m_InBlock = new List<byte>();
        private MTPPSCRACard m_Card = new MTPPSCRACard();
        private string m_FieldSeparator = DEFAULT_FIELD_SEPARATOR;

        /// <summary>
        /// The card of the last card event; each event hands out a new object.
        /// </summary>
        public MTPPSCRACard card
        {
            get { return m_Card; }
        }

        /// <summary>
        /// The HID pads on Windows; elsewhere an empty list, without touching the Windows code.
        /// </summary>
        public List<MTDeviceInformation> getDeviceList()
        {
            List<MTDeviceInformation> list = new List<MTDeviceInformation>();

            if (isWindows())
            {
                try
                {
                    MTPPHIDServicePCL.requestDeviceList((MTConnectionType type, List<MTDeviceInformation> devices) => list.AddRange(devices));
                }
                catch (Exception)
                {
                }
            }

            return list;
        }

        /// <summary>
        /// Returns once connected, failed, or after OPEN_TIMEOUT; never throws. Subscribe to the
        /// events after this call.
        /// </summary>
        public void openDevice(string lpDeviceName)
        {
            closeDevice();

            string address = lpDeviceName ?? String.Empty;
            string upper = address.ToUpper();
            IMTService service;

            if (upper.StartsWith(MTPPNETServicePCL.TCP_HEADER))
                service = new MTPPNETServicePCL();
            else if (upper.StartsWith(MTPPTLS12ServicePCL.TLS12_HEADER))
                service = new MTPPTLS12ServicePCL();
            else if (upper.StartsWith(COM_HEADER))
                service = new MTPPSerialServicePCL();
            else if (isWindows())
                service = new MTPPHIDServicePCL();
            else
                return;

            ManualResetEvent done = new ManualResetEvent(false);

            lock (m_InBlock)
            {
                m_InBlock.Clear();
            }

            m_Service = service;

            try
            {
                service.initialize(lpState => onServiceState(service, lpState, done), lpData => onCommandData(service, lpData), null, null);
                service.setAddress(address);
                service.connect();
                done.WaitOne(OPEN_TIMEOUT);
            }
            catch (Exception)
            {
            }

            if (!m_bOpened)
            {
                m_Service = null;

                try
                {
                    service.disconnect();
                }
                catch (Exception)
                {
                }
            }
        }

        public bool isDeviceOpened()
        {
            return m_bOpened;
        }

        /// <summary>
        /// Disconnects (raising the service's states) and then drops every subscriber, because the
        /// helper subscribes again on each open.
        /// </summary>
        public void closeDevice()
        {
            IMTService service = m_Service;

            if (service != null)
            {
                try
                {
                    service.disconnect();
                }
                catch (Exception)
                {
                }
            }

            m_Service = null;
            m_bOpened = false;
            m_ReplyEvent.Set();

            onCardRequestComplete = null;
            onEMVDataComplete = null;
            onEmvTransactionComplete = null;
            onSignatureArrived = null;
            onPowerUpICC = null;
            onAPDUArrived = null;
            onEMVTagsComplete = null;
            onGetCAPublicKey = null;
            onPinRequestComplete = null;
            onDeviceStateUpdated = null;
            onDisplayRequestComplete = null;
            onDeviceConnectionStateChanged = null;
            onClearTextUserDataEntry = null;
            onKeyInput = null;
            onProgressUpdated = null;
            onDataReady = null;
        }

        public int endSession(int lpMessageID)
        {
            return sendCommand(new byte[] { CMD_END_SESSION, toByte(lpMessageID) });
        }

        /// <summary>
        /// The card event's text is the card's fields, in the order of the MTPPSCRACard fields from
        /// Track1 to SerialNumber, joined by lpFieldSeparator ("|" if none).
        /// </summary>
        public int requestCard(int lpWaitTime, int lpDisplayMessage, int lpTones, string lpFieldSeparator)
        {
            m_FieldSeparator = String.IsNullOrEmpty(lpFieldSeparator) ? DEFAULT_FIELD_SEPARATOR : lpFieldSeparator;

            return sendCommand(new byte[] { CMD_REQUEST_CARD, toByte(lpWaitTime), toByte(lpDisplayMessage), toByte(lpTones) });
        }

        /// <summary>
        /// lpStatus receives the ACK status, or -1 without an ACK.
        /// </summary>
        public int requestManualCardData(int lpWaitTime, int lpTones, int lpOptions, ref int lpStatus)
        {
            int result = sendCommand(new byte[] { CMD_MANUAL_CARD, toByte(lpWaitTime), toByte(lpTones), toByte(lpOptions) });

            lpStatus = (result == 0) ? m_StatusCode : -1;

            return result;
        }

        public int requestSmartCard(int lpCardType, int lpConfirmWaitTime, int lpPINWaitTime, int lpTones, int lpOptions, byte[] lpAmount, int lpTransactionType, byte[] lpCashBack, byte[] lpAdditional)
        {
            List<byte> command = new List<byte> { CMD_START_EMV, toByte(lpCardType), toByte(lpConfirmWaitTime), toByte(lpPINWaitTime), toByte(lpTones), toByte(lpOptions) };
            command.AddRange(fixedLength(lpAmount, 6));
            command.Add(toByte(lpTransactionType));
            command.AddRange(fixedLength(lpCashBack, 6));
            command.AddRange(fixedLength(lpAdditional, 29));

            return sendCommand(command.ToArray());
        }

        public int sendAcquirerResponse(byte[] lpARPC, int lpLength)
        {
            int result = sendDataBlocks(lpARPC, lpLength);

            if ((result != 0) || (m_StatusCode != 0))
                return result;

            return sendCommand(new byte[] { CMD_ACQUIRER_RESPONSE });
        }

        public int requestSignature(int lpWaitTime, int lpTones, int lpOptions)
        {
            return sendCommand(new byte[] { CMD_REQUEST_SIGNATURE, toByte(lpWaitTime), toByte(lpTones), toByte(lpOptions) });
        }

        /// <summary>
        /// A raw SET of the report given in hex (id first); its ACK also comes through onDataReady.
        /// </summary>
        public int sendSpecialCommand(string lpCommand)
        {
            byte[] report = utils.HexStringToByteArray(lpCommand ?? String.Empty);

            if (report == null)
                return -1;

            return sendCommand(report);
        }

        /// <summary>
        /// A raw GET of the report given in hex (id first); returns the answering report, or null.
        /// </summary>
        public byte[] getSpecialCommand(string lpCommand)
        {
            byte[] report = utils.HexStringToByteArray(lpCommand ?? String.Empty);

            if (report == null)
                return null;

            return transact(MTPPSCRAConstants.OPERATION_GET, report);
        }

        public int requestGetEMVTags(int lpTagType, int lpTagOperation, byte[] lpTags, int lpTagsLength, int lpDatabase, int lpTransactionType, byte[] lpReserved)
        {
            return emvTags(0x00, lpTagType, lpTagOperation, lpTags, lpTagsLength, lpDatabase, lpTransactionType);
        }

        public int requestSetEMVTags(int lpTagType, int lpTagOperation, byte[] lpTags, int lpTagsLength, int lpDatabase, int lpTransactionType, byte[] lpReserved)
        {
            return emvTags(0x01, lpTagType, lpTagOperation, lpTags, lpTagsLength, lpDatabase, lpTransactionType);
        }

        /// <summary>
        /// The status of the last ACK.
        /// </summary>
        public int getStatusCode()
        {
            return m_StatusCode;
        }

        private int emvTags(byte lpDirection, int lpTagType, int lpTagOperation, byte[] lpTags, int lpTagsLength, int lpDatabase, int lpTransactionType)
        {
            int result = sendDataBlocks(lpTags, lpTagsLength);

            if ((result != 0) || (m_StatusCode != 0))
                return result;

            return sendCommand(new byte[] { CMD_EMV_TAGS, lpDirection, toByte(lpTagType), toByte(lpTagOperation), toByte(lpDatabase), toByte(lpTransactionType) });
        }

        /// <summary>
        /// Sends lpData in host data blocks (command 0x10) of up to DATA_BLOCK_SIZE bytes; stops at
        /// the first block the device refuses.
        /// </summary>
        private int sendDataBlocks(byte[] lpData, int lpLength)
        {
            m_StatusCode = 0;

            int length = (lpData == null) ? 0 : Math.Min(Math.Max(lpLength, 0), lpData.Length);

            for (int offset = 0; offset < length; offset += DATA_BLOCK_SIZE)
            {
                int count = Math.Min(DATA_BLOCK_SIZE, length - offset);
                byte[] block = new byte[3 + count];
                block[0] = CMD_HOST_DATA_BLOCK;
                block[1] = (byte)((offset + count < length) ? 0x01 : 0x00);
                block[2] = (byte)count;
                Array.Copy(lpData, offset, block, 3, count);

                int result = sendCommand(block);

                if ((result != 0) || (m_StatusCode != 0))
                    return result;
            }

            return 0;
        }

        private int sendCommand(byte[] lpReport)
        {
            return (transact(MTPPSCRAConstants.OPERATION_SET, lpReport) != null) ? 0 : -1;
        }

        /// <summary>
        /// Sends [lpOperation, report...] and waits on the caller's thread for the ACK of a set or
        /// the answer of a get; null when not open or without a reply in time.
        /// </summary>
        private byte[] transact(byte lpOperation, byte[] lpReport)
        {
            lock (m_CommandLock)
            {
                IMTService service = m_Service;

                if ((service == null) || !m_bOpened || (lpReport.Length == 0))
                    return null;

                m_Reply = null;
                m_ReplyEvent.Reset();

                if (lpOperation == MTPPSCRAConstants.OPERATION_SET)
                    m_PendingAck = lpReport[0];
                else
                    m_PendingGet = lpReport[0];

                byte[] message = new byte[lpReport.Length + 1];
                message[0] = lpOperation;
                Array.Copy(lpReport, 0, message, 1, lpReport.Length);

                try
                {
                    service.sendData(message);
                    m_ReplyEvent.WaitOne(REPLY_TIMEOUT);
                }
                catch (Exception)
                {
                }

                m_PendingAck = -1;
                m_PendingGet = -1;

                byte[] reply = m_Reply;

                if ((reply != null) && (lpOperation == MTPPSCRAConstants.OPERATION_SET))
                    m_StatusCode = reply[1];

                return reply;
            }
        }

        /// <summary>
        /// State callbacks of a replaced service are ignored.
        /// </summary>
        private void onServiceState(IMTService lpService, MTServiceState lpState, ManualResetEvent lpDone)
        {
            if (lpService != m_Service)
                return;

            MTConnectionState state;

            switch (lpState)
            {
                case MTServiceState.Connected:
                    state = MTConnectionState.Connected;
                    m_bOpened = true;
                    lpDone.Set();
                    break;
                case MTServiceState.Connecting:
                    state = MTConnectionState.Connecting;
                    break;
                case MTServiceState.Disconnecting:
                    state = MTConnectionState.Disconnecting;
                    break;
                default:
                    state = MTConnectionState.Disconnected;
                    m_bOpened = false;
                    lpDone.Set();
                    m_ReplyEvent.Set();
                    break;
            }

            raise(() => onDeviceConnectionStateChanged?.Invoke(state));
        }

        /// <summary>
        /// Runs on the transport's reader thread: it never waits, and no handler's exception
        /// reaches the transport.
        /// </summary>
        private void onCommandData(IMTService lpService, byte[] lpData)
        {
            if ((lpService != m_Service) || (lpData == null) || (lpData.Length == 0))
                return;

            raise(() => onDataReady?.Invoke(lpData));

            if ((m_PendingGet >= 0) && (lpData[0] == m_PendingGet))
            {
                m_Reply = lpData;
                m_ReplyEvent.Set();
                return;
            }

            switch (lpData[0])
            {
                case MTPPSCRAConstants.COMMAND_RESPONSE_ACK:
                    if ((lpData.Length >= 3) && (lpData[2] == m_PendingAck))
                    {
                        m_Reply = lpData;
                        m_ReplyEvent.Set();
                    }
                    break;
                case REPORT_DEVICE_STATE:
                    if (lpData.Length >= 7)
                    {
                        DEV_STATE_STAT state = new DEV_STATE_STAT { nDeviceState = lpData[1], nSessionState = lpData[2], nDeviceStatus = lpData[3], nDevCertStatus = lpData[4], nHWStatus = lpData[5], nICCMasterSessKeyStatus = lpData[6] };
                        raise(() => onDeviceStateUpdated?.Invoke(state));
                    }
                    break;
                case REPORT_DISPLAY:
                    if (lpData.Length >= 2)
                        raise(() => onDisplayRequestComplete?.Invoke(lpData[1]));
                    break;
                case REPORT_KEY_INPUT:
                    if (lpData.Length >= 3)
                        raise(() => onKeyInput?.Invoke(lpData[1], lpData[2]));
                    break;
                case REPORT_PROGRESS:
                    if (lpData.Length >= 4)
                        raise(() => onProgressUpdated?.Invoke(lpData[1], lpData[2], lpData[3]));
                    break;
                case REPORT_DATA_BLOCK:
                    if (lpData.Length >= 5)
                    {
                        byte[] block = null;

                        lock (m_InBlock)
                        {
                            m_InBlock.AddRange(lpData.Skip(5).Take(lpData[4]));

                            if (lpData[3] == 0x00)
                            {
                                block = m_InBlock.ToArray();
                                m_InBlock.Clear();
                            }
                        }

                        if (block != null)
                            onDataBlock(lpData[1], lpData[2], block);
                    }
                    break;
            }
        }

        private void onDataBlock(byte lpType, byte lpOpStatus, byte[] lpBlock)
        {
            switch (lpType)
            {
                case BLOCK_CARD:
                    onCardData(lpOpStatus, lpBlock);
                    break;
                case BLOCK_SIGNATURE:
                    raise(() => onSignatureArrived?.Invoke(lpOpStatus, lpBlock));
                    break;
                case BLOCK_PIN:
                    raise(() => onPinRequestComplete?.Invoke(utils.ByteArrayToHexString(lpBlock)));
                    break;
                case BLOCK_CLEAR_TEXT:
                    raise(() => onClearTextUserDataEntry?.Invoke(new CLEAR_TEXT_USER_ENTRY_DATA { OperationStatus = lpOpStatus, Data = lpBlock }));
                    break;
                case BLOCK_EMV_TAGS:
                    raise(() => onEMVTagsComplete?.Invoke(lpOpStatus, lpBlock));
                    break;
                case BLOCK_ARQC:
                    raise(() => onEMVDataComplete?.Invoke(lpOpStatus, lpBlock));
                    break;
                case BLOCK_CA_PUBLIC_KEY:
                    raise(() => onGetCAPublicKey?.Invoke(lpOpStatus, lpBlock));
                    break;
                case BLOCK_ATR:
                    raise(() => onPowerUpICC?.Invoke(lpOpStatus, lpBlock));
                    break;
                case BLOCK_APDU:
                    raise(() => onAPDUArrived?.Invoke(lpOpStatus, lpBlock));
                    break;
                case BLOCK_BATCH:
                    raise(() => onEmvTransactionComplete?.Invoke(lpOpStatus, lpBlock));
                    break;
            }
        }

        private void onCardData(byte lpOpStatus, byte[] lpBlock)
        {
            MTPPSCRACard newCard = new MTPPSCRACard();
            newCard.CardOperationStatus = lpOpStatus;

            for (int i = 0; i + 2 <= lpBlock.Length; )
            {
                byte field = lpBlock[i];
                byte[] value = lpBlock.Skip(i + 2).Take(lpBlock[i + 1]).ToArray();
                string hex = utils.ByteArrayToHexString(value);
                i += 2 + lpBlock[i + 1];

                switch (field)
                {
                    case 0x01: newCard.Track1 = Encoding.ASCII.GetString(value); break;
                    case 0x02: newCard.Track2 = Encoding.ASCII.GetString(value); break;
                    case 0x03: newCard.Track3 = Encoding.ASCII.GetString(value); break;
                    case 0x04: newCard.EncTrack1 = hex; break;
                    case 0x05: newCard.EncTrack2 = hex; break;
                    case 0x06: newCard.EncTrack3 = hex; break;
                    case 0x07: newCard.EncMP = hex; break;
                    case 0x08: newCard.MPSTS = hex; break;
                    case 0x09: newCard.KSN = hex; break;
                    case 0x0A: newCard.SerialNumber = hex; break;
                    case 0x0B: newCard.CardStatus = (value.Length > 0) ? value[0] : (byte)0; break;
                }
            }

            m_Card = newCard;

            string cardData = String.Join(m_FieldSeparator, newCard.Track1, newCard.Track2, newCard.Track3, newCard.EncTrack1, newCard.EncTrack2, newCard.EncTrack3, newCard.EncMP, newCard.MPSTS, newCard.KSN, newCard.SerialNumber);

            raise(() => onCardRequestComplete?.Invoke(cardData));
        }

        private static void raise(Action lpRaise)
        {
            try
            {
                lpRaise();
            }
            catch (Exception)
            {
            }
        }

        private static bool isWindows()
        {
            return Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        private static byte toByte(int lpValue)
        {
            return (byte)Math.Min(Math.Max(lpValue, 0), 0xFF);
        }

        private static byte[] fixedLength(byte[] lpData, int lpLength)
        {
            byte[] data = new byte[lpLength];

            if (lpData != null)
                Array.Copy(lpData, data, Math.Min(lpData.Length, lpLength));

            return data;
        }
    }
}

using System;
using FENLAFEN;

namespace MTPPSCRANET
{
    public delegate void OnCardRequestCompleteEvent(string lpCardData);
    public delegate void OnEMVCompleteDataCompleteEvent(byte lpOpStatus, byte[] lpARQC);
    public delegate void OnEMVTransactionCompleteEvent(byte lpOpStatus, byte[] lpBatchData);
    public delegate void OnSignatureArriveCompleteEvent(byte lpOpStatus, byte[] lpSignature);
    public delegate void OnPowerUpICCCompleteEvent(byte lpOpStatus, byte[] lpATR);
    public delegate void OnAPDUArriveCompleteEvent(byte lpOpStatus, byte[] lpAPDU);
    public delegate void OnEMVTagsCompleteEvent(byte lpOpStatus, byte[] lpTags);
    public delegate void OnGetCAPublicKeyCompleteEvent(byte lpOpStatus, byte[] lpKey);
    public delegate void OnPINRequestCompleteEvent(string lpPINData);
    public delegate void OnDeviceStateUpdateCompleteEvent(DEV_STATE_STAT lpState);
    public delegate void OnDisplayRequestCompleteEvent(byte lpStatus);
    public delegate void OnDeviceConnectionStateChanged(MTConnectionState lpState);
    public delegate void OnClearTextUserDataEntryCompleteEvent(CLEAR_TEXT_USER_ENTRY_DATA lpData);
    public delegate void OnKeyInputCompleteEvent(byte lpStatus, byte lpKey);
    public delegate void OnProgressUpdateEvent(byte lpOpStatus, int lpItem, double lpProgress);
    public delegate void OnDataReadyCompleteEvent(byte[] lpData);

    /// <summary>
    /// Report 0x20, in its byte order.
    /// </summary>
    public struct DEV_STATE_STAT
    {
        public byte nDeviceState;
        public byte nSessionState;
        public byte nDeviceStatus;
        public byte nDevCertStatus;
        public byte nHWStatus;
        public byte nICCMasterSessKeyStatus;
    }

    /// <summary>
    /// Data block 0x26: the operation status and the text the user keyed.
    /// </summary>
    public class CLEAR_TEXT_USER_ENTRY_DATA
    {
        public byte OperationStatus;
        public byte[] Data;
    }

    /// <summary>
    /// Operation byte of command 0xA1. The values are fixed: clients send them as numbers. A get
    /// always reads; a set deletes or erases for DELETE_TAG / ERASE_ALL_TAGS and writes otherwise.
    /// </summary>
    public enum TagOperation
    {
        READ_TAGS = 0x00,
        WRITE_TAGS = 0x01,
        DELETE_TAG = 0x02,
        ERASE_ALL_TAGS = 0x03,
    }

    /// <summary>
    /// One card read (data block 0x22). Tracks 1-3 are the masked tracks as text; the other strings
    /// are hex. CardOperationStatus is -1 until the device has reported one.
    /// </summary>
    public class MTPPSCRACard
    {
        public int CardOperationStatus;
        public byte CardStatus;
        public string Track1;
        public string Track2;
        public string Track3;
        public string EncTrack1;
        public string EncTrack2;
        public string EncTrack3;
        public string EncMP;
        public string MPSTS;
        public string KSN;
        public string SerialNumber;

        public MTPPSCRACard()
        {
            clear();
        }

        public void clear()
        {
            CardOperationStatus = -1;
            CardStatus = 0;
            Track1 = Track2 = Track3 = String.Empty;
            EncTrack1 = EncTrack2 = EncTrack3 = String.Empty;
            EncMP = MPSTS = KSN = SerialNumber = String.Empty;
        }
    }
}

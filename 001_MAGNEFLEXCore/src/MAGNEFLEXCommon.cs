using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using NLog;

namespace MAGNEFLEX.Core
{
    /// <summary>
    /// Shared by every class of the core: tracing through NLog, the folder the templates are read
    /// from, and the types that travel between the service, the BLL and the helpers. It is built
    /// once per helper and per request, from many threads at once, so it keeps no state of its own
    /// (the logger is static; NLog loggers are thread-safe).
    /// </summary>
    public class MAGNEFLEXCommon
    {
        private static readonly Logger m_Logger = LogManager.GetLogger("MAGNEFLEX");

        public void debugMessage(string lpMessage)
        {
            m_Logger.Debug(lpMessage);
        }

        /// <summary>
        /// Folder of this assembly with no trailing separator (callers append "\\" + file name).
        /// CodeBase is used, not Location, so that a shadow-copied web application still finds the
        /// files deployed beside its bin copy.
        /// </summary>
        public string getAssemblyDirectory()
        {
            string lpPath = new Uri(typeof(MAGNEFLEXCommon).Assembly.CodeBase).LocalPath;
            return Path.GetDirectoryName(lpPath);
        }

        /// <summary>
        /// Values travel as numbers in JSON requests, so they are fixed.
        /// </summary>
        public enum MTDeviceType
        {
            None = 0,
            PPSCRA = 1,
            eDynamo = 2,
            mDynamo = 3
        }

        public enum CommandType
        {
            NORMAL = 0,
            EXTENDED = 1
        }

        public enum MAGNEFLEXFunctionType
        {
            PROCESSCARDSWIPE = 0,
            PROCESSMANUALCARD = 1,
            PROCESSEMVSRED = 2,
            PROCESSREFERENCEID = 3
        }

        public enum SmartCardTransactionType
        {
            UNKNOWN = 0,
            EMV_ARQC = 1,
            EMV_COMPLETE = 2
        }

        /// <summary>
        /// Each value is the transaction status byte (DFDF1A) that MTPPSCRAHelper maps to the
        /// member. The PIN pad path reports an accepted transaction as ACCEPT while BLL treats only
        /// SUCCESS and UNKNOWN as usable, so SUCCESS is the same value as ACCEPT. UNKNOWN (no
        /// status yet) is no status byte.
        /// </summary>
        public enum EMVTransactionStatus
        {
            SUCCESS = 0x00,
            ACCEPT = 0x00,
            DECLINE = 0x01,
            ERROR = 0x02,
            CANCELLED_BY_HOST = 0x10,
            CONFIRM_AMOUNT_NO = 0x11,
            CONFIRM_AMOUNT_TIMEOUT = 0x12,
            CONFIRM_AMOUNT_CANCEL = 0x13,
            MSR_SELECT_CREDIT = 0x14,
            MSR_SELECT_DEBIT = 0x15,
            MSR_SELECT_CREDIT_DEBIT_TIMEOUT = 0x16,
            MSR_SELECT_CREDIT_DEBIT_CANCEL = 0x17,
            SIGNATURE_CAPTURE_CANCELLED_BY_HOST = 0x18,
            SIGNATURE_CAPTURE_TIMEOUT = 0x19,
            SIGNATURE_CAPTURE_CANCELLED_BY_USER = 0x1A,
            PIN_ENTRY_CANCELLED_BY_HOST = 0x1B,
            PIN_ENTRY_TIMEOUT = 0x1C,
            PIN_ENTRY_CANCELLED_BY_USER = 0x1D,
            MANUAL_SELECTION_CANCELLED_BY_HOST = 0x1F,
            MANUAL_SELECTION_TIMEOUT = 0x20,
            MANUAL_SELECTION_CANCELLED_BY_USER = 0x21,
            WAITING_FOR_CARD_CANCELLED_BY_HOST = 0x22,
            WAITING_FOR_CARD_TIMEOUT = 0x23,
            WAITING_FOR_CARD_CANCELLED_BY_USER = 0xFF,
            UNKNOWN = -1
        }

        /// <summary>
        /// Declared by MTPPSCRAHelper, never read.
        /// </summary>
        public enum MAGNEFLEXState
        {
        }

        /// <summary>
        /// A fault with the project's code (101-107 or a device status) and the transaction it
        /// belongs to. Code is the inherited FaultCode and Message the fault reason, so the service
        /// hands both straight to FaultException&lt;MAGNEFLEXException&gt;. Only a gateway fault
        /// can arrive without a code; it is reported as 107, the gateway failure code.
        /// </summary>
        [Serializable]
        [KnownType(typeof(KeyValuePair<string, string>[]))]
        public class MAGNEFLEXFaultException : FaultException
        {
            public KeyValuePair<string, string>[] AdditionalData { get; set; }
            public string MagTranID { get; set; }
            public string CustomerTransactionID { get; set; }
            public string TransactionUTCTimestamp { get; set; }

            public MAGNEFLEXFaultException(string lpMagTranID, string lpCustomerTransactionID, string lpCode, string lpMessage,
                KeyValuePair<string, string>[] lpAdditionalData)
                : base(new FaultReason(lpMessage ?? String.Empty), new FaultCode(String.IsNullOrEmpty(lpCode) ? Convert.ToString(107) : lpCode))
            {
                MagTranID = lpMagTranID;
                CustomerTransactionID = lpCustomerTransactionID;
                AdditionalData = lpAdditionalData;
            }

            /// <summary>
            /// The fault is a field of the response objects, so serializers write it through
            /// GetObjectData and read it back through this constructor. Only the fault's own fields
            /// are written (message, code, transaction): Mono's FaultException does not implement
            /// GetObjectData.
            /// </summary>
            protected MAGNEFLEXFaultException(SerializationInfo info, StreamingContext context)
                : this(info.GetString("MagTranID"), info.GetString("CustomerTransactionID"), info.GetString("FaultCode"), info.GetString("Message"),
                      (KeyValuePair<string, string>[])info.GetValue("AdditionalData", typeof(KeyValuePair<string, string>[])))
            {
                TransactionUTCTimestamp = info.GetString("TransactionUTCTimestamp");
            }

            public override void GetObjectData(SerializationInfo info, StreamingContext context)
            {
                info.AddValue("Message", Message);
                info.AddValue("FaultCode", Code.Name);
                info.AddValue("MagTranID", MagTranID);
                info.AddValue("CustomerTransactionID", CustomerTransactionID);
                info.AddValue("TransactionUTCTimestamp", TransactionUTCTimestamp);
                info.AddValue("AdditionalData", AdditionalData);
            }
        }

        /// <summary>
        /// Card read by a PIN pad. Card is a field, so that Card.clear() empties the object the
        /// helper holds.
        /// </summary>
        public class MTPPSCRACardData
        {
            public MTPPSCRANET.MTPPSCRACard Card;
            public string CardData;
            public int CardStatus;
            public int OperationStatus;
            public int CardType;

            public MTPPSCRACardData()
            {
                Card = new MTPPSCRANET.MTPPSCRACard();
            }
        }

        public class MTPPSCRAEMVTagInfo
        {
            public string EMVTagData;
            public byte EMVTagOperationStatus;
        }

        public class MTPPSCRASignatureInfo
        {
            public byte SignatureOperationStatus;
            public byte[] SignatureData;
        }

        /// <summary>
        /// Masked tracks and the track decode status ("00" per good track) of an SCRA reader.
        /// </summary>
        public class MTSCRACardData
        {
            public string Track1Masked;
            public string Track2Masked;
            public string Track3Masked;
            public string TrackDecodeStatus;
        }
    }
}

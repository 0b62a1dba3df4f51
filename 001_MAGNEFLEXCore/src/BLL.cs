/*
 * Runs card-reader transactions and hands their results to a payment gateway. Device work goes
 * through two helper families: MTSCRAHelper for eDynamo (and mDynamo in the EMV flow) and
 * MTPPSCRAHelper for PPSCRA readers. ProcessEMVSRED, ProcessCardSwipe and ProcessManualCard each
 * walk an array of request slots, read one card per slot and store failures on that slot instead
 * of throwing. They then call the gateway chosen by the ActivePaymentService setting: MPPG for the
 * whole batch, or DecryptAndForward for slot 0. For EMV, device TLV data is parsed into the
 * response, and after the gateway answers an ARPC built from issuer data is sent back to the
 * reader. Internal failures travel as MAGNEFLEXFaultException and become WCF
 * FaultException<MAGNEFLEXException> only in RequestSignature, RequestEMVTags and
 * RequestSendCommand.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.Collections.Generic;
using System.Linq;
using NLog;

namespace MAGNEFLEX.Core
{
    /// <summary>
    /// Every method on one BLL instance uses the same helper objects and the same settings, read
    /// once at construction. The open, clear and close calls made by one method therefore act on
    /// the device connections the next call on this instance will see.
    /// </summary>
    class BLL
    {
       
        /// <summary>
        /// Passes a non-null request straight to the PPSCRA helper and returns that helper's
        /// response. A null request fails with the message "Invalid Parameter" and code 101. This
        /// method is a wire boundary: every failure leaves as
        /// FaultException&lt;MAGNEFLEXException&gt;, never as the internal fault type.
        /// </summary>
        public RequestSignatureResponse RequestSignature(RequestSignatureRequest RequestSignatureRequest)
        {
            // Placeholder only; every failure path throws, so the caller receives either the
            // helper's response or a fault.
            RequestSignatureResponse lpRequestSignatureResponse = new RequestSignatureResponse();
            try
            {
                
                if (RequestSignatureRequest != null )
                {
                        lpRequestSignatureResponse = m_MTPPSCRAHelper.RequestSignature(RequestSignatureRequest);                    
                }
                else
                {
                    // This throw is caught by the FaultException handler below, which rebuilds it
                    // with the same message and code 101, so the client still sees "Invalid
                    // Parameter".
                    throw new FaultException<MAGNEFLEXException>(new MAGNEFLEXException(), "Invalid Parameter", new FaultCode(Convert.ToString(101)));
                }

            }
            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException lpException)
            {
                // An internal fault keeps its message, code, additional data and UTC timestamp
                // when converted, so device-level codes reach the client unchanged.
                throw new FaultException<MAGNEFLEXException>(new MAGNEFLEXException { AdditionalData = lpException.AdditionalData, TransactionUTCTimestamp = lpException.TransactionUTCTimestamp }, lpException.Message, lpException.Code);
            }
            catch (FaultException lpException)
            {
                // Any other WCF fault keeps only its message; its code and detail are replaced by
                // code 101 and an empty MAGNEFLEXException.
                throw new FaultException<MAGNEFLEXException>(new MAGNEFLEXException(), lpException.Message, new FaultCode(Convert.ToString(101)));
            }
            catch (Exception lpException)
            {
                // Plain exceptions, such as a NullReferenceException from the helper, are reported
                // with their message under code 101.
                throw new FaultException<MAGNEFLEXException>(new MAGNEFLEXException(), lpException.Message, new FaultCode(Convert.ToString(101)));
            }

            return lpRequestSignatureResponse;
        }

        /// <summary>
        /// Builds one placeholder response per request, each with an empty TransactionOutput. The
        /// MPPG helper replaces the whole array when ActivePaymentService is "MPPG"; for any other
        /// value the placeholders are returned as they are. A null request array fails at Length
        /// before the try, so that exception is not wrapped.
        /// </summary>
        public ProcessTokenResponse[] ProcessToken(ProcessTokenRequest[] lpRequest)
        {
            // Log lines in this method mark entry with "+" and exit with "-".
            m_MAGNEFLEXCommon.debugMessage("+ BLL:ProcessToken");
            // Pre-filled so that, with no gateway branch taken, the caller still gets one response
            // per request rather than null entries.
            ProcessTokenResponse[] lpResponse = new ProcessTokenResponse[lpRequest.Length];
            for (int Index = 0; Index < lpRequest.Length; Index++)
            {
                lpResponse[Index] = new ProcessTokenResponse();
                lpResponse[Index].TransactionOutput = new MPPGV3WS.TransactionOutput();
            }

            try
            {

                // The comparison is exact and case-sensitive. A missing setting makes Equals throw
                // inside the try, which the last catch turns into fault 101 carrying the
                // NullReferenceException message.
                if (ACTIVEPAYMENTSERVICE.Equals("MPPG") == true)
                {
                    // The helper's array replaces the placeholders wholesale, so its length and
                    // contents are whatever the MPPG helper returns.
                    lpResponse = m_MPPGHelper.ProcessToken(lpRequest);
                }
                else if (ACTIVEPAYMENTSERVICE.Equals("DecryptAndForward") == true)
                {

                }
            }
            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException lpException)
            {
                // Internal faults are rethrown unchanged so their codes and transaction IDs reach
                // the caller; everything else is wrapped below.
                throw lpException;
            }
            catch (Exception lpException)
            {
                // The two leading nulls leave MagTranID and CustomerTransactionID empty on the
                // fault, and the message is taken from the original exception.
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(101), lpException.Message, null);
            }
            m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessToken");
            return lpResponse;
        }

        /// <summary>
        /// Same shape as ProcessToken: one placeholder per request, then dispatch by
        /// ActivePaymentService. MPPG receives the whole array in one call and its array becomes
        /// the result. DecryptAndForward receives the requests one at a time, in order, and each
        /// result lands in the matching slot.
        /// </summary>
        public ProcessReferenceIDResponse[] ProcessReferenceID(ProcessReferenceIDRequest[] lpRequest)
        {
            // Allocated before the try, so a null request array fails here without being wrapped
            // as a 101 fault.
            ProcessReferenceIDResponse[] lpResponse = new ProcessReferenceIDResponse[lpRequest.Length];
            for (int Index = 0; Index < lpRequest.Length; Index++)
            {
                lpResponse[Index] = new ProcessReferenceIDResponse();
                lpResponse[Index].TransactionOutput = new MPPGV3WS.TransactionOutput();
            }
            try
            {

                if (ACTIVEPAYMENTSERVICE.Equals("MPPG") == true)
                {
                    lpResponse = m_MPPGHelper.ProcessReferenceID(lpRequest);
                }
                else if (ACTIVEPAYMENTSERVICE.Equals("DecryptAndForward") == true)
                {
                    // Requests are forwarded in index order. If one throws, the loop ends and that
                    // exception becomes the method's fault, so later slots are never sent and no
                    // partial array is returned.
                    for (int Index = 0; Index < lpRequest.Length; Index++)
                    {
                        lpResponse[Index] = m_DecryptForwardHelper.ProcessReferenceID(lpRequest[Index]);
                    }
                }
                

            }
            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException lpException)
            {
                // Internal faults pass through unchanged; any other exception becomes code 101
                // with its message.
                throw lpException;
            }
            catch (Exception lpException)
            {
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(101), lpException.Message, null);
            }

            return lpResponse;
        }

        /// <summary>
        /// PPSCRA-specific swipe settings. ProcessCardSwipe fills them from the ProcessCardSwipe_*
        /// settings for every device type except eDynamo; eDynamo requests leave them at 0 and
        /// null.
        /// </summary>
        public class RequestCardSwipePPSCRAParams
        {
            public int DisplayMessage;
            public int Tones;
            public string FieldSeparator;
        }
        /// <summary>
        /// Device-level swipe request, built fresh per slot by ProcessCardSwipe. DeviceID is filled
        /// only once the reader has opened.
        /// </summary>
        public class RequestCardSwipeRequest
        {
            public string DeviceID;
            public MAGNEFLEXCommon.MTDeviceType DeviceType;
            public int WaitTime;
            public RequestCardSwipePPSCRAParams PPSCRAParams;

            /// <summary>
            /// Creating PPSCRAParams here lets ProcessCardSwipe assign its fields without a null
            /// check.
            /// </summary>
            public RequestCardSwipeRequest()
            {
                this.PPSCRAParams = new RequestCardSwipePPSCRAParams();
            }
        }


        /// <summary>
        /// Raw device output for one swipe. FillMaskedDataCardSwipe reads the masked tracks from
        /// CardSwipeOutput, using the SCRA sub-object for eDynamo and the PPSCRA sub-object for
        /// every other type.
        /// </summary>
        public class CardRequestTransactionOutput
        {
            public DeviceCardSwipeOutput CardSwipeOutput;
            public System.Collections.Generic.KeyValuePair<string,string>[] TransactionOutputDetails;
            public System.Collections.Generic.KeyValuePair<string,string>[] ReceiptDetails;
        }

        /// <summary>
        /// Per-slot swipe result handed to the gateway helper. A non-null MAGNEFLEXFaultException
        /// marks the slot as failed, and slots with no device may share this object with an earlier
        /// slot.
        /// </summary>
        public class RequestCardSwipeResponse
        {
            public CardRequestTransactionOutput TransactionOutput;
            public MAGNEFLEXCommon.MAGNEFLEXFaultException MAGNEFLEXFaultException;
        }

        /// <summary>
        /// PPSCRA manual-entry settings. ProcessManualCard fills Tones and Options from the
        /// ProcessManualCard_* settings, and a missing or non-numeric value becomes 0.
        /// </summary>
        public class RequestManualCardPPSCRAParams
        {
            public int Tones;
            public int Options { get; set; }
        }
        
        /// <summary>
        /// Device-level manual-entry request, built fresh per slot; the constructor creates
        /// PPSCRAParams so its fields can be set directly.
        /// </summary>
        public class RequestManualCardRequest
        {
            public string DeviceID;
            public int WaitTime;
            public RequestManualCardPPSCRAParams PPSCRAParams;

            public RequestManualCardRequest()
            {
                this.PPSCRAParams = new RequestManualCardPPSCRAParams();
            }
        }

        /// <summary>
        /// Raw device output for one manual entry. FillMaskedDataManualCard reads masked tracks
        /// from it, choosing the SCRA or PPSCRA sub-object by device type.
        /// </summary>
        public class ManualCardRequestTransactionOutput
        {
            public DeviceManualCardOutput ManualCardOutput;
            public KeyValuePair<string,string>[] TransactionOutputDetails;
            public KeyValuePair<string,string>[] ReceiptDetails;
        }

        /// <summary>
        /// Per-slot manual-entry result passed to the gateway helper; a non-null fault marks the
        /// slot as failed.
        /// </summary>
        public class RequestManualCardResponse
        {
            public ManualCardRequestTransactionOutput TransactionOutput;
            public MAGNEFLEXCommon.MAGNEFLEXFaultException MAGNEFLEXFaultException;
        }

        /// <summary>
        /// Device EMV result for one slot. The device helpers set the status fields and the raw TLV
        /// buffers. ParseTLVResponse then fills the string fields from KSN to Track3Masked, as hex
        /// text from byteToHex. A TransactionStatus of SUCCESS or UNKNOWN counts as a usable read
        /// throughout this class.
        /// </summary>
        public class SmartCardTransactionOutput
        {
            /// <summary>
            /// For readers other than eDynamo, a non-zero value here makes ProcessEMVSRED attach
            /// fault 102 "Device Operation Failed" to the smart card response.
            /// </summary>
            public int OperationStatus;
            public SmartCardDataType DataType;
            public string ARQCData;
            public string BatchData;
            /// <summary>
            /// The TLV buffers that ProcessARQCData and ProcessBATCHData parse; the string forms
            /// ARQCData and BatchData are used only for logging and, for BatchData, as a details
            /// entry.
            /// </summary>
            public byte[] RawARQCData;
            public byte[] RawBatchData;

            public string KSN;
            public string DeviceSerialNumber;
            public string EncryptionType;
            /// <summary>
            /// Only the first byte of the parsed element is stored; for example, an element holding
            /// the single byte 0x05 gives 5.
            /// </summary>
            public int NumberOfPaddedBytes;
            public string EMVSREDData;
            public string MerchantData;
            public string FallbackIndicator;
            public string MaskedICCTrack2;
            public string ServiceCode;
            public string CardHolderName;
            /// <summary>
            /// Kept as hex text. In QwickChip mode SendAcquirerResponse compares it with "05", and
            /// IsMSRTransaction compares it with the configured card-type list.
            /// </summary>
            public string CardType;
            public string Track1Masked;
            public string Track2Masked;
            public string Track3Masked;

            public int ApprovalStatus;
            /// <summary>
            /// EMV_ARQC and EMV_COMPLETE steer ProcessEMVSRED to ARQC parsing with an ARPC reply,
            /// or to batch-data handling.
            /// </summary>
            public MAGNEFLEXCommon.SmartCardTransactionType TransactionType;
            public MAGNEFLEXCommon.EMVTransactionStatus TransactionStatus;
        }

        /// <summary>
        /// Filled by PrepareSmartCardRquest from the ProcessEMVSRED_* settings for PPSCRA readers
        /// only. A non-numeric setting throws fault 101 rather than defaulting to 0.
        /// </summary>
        public class RequestSmartCardPPSCRAParams
        {
            public int ConfirmationWaitTime;
            public int PINEntryWaitTime;
            public int Tones;
        }
        
        /// <summary>
        /// Filled for eDynamo readers only. ReportOptions keeps just the low byte of the parsed
        /// setting, so a configured 300 is stored as 44 in this unchecked cast.
        /// </summary>
        public class RequestSmartCardSCRAParams
        {
            public string CurrencyCode;
            public byte ReportOptions;
            public int WaitTime;
        }

        /// <summary>
        /// Device-level EMV request built per slot by ProcessEMVSRED through
        /// PrepareSmartCardRquest, then passed to the SCRA or PPSCRA helper.
        /// </summary>
        public class RequestSmartCardRequest
        {
            public int PID;
            public int CardType;
            public string DeviceID;
            public FENLAFEN.MTConnectionType ConnectionType;
            public RequestSmartCardPPSCRAParams PPSCRAParams;
            public RequestSmartCardSCRAParams SCRAParams;
            public int Options;

            public UserSelection[] UserSelection;
            public string Amount;
            public string CashBack;
            public string Reserved;
            /// <summary>
            /// ProcessEMVSRED sets this to 8 for PPSCRA readers; eDynamo requests keep the default
            /// 0.
            /// </summary>
            public int TransactionType;
            /// <summary>
            /// Sets the connection type to NONE and creates both parameter objects, so
            /// PrepareSmartCardRquest can write into them directly. A null UserSelection is the
            /// no-override case that ProcessEMVSRED logs.
            /// </summary>
            public RequestSmartCardRequest()
            {
                ConnectionType = FENLAFEN.MTConnectionType.NONE;
                PPSCRAParams = new RequestSmartCardPPSCRAParams();
                SCRAParams = new RequestSmartCardSCRAParams();
                UserSelection = null;
            }

        }

        /// <summary>
        /// Per-slot EMV result. A non-null fault stops the ARPC step for that slot, and no-device
        /// slots may share this object with an earlier slot.
        /// </summary>
        public class RequestSmartCardResponse
        {
            public SmartCardTransactionOutput TransactionOutput;
            public MAGNEFLEXCommon.MAGNEFLEXFaultException MAGNEFLEXFaultException;
        }

        /// <summary>
        /// Helpers are created with the BLL and reused by every call. Whatever a helper still holds
        /// from one call is seen by the next unless clearAllData or clearEMVData runs first.
        /// </summary>
        MAGNEFLEXHelper m_MAGNEFLEXHelper = new MAGNEFLEXHelper();
        MTPPSCRAHelper m_MTPPSCRAHelper = new MTPPSCRAHelper();
        MTSCRAHelper m_MTSCRAHelper = new MTSCRAHelper();
        MPPGHelper m_MPPGHelper = new MPPGHelper();
        DecryptForwardHelper m_DecryptForwardHelper = new DecryptForwardHelper();

        /// <summary>
        /// Used only for debug logging in this class.
        /// </summary>
        MAGNEFLEXCommon m_MAGNEFLEXCommon = new MAGNEFLEXCommon();


        /// <summary>
        /// App settings are read once, when the BLL is built, so changes need a new instance. A
        /// missing key gives null, which most use sites check before comparing. Only a
        /// case-insensitive "TRUE" here lets ProcessRejectSmartCard change SALE slots to REJECT.
        /// </summary>
        string PERFORM_REJECT_TRANSACTION = ConfigurationManager.AppSettings["PERFORM_REJECT_TRANSACTION"];

        /// <summary>
        /// Only whether this is null or empty matters. When it is non-empty, the processor's issuer
        /// authentication data is run through the TLV parser; when it is empty or missing, the data
        /// is used as raw hex bytes.
        /// </summary>
        string EMV_TAG_ISSUER_AUTH_DATA = ConfigurationManager.AppSettings["EMV_TAG_ISSUER_AUTH_DATA"];
        /// <summary>
        /// When non-empty, these allow script templates 1 and 2 to be pulled out of the issuer
        /// authentication data in cases where the processor sent no usable template.
        /// </summary>
        string EMV_TAG_ISSUER_SCRIPT1_DATA = ConfigurationManager.AppSettings["EMV_TAG_ISSUER_SCRIPT1_DATA"];
        string EMV_TAG_ISSUER_SCRIPT2_DATA = ConfigurationManager.AppSettings["EMV_TAG_ISSUER_SCRIPT2_DATA"];
        /// <summary>
        /// A case-insensitive "TRUE" sets the pad-zero flag passed to
        /// ConstructARPCFromIssuerRespData; any other value or a missing key clears it.
        /// </summary>
        string EMV_TAG_ISSUER_DATA_ZERO_PADDED = ConfigurationManager.AppSettings["EMV_TAG_ISSUER_DATA_ZERO_PADDED"];

        /// <summary>
        /// A case-insensitive "TRUE" switches ProcessEMVSRED to QwickChip mode, which changes when
        /// ARPCs are sent and which issuer data they carry.
        /// </summary>
        string EMV_QWICKCHIP_MODE = ConfigurationManager.AppSettings["EMV_QWICKCHIP_MODE"];
        /// <summary>
        /// Hex text. It is used instead of the processor's issuer authentication data in QwickChip
        /// mode, or when IGNORE_PROCESSOR_ISSUER_AUTH_DATA is true.
        /// </summary>
        string FIXED_ISSUERAUTHENTICATIONDATA = ConfigurationManager.AppSettings["FIXED_ISSUERAUTHENTICATIONDATA"];
        /// <summary>
        /// The IGNORE_* flags are lower-cased before comparing with "true", so "TRUE" and "True"
        /// also turn them on.
        /// </summary>
        string IGNORE_PROCESSOR_ISSUER_AUTH_DATA = ConfigurationManager.AppSettings["IGNORE_PROCESSOR_ISSUER_AUTH_DATA"];
        string IGNORE_PROCESSOR_ISSUER_SCRIPT1 = ConfigurationManager.AppSettings["IGNORE_PROCESSOR_ISSUER_SCRIPT1"];
        string IGNORE_PROCESSOR_ISSUER_SCRIPT2 = ConfigurationManager.AppSettings["IGNORE_PROCESSOR_ISSUER_SCRIPT2"];
        /// <summary>
        /// Milliseconds slept before the PPSCRA reader is closed in QwickChip mode; a missing or
        /// non-numeric value skips the wait.
        /// </summary>
        string WAITBEFOREENDSESSION = ConfigurationManager.AppSettings["WAITBEFOREENDSESSION"];
        string FIXED_ISSUERSCRIPT1 = ConfigurationManager.AppSettings["FIXED_ISSUERSCRIPT1"];
        string FIXED_ISSUERSCRIPT2 = ConfigurationManager.AppSettings["FIXED_ISSUERSCRIPT2"];
        /// <summary>
        /// Comma-separated card types, matched exactly by IsMSRTransaction. Nothing is trimmed, so
        /// in "05, 06" the second entry is " 06" with a leading space.
        /// </summary>
        string EMV_CARD_TYPES = ConfigurationManager.AppSettings["ProcessEMVSRED_EMVCardTypes"];



        /// <summary>
        /// Fixed, not read from configuration; it is the WaitTime for the OEM clock command and the
        /// mDynamo pre-swipe command.
        /// </summary>
        int SENDEXTENDEDCOMMAND_WAITTIME = 5000;
        /// <summary>
        /// The swipe settings are parsed with TryParse without checking the result, so a missing or
        /// non-numeric value silently becomes 0.
        /// </summary>
        string PROCESSCARDSWIPE_WAITTIME = ConfigurationManager.AppSettings["ProcessCardSwipe_Waitime"];
        string PROCESSCARDSWIPE_DISPLAYMESSAGE = ConfigurationManager.AppSettings["ProcessCardSwipe_DisplayMessage"];
        string PROCESSCARDSWIPE_FIELDSEPARATOR = ConfigurationManager.AppSettings["ProcessCardSwipe_FieldSeparator"];
        string PROCESSCARDSWIPE_TONES = ConfigurationManager.AppSettings["ProcessCardSwipe_Tones"];
        string PROCESSCARDSWIPE_OPTIONS = ConfigurationManager.AppSettings["ProcessCardSwipe_Options"];

        /// <summary>
        /// Manual-entry settings, parsed the same way as the swipe settings: a missing or bad
        /// number becomes 0.
        /// </summary>
        string PROCESSMANUALCARD_WAITTIME = ConfigurationManager.AppSettings["ProcessManualCard_Waitime"];
        string PROCESSMANUALCARD_DISPLAYMESSAGE = ConfigurationManager.AppSettings["ProcessManualCard_DisplayMessage"];
        string PROCESSMANUALCARD_FIELDSEPARATOR = ConfigurationManager.AppSettings["ProcessManualCard_FieldSeparator"];
        string PROCESSMANUALCARD_TONES = ConfigurationManager.AppSettings["ProcessManualCard_Tones"];
        string PROCESSMANUALCARD_OPTIONS = ConfigurationManager.AppSettings["ProcessManualCard_Options"];

        /// <summary>
        /// Read strictly by PrepareSmartCardRquest and ProcessEMVSRED: a missing or non-numeric
        /// value throws fault 101 "Error Reading Config File". CurrencyCode is passed through as
        /// text without parsing.
        /// </summary>
        string ProcessEMVSRED_CARDTYPE = ConfigurationManager.AppSettings["ProcessEMVSRED_CardType"];
        string ProcessEMVSRED_WAITTIME = ConfigurationManager.AppSettings["ProcessEMVSRED_WaitTime"];
        string ProcessEMVSRED_CURRENCYCODE = ConfigurationManager.AppSettings["ProcessEMVSRED_CurrencyCode"];
        string ProcessEMVSRED_REPORTOPTIONS = ConfigurationManager.AppSettings["ProcessEMVSRED_ReportOptions"];
        string ProcessEMVSRED_ARPCTIMEOUT = ConfigurationManager.AppSettings["ProcessEMVSRED_ARPCTimeout"];
        string ProcessEMVSRED_PINENTRY_WAITTIME = ConfigurationManager.AppSettings["ProcessEMVSRED_PINEntryWaitTime"];
        string ProcessEMVSRED_CONFIRMATION_WAITTIME = ConfigurationManager.AppSettings["ProcessEMVSRED_ConfirmationWaitTime"];
        string ProcessEMVSRED_TONES = ConfigurationManager.AppSettings["ProcessEMVSRED_Tones"];
        string ProcessEMVSRED_OPTIONS = ConfigurationManager.AppSettings["ProcessEMVSRED_Options"];

        string PROCESSTRANSACTION_CARDTYPE = ConfigurationManager.AppSettings["ProcessTransaction_CardType"];
        string PROCESSTRANSACTION_ARPCTIMEOUT = ConfigurationManager.AppSettings["ProcessTransaction_ARPCTimeout"];
        string PROCESSTRANSACTION_PINENTRY_WAITTIME = ConfigurationManager.AppSettings["ProcessTransaction_PINEntryWaitTime"];
        string PROCESSTRANSACTION_CONFIRMATION_WAITTIME = ConfigurationManager.AppSettings["ProcessTransaction_ConfirmationWaitTime"];
        string PROCESSTRANSACTION_TONES = ConfigurationManager.AppSettings["ProcessTransaction_Tones"];

        /// <summary>
        /// Picks the gateway and must be exactly "MPPG" or "DecryptAndForward", case-sensitive. Any
        /// other value skips the gateway call, and a missing key makes every Equals on it throw a
        /// NullReferenceException.
        /// </summary>
        string ACTIVEPAYMENTSERVICE = ConfigurationManager.AppSettings["ActivePaymentService"];

        /// <summary>
        /// Turns the processor's issuer authentication hex into the bytes that go into the ARPC.
        /// Null or empty input returns null without reading any setting. With the ignore flag on,
        /// the fixed value is used instead, unwrapped by the TLV parser when possible; if the fixed
        /// value is missing, the result is null. Otherwise EMV_TAG_ISSUER_AUTH_DATA decides whether
        /// the processor bytes are parsed or used raw. A parser failure falls back to the unparsed
        /// bytes.
        /// </summary>
        public byte[] GetIssuerAuthenticationData(string lpIssuerAuthenticationData)
        {
            byte[] lpLocalIssuerAuthenticationData = null;
            
            m_MAGNEFLEXCommon.debugMessage("+ BLL:GetIssuerAuthenticationData");            
            if (lpIssuerAuthenticationData != null && lpIssuerAuthenticationData.Length > 0)
            {
                // This branch always returns, so with the flag on, the tag-based handling further
                // down never runs.
                if (IGNORE_PROCESSOR_ISSUER_AUTH_DATA != null && IGNORE_PROCESSOR_ISSUER_AUTH_DATA.Length > 0 && IGNORE_PROCESSOR_ISSUER_AUTH_DATA.ToLower().Equals("true") == true)
                {
                    if (FIXED_ISSUERAUTHENTICATIONDATA != null && FIXED_ISSUERAUTHENTICATIONDATA.Length > 0)
                    {
                        byte[] lpLocalIssuerAuthenticationData2 = null;
                        // If the fixed value does not convert, the else branch below uses the
                        // processor's hex instead.
                        lpLocalIssuerAuthenticationData2 = m_MAGNEFLEXHelper.hexToByteArray(FIXED_ISSUERAUTHENTICATIONDATA);
                        if (lpLocalIssuerAuthenticationData2 != null)
                        {
                            // If building or reading the parser throws, the catch keeps the
                            // unparsed fixed bytes, so a malformed TLV does not fail the
                            // transaction here.
                            try
                            {
                                m_MAGNEFLEXCommon.debugMessage(": BLL:GetIssuerAuthenticationData:IssuerAuthenticationData1:" + m_MAGNEFLEXHelper.byteToHex(lpLocalIssuerAuthenticationData2));

                                // Built with false as its second argument, unlike
                                // ParseTLVResponse, which passes true.
                                NSMTEMVTLVParser.MTEMVTLVParser lpMTEMVTLVParser1 = new NSMTEMVTLVParser.MTEMVTLVParser(lpLocalIssuerAuthenticationData2, false);
                                lpLocalIssuerAuthenticationData = lpMTEMVTLVParser1.getIssuerAuthenticationData();
                                // No issuer authentication element found: the whole fixed buffer
                                // is used as it is.
                                if (lpLocalIssuerAuthenticationData == null)
                                {
                                    lpLocalIssuerAuthenticationData = lpLocalIssuerAuthenticationData2;
                                }
                                m_MAGNEFLEXCommon.debugMessage(": BLL:GetIssuerAuthenticationData:IssuerAuthenticationData:" + m_MAGNEFLEXHelper.byteToHex(lpLocalIssuerAuthenticationData));
                            }
                            catch (Exception) { lpLocalIssuerAuthenticationData = lpLocalIssuerAuthenticationData2; }
                        }
                        else
                        {
                            // Reached only when the fixed hex converts to null; the processor's
                            // own data is then used raw.
                            lpLocalIssuerAuthenticationData = m_MAGNEFLEXHelper.hexToByteArray(lpIssuerAuthenticationData);
                        }
                    }
                    return lpLocalIssuerAuthenticationData;
                }

                m_MAGNEFLEXCommon.debugMessage(": BLL:GetIssuerAuthenticationData:IssuerAuthenticationDataRaw:" + lpIssuerAuthenticationData);                
                if (EMV_TAG_ISSUER_AUTH_DATA != null)
                {
                    if (EMV_TAG_ISSUER_AUTH_DATA.Length > 0)
                    {
                        byte[] lpLocalIssuerAuthenticationData2 = null;
                        // If the processor hex converts to null, nothing is parsed and the method
                        // returns null.
                        lpLocalIssuerAuthenticationData2 = m_MAGNEFLEXHelper.hexToByteArray(lpIssuerAuthenticationData);
                        if (lpLocalIssuerAuthenticationData2 != null)
                        {
                            // A parser exception keeps the unparsed processor bytes, the same
                            // fallback as in the ignore branch.
                            try
                            {                                
                                m_MAGNEFLEXCommon.debugMessage(": BLL:GetIssuerAuthenticationData:IssuerAuthenticationData1:" + m_MAGNEFLEXHelper.byteToHex(lpLocalIssuerAuthenticationData2));                                
                                NSMTEMVTLVParser.MTEMVTLVParser lpMTEMVTLVParser1 = new NSMTEMVTLVParser.MTEMVTLVParser(lpLocalIssuerAuthenticationData2, false);                                
                                lpLocalIssuerAuthenticationData = lpMTEMVTLVParser1.getIssuerAuthenticationData();                                
                                // Buffer without an issuer authentication element: the raw bytes
                                // are used as they are.
                                if (lpLocalIssuerAuthenticationData == null)
                                {
                                    lpLocalIssuerAuthenticationData = lpLocalIssuerAuthenticationData2;
                                }                                
                                m_MAGNEFLEXCommon.debugMessage(": BLL:GetIssuerAuthenticationData:IssuerAuthenticationData:" + m_MAGNEFLEXHelper.byteToHex(lpLocalIssuerAuthenticationData));
                            }
                            catch (Exception) { lpLocalIssuerAuthenticationData = lpLocalIssuerAuthenticationData2; }
                        }
                    }
                    else
                    {
                        // An empty tag setting means the processor bytes go into the ARPC without
                        // parsing.
                        lpLocalIssuerAuthenticationData = m_MAGNEFLEXHelper.hexToByteArray(lpIssuerAuthenticationData);
                    }
                }
                else
                {
                    // A missing tag setting is treated like an empty one: raw conversion with no
                    // parsing.
                    lpLocalIssuerAuthenticationData = m_MAGNEFLEXHelper.hexToByteArray(lpIssuerAuthenticationData);
                }               
            }
            m_MAGNEFLEXCommon.debugMessage("- BLL:GetIssuerAuthenticationData:" + (lpLocalIssuerAuthenticationData == null ? "null" : m_MAGNEFLEXHelper.byteToHex(lpLocalIssuerAuthenticationData)));
            return lpLocalIssuerAuthenticationData;
        }

        /// <summary>
        /// Produces issuer script template 1 for the ARPC. A non-null processor template is
        /// converted from hex. When that gives null and EMV_TAG_ISSUER_SCRIPT1_DATA is set, script
        /// 1 is taken from the issuer authentication data instead. With
        /// IGNORE_PROCESSOR_ISSUER_SCRIPT1 true the method returns null. A null template goes
        /// straight to the extraction step.
        /// </summary>
        public byte[] GetIssuerScriptTemplate1(string lpIssuerScriptTemplate1, string lpIssuerAuthenticationData)
        {
            byte[] lpLocalIssuerScriptTemplate1 = null;

            m_MAGNEFLEXCommon.debugMessage("+ BLL:GetIssuerScriptTemplate1");            
            if (lpIssuerScriptTemplate1 != null)
            {
                // Lower-cased comparison with "true", like the other IGNORE_* flags; this branch
                // ends in a return.
                if (IGNORE_PROCESSOR_ISSUER_SCRIPT1 != null && IGNORE_PROCESSOR_ISSUER_SCRIPT1.Length > 0 && IGNORE_PROCESSOR_ISSUER_SCRIPT1.ToLower().Equals("true") == true)
                {
                    if (FIXED_ISSUERSCRIPT1 != null && FIXED_ISSUERSCRIPT1.Length > 0)
                    {
                        byte[] lpFixedIssuerScriptTemplate1 = null;
                        lpFixedIssuerScriptTemplate1 = m_MAGNEFLEXHelper.hexToByteArray(FIXED_ISSUERSCRIPT1);
                        if (lpFixedIssuerScriptTemplate1 != null)
                        {
                            try
                            {
                                m_MAGNEFLEXCommon.debugMessage(": BLL:GetIssuerScriptTemplate1:IssuerScript11:" + m_MAGNEFLEXHelper.byteToHex(lpFixedIssuerScriptTemplate1));
                                NSMTEMVTLVParser.MTEMVTLVParser lpMTEMVTLVParser1 = new NSMTEMVTLVParser.MTEMVTLVParser(lpFixedIssuerScriptTemplate1, false);
                                lpLocalIssuerScriptTemplate1 = lpMTEMVTLVParser1.getIssuerAuthenticationData();
                                if (lpLocalIssuerScriptTemplate1 == null)
                                {
                                    lpLocalIssuerScriptTemplate1 = lpFixedIssuerScriptTemplate1;
                                }
                                m_MAGNEFLEXCommon.debugMessage(": BLL:GetIssuerAuthenticationData:IssuerScript11:" + m_MAGNEFLEXHelper.byteToHex(lpLocalIssuerScriptTemplate1));
                            }
                            catch (Exception) { }
                        }
                        else
                        {
                            lpLocalIssuerScriptTemplate1 = m_MAGNEFLEXHelper.hexToByteArray(lpIssuerScriptTemplate1);
                        }
                    }
                    return null;
                }

                m_MAGNEFLEXCommon.debugMessage(": BLL:GetIssuerScriptTemplate1:IssuerScriptTemplate1:" + lpIssuerScriptTemplate1);
                lpLocalIssuerScriptTemplate1 = m_MAGNEFLEXHelper.hexToByteArray(lpIssuerScriptTemplate1);
                if (lpIssuerScriptTemplate1.Length > 0)
                {
                    lpLocalIssuerScriptTemplate1 = m_MAGNEFLEXHelper.hexToByteArray(lpIssuerScriptTemplate1);                    
                }                
            }
            // Reached when no template was given or its conversion returned null. The result stays
            // null if the authentication data does not convert or holds no script 1.
            if (lpLocalIssuerScriptTemplate1 == null && EMV_TAG_ISSUER_SCRIPT1_DATA != null && EMV_TAG_ISSUER_SCRIPT1_DATA.Length > 0)
            {
                // The processor's authentication hex is converted again here, independently of
                // GetIssuerAuthenticationData, so that method's fixed-value override does not
                // affect this extraction.
                byte[] lpIssuerAuthenticationData1 = m_MAGNEFLEXHelper.hexToByteArray(lpIssuerAuthenticationData);
                if (lpIssuerAuthenticationData1 != null)
                {
                    m_MAGNEFLEXCommon.debugMessage(": BLL:GetIssuerScriptTemplate1:IssuerScriptTemplate1:IssuerAuthData:" + m_MAGNEFLEXHelper.byteToHex(lpIssuerAuthenticationData1));
                    // Built with false as its second argument; getIssuerScript1 returning null
                    // leaves the result null.
                    NSMTEMVTLVParser.MTEMVTLVParser lpMTEMVTLVParser1 = new NSMTEMVTLVParser.MTEMVTLVParser(lpIssuerAuthenticationData1, false);
                    byte[] lpIssuerScriptTemplate11 = lpMTEMVTLVParser1.getIssuerScript1();                    
                    if (lpIssuerScriptTemplate11 != null)
                    {
                        lpLocalIssuerScriptTemplate1 = lpIssuerScriptTemplate11;
                        m_MAGNEFLEXCommon.debugMessage(": BLL:GetIssuerScriptTemplate1:IssuerScriptTemplate1:" + m_MAGNEFLEXHelper.byteToHex(lpLocalIssuerScriptTemplate1));
                    }
                }
            }
            m_MAGNEFLEXCommon.debugMessage("- BLL:GetIssuerScriptTemplate1");
            return lpLocalIssuerScriptTemplate1;
        }

        /// <summary>
        /// Produces issuer script template 2 for the ARPC, mirroring GetIssuerScriptTemplate1 but
        /// using getIssuerScript2 and the script 2 settings. It logs the processor template before
        /// the ignore check, and with IGNORE_PROCESSOR_ISSUER_SCRIPT2 true it returns null.
        /// </summary>
        public byte[] GetIssuerScriptTemplate2(string lpIssuerScriptTemplate2, string lpIssuerAuthenticationData)
        {
            byte[] lpLocalIssuerScriptTemplate2 = null;

            m_MAGNEFLEXCommon.debugMessage("+ BLL:GetIssuerScriptTemplate2");
            if (lpIssuerScriptTemplate2 != null)
            {
                m_MAGNEFLEXCommon.debugMessage(": BLL:GetIssuerScriptTemplate2:IssuerScriptTemplate2:" + lpIssuerScriptTemplate2);
                // Lower-cased comparison with "true"; when set, this branch ends with return null.
                if (IGNORE_PROCESSOR_ISSUER_SCRIPT2 != null && IGNORE_PROCESSOR_ISSUER_SCRIPT2.Length > 0 && IGNORE_PROCESSOR_ISSUER_SCRIPT2.ToLower().Equals("true") == true)
                {
                    if (FIXED_ISSUERSCRIPT2 != null && FIXED_ISSUERSCRIPT2.Length > 0)
                    {
                        byte[] lpFixedIssuerScriptTemplate2 = null;
                        lpFixedIssuerScriptTemplate2 = m_MAGNEFLEXHelper.hexToByteArray(FIXED_ISSUERSCRIPT2);
                        if (lpFixedIssuerScriptTemplate2 != null)
                        {
                            try
                            {
                                m_MAGNEFLEXCommon.debugMessage(": BLL:GetIssuerScriptTemplate2:IssuerScript12:" + m_MAGNEFLEXHelper.byteToHex(lpFixedIssuerScriptTemplate2));

                                NSMTEMVTLVParser.MTEMVTLVParser lpMTEMVTLVParser1 = new NSMTEMVTLVParser.MTEMVTLVParser(lpFixedIssuerScriptTemplate2, false);
                                lpLocalIssuerScriptTemplate2 = lpMTEMVTLVParser1.getIssuerAuthenticationData();
                                if (lpLocalIssuerScriptTemplate2 == null)
                                {
                                    lpLocalIssuerScriptTemplate2 = lpFixedIssuerScriptTemplate2;
                                }
                                m_MAGNEFLEXCommon.debugMessage(": BLL:GetIssuerAuthenticationData:IssuerScript12:" + m_MAGNEFLEXHelper.byteToHex(lpLocalIssuerScriptTemplate2));
                            }
                            catch (Exception) { }
                        }
                        else
                        {
                            lpLocalIssuerScriptTemplate2 = m_MAGNEFLEXHelper.hexToByteArray(lpIssuerScriptTemplate2);
                        }
                    }
                    return null;
                }

                lpLocalIssuerScriptTemplate2 = m_MAGNEFLEXHelper.hexToByteArray(lpIssuerScriptTemplate2);
                if (lpIssuerScriptTemplate2.Length > 0)
                {
                    lpLocalIssuerScriptTemplate2 = m_MAGNEFLEXHelper.hexToByteArray(lpIssuerScriptTemplate2);
                }                
            }            
            // Extraction from the issuer authentication data, used only when no template was
            // converted and EMV_TAG_ISSUER_SCRIPT2_DATA is non-empty.
            if (lpLocalIssuerScriptTemplate2 == null && EMV_TAG_ISSUER_SCRIPT2_DATA != null && EMV_TAG_ISSUER_SCRIPT2_DATA.Length > 0)
            {
                // Converted independently of GetIssuerAuthenticationData, so that method's
                // fixed-value override does not reach script 2.
                byte[] lpIssuerAuthenticationData1 = m_MAGNEFLEXHelper.hexToByteArray(lpIssuerAuthenticationData);
                if (lpIssuerAuthenticationData1 != null)
                {
                    m_MAGNEFLEXCommon.debugMessage(": BLL:GetIssuerScriptTemplate2:IssuerScriptTemplate2:IssuerAuthData:" + m_MAGNEFLEXHelper.byteToHex(lpIssuerAuthenticationData1));
                    NSMTEMVTLVParser.MTEMVTLVParser lpMTEMVTLVParser1 = new NSMTEMVTLVParser.MTEMVTLVParser(lpIssuerAuthenticationData1, false);
                    // A null from getIssuerScript2 leaves the result null, which is passed on to
                    // the ARPC builder as it is.
                    byte[] lpIssuerScriptTemplate2x = lpMTEMVTLVParser1.getIssuerScript2();
                    if (lpIssuerScriptTemplate2x != null)
                    {
                        lpLocalIssuerScriptTemplate2 = lpIssuerScriptTemplate2x;
                        m_MAGNEFLEXCommon.debugMessage(": BLL:GetIssuerScriptTemplate2:IssuerScriptTemplate2:" + m_MAGNEFLEXHelper.byteToHex(lpLocalIssuerScriptTemplate2));
                    }
                }
            }
            m_MAGNEFLEXCommon.debugMessage("- BLL:GetIssuerScriptTemplate2");
            return lpLocalIssuerScriptTemplate2;
        }

        /// <summary>
        /// Fills the given response's TransactionOutput from a device TLV buffer and returns the
        /// same object, not a copy. Nothing is written unless the parser finds EMV SRED bytes.
        /// After that, each field is written only when its element is present, so a value set
        /// earlier survives when its element is missing. Values are stored as hex text from
        /// byteToHex. TransactionOutput must be non-null, or the first assignment throws.
        /// </summary>
        public RequestSmartCardResponse ParseTLVResponse(RequestSmartCardResponse lpSmartCardResponse, byte[] lpData)
        {
            m_MAGNEFLEXCommon.debugMessage("+ BLL:ParseTLVResponse");
            if (lpData != null)
            {
                m_MAGNEFLEXCommon.debugMessage(": BLL:ParseTLVResponse:" + m_MAGNEFLEXHelper.byteToHex(lpData));
            }
            // An alias: every change below is visible through the caller's lpSmartCardResponse as
            // well.
            RequestSmartCardResponse lpResponse = lpSmartCardResponse;
            // Built with true as its second argument, where the issuer-data readers above pass
            // false.
            NSMTEMVTLVParser.MTEMVTLVParser lpMTEMVTLVParser = new NSMTEMVTLVParser.MTEMVTLVParser(lpData, true);
            byte[] lpEMVSredData = null;
            byte[] lpKSN = null;
            byte[] lpDeviceSerial = null;
            byte[] lpEncryptionType = null;
            byte[] lpNumberOfPaddedBytes = null;
            byte[] lpMerchantData = null;
            byte[] lpFallBackIndicator = null;
            byte[] lpCardHolderName = null;
            byte[] lpTrack1MSR = null;
            byte[] lpTrack2MSR = null;
            byte[] lpTrack2ICC = null;
            byte[] lpTrack3MSR = null;
            byte[] lpServiceCode = null;
            byte[] lpCardType = null;


            // Acts only as a gate here; the same bytes are read again and stored further down.
            lpEMVSredData = lpMTEMVTLVParser.getEMVSREDBytes();
            
            if (lpEMVSredData != null)
            {
                lpKSN = lpMTEMVTLVParser.getKSN();
                if (lpKSN != null)
                {
                    // Stored as hex text; SendAcquirerResponse converts it back to bytes for the
                    // ARPC, so the two must stay in the same format.
                    lpResponse.TransactionOutput.KSN = this.m_MAGNEFLEXHelper.byteToHex(lpKSN);
                    m_MAGNEFLEXCommon.debugMessage(":BLL:ParseTLVResponse:KSN=" + lpResponse.TransactionOutput.KSN);
                }

                lpDeviceSerial = lpMTEMVTLVParser.getDeviceSerial();
                if (lpDeviceSerial != null)
                {
                    // Also converted back to bytes by SendAcquirerResponse, together with the KSN.
                    lpResponse.TransactionOutput.DeviceSerialNumber = this.m_MAGNEFLEXHelper.byteToHex(lpDeviceSerial);
                    m_MAGNEFLEXCommon.debugMessage(":BLL:ParseTLVResponse:DSN=" + lpResponse.TransactionOutput.DeviceSerialNumber);
                }

                lpEncryptionType = lpMTEMVTLVParser.getTransactionDataEncryptionType();
                if (lpEncryptionType != null)
                {
                    lpResponse.TransactionOutput.EncryptionType = this.m_MAGNEFLEXHelper.byteToHex(lpEncryptionType);
                    m_MAGNEFLEXCommon.debugMessage(":BLL:ParseTLVResponse:EncryptionType=" + lpResponse.TransactionOutput.EncryptionType);
                }

                lpNumberOfPaddedBytes = lpMTEMVTLVParser.getNumberOfPaddedBytes();
                if (lpNumberOfPaddedBytes != null)
                {
                    // Only the first byte is kept, so a value needing more than one byte is cut to
                    // its lowest-addressed byte.
                    lpResponse.TransactionOutput.NumberOfPaddedBytes = lpNumberOfPaddedBytes[0];
                    m_MAGNEFLEXCommon.debugMessage(":BLL:ParseTLVResponse:NumberOfPaddedBytes=" + lpResponse.TransactionOutput.NumberOfPaddedBytes);
                }

                lpEMVSredData = lpMTEMVTLVParser.getEMVSREDBytes();
                if (lpEMVSredData != null)
                {
                    lpResponse.TransactionOutput.EMVSREDData = this.m_MAGNEFLEXHelper.byteToHex(lpEMVSredData);
                    m_MAGNEFLEXCommon.debugMessage(":BLL:ParseTLVResponse:EMVSREDBytes=" + lpResponse.TransactionOutput.EMVSREDData);
                }

                lpMerchantData = lpMTEMVTLVParser.getMerchantData();
                if (lpMerchantData != null)
                {
                    lpResponse.TransactionOutput.MerchantData = this.m_MAGNEFLEXHelper.byteToHex(lpMerchantData);
                    m_MAGNEFLEXCommon.debugMessage(":BLL:ParseTLVResponse:MerchantData=" + lpResponse.TransactionOutput.MerchantData);
                }

                // FillMaskedDataSmartCard and the ARPC loop in ProcessEMVSRED both read this
                // through IsFallback, where anything other than "00" counts as fallback.
                lpFallBackIndicator = lpMTEMVTLVParser.getFallBackIndicator();
                if (lpFallBackIndicator != null)
                {
                    lpResponse.TransactionOutput.FallbackIndicator = this.m_MAGNEFLEXHelper.byteToHex(lpFallBackIndicator);
                    m_MAGNEFLEXCommon.debugMessage(":BLL:ParseTLVResponse:FallBackIndicator=" + lpResponse.TransactionOutput.FallbackIndicator);
                }

                lpCardHolderName = lpMTEMVTLVParser.getCardHolderName();
                if (lpCardHolderName != null)
                {
                    // Kept as hex text in byteToHex's format, not decoded to characters;
                    // FillMaskedDataSmartCard publishes it in that form.
                    lpResponse.TransactionOutput.CardHolderName = this.m_MAGNEFLEXHelper.byteToHex(lpCardHolderName);
                    m_MAGNEFLEXCommon.debugMessage(":BLL:ParseTLVResponse:CardHolderName=" + lpResponse.TransactionOutput.CardHolderName);
                }
                

                lpTrack1MSR = lpMTEMVTLVParser.getTrack1MSR();
                if (lpTrack1MSR != null)
                {
                    lpResponse.TransactionOutput.Track1Masked = this.m_MAGNEFLEXHelper.byteToHex(lpTrack1MSR);
                    m_MAGNEFLEXCommon.debugMessage(":BLL:ParseTLVResponse:getTrack1MSR=" + lpResponse.TransactionOutput.Track1Masked);
                }

                // Stored as Track2Masked; FillMaskedDataSmartCard publishes this only for fallback
                // or listed card types on PPSCRA readers.
                lpTrack2MSR = lpMTEMVTLVParser.getTrack2MSR();
                if (lpTrack2MSR != null)
                {
                    lpResponse.TransactionOutput.Track2Masked = this.m_MAGNEFLEXHelper.byteToHex(lpTrack2MSR);
                    m_MAGNEFLEXCommon.debugMessage(":BLL:ParseTLVResponse:getTrack1MSR=" + lpResponse.TransactionOutput.Track2Masked);
                }

                lpTrack3MSR = lpMTEMVTLVParser.getTrack3MSR();
                if (lpTrack3MSR != null)
                {
                    lpResponse.TransactionOutput.Track3Masked = this.m_MAGNEFLEXHelper.byteToHex(lpTrack3MSR);
                    m_MAGNEFLEXCommon.debugMessage(":BLL:ParseTLVResponse:getTrack3MSR=" + lpResponse.TransactionOutput.Track3Masked);
                }

                // The ICC track 2, published under the key "Track2 Masked" for non-fallback PPSCRA
                // slots and for every eDynamo slot.
                lpTrack2ICC = lpMTEMVTLVParser.getMaskedICCTrack2();
                if (lpTrack2ICC != null)
                {
                    lpResponse.TransactionOutput.MaskedICCTrack2 = this.m_MAGNEFLEXHelper.byteToHex(lpTrack2ICC);
                    m_MAGNEFLEXCommon.debugMessage(":BLL:ParseTLVResponse:MaskedICCTrack2=" + lpResponse.TransactionOutput.MaskedICCTrack2);
                }

                // Hex text compared with the configured card-type list and, in QwickChip mode,
                // with "05".
                lpCardType = lpMTEMVTLVParser.getCardType();
                if (lpCardType != null)
                {
                    lpResponse.TransactionOutput.CardType = this.m_MAGNEFLEXHelper.byteToHex(lpCardType);
                    m_MAGNEFLEXCommon.debugMessage(":BLL:ParseTLVResponse:CardType=" + lpResponse.TransactionOutput.CardType);
                }

                lpServiceCode = lpMTEMVTLVParser.getServiceCode();
                if (lpServiceCode != null)
                {
                    lpResponse.TransactionOutput.ServiceCode = this.m_MAGNEFLEXHelper.byteToHex(lpServiceCode);
                    m_MAGNEFLEXCommon.debugMessage(":BLL:ParseTLVResponse:ServiceCode=" + lpResponse.TransactionOutput.ServiceCode);
                }
            }
            m_MAGNEFLEXCommon.debugMessage("- BLL:ParseTLVResponse");
            return lpResponse;
        }

        /// <summary>
        /// Builds the ARPC for one slot and sends it to the reader. KSN and serial number come from
        /// the parsed device output. Issuer data comes from the gateway's response, or from the
        /// fixed setting in QwickChip mode. The approval byte comes from the device status and the
        /// gateway verdict. MTAcquireResponseCodeManager packs these, and the SCRA or PPSCRA helper
        /// sends the result with lpTimeout. The helper's response is returned and replaces the
        /// caller's slot; failures leave as MAGNEFLEXFaultException code 101.
        /// </summary>
        public RequestSmartCardResponse SendAcquirerResponse(MAGNEFLEXCommon.MTDeviceType lpDeviceTyype, RequestSmartCardResponse lpSmartCardResponse, ProcessEMVSREDResponse lpEMVStartResponse, int lpTimeout, bool lpQwickChipMode)
        {
            m_MAGNEFLEXCommon.debugMessage("+ BLL:SendAcquirerResponse");
            byte[] lpKSN = null;
            byte[] lpDSN = null;
            byte[] lpARPCData = null;
            byte[] lpIssuerAuthenticationData = null;
            byte[] lpIssuerScriptTemplate1 = null;
            byte[] lpIssuerScriptTemplate2 = null;
            byte lpApprovalStatus;
            // Pad-zero flag for the ARPC builder, true only when EMV_TAG_ISSUER_DATA_ZERO_PADDED
            // is a case-insensitive "TRUE".
            bool localPadZeroMode = false;
            RequestSmartCardResponse lpResponse = new RequestSmartCardResponse();
            try
            {
                try
                {
                    MTAcquireResponseCodeManager lpMTAcquireResponseCodeManager = new MTAcquireResponseCodeManager();
                    m_MAGNEFLEXCommon.debugMessage("+ BLL:SendAcquirerResponse:Getting KSN and DSN");
                    // These hex strings exist only after ParseTLVResponse has run on the ARQC
                    // buffer, so this method must be called after ProcessARQCData.
                    lpKSN = this.m_MAGNEFLEXHelper.hexToByteArray(lpSmartCardResponse.TransactionOutput.KSN);
                    lpDSN = this.m_MAGNEFLEXHelper.hexToByteArray(lpSmartCardResponse.TransactionOutput.DeviceSerialNumber);
                    m_MAGNEFLEXCommon.debugMessage("- BLL:SendAcquirerResponse:Getting KSN and DSN");

                    m_MAGNEFLEXCommon.debugMessage(": BLL:SendAcquirerResponse:EMV_QWICKCHIP_MODE=" + lpQwickChipMode.ToString());
                    
                    // Only a device read that ended SUCCESS or UNKNOWN gets issuer data. Any other
                    // status sends approval byte 0x01 with no issuer data or scripts.
                    if ((lpSmartCardResponse.TransactionOutput.TransactionStatus == MAGNEFLEXCommon.EMVTransactionStatus.SUCCESS) || (lpSmartCardResponse.TransactionOutput.TransactionStatus == MAGNEFLEXCommon.EMVTransactionStatus.UNKNOWN))
                    {
                        try
                        {
                            // QwickChip calls come from ProcessEMVSRED before the gateway has
                            // answered. On this path only the fixed issuer authentication data is
                            // used, and no scripts; if the fixed value is unset, all three stay
                            // null.
                            if (lpQwickChipMode == true)
                            {
                                if (FIXED_ISSUERAUTHENTICATIONDATA != null && FIXED_ISSUERAUTHENTICATIONDATA.Length > 0)
                                {
                                    m_MAGNEFLEXCommon.debugMessage(": BLL:SendAcquirerResponse:ISSUERAUTHENTICATIONDATA:" + FIXED_ISSUERAUTHENTICATIONDATA);
                                    lpIssuerAuthenticationData = this.m_MAGNEFLEXHelper.hexToByteArray(FIXED_ISSUERAUTHENTICATIONDATA);
                                }
                            }
                            else
                            {
                                // Each helper reads the gateway's strings on its own, and each
                                // handles a null or empty value as its own comment above
                                // describes.
                                lpIssuerAuthenticationData = GetIssuerAuthenticationData(lpEMVStartResponse.TransactionOutput.IssuerAuthenticationData);
                                lpIssuerScriptTemplate1 = GetIssuerScriptTemplate1(lpEMVStartResponse.TransactionOutput.IssuerScriptTemplate1, lpEMVStartResponse.TransactionOutput.IssuerAuthenticationData);
                                lpIssuerScriptTemplate2 = GetIssuerScriptTemplate2(lpEMVStartResponse.TransactionOutput.IssuerScriptTemplate2, lpEMVStartResponse.TransactionOutput.IssuerAuthenticationData);
                            }
                        }
                        catch (Exception lpException)
                        {
                            m_MAGNEFLEXCommon.debugMessage("- BLL:SendAcquirerResponse");
                            // Any exception while collecting issuer data becomes code 101 with the
                            // gateway's transaction IDs and an "Error Building ARPC Data:" prefix.
                            throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(lpEMVStartResponse.MagTranID, lpEMVStartResponse.CustomerTransactionID,Convert.ToString(101), "Error Building ARPC Data:" + lpException.Message, null);
                        }
                        // Approval byte, worked through: a usable read with the gateway status set
                        // and IsTransactionApproved true gives 0x00. Approval false gives 0x01,
                        // and a null gateway status also gives 0x01. In QwickChip mode, card type
                        // "05" gives 0x02 whatever the gateway said.
                        if (lpQwickChipMode)
                        {
                            // CardType must be non-null here; otherwise Equals throws, and the
                            // outer handler turns that into fault 101 without transaction IDs.
                            if (lpSmartCardResponse.TransactionOutput.CardType.Equals("05") == false)
                            {
                                // A null TransactionStatus gives 0x01 even when
                                // IsTransactionApproved is true.
                                if (lpEMVStartResponse.TransactionOutput.TransactionStatus != null)
                                {
                                    lpApprovalStatus = (lpEMVStartResponse.TransactionOutput.IsTransactionApproved) ? (byte)0x00 : (byte)0x01;
                                }
                                else
                                {
                                    lpApprovalStatus = (byte)0x01;
                                }
                            }
                            else
                            {
                                lpApprovalStatus = (byte)0x02;
                            }
                        }
                        else
                        {
                            // Outside QwickChip mode the card type is not consulted; only the
                            // gateway status and verdict decide between 0x00 and 0x01.
                            if (lpEMVStartResponse.TransactionOutput.TransactionStatus != null)
                            {
                                lpApprovalStatus = (lpEMVStartResponse.TransactionOutput.IsTransactionApproved) ? (byte)0x00 : (byte)0x01;
                            }
                            else
                            {
                                lpApprovalStatus = (byte)0x01;
                            }
                        }
                    }
                    else
                    {
                        lpApprovalStatus = (byte)0x01;
                    }
                    // Whatever fails in building or sending, including the ARPC-null fault below,
                    // is rewrapped by this block's catch as code 101. Helper-specific codes from
                    // this step do not reach the caller.
                    try
                    {
                        if (EMV_TAG_ISSUER_DATA_ZERO_PADDED != null && EMV_TAG_ISSUER_DATA_ZERO_PADDED.Length > 0 && EMV_TAG_ISSUER_DATA_ZERO_PADDED.ToUpper().Equals("TRUE"))
                        {
                            localPadZeroMode = true;
                        }
                        // All three issuer arguments may be null at this point; they are passed to
                        // the builder as they are.
                        lpARPCData = lpMTAcquireResponseCodeManager.ConstructARPCFromIssuerRespData(lpDeviceTyype, lpKSN, lpDSN, localPadZeroMode, lpApprovalStatus, lpIssuerAuthenticationData, lpIssuerScriptTemplate1, lpIssuerScriptTemplate2);
                        if (lpARPCData != null)
                        {
                            m_MAGNEFLEXCommon.debugMessage(": BLL:SendAcquirerResponse:AcquirerResponse");
                            m_MAGNEFLEXCommon.debugMessage(": BLL:SendAcquirerResponse:AcquirerResponse:Length:" + lpARPCData.Length);
                            m_MAGNEFLEXCommon.debugMessage(": BLL:SendAcquirerResponse:AcquirerResponse:" + this.m_MAGNEFLEXHelper.byteToHex(lpARPCData));
                            int Timeout = 0;
                            // Only eDynamo uses the SCRA helper here; every other device type is
                            // sent through the PPSCRA helper.
                            if (lpDeviceTyype == MAGNEFLEXCommon.MTDeviceType.eDynamo)
                            {
                                // The SCRA helper is asked to send the ARPC twice, except in
                                // QwickChip mode.
                                bool lpSendARPCTwice = true;
                                if (lpQwickChipMode == true)
                                {
                                    lpSendARPCTwice = false;
                                }
                                // The device helper's response replaces lpResponse and becomes the
                                // method's result, and through it the caller's slot.
                                lpResponse = m_MTSCRAHelper.SendAcquirerResponse(lpARPCData, lpTimeout, lpSendARPCTwice);
                            }
                            else
                            {
                                lpResponse = m_MTPPSCRAHelper.SendAcquirerResponse(lpARPCData, lpTimeout);
                            }
                            if (Timeout != 0)
                            {
                                m_MAGNEFLEXCommon.debugMessage("- BLL:SendAcquirerResponse:Timeout");
                                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(lpEMVStartResponse.MagTranID,lpEMVStartResponse.CustomerTransactionID,Convert.ToString(101), "Device Operation Timeout:Send Acquirer Response", null);
                            }
                            m_MAGNEFLEXCommon.debugMessage(":  BLL:SendAcquirerResponse:WaitTime:" + lpTimeout);
                        }
                        else
                        {
                            m_MAGNEFLEXCommon.debugMessage("- BLL:SendAcquirerResponse:ARPC NULL");
                            // A null ARPC is reported with the gateway's transaction IDs; the
                            // catch just below adds the "Error Building ARPC Data:" prefix again.
                            throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(lpEMVStartResponse.MagTranID,lpEMVStartResponse.CustomerTransactionID,Convert.ToString(101), "Error Building ARPC Data:Send Acquirer Response", null);

                        }
                    }
                    catch (Exception lpException)
                    {
                        m_MAGNEFLEXCommon.debugMessage("- BLL:SendAcquirerResponse:sendAcquirerResponse:Timeout");
                        // The rewrapped fault keeps the gateway's MagTranID and
                        // CustomerTransactionID, but its code is always 101.
                        throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(lpEMVStartResponse.MagTranID, lpEMVStartResponse.CustomerTransactionID, Convert.ToString(101), "Error Building ARPC Data:" + lpException.Message, null);
                    }               
                }
                catch (Exception lpException)
                {
                    m_MAGNEFLEXCommon.debugMessage("- BLL:SendAcquirerResponse");
                    // Rethrown as it is so the outer handlers can tell internal faults, which pass
                    // through, from other exceptions, which become 101.
                    throw lpException;
                }
            }
            catch(MAGNEFLEXCommon.MAGNEFLEXFaultException lpException)
            {
                m_MAGNEFLEXCommon.debugMessage("- BLL:SendAcquirerResponse");
                throw lpException;
            }
            catch (Exception lpException)
            {
                m_MAGNEFLEXCommon.debugMessage("-BLL: SendAcquirerResponse");
                // Reached for exceptions outside the wrapped blocks, such as a null CardType, and
                // reported without transaction IDs.
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null,null,Convert.ToString(101),lpException.Message,null);
            }

            m_MAGNEFLEXCommon.debugMessage("- BLL:SendAcquirerResponse");            
            return lpResponse;
        }

        /// <summary>
        /// Parses the ARQC TLV buffer into the response's fields and returns the same object. It
        /// must run before SendAcquirerResponse, which needs the KSN and serial number written
        /// here. Errors are rethrown unchanged, and ProcessEMVSRED records them as fault 102 "Error
        /// Building ARQC Data".
        /// </summary>
        public RequestSmartCardResponse ProcessARQCData(RequestSmartCardResponse RequestSmartCardResponse)
        {            
            try
            {
                RequestSmartCardResponse = ParseTLVResponse(RequestSmartCardResponse, RequestSmartCardResponse.TransactionOutput.RawARQCData);
            }
            catch (Exception lpException)
            {
                throw lpException;
            }

            return RequestSmartCardResponse;
        }

        /// <summary>
        /// Any non-empty value other than exactly "00" counts as fallback. For example, "01" and
        /// "0" give true, while null and "" give false.
        /// </summary>
        private bool IsFallback(string FallBackIndicator)
        {
            m_MAGNEFLEXCommon.debugMessage("+ BLL:IsFallback");
            bool IsFB = false;
            if (FallBackIndicator != null && FallBackIndicator.Length > 0)
            {
                if (!FallBackIndicator.Equals("00"))
                {
                    IsFB = true;
                }
            }
            m_MAGNEFLEXCommon.debugMessage("- BLL:IsFallback:"+ IsFB.ToString());
            return IsFB;
        }

        /// <summary>
        /// Parses the batch TLV into the smart card response, then appends "MerchantData" and
        /// "BatchData" entries to the gateway response's TransactionOutputDetails. Existing entries
        /// are kept, and new pairs are added at the end without a duplicate check, so a second call
        /// adds them again. BatchData is the device's own value; ParseTLVResponse does not set it.
        /// </summary>
        public RequestSmartCardResponse ProcessBATCHData(RequestSmartCardResponse RequestSmartCardResponse, ref ProcessEMVSREDResponse ProcessEMVSREDResponse)
        {
            try
            {
                RequestSmartCardResponse = ParseTLVResponse(RequestSmartCardResponse, RequestSmartCardResponse.TransactionOutput.RawBatchData);
                // With existing details, each present value is appended through a fresh list and
                // written back as a new array.
                if (ProcessEMVSREDResponse.TransactionOutput.TransactionOutputDetails != null)
                {
                    if (RequestSmartCardResponse.TransactionOutput.MerchantData != null)
                    {
                        List<KeyValuePair<string, string>> lpTransactionOutputDetails = ProcessEMVSREDResponse.TransactionOutput.TransactionOutputDetails.ToList();
                        lpTransactionOutputDetails.Add(new KeyValuePair<string, string>("MerchantData", RequestSmartCardResponse.TransactionOutput.MerchantData));
                        ProcessEMVSREDResponse.TransactionOutput.TransactionOutputDetails = lpTransactionOutputDetails.ToArray();
                    }
                    if (RequestSmartCardResponse.TransactionOutput.BatchData != null)
                    {
                        List<KeyValuePair<string, string>> lpTransactionOutputDetails = ProcessEMVSREDResponse.TransactionOutput.TransactionOutputDetails.ToList();
                        lpTransactionOutputDetails.Add(new KeyValuePair<string, string>("BatchData", RequestSmartCardResponse.TransactionOutput.BatchData));
                        ProcessEMVSREDResponse.TransactionOutput.TransactionOutputDetails = lpTransactionOutputDetails.ToArray();
                    }
                }
                else
                {
                    // With no existing details a new array is started. If both values are null,
                    // TransactionOutputDetails stays null.
                    List<KeyValuePair<string, string>> lpTransactionOutputDetails = new List<KeyValuePair<string, string>>();
                    if (RequestSmartCardResponse.TransactionOutput.MerchantData != null)
                    {
                        lpTransactionOutputDetails.Add(new KeyValuePair<string, string>("MerchantData", RequestSmartCardResponse.TransactionOutput.MerchantData));
                        ProcessEMVSREDResponse.TransactionOutput.TransactionOutputDetails = lpTransactionOutputDetails.ToArray();
                    }
                    if (RequestSmartCardResponse.TransactionOutput.BatchData != null)
                    {
                        lpTransactionOutputDetails.Add(new KeyValuePair<string, string>("BatchData", RequestSmartCardResponse.TransactionOutput.BatchData));
                        ProcessEMVSREDResponse.TransactionOutput.TransactionOutputDetails = lpTransactionOutputDetails.ToArray();
                    }
                }                
            }
            catch (Exception lpException)
            {
                throw lpException;
            }

            return RequestSmartCardResponse;
        }

        /// <summary>
        /// For each slot the gateway did not approve, and only outside QwickChip mode, this looks
        /// at whether the device read failed, meaning a status other than SUCCESS or UNKNOWN. Such
        /// a slot gets fault 102 with the device's last EMV message. When
        /// PERFORM_REJECT_TRANSACTION is "TRUE", its SALE type is also changed to REJECT in the
        /// caller's request array. REJECT slots are then gathered into compact arrays sized by the
        /// number converted and sent to the configured gateway.
        /// </summary>
        private void ProcessRejectSmartCard(ProcessEMVSREDRequest[] ProcessEMVSREDRequest, ref ProcessEMVSREDResponse[] ProcessEMVSREDResponse, RequestSmartCardRequest[] SmartCardRequest, RequestSmartCardResponse[] SmartCardResponse, int SendARPCTimeout, bool QwickChip)
        {
            m_MAGNEFLEXCommon.debugMessage("+ BLL:ProcessEMVSRED:ProcessRejectSmartCard");

            m_MAGNEFLEXCommon.debugMessage("+ BLL:ProcessEMVSRED:Preparing Reject");
            int RejectCount = 0;
            for (int Loop = 0; Loop < ProcessEMVSREDRequest.Length; Loop++)
            {
                // Approved slots are never changed here, whatever the device status.
                if (!ProcessEMVSREDResponse[Loop].TransactionOutput.IsTransactionApproved)
                {
                    string Message = null;
                    // Slots typed None are skipped entirely: no message, no fault, no type change.
                    if (ProcessEMVSREDRequest[Loop].DeviceType != MAGNEFLEXCommon.MTDeviceType.None)
                    {
                        if (ProcessEMVSREDRequest[Loop].DeviceType == MAGNEFLEXCommon.MTDeviceType.eDynamo)
                        {
                            // The message comes from the helper's most recent EMV transaction and
                            // is fetched before the status checks; it is used only if the slot is
                            // faulted.
                            Message = m_MTSCRAHelper.getMTSCRAEMVTransactionMessage();
                        }
                        else
                        {
                            Message = m_MTPPSCRAHelper.getMTPPSCRAEMVTransactionMessage();
                        }
                        if (QwickChip == false)
                        {
                            if (SmartCardResponse[Loop].TransactionOutput != null)
                            {
                                if (SmartCardResponse[Loop].TransactionOutput.TransactionStatus != MAGNEFLEXCommon.EMVTransactionStatus.SUCCESS && SmartCardResponse[Loop].TransactionOutput.TransactionStatus != MAGNEFLEXCommon.EMVTransactionStatus.UNKNOWN)
                                {
                                    m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessEMVSRED:Perform Reject:" + SmartCardResponse[Loop].TransactionOutput.TransactionStatus);
                                    if (PERFORM_REJECT_TRANSACTION != null && PERFORM_REJECT_TRANSACTION.ToUpper().Equals("TRUE") == true)
                                    {
                                        if (ProcessEMVSREDRequest[Loop].TransactionInput.TransactionType == TransactionType.SALE)
                                        {
                                            // This writes into the caller's request object, so the
                                            // type change outlives this method.
                                            ProcessEMVSREDRequest[Loop].TransactionInput.TransactionType = TransactionType.REJECT;
                                            RejectCount++;
                                        }
                                    }
                                    // The fault is set even when the reject setting is off; only
                                    // the type change depends on the setting.
                                    ProcessEMVSREDResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null,null,Convert.ToString(102),Message,null);
                                }
                            }
                        }
                    }
                }
            }
            m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:Preparing Reject");

            m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessEMVSRED:RejectCount=" + RejectCount);
            if (RejectCount > 0)
            {
                // Every entry is pre-filled with empty objects and IsTransactionApproved false
                // before the matching slots are copied in.
                ProcessEMVSREDResponse[] lpProcessEMVSREDResponse = new ProcessEMVSREDResponse[RejectCount];
                ProcessEMVSREDRequest[] lpProcessEMVSREDRequest = new ProcessEMVSREDRequest[RejectCount];

                RequestSmartCardRequest[] lpSmartCardRequest = new RequestSmartCardRequest[RejectCount];
                RequestSmartCardResponse[] lpSmartCardResponse = new RequestSmartCardResponse[RejectCount];
                for (int Loop = 0; Loop < RejectCount; Loop++)
                {
                    lpProcessEMVSREDResponse[Loop] = new ProcessEMVSREDResponse();
                    lpProcessEMVSREDRequest[Loop] = new ProcessEMVSREDRequest();

                    lpSmartCardRequest[Loop] = new RequestSmartCardRequest();
                    lpSmartCardResponse[Loop] = new RequestSmartCardResponse();

                    lpProcessEMVSREDRequest[Loop].TransactionInput = new EMVSREDTransactionInput();
                    lpProcessEMVSREDResponse[Loop].TransactionOutput = new EMVSREDTransactionOutput();
                    lpProcessEMVSREDResponse[Loop].TransactionOutput.IsTransactionApproved = false;
                }
                int Index = 0;
                for (int Loop = 0; Loop < ProcessEMVSREDRequest.Length; Loop++)
                {
                    if (ProcessEMVSREDRequest[Loop].TransactionInput.TransactionType == TransactionType.REJECT)
                    {
                        // Request and smart card response objects are shared with the caller's
                        // arrays, not copied.
                        lpProcessEMVSREDRequest[Index] = ProcessEMVSREDRequest[Loop];
                        lpProcessEMVSREDRequest[Index].TransactionInput = ProcessEMVSREDRequest[Loop].TransactionInput;
                        lpProcessEMVSREDRequest[Index].TransactionInput = ProcessEMVSREDRequest[Loop].TransactionInput;
                        lpSmartCardRequest[Index] = SmartCardRequest[Loop];
                        lpSmartCardResponse[Index] = SmartCardResponse[Loop];
                        lpSmartCardResponse[Index].TransactionOutput = SmartCardResponse[Loop].TransactionOutput;
                        lpSmartCardResponse[Index].MAGNEFLEXFaultException = SmartCardResponse[Loop].MAGNEFLEXFaultException;
                        Index++;
                    }
                }                
                
                if (ACTIVEPAYMENTSERVICE.Equals("MPPG") == true)
                {
                    m_MAGNEFLEXCommon.debugMessage("+ BLL:ProcessEMVSRED:Calling MPPG Reject");
                    lpProcessEMVSREDResponse = m_MPPGHelper.ProcessEMVSRED(lpProcessEMVSREDRequest, lpSmartCardResponse);
                    m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:Calling MPPG Reject");
                }
                else if (ACTIVEPAYMENTSERVICE.Equals("DecryptAndForward") == true)
                {
                    m_MAGNEFLEXCommon.debugMessage("+ BLL:ProcessEMVSRED:Calling DecryptAndForward Reject");
                    lpProcessEMVSREDResponse[0] = m_DecryptForwardHelper.ProcessEMVSRED(ProcessEMVSREDRequest[0], SmartCardResponse[0], null);
                    m_MAGNEFLEXCommon.debugMessage("+ BLL:ProcessEMVSRED:Calling DecryptAndForward Reject");
                }
            }
            m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:ProcessRejectSmartCard");

        }
        
        /// <summary>
        /// Returns true only when CardType exactly equals one entry of the comma-split
        /// ProcessEMVSRED_EMVCardTypes setting. A missing or empty setting or card type gives
        /// false. Comparison is case-sensitive with no trimming: with "05,06", card type "06"
        /// matches but " 06" and "6" do not.
        /// </summary>
        private bool IsMSRTransaction(string CardType)
        {            
            m_MAGNEFLEXCommon.debugMessage("+ BLL:IsMSRTransaction");

            if (EMV_CARD_TYPES == null)
            {
                m_MAGNEFLEXCommon.debugMessage("- BLL:IsMSRTransaction:EMV_CARD_TYPES null");
                return false;
            }

            if (EMV_CARD_TYPES.Length == 0)
            {
                m_MAGNEFLEXCommon.debugMessage("- BLL:IsMSRTransaction:EMV_CARD_TYPES Length 0");
                return false;
            }

            if (CardType == null)
            {
                m_MAGNEFLEXCommon.debugMessage("- BLL:IsMSRTransaction:CardType null");
                return false;
            }

            if (CardType.Length == 0)
            {                
                m_MAGNEFLEXCommon.debugMessage("- BLL:IsMSRTransaction:CardType Length 0");
                return false;
            }
            m_MAGNEFLEXCommon.debugMessage(": BLL:IsMSRTransaction:EMV_CARD_TYPES=" + EMV_CARD_TYPES);
            // Split keeps empty entries, so a setting such as "05,,06" also holds "", which a
            // non-empty CardType never matches.
            string[] EMVCardTypes = EMV_CARD_TYPES.Split(',');
            if (EMVCardTypes != null)
            {
                if (EMVCardTypes.Length > 0)
                {
                    for (int Loop = 0; Loop < EMVCardTypes.Length; Loop++)
                    {
                        m_MAGNEFLEXCommon.debugMessage(": IsMSRTransaction: Compare [" + EMVCardTypes[Loop] + "]=[" + CardType + "]");
                        if (CardType.Equals(EMVCardTypes[Loop]) == true)
                        {
                            m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:IsMSRTransaction:true");
                            return true;
                        }
                    }
                }
                else
                {
                    m_MAGNEFLEXCommon.debugMessage("- BLL:IsMSRTransaction:EMV_CARD_TYPES Length 0, No Card Type Defined");
                }
            }
            else
            {
                m_MAGNEFLEXCommon.debugMessage("- BLL:IsMSRTransaction:EMV_CARD_TYPES, No Card Type Defined");
            }
            m_MAGNEFLEXCommon.debugMessage("- BLL:IsMSRTransaction:false");
            return false;
           
        }
        
        /// <summary>
        /// Runs after the gateway call and adds masked card fields to each slot's
        /// EMVSREDOutput.AdditionalOutputData, keeping entries already there. Slots with a fault or
        /// without EMVSREDOutput are skipped. PPSCRA slots that fell back, or whose card type is
        /// listed, get the three MSR tracks; other PPSCRA slots and all eDynamo slots get ICC track
        /// 2 and the cardholder name. Returns true if any entry was added, and ProcessEMVSRED
        /// ignores the result.
        /// </summary>
        private bool FillMaskedDataSmartCard(ProcessEMVSREDRequest[] ProcessEMVSREDRequest, ref ProcessEMVSREDResponse[] ProcessEMVSREDResponse, RequestSmartCardResponse[] SmartCardResponse, int Size)
        {
            m_MAGNEFLEXCommon.debugMessage("+ BLL:FillMaskedDataSmartCard");
            bool IsContact = false;
            if (SmartCardResponse != null)
            {
                // Size bounds the loop and must not exceed either array; ProcessEMVSRED passes 1
                // on the DecryptAndForward path so only slot 0 is visited.
                for (int Loop = 0; Loop < Size; Loop++)
                {
                    List<KeyValuePair<string, string>> lpProcessEMVSREDOutputAdditionalData = null;
                    if (ProcessEMVSREDResponse[Loop].MAGNEFLEXFaultException == null && ProcessEMVSREDResponse[Loop].EMVSREDOutput != null)
                    {
                        m_MAGNEFLEXCommon.debugMessage(": BLL:FillMaskedDataSmartCard: Create AdditionalOutputData");
                        if (ProcessEMVSREDResponse[Loop].EMVSREDOutput.AdditionalOutputData == null)
                        {
                            lpProcessEMVSREDOutputAdditionalData = new List<KeyValuePair<string, string>>();
                        }
                        else
                        {
                            lpProcessEMVSREDOutputAdditionalData = ProcessEMVSREDResponse[Loop].EMVSREDOutput.AdditionalOutputData.ToList();
                        }
                        m_MAGNEFLEXCommon.debugMessage(": BLL:FillMaskedDataSmartCard: Created AdditionalOutputData");

                        // Slots of any other device type, mDynamo included, pass through without
                        // new entries.
                        if (ProcessEMVSREDRequest[Loop].DeviceType == MAGNEFLEXCommon.MTDeviceType.PPSCRA)
                        {
                            if (SmartCardResponse[Loop].TransactionOutput != null)
                            {
                                // Either test is enough. A fallback read or a listed card type is
                                // treated as a magnetic-stripe read and gets the stripe tracks
                                // instead of the ICC data.
                                if (IsFallback(SmartCardResponse[Loop].TransactionOutput.FallbackIndicator) ||
                                    IsMSRTransaction(SmartCardResponse[Loop].TransactionOutput.CardType))
                                {
                                    if (SmartCardResponse[Loop].TransactionOutput.Track1Masked != null)
                                    {
                                        lpProcessEMVSREDOutputAdditionalData.Add(new KeyValuePair<string, string>("Track1 Masked", SmartCardResponse[Loop].TransactionOutput.Track1Masked));
                                        IsContact = true;
                                    }
                                    if (SmartCardResponse[Loop].TransactionOutput.Track2Masked != null)
                                    {
                                        IsContact = true;
                                        lpProcessEMVSREDOutputAdditionalData.Add(new KeyValuePair<string, string>("Track2 Masked", SmartCardResponse[Loop].TransactionOutput.Track2Masked));                                        
                                    }
                                    if (SmartCardResponse[Loop].TransactionOutput.Track3Masked != null)
                                    {
                                        IsContact = true;
                                        lpProcessEMVSREDOutputAdditionalData.Add(new KeyValuePair<string, string>("Track3 Masked", SmartCardResponse[Loop].TransactionOutput.Track3Masked));                                        
                                    }
                                }
                                else
                                {
                                    // A chip read: the ICC track 2 is published under the same
                                    // "Track2 Masked" key used for stripe data, so the key does
                                    // not show the source.
                                    if (SmartCardResponse[Loop].TransactionOutput.MaskedICCTrack2 != null)
                                    {
                                        IsContact = true;
                                        lpProcessEMVSREDOutputAdditionalData.Add(new KeyValuePair<string, string>("Track2 Masked", SmartCardResponse[Loop].TransactionOutput.MaskedICCTrack2));                                        
                                    }
                                    if (SmartCardResponse[Loop].TransactionOutput.CardHolderName != null)
                                    {
                                        IsContact = true;
                                        lpProcessEMVSREDOutputAdditionalData.Add(new KeyValuePair<string, string>("CardHolderName", SmartCardResponse[Loop].TransactionOutput.CardHolderName));                                        
                                    }
                                }
                            }
                        }
                        else if (ProcessEMVSREDRequest[Loop].DeviceType == MAGNEFLEXCommon.MTDeviceType.eDynamo)
                        {
                            // eDynamo slots always get the chip fields, with no fallback check,
                            // and TransactionOutput must be non-null here.
                            if (SmartCardResponse[Loop].TransactionOutput.MaskedICCTrack2 != null)
                            {
                                IsContact = true;
                                lpProcessEMVSREDOutputAdditionalData.Add(new KeyValuePair<string, string>("Track2 Masked", SmartCardResponse[Loop].TransactionOutput.MaskedICCTrack2));                               
                            }
                            if (SmartCardResponse[Loop].TransactionOutput.CardHolderName != null)
                            {
                                IsContact = true;
                                lpProcessEMVSREDOutputAdditionalData.Add(new KeyValuePair<string, string>("CardHolderName", SmartCardResponse[Loop].TransactionOutput.CardHolderName));                                
                            }
                        }
                        // Written back only when at least one entry exists, so an absent
                        // AdditionalOutputData stays null instead of becoming an empty array.
                        if (lpProcessEMVSREDOutputAdditionalData.ToArray().Length > 0)
                        {
                            ProcessEMVSREDResponse[Loop].EMVSREDOutput.AdditionalOutputData = lpProcessEMVSREDOutputAdditionalData.ToArray();                            
                        }
                    }
                }
            }

            m_MAGNEFLEXCommon.debugMessage("- BLL:FillMaskedDataSmartCard");
            return IsContact;
        }

        /// <summary>
        /// Fills the given smart card request from the slot's request and the ProcessEMVSRED_*
        /// settings, then returns the same object. Card type is read for every device. eDynamo also
        /// takes wait time, currency code and report options; PPSCRA takes the PIN and confirmation
        /// wait times and tones; other types get neither block. Any non-numeric setting throws
        /// fault 101 "Error Reading Config File", which ProcessEMVSRED records on the slot.
        /// </summary>
        private RequestSmartCardRequest PrepareSmartCardRquest(ProcessEMVSREDRequest ProcessEMVSREDRequest, RequestSmartCardRequest RequestSmartCardRequest, int Size)
        {
            m_MAGNEFLEXCommon.debugMessage("+ BLL:PrepareSmartCardRquest");
            int localInt = 0;
            

            RequestSmartCardRequest.DeviceID = ProcessEMVSREDRequest.DeviceID;

            m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessEMVSRED:Reading Config for Value:ProcessEMVSRED_CARDTYPE");
            // TryParse returns false for null, so a missing key fails the same way as a
            // non-numeric one.
            if (Int32.TryParse(ProcessEMVSRED_CARDTYPE, out localInt) == false)
            {
                m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:Error Reading Config File:" + ProcessEMVSRED_CARDTYPE);
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, System.Convert.ToString(101), "Error Reading Config File", null);
            }
            RequestSmartCardRequest.CardType = localInt;

            if (ProcessEMVSREDRequest.DeviceType == MAGNEFLEXCommon.MTDeviceType.eDynamo)
            {
                m_MAGNEFLEXCommon.debugMessage(": BLL:PrepareSmartCardRquest:Reading Config for Value:ProcessEMVSRED_WAITTIME");
                if (Int32.TryParse(ProcessEMVSRED_WAITTIME, out localInt) == false)
                {
                    m_MAGNEFLEXCommon.debugMessage("- BLL:PrepareSmartCardRquest:Error Reading Config File:ProcessEMVSRED_WAITTIME");
                    throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, System.Convert.ToString(101), "Error Reading Config File", null);
                }
                RequestSmartCardRequest.SCRAParams.WaitTime = localInt;

                RequestSmartCardRequest.SCRAParams.CurrencyCode = ProcessEMVSRED_CURRENCYCODE;

                m_MAGNEFLEXCommon.debugMessage(": BLL:PrepareSmartCardRquest:Reading Config for Value:ProcessEMVSRED_REPORTOPTIONS");
                if (Int32.TryParse(ProcessEMVSRED_REPORTOPTIONS, out localInt) == false)
                {
                    m_MAGNEFLEXCommon.debugMessage("- BLL:PrepareSmartCardRquest:Error Reading Config File:ProcessEMVSRED_REPORTOPTIONS");
                    throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null,System.Convert.ToString(101), "Error Reading Config File", null);
                }
                // Only the low byte is kept; 256 is stored as 0.
                RequestSmartCardRequest.SCRAParams.ReportOptions = (byte)localInt;
            }
            else if (ProcessEMVSREDRequest.DeviceType == MAGNEFLEXCommon.MTDeviceType.PPSCRA)
            {
                m_MAGNEFLEXCommon.debugMessage(": BLL:PrepareSmartCardRquest:Reading Config for Value:" + ProcessEMVSRED_PINENTRY_WAITTIME);
                if (Int32.TryParse(ProcessEMVSRED_PINENTRY_WAITTIME, out localInt) == false)
                {
                    m_MAGNEFLEXCommon.debugMessage("- BLL:PrepareSmartCardRquest:Error Reading Config File:ProcessEMVSRED_PINENTRY_WAITTIME");
                    throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, System.Convert.ToString(101), "Error Reading Config File", null);
                }
                RequestSmartCardRequest.PPSCRAParams.PINEntryWaitTime = localInt;

                m_MAGNEFLEXCommon.debugMessage(": BLL:PrepareSmartCardRquest:Reading Config for Value:ProcessEMVSRED_CONFIRMATION_WAITTIME");
                if (Int32.TryParse(ProcessEMVSRED_CONFIRMATION_WAITTIME, out localInt) == false)
                {
                    m_MAGNEFLEXCommon.debugMessage("- BLL:PrepareSmartCardRquest:Error Reading Config File:ProcessEMVSRED_CONFIRMATION_WAITTIME");
                    throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, System.Convert.ToString(101), "Error Reading Config File", null);
                }
                RequestSmartCardRequest.PPSCRAParams.ConfirmationWaitTime = localInt;

                m_MAGNEFLEXCommon.debugMessage(": BLL:PrepareSmartCardRquest:Reading Config for Value:" + ProcessEMVSRED_TONES);
                if (Int32.TryParse(ProcessEMVSRED_TONES, out localInt) == false)
                {
                    m_MAGNEFLEXCommon.debugMessage("- BLL:PrepareSmartCardRquest:Error Reading Config File:ProcessEMVSRED_TONES");
                    throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, System.Convert.ToString(101), "Error Reading Config File", null);
                }
                RequestSmartCardRequest.PPSCRAParams.Tones = localInt;

            }

            // TransactionInput must be set on the slot; otherwise this line throws and
            // ProcessEMVSRED records fault 101 for the slot.
            RequestSmartCardRequest.Amount = Convert.ToString(ProcessEMVSREDRequest.TransactionInput.Amount);
            RequestSmartCardRequest.CashBack = Convert.ToString(ProcessEMVSREDRequest.TransactionInput.CashBack);
            // Options is copied without checks; ProcessEMVSRED logs it per slot.
            RequestSmartCardRequest.Options = ProcessEMVSREDRequest.Options;
            if (ProcessEMVSREDRequest.DeviceType == MAGNEFLEXCommon.MTDeviceType.eDynamo)
            {
                
                if (Int32.TryParse(ProcessEMVSRED_REPORTOPTIONS, out localInt) == false)
                {
                    m_MAGNEFLEXCommon.debugMessage("- BLL:PrepareSmartCardRquest:Error Reading Config File:ProcessEMVSRED_REPORTOPTIONS");
                    throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, System.Convert.ToString(101), "Error Reading Config File", null);
                }
                RequestSmartCardRequest.SCRAParams.ReportOptions = (byte)localInt;
                // Copied by reference, so the device request shares the caller's selection array.
                RequestSmartCardRequest.UserSelection = ProcessEMVSREDRequest.UserSelection;
                if (ProcessEMVSREDRequest.UserSelection == null)
                {
                    m_MAGNEFLEXCommon.debugMessage(": BLL:PrepareSmartCardRquest:No User Selection Override");
                }
            }
            m_MAGNEFLEXCommon.debugMessage("- BLL:PrepareSmartCardRquest");
            return RequestSmartCardRequest;
        }

        /// <summary>
        /// Runs one EMV transaction per request slot, then forwards the results. Phase one opens
        /// each reader, reads the card, and parses ARQC or batch TLV, storing per-slot faults
        /// instead of throwing. Phase two is skipped if any read ended with a failed status. It
        /// calls the gateway once, adds masked data, sends each eligible slot's ARPC and appends
        /// batch data. Devices are closed at the end; only faults outside the per-slot try, such as
        /// a bad ARPC timeout setting, escape as exceptions.
        /// </summary>
        public ProcessEMVSREDResponse[] ProcessEMVSRED(ProcessEMVSREDRequest[] lpRequest)
        {

            m_MAGNEFLEXCommon.debugMessage("+ BLL:ProcessEMVSRED");
            // The three arrays are parallel: index N in each belongs to request slot N.
            ProcessEMVSREDResponse[] lpResponse = new ProcessEMVSREDResponse[lpRequest.Length];
            RequestSmartCardRequest[] lpRequestSmartCardRequest = new RequestSmartCardRequest[lpRequest.Length];
            RequestSmartCardResponse[] lpRequestSmartCardResponse = new RequestSmartCardResponse[lpRequest.Length];
            // Set once any slot reaches the ARQC stage, and passed to the SCRA helper's
            // closeDevice at the end instead of false.
            bool isSCRAOpened = false;
            // Set by the first slot whose device status is neither SUCCESS nor UNKNOWN. It
            // suppresses the gateway call and every phase-two ARPC for the whole batch, not just
            // that slot.
            bool StopForward = false;
            bool qwickChipMode = false;

            // A case-insensitive "TRUE" is required; a missing or any other value keeps QwickChip
            // mode off.
            if (EMV_QWICKCHIP_MODE != null && EMV_QWICKCHIP_MODE.Length > 0 && EMV_QWICKCHIP_MODE.ToUpper().Equals("TRUE") == true)
            {
                qwickChipMode = true;
            }
            try
            {
                // Carries across slots. A PPSCRA slot opens its reader only while this is false,
                // so consecutive PPSCRA slots reuse the reader opened by the first.
                bool DeviceOpen = false;

                // Index of the last slot that reached the device-read block. Slots with no device
                // copy that slot's smart card response, and slot 0 is the default.
                int sourceIndex = 0;
                int localTimeout;
                // Holds the last parsed ARPC timeout; phase two uses it for every slot.
                int Timeout = 0;
                // True marks a slot with no reader of its own, meaning its type is not eDynamo,
                // mDynamo or PPSCRA.
                bool DeviceError = false;
                m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessEMVSRED:::Length:" + lpRequest.Length);
                for (int Loop = 0; Loop < lpRequest.Length; Loop++)
                {                   
                    
                    m_MAGNEFLEXCommon.debugMessage("+ BLL:ProcessEMVSRED:Loop:["+Loop+"]:DeviceType:" + lpRequest[Loop].DeviceType);                                      
                    m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessEMVSRED::[" + Loop + "]:DeviceType:" + lpRequest[Loop].DeviceType);
                    m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessEMVSRED::[" + Loop + "]:ConnectionType:" + lpRequest[Loop].ConnectionType);
                    m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessEMVSRED::[" + Loop + "]:DeviceID:" + lpRequest[Loop].DeviceID);                    
                    m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessEMVSRED::[" + Loop + "]:Options:" + lpRequest[Loop].Options);
                    if (lpRequest[Loop].AdditionalRequestData != null)
                    {
                        // Keys and values are upper-cased for the log only; the request itself is
                        // not changed.
                        foreach (KeyValuePair<String, String> lpKeyValue in lpRequest[Loop].AdditionalRequestData)
                        {
                            if (lpRequest[Loop].AdditionalRequestData.Length > 0 && lpKeyValue.Key != null && lpKeyValue.Value != null)
                            {
                                m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessEMVSRED::[" + Loop + "]:AdditionalRequestData:" + lpKeyValue.Key.ToUpper() + "," + lpKeyValue.Value.ToUpper());
                            }
                        }
                    }
                    if (lpRequest[Loop].TransactionInput != null)
                    {
                        m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessEMVSRED::[" + Loop + "]:" + "Amount:" + lpRequest[Loop].TransactionInput.Amount);
                        m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessEMVSRED::[" + Loop + "]:" + "CashBack:" + lpRequest[Loop].TransactionInput.CashBack);
                        m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessEMVSRED::[" + Loop + "]:" + "ProcessorName:" + lpRequest[Loop].TransactionInput.ProcessorName);
                        m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessEMVSRED::[" + Loop + "]:" + "TransactionType:" + lpRequest[Loop].TransactionInput.TransactionType);

                        if (lpRequest[Loop].TransactionInput.TransactionInputDetails != null && lpRequest[Loop].TransactionInput.TransactionInputDetails.Length > 0)
                        {
                            foreach (KeyValuePair<String, String> lpKeyValue in lpRequest[Loop].TransactionInput.TransactionInputDetails)
                            {
                                if (lpKeyValue.Key != null && lpKeyValue.Value != null)
                                {
                                    m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessEMVSRED::[" + Loop + "]:TransactionInputDetails:" + lpKeyValue.Key.ToUpper() + "," + lpKeyValue.Value.ToUpper());
                                }
                            }
                        }                        
                    }                 

                    // Every slot gets fresh objects, so a skipped or failed slot still has a
                    // response with IsTransactionApproved false.
                    lpResponse[Loop] = new ProcessEMVSREDResponse();
                    lpRequestSmartCardRequest[Loop] = new RequestSmartCardRequest();
                    lpRequestSmartCardResponse[Loop] = new RequestSmartCardResponse();
                    lpResponse[Loop].TransactionOutput = new EMVSREDTransactionOutput();
                    lpResponse[Loop].TransactionOutput.IsTransactionApproved = false;

                    // eDynamo and mDynamo both use the SCRA helper in this method; in
                    // ProcessCardSwipe mDynamo goes through the PPSCRA helper instead.
                    if (lpRequest[Loop].DeviceType == MAGNEFLEXCommon.MTDeviceType.eDynamo || lpRequest[Loop].DeviceType == MAGNEFLEXCommon.MTDeviceType.mDynamo)
                    {
                        m_MTSCRAHelper.clearAllData();
                        // SCRA slots are reopened on every slot, unlike PPSCRA slots, which open
                        // only while DeviceOpen is false.
                        m_MTSCRAHelper.openDevice(lpRequest[Loop].ConnectionType, lpRequest[Loop].DeviceID);
                        DeviceOpen = m_MTSCRAHelper.isDeviceOpened();
                        DeviceError = false;

                        // OEM readers get their clock set before the card read through an extended
                        // SET command built from the device serial and the local time.
                        if (m_MTSCRAHelper.isDeviceOEM() == true)
                        {
                            System.DateTime CurrentTimeStamp = System.DateTime.Now;

                            int hexMonth, hexDay, hexHour, hexMinute, hexSeconds, hexYear;
                            hexMonth = CurrentTimeStamp.Month;
                            hexDay = CurrentTimeStamp.Day;
                            hexHour = CurrentTimeStamp.Hour;
                            hexMinute = CurrentTimeStamp.Minute;
                            hexSeconds = CurrentTimeStamp.Second;
                            // The year is sent as its difference from 2008 in one X2 field; a
                            // difference of 256 or more would widen that field to three digits.
                            hexYear = CurrentTimeStamp.Year - 2008;
                            // Each field is two upper-case hex digits, with a literal "00" between
                            // seconds and the year field. For example, hour 13 becomes "0D",
                            // minute 5 "05" and second 30 "1E".
                            String SetDateTimeStampStringValue = String.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}00{5:X2}", hexMonth, hexDay, hexHour, hexMinute, hexSeconds, hexYear);

                            DeviceOpen = m_MTSCRAHelper.isDeviceOpened();
                            // The leading and trailing text are fixed and the serial is inserted
                            // exactly as GetDeviceSerial returns it.
                            String TargetStringValue = "030C001800" + m_MTSCRAHelper.GetDeviceSerial() + SetDateTimeStampStringValue + "00000000";

                            RequestSendCommandRequest lpSetCommandRequest = new RequestSendCommandRequest();
                            lpSetCommandRequest.DeviceID = lpRequest[Loop].DeviceID;
                            lpSetCommandRequest.ConnectionType = lpRequest[Loop].ConnectionType;
                            lpSetCommandRequest.DeviceType = lpRequest[Loop].DeviceType;
                            lpSetCommandRequest.CommandType = MAGNEFLEXCommon.CommandType.EXTENDED;
                            lpSetCommandRequest.WaitTime = SENDEXTENDEDCOMMAND_WAITTIME;

                            lpSetCommandRequest.TransactionInput = new SendCommandTransactionInput();
                            lpSetCommandRequest.TransactionInput.RequestType = RequestType.SET;
                            lpSetCommandRequest.TransactionInput.Data = TargetStringValue;
                            // Called with CloseDevice false, which RequestSendCommand passes to
                            // RequestSendExtendedCommand. This call is outside the per-slot try,
                            // so a failure here ends the whole method through the outer handlers
                            // and closes both devices.
                            this.RequestSendCommand(lpSetCommandRequest, false);

                            // Helper data is cleared again after the clock command and before the
                            // card read.
                            m_MTSCRAHelper.clearAllData();
                            DeviceError = false;
                        }

                    }
                    else if (lpRequest[Loop].DeviceType == MAGNEFLEXCommon.MTDeviceType.PPSCRA)
                    {
                        // Opened only if no earlier slot left DeviceOpen true.
                        if (DeviceOpen == false)
                        {
                            m_MTPPSCRAHelper.clearEMVData();
                            m_MTPPSCRAHelper.openDevice(lpRequest[Loop].DeviceID);
                            DeviceOpen = m_MTPPSCRAHelper.isDeviceOpened();
                            DeviceError = false;
                        }                                                   
                    }
                    else
                    {                       
                        DeviceError = true;
                        // If the source slot has no fault, this slot shares the same response
                        // object, not a copy. For example, with slots [PPSCRA, None], slot 1
                        // points at slot 0's response, so later changes to one show in both.
                        if (lpRequestSmartCardResponse[sourceIndex].MAGNEFLEXFaultException == null)
                        {                            
                            lpRequestSmartCardResponse[Loop] = lpRequestSmartCardResponse[sourceIndex];
                            lpRequestSmartCardResponse[Loop].TransactionOutput = lpRequestSmartCardResponse[sourceIndex].TransactionOutput;                            
                        }
                    }

                    // DeviceOpen may have been set by an earlier slot; PPSCRA slots do not
                    // re-check it.
                    if (DeviceOpen == true && DeviceError == false)
                    {                        
                        sourceIndex = Loop;
                        // Both helpers are cleared whatever the device type, just before the card
                        // read.
                        m_MTPPSCRAHelper.clearAllData();
                        m_MTSCRAHelper.clearAllData();
                        // Parsed on every read slot. A bad value throws outside the per-slot try,
                        // so the whole call fails with 101 after the outer handler closes the
                        // devices.
                        if (Int32.TryParse(ProcessEMVSRED_ARPCTIMEOUT, out localTimeout) == false)
                        {
                            m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:Error Reading Config File:ProcessEMVSRED_ARPCTIMEOUT");
                            throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, System.Convert.ToString(101), "Error Reading Config File", null);
                        }
                        else
                        {
                            Timeout = localTimeout;
                        }

                        try
                        {
                            // Setting faults raised inside PrepareSmartCardRquest are caught per
                            // slot below, which closes both devices and records the fault on this
                            // slot only.
                            lpRequestSmartCardRequest[Loop] = this.PrepareSmartCardRquest(lpRequest[Loop], lpRequestSmartCardRequest[Loop], lpRequest.Length);
                            if (lpRequest[Loop].DeviceType == MAGNEFLEXCommon.MTDeviceType.eDynamo)
                            {
                                if (lpRequestSmartCardRequest[Loop].UserSelection == null)
                                {
                                    m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessEMVSRED:No User Selection Override");
                                }                                
                                // eDynamo read; the ARQC and batch buffers are only logged here
                                // and parsed further down.
                                lpRequestSmartCardResponse[Loop] = m_MTSCRAHelper.RequestSmartCard(lpRequestSmartCardRequest[Loop]);
                                if (lpRequestSmartCardResponse[Loop].TransactionOutput.TransactionType == MAGNEFLEXCommon.SmartCardTransactionType.EMV_ARQC)
                                {
                                    m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessEMVSRED:ARQCData: " + ((lpRequestSmartCardResponse[Loop].TransactionOutput.ARQCData == null) ? "NULL" : lpRequestSmartCardResponse[Loop].TransactionOutput.ARQCData) + " ");
                                    m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessEMVSRED:RawARQCData: " + ((lpRequestSmartCardResponse[Loop].TransactionOutput.RawARQCData == null) ? "NULL" : m_MAGNEFLEXHelper.byteToHex(lpRequestSmartCardResponse[Loop].TransactionOutput.RawARQCData)) + " ");
                                }
                                else if (lpRequestSmartCardResponse[Loop].TransactionOutput.TransactionType == MAGNEFLEXCommon.SmartCardTransactionType.EMV_COMPLETE)
                                {
                                    m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessEMVSRED:BatchData: " + ((lpRequestSmartCardResponse[Loop].TransactionOutput.BatchData == null) ? "NULL" : lpRequestSmartCardResponse[Loop].TransactionOutput.BatchData) + " ");
                                    m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessEMVSRED:RawBatchData: " + ((lpRequestSmartCardResponse[Loop].TransactionOutput.RawBatchData == null) ? "NULL" : m_MAGNEFLEXHelper.byteToHex(lpRequestSmartCardResponse[Loop].TransactionOutput.RawBatchData)) + " ");
                                }
                            }
                            else if (lpRequest[Loop].DeviceType == MAGNEFLEXCommon.MTDeviceType.PPSCRA)
                            {
                                // PPSCRA requests always carry TransactionType 8 in this method,
                                // and the helper also receives the QwickChip flag.
                                lpRequestSmartCardRequest[Loop].TransactionType = 8;
                                lpRequestSmartCardResponse[Loop] = m_MTPPSCRAHelper.RequestSmartCard(lpRequestSmartCardRequest[Loop], qwickChipMode);

                            }
                            // A failed status faults the slot with 102 on both responses and also
                            // sets StopForward for the whole batch.
                            if ((lpRequestSmartCardResponse[Loop].TransactionOutput.TransactionStatus != MAGNEFLEXCommon.EMVTransactionStatus.SUCCESS)
                                && (lpRequestSmartCardResponse[Loop].TransactionOutput.TransactionStatus != MAGNEFLEXCommon.EMVTransactionStatus.UNKNOWN))
                            {
                                m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:Device Operation Failed");
                                StopForward = true;

                                if (lpRequest[Loop].DeviceType == MAGNEFLEXCommon.MTDeviceType.eDynamo)
                                {
                                    lpRequestSmartCardResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null,null, Convert.ToString(102), m_MTSCRAHelper.getMTSCRAEMVTransactionMessage(),null);
                                }
                                else
                                {
                                    lpRequestSmartCardResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null,null,Convert.ToString(102), m_MTPPSCRAHelper.getMTPPSCRAEMVTransactionMessage(), null);
                                }
                                lpResponse[Loop].MAGNEFLEXFaultException = lpRequestSmartCardResponse[Loop].MAGNEFLEXFaultException;
                            }
                            // For readers other than eDynamo, a non-zero OperationStatus faults
                            // only the smart card response with 102 and leaves StopForward unset.
                            if (lpRequest[Loop].DeviceType != MAGNEFLEXCommon.MTDeviceType.eDynamo &&
                                lpRequestSmartCardResponse[Loop].TransactionOutput.OperationStatus != 0)
                            {
                                m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:Device Operation Failed");                               
                                lpRequestSmartCardResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null,null,Convert.ToString(102), "Device Operation Failed", null);                                
                            }

                            // ARQC stage: the TLV is parsed so SendAcquirerResponse can read the
                            // KSN and serial number.
                            if (lpRequestSmartCardResponse[Loop].TransactionOutput.TransactionType == MAGNEFLEXCommon.SmartCardTransactionType.EMV_ARQC)
                            {
                                m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:MAGNEFLEXCommon.SmartCardTransactionType.EMV_ARQC");
                                isSCRAOpened = true;

                                try
                                {                                   
                                    // A parse failure faults both responses with 102 but does not
                                    // end the loop.
                                    lpRequestSmartCardResponse[Loop]= ProcessARQCData(lpRequestSmartCardResponse[Loop]);
                                }
                                catch (Exception)
                                {
                                    m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:Error Building ARQC Data");
                                    lpRequestSmartCardResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null,null,Convert.ToString(102), "Error Building ARQC Data", null);
                                    lpResponse[Loop].MAGNEFLEXFaultException = lpRequestSmartCardResponse[Loop].MAGNEFLEXFaultException;
                                }
                                if (lpRequestSmartCardResponse[Loop].TransactionOutput.FallbackIndicator != null)
                                {
                                    m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:FallbackIndicator:" + lpRequestSmartCardResponse[Loop].TransactionOutput.FallbackIndicator);
                                }
                                else
                                {
                                    m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:FallbackIndicator NULL ");
                                }
                                if (lpRequestSmartCardResponse[Loop].TransactionOutput.CardType != null)
                                {
                                    m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:CardType:" + lpRequestSmartCardResponse[Loop].TransactionOutput.CardType);
                                }
                                else
                                {
                                    m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:CardType NULL ");
                                }                                    

                                // In QwickChip mode, readers other than PPSCRA get their ARPC
                                // here, before the gateway call, with the placeholder created
                                // above as the gateway response. An exception from it is caught
                                // per slot below.
                                if (qwickChipMode && lpRequestSmartCardResponse[Loop].MAGNEFLEXFaultException == null
                                    && lpRequest[Loop].DeviceType!=MAGNEFLEXCommon.MTDeviceType.PPSCRA)
                                {
                                    lpRequestSmartCardResponse[Loop] = SendAcquirerResponse(lpRequest[Loop].DeviceType, lpRequestSmartCardResponse[Loop], lpResponse[Loop], Timeout, qwickChipMode);
                                }
                            }
                            // Outside QwickChip mode, batch data is merged now into the
                            // placeholder response; a failure marks both responses with 102.
                            if (lpRequestSmartCardResponse[Loop].TransactionOutput.TransactionType == MAGNEFLEXCommon.SmartCardTransactionType.EMV_COMPLETE && qwickChipMode == false)
                            {
                                m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:MAGNEFLEXCommon.SmartCardTransactionType.EMV_COMPLETE");
                                try
                                {
                                    lpRequestSmartCardResponse[Loop] = ProcessBATCHData(lpRequestSmartCardResponse[Loop], ref lpResponse[Loop]);
                                }
                                catch (Exception)
                                {
                                    m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:Error Building BATCH Data");                                        
                                    lpRequestSmartCardResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null,null,Convert.ToString(102), "Error Building BATCH Data", null);
                                    lpResponse[Loop].MAGNEFLEXFaultException = lpRequestSmartCardResponse[Loop].MAGNEFLEXFaultException;
                                }
                            }
                        }
                        catch (MAGNEFLEXCommon.MAGNEFLEXFaultException ex)
                        {
                            // Both helpers are cleared and closed whatever the slot's device type,
                            // and the loop then moves on to the next slot.
                            m_MTPPSCRAHelper.clearAllData();
                            m_MTPPSCRAHelper.closeDevice(true);
                            m_MTSCRAHelper.clearAllData();
                            m_MTSCRAHelper.closeDevice(false);
                            
                            m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:Exception:" + ex.Message);                            
                            lpResponse[Loop].MAGNEFLEXFaultException = ex;
                            lpRequestSmartCardResponse[Loop].MAGNEFLEXFaultException = ex;
                        }                        
                        catch (Exception ex)
                        {
                            m_MTPPSCRAHelper.clearAllData();
                            m_MTPPSCRAHelper.closeDevice(true);
                            m_MTSCRAHelper.clearAllData();
                            m_MTSCRAHelper.closeDevice(false);
                            
                            m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:Exception:" + ex.Message);                            
                            // Non-fault exceptions are recorded as 101 with their message on both
                            // responses.
                            lpResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null,null,Convert.ToString(101), ex.Message, null);
                            lpRequestSmartCardResponse[Loop].MAGNEFLEXFaultException = lpResponse[Loop].MAGNEFLEXFaultException;
                        }
                    }
                    else
                    {
                        // Reached when the reader did not open. No-device slots are excluded, and
                        // a failed open is recorded as code 104 "Device Open Failed".
                        if (DeviceError == false && lpRequest[Loop].DeviceType != MAGNEFLEXCommon.MTDeviceType.None)
                        {
                            m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:Device Open Failed");                          
   
                            m_MAGNEFLEXCommon.debugMessage("+ BLL:ProcessEMVSRED:Create Exception");                            
                            lpResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null,null,Convert.ToString(104), "Device Open Failed", null);
                            lpRequestSmartCardResponse[Loop].MAGNEFLEXFaultException = lpResponse[Loop].MAGNEFLEXFaultException;                         
                            
                            m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:Create Exception");
                        }
                    }
                    m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:Loop:" + Loop + ":" + "DeviceType:" + lpRequest[Loop].DeviceType);
                }
                
                
                // Phase two runs only if every device read ended SUCCESS or UNKNOWN; otherwise
                // responses keep their phase-one faults.
                if (StopForward == false)
                {
                    if (ACTIVEPAYMENTSERVICE.Equals("MPPG") == true)
                    {
                        m_MAGNEFLEXCommon.debugMessage("+ BLL:ProcessEMVSRED:Calling MPPG");
                        // The whole batch, faulted slots included, goes to MPPG in one call, and
                        // its returned array replaces lpResponse wholesale.
                        lpResponse = m_MPPGHelper.ProcessEMVSRED(lpRequest, lpRequestSmartCardResponse);
                        m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:Calling MPPG");
                        FillMaskedDataSmartCard(lpRequest, ref lpResponse, lpRequestSmartCardResponse, lpRequestSmartCardResponse.Length);
                    }
                    else if (ACTIVEPAYMENTSERVICE.Equals("DecryptAndForward") == true)
                    {
                        // Only slot 0 is forwarded on this path, and FillMaskedDataSmartCard is
                        // limited to slot 0 to match.
                        lpResponse[0] = m_DecryptForwardHelper.ProcessEMVSRED(lpRequest[0], lpRequestSmartCardResponse[0], null);
                        FillMaskedDataSmartCard(lpRequest, ref lpResponse, lpRequestSmartCardResponse, 1);

                    }
                    
                    for (int Loop = 0; Loop < lpRequest.Length; Loop++)
                    {
                        if (lpRequest[Loop].DeviceType != MAGNEFLEXCommon.MTDeviceType.None && lpRequestSmartCardResponse[Loop].TransactionOutput != null)
                        {
                            // Outside QwickChip mode the ARPC is sent only after the gateway
                            // answered, only for non-fallback reads, and only when neither
                            // response holds a fault. QwickChip mode sends no ARPC in this loop.
                            if (qwickChipMode == false && IsFallback(lpRequestSmartCardResponse[Loop].TransactionOutput.FallbackIndicator) == false)
                            {
                                if (lpRequestSmartCardResponse[Loop].MAGNEFLEXFaultException == null && lpResponse[Loop].MAGNEFLEXFaultException == null)
                                {
                                    // A fault from SendAcquirerResponse is not caught here; it
                                    // ends the method through the outer handlers.
                                    lpRequestSmartCardResponse[Loop] = SendAcquirerResponse(lpRequest[Loop].DeviceType, lpRequestSmartCardResponse[Loop], lpResponse[Loop], Timeout, qwickChipMode);
                                }
                            }
                            // Batch data is merged into the gateway's response for every
                            // EMV_COMPLETE slot without a fault, QwickChip slots included.
                            if (lpRequestSmartCardResponse[Loop].TransactionOutput.TransactionType == MAGNEFLEXCommon.SmartCardTransactionType.EMV_COMPLETE)
                            {
                                m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:MAGNEFLEXCommon.SmartCardTransactionType.EMV_COMPLETE");
                                if (lpRequestSmartCardResponse[Loop].MAGNEFLEXFaultException == null)
                                {
                                    try
                                    {
                                        lpRequestSmartCardResponse[Loop] = ProcessBATCHData(lpRequestSmartCardResponse[Loop], ref lpResponse[Loop]);
                                    }
                                    catch (Exception)
                                    {
                                        m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:Error Building BATCH Data");                                            
                                        lpRequestSmartCardResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null,null,Convert.ToString(102), "Error Building BATCH Data",null);
                                        lpResponse[Loop].MAGNEFLEXFaultException = lpRequestSmartCardResponse[Loop].MAGNEFLEXFaultException;
                                    }
                                }
                            }
                        }
                    }
                }
                // After phase two the PPSCRA helper is cleared; in QwickChip mode the configured
                // wait runs before the PPSCRA reader is closed.
                m_MTPPSCRAHelper.clearAllData();
                if (qwickChipMode == true)
                {
                    if (Int32.TryParse(WAITBEFOREENDSESSION, out localTimeout))
                    {
                        System.Threading.Thread.Sleep(localTimeout);
                    }

                }
                m_MTPPSCRAHelper.closeDevice(true);
                m_MTSCRAHelper.clearAllData();
                // The flag set by any ARQC slot decides the argument to the SCRA close.
                m_MTSCRAHelper.closeDevice(isSCRAOpened);
            }
            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:" + ex.Message);
                m_MTPPSCRAHelper.clearAllData();
                m_MTPPSCRAHelper.closeDevice(true);
                m_MTSCRAHelper.clearAllData();
                m_MTSCRAHelper.closeDevice(false);
                
                
                // Devices are closed before the fault is rethrown, so the caller gets the fault
                // with no reader left open by this call.
                throw ex;
            }
            catch (Exception Ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:" + Ex.Message);
                m_MTPPSCRAHelper.clearAllData();
                m_MTPPSCRAHelper.closeDevice(true);
                m_MTSCRAHelper.clearAllData();
                m_MTSCRAHelper.closeDevice(false);
                
                // Non-fault exceptions escaping the slot loop become 101 with their message and no
                // transaction IDs.
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(101), Ex.Message, null);
            }
            m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessEMVSRED:");

            m_MTPPSCRAHelper.closeDevice(true);
            m_MTSCRAHelper.closeDevice(isSCRAOpened);

            // Returns whichever array is current: the gateway's array when it was called, or the
            // phase-one responses when forwarding was stopped or no gateway matched.
            return lpResponse;
        }


        /// <summary>
        /// Adds masked track data from each device response to the matching gateway response's
        /// AdditionalOutputData, keeping existing entries. Slots with a fault or without a device
        /// TransactionOutput are skipped. eDynamo slots read the SCRA card data's masked tracks;
        /// every other type reads Card.Track1 to Track3 of the PPSCRA card data. Both forms use the
        /// same "Track1 Masked", "Track2 Masked" and "Track3 Masked" keys.
        /// </summary>
        private void FillMaskedDataCardSwipe(ProcessCardSwipeRequest[] ProcessCardSwipeRequest, ref ProcessCardSwipeResponse[] ProcessCardSwipeResponse, RequestCardSwipeResponse[] CardSwipeResponse, int Size)
        {
            m_MAGNEFLEXCommon.debugMessage("+ BLL:FillMaskedDataCardSwipe");
            if (CardSwipeResponse != null)
            {
                // Size must not exceed either array; ProcessCardSwipe passes 1 on the
                // DecryptAndForward path.
                for (int Loop = 0; Loop < Size; Loop++)
                {
                    List<KeyValuePair<string, string>> lpProcessCardSwipeOutputAdditionalData = null;
                    if (ProcessCardSwipeResponse[Loop].MAGNEFLEXFaultException == null)
                    {
                        if (CardSwipeResponse[Loop].TransactionOutput != null)
                        {
                            m_MAGNEFLEXCommon.debugMessage(": BLL:FillMaskedDataCardSwipe: + AdditionalOutputData");                            
                            if (ProcessCardSwipeResponse[Loop].AdditionalOutputData == null)
                            {
                                lpProcessCardSwipeOutputAdditionalData = new List<KeyValuePair<string, string>>();
                            }
                            else
                            {
                                lpProcessCardSwipeOutputAdditionalData = ProcessCardSwipeResponse[Loop].AdditionalOutputData.ToList();
                            }
                            m_MAGNEFLEXCommon.debugMessage(": BLL:FillMaskedDataCardSwipe: - AdditionalOutputData");

                            if (ProcessCardSwipeRequest[Loop].DeviceType == MAGNEFLEXCommon.MTDeviceType.eDynamo)
                            {
                                if (CardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput != null
                                    && CardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput.SCRACardSwipeOutput != null
                                    && CardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput.SCRACardSwipeOutput.CardData != null)
                                {
                                    if (CardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput.SCRACardSwipeOutput.CardData.Track1Masked != null)
                                    {
                                        lpProcessCardSwipeOutputAdditionalData.Add(new KeyValuePair<string, string>("Track1 Masked", CardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput.SCRACardSwipeOutput.CardData.Track1Masked));
                                    }
                                    if (CardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput.SCRACardSwipeOutput.CardData.Track2Masked != null)
                                    {
                                        lpProcessCardSwipeOutputAdditionalData.Add(new KeyValuePair<string, string>("Track2 Masked", CardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput.SCRACardSwipeOutput.CardData.Track2Masked));
                                    }
                                    if (CardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput.SCRACardSwipeOutput.CardData.Track3Masked != null)
                                    {
                                        lpProcessCardSwipeOutputAdditionalData.Add(new KeyValuePair<string, string>("Track3 Masked", CardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput.SCRACardSwipeOutput.CardData.Track3Masked));
                                    }
                                }
                            }
                            else
                            {
                                // Non-eDynamo slots need CardData.Card to be set when CardData is
                                // present, because Card itself is not null-checked.
                                if (CardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput != null
                                    && CardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput.PPSCRACardSwipeOutput != null
                                    && CardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput.PPSCRACardSwipeOutput.CardData != null)
                                {
                                    if (CardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput.PPSCRACardSwipeOutput.CardData.Card.Track1 != null)
                                    {
                                        lpProcessCardSwipeOutputAdditionalData.Add(new KeyValuePair<string, string>("Track1 Masked", CardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput.PPSCRACardSwipeOutput.CardData.Card.Track1));
                                    }
                                    if (CardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput.PPSCRACardSwipeOutput.CardData.Card.Track2 != null)
                                    {
                                        lpProcessCardSwipeOutputAdditionalData.Add(new KeyValuePair<string, string>("Track2 Masked", CardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput.PPSCRACardSwipeOutput.CardData.Card.Track2));
                                    }
                                    if (CardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput.PPSCRACardSwipeOutput.CardData.Card.Track3 != null)
                                    {
                                        lpProcessCardSwipeOutputAdditionalData.Add(new KeyValuePair<string, string>("Track3 Masked", CardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput.PPSCRACardSwipeOutput.CardData.Card.Track3));
                                    }
                                }
                            }
                            // Written back only when entries exist, so a null list of extra data
                            // stays null.
                            if (lpProcessCardSwipeOutputAdditionalData.ToArray().Length > 0)
                            {
                                ProcessCardSwipeResponse[Loop].AdditionalOutputData = lpProcessCardSwipeOutputAdditionalData.ToArray();
                            }
                        }
                    }
                }
            }
            m_MAGNEFLEXCommon.debugMessage("- BLL:FillMaskedDataCardSwipe");

        }

        /// <summary>
        /// Reads one swipe per slot and forwards the device responses to the gateway. Each slot
        /// opens its reader: the SCRA helper for eDynamo, the PPSCRA helper for PPSCRA and mDynamo.
        /// It reads the card, turns device status into a per-slot fault, and closes both helpers
        /// before the next slot. Slots with no device reuse the last read slot's response. Unlike
        /// ProcessEMVSRED, failed reads do not stop the gateway call.
        /// </summary>
        public ProcessCardSwipeResponse[] ProcessCardSwipe(ProcessCardSwipeRequest[] lpRequest)
        {
            m_MAGNEFLEXCommon.debugMessage("+ BLL:ProcessCardSwipe");
            ProcessCardSwipeResponse[] lpProcessCardSwipeResponse = new ProcessCardSwipeResponse[lpRequest.Length];
            RequestCardSwipeRequest[] lpRequestCardSwipeRequest = new RequestCardSwipeRequest[lpRequest.Length];
            RequestCardSwipeResponse[] lpRequestCardSwipeResponse = new RequestCardSwipeResponse[lpRequest.Length];
            try
            {
                bool DeviceOpen = false;
                // True for slots typed neither eDynamo, PPSCRA nor mDynamo; such slots skip the
                // device block and get no open-failure fault.
                bool NoDevice = false;
                // Index of the last slot that reached the read block; no-device slots copy its
                // response when it has no fault.
                int sourceIndex = 0;
                
                // Both helpers start clean, so data from an earlier call on this BLL is not
                // carried into slot 0.
                m_MTPPSCRAHelper.clearAllData();
                m_MTSCRAHelper.clearAllData();

                for (int Loop = 0; Loop < lpRequest.Length; Loop++)
                {
                    try
                    {
                        m_MAGNEFLEXCommon.debugMessage("+ BLL:ProcessCardSwipe:CardSwipeTransactionOutput");
                        lpRequestCardSwipeRequest[Loop] = new RequestCardSwipeRequest();
                        lpRequestCardSwipeResponse[Loop] = new RequestCardSwipeResponse();
                        // The device type is copied into the device request so later code and the
                        // gateway helper can tell the readers apart.
                        lpRequestCardSwipeRequest[Loop].DeviceType = lpRequest[Loop].DeviceType;
                        lpProcessCardSwipeResponse[Loop] = new ProcessCardSwipeResponse();
                        lpProcessCardSwipeResponse[Loop].TransactionOutput = new CardSwipeTransactionOutput();
                        m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessCardSwipe:CardSwipeTransactionOutput");

                        if (lpRequest[Loop].DeviceType == MAGNEFLEXCommon.MTDeviceType.eDynamo)
                        {
                            NoDevice = false;
                            m_MTSCRAHelper.clearAllData();
                            m_MTSCRAHelper.openDevice(lpRequest[Loop].ConnectionType, lpRequest[Loop].DeviceID);
                            DeviceOpen = m_MTSCRAHelper.isDeviceOpened();
                        }
                        else if (lpRequest[Loop].DeviceType == MAGNEFLEXCommon.MTDeviceType.PPSCRA)
                        {                            
                            NoDevice = false;
                            m_MTPPSCRAHelper.clearEMVData();
                            m_MTPPSCRAHelper.openDevice(lpRequest[Loop].DeviceID);
                            DeviceOpen = m_MTPPSCRAHelper.isDeviceOpened();
                        }
                        else if (lpRequest[Loop].DeviceType == MAGNEFLEXCommon.MTDeviceType.mDynamo)
                        {
                            NoDevice = false;
                            m_MTPPSCRAHelper.clearEMVData();
                            m_MTPPSCRAHelper.openDevice(lpRequest[Loop].DeviceID);
                            DeviceOpen = m_MTPPSCRAHelper.isDeviceOpened();
                        }
                        else
                        {
                            NoDevice = true;
                            // A shared object, not a copy: the no-device slot points at the source
                            // slot's response.
                            if (lpRequestCardSwipeResponse[sourceIndex].MAGNEFLEXFaultException == null)
                            {
                                lpRequestCardSwipeResponse[Loop] = lpRequestCardSwipeResponse[sourceIndex];
                            }
                        }
                        if (DeviceOpen == true && NoDevice == false)
                        {
                            m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessCardSwipe:Device Opened");                            
                            
                            // mDynamo readers get a fixed extended command before the swipe. On
                            // failure the slot records "Device Operation Failed" as both code and
                            // message, and the swipe still runs.
                            if (lpRequest[Loop].DeviceType == MAGNEFLEXCommon.MTDeviceType.mDynamo)
                            {
                                RequestSendCommandRequest sendCommandRequest = new RequestSendCommandRequest();
                                try
                                {
                                    sendCommandRequest.DeviceType = lpRequest[Loop].DeviceType;
                                    sendCommandRequest.DeviceID = lpRequest[Loop].DeviceID;
                                    sendCommandRequest.ConnectionType = lpRequest[Loop].ConnectionType;
                                    sendCommandRequest.WaitTime = SENDEXTENDEDCOMMAND_WAITTIME;

                                    
                                    sendCommandRequest.TransactionInput = new SendCommandTransactionInput();
                                    sendCommandRequest.TransactionInput.Data = "050100100";

                                    // Sent through the SCRA helper with CloseDevice false.
                                    m_MTSCRAHelper.RequestSendExtendedCommand(sendCommandRequest, false);
                                }
                                catch (Exception)
                                {
                                    lpProcessCardSwipeResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null,null, "Device Operation Failed","Device Operation Failed",null);
                                }
                            }
                            sourceIndex = Loop;

                            lpRequestCardSwipeRequest[Loop].DeviceID = lpRequest[Loop].DeviceID;
                            int localProcessCardSwipeStatus, localProcessCardSwipeOperationStatus;
                            localProcessCardSwipeStatus = 0;
                            localProcessCardSwipeOperationStatus = 0;
                            try
                            {
                                int localInt = 0;
                                // TryParse's result is ignored, so a missing or bad wait time
                                // becomes 0.
                                Int32.TryParse(PROCESSCARDSWIPE_WAITTIME, out localInt);
                                lpRequestCardSwipeRequest[Loop].WaitTime = localInt;
                                if (lpRequest[Loop].DeviceType == MAGNEFLEXCommon.MTDeviceType.eDynamo)
                                {
                                    m_MTSCRAHelper.clearAllData();
                                    
                                    // eDynamo read, with true as the helper's second argument
                                    // where the PPSCRA read passes false.
                                    lpRequestCardSwipeResponse[Loop] = m_MTSCRAHelper.RequestCardSwipe(lpRequestCardSwipeRequest[Loop], true);

                                        // Read as three two-character status fields, but only the
                                        // first two decide: "000001" passes because track 3 is
                                        // ignored, while "000100" fails. A status shorter than six
                                        // characters is not checked and counts as success.
                                        String trackDecodeStatus = lpRequestCardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput.SCRACardSwipeOutput.CardData.TrackDecodeStatus;
                                        String TTDS = "01";
                                        if (trackDecodeStatus.Length >= 6)
                                        {
                                            String TDS1 = trackDecodeStatus.Substring(0, 2);
                                            TTDS = trackDecodeStatus.Substring(2, 2);
                                            String TDS3 = trackDecodeStatus.Substring(4, 2);
                                            if (TDS1.Equals("00") == false || TTDS.Equals("00") == false)
                                            {
                                                // Both statuses become 1 here. The checks below
                                                // first record "Card Swipe Failed" and then
                                                // overwrite it with "Device Operation Failed", both
                                                // with code "1".
                                                localProcessCardSwipeStatus = 1;
                                                localProcessCardSwipeOperationStatus = 1;
                                                lpRequestCardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput.CardReadError = true;
                                            }
                                        }
                                }
                                else
                                {
                                    // PPSCRA settings default to 0 when missing or non-numeric;
                                    // the field separator is passed through as text, even when
                                    // null.
                                    Int32.TryParse(PROCESSCARDSWIPE_DISPLAYMESSAGE, out localInt);
                                    lpRequestCardSwipeRequest[Loop].PPSCRAParams.DisplayMessage = localInt;
                                    Int32.TryParse(PROCESSCARDSWIPE_TONES, out localInt);
                                    lpRequestCardSwipeRequest[Loop].PPSCRAParams.Tones = localInt;
                                    lpRequestCardSwipeRequest[Loop].PPSCRAParams.FieldSeparator = PROCESSCARDSWIPE_FIELDSEPARATOR;

                                    m_MTPPSCRAHelper.clearAllData();
                                    lpRequestCardSwipeResponse[Loop] = m_MTPPSCRAHelper.RequestCardSwipe(lpRequestCardSwipeRequest[Loop], false);

                                    // Both values come from the PPSCRA card data; any non-zero
                                    // value flags CardReadError. mDynamo slots also take this
                                    // branch.
                                    localProcessCardSwipeStatus = lpRequestCardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput.PPSCRACardSwipeOutput.CardData.CardStatus;
                                    localProcessCardSwipeOperationStatus = lpRequestCardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput.PPSCRACardSwipeOutput.CardData.OperationStatus;

                                    if (localProcessCardSwipeOperationStatus != 0 || localProcessCardSwipeStatus != 0)
                                    {
                                        lpRequestCardSwipeResponse[Loop].TransactionOutput.CardSwipeOutput.CardReadError = true;
                                    }
                                }
                                m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessCardSwipe Operation Status=" + localProcessCardSwipeOperationStatus + ",CardStatus=" + localProcessCardSwipeStatus);

                                // A non-zero card status is reported with the status itself as the
                                // code, for example "3" with "Card Swipe Failed".
                                if (localProcessCardSwipeStatus != 0)
                                {
                                    lpProcessCardSwipeResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(localProcessCardSwipeStatus), "Card Swipe Failed", null);
                                    lpRequestCardSwipeResponse[Loop].MAGNEFLEXFaultException = lpProcessCardSwipeResponse[Loop].MAGNEFLEXFaultException;
                                }
                                // A non-zero operation status overwrites any card-status fault.
                                // For example, a PPSCRA read with CardStatus 3 and OperationStatus
                                // 2 ends as "Device Operation Timeout" with code "2".
                                if (localProcessCardSwipeOperationStatus != 0)
                                {
                                    if (lpRequest[Loop].DeviceType == MAGNEFLEXCommon.MTDeviceType.PPSCRA)
                                    {
                                        // Only PPSCRA maps operation status 2 to a timeout; other
                                        // values, and all non-PPSCRA devices, report "Device
                                        // Operation Failed".
                                        if (localProcessCardSwipeOperationStatus == 2)
                                        {
                                            lpProcessCardSwipeResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null,null,Convert.ToString(localProcessCardSwipeOperationStatus), "Device Operation Timeout", null);
                                            lpRequestCardSwipeResponse[Loop].MAGNEFLEXFaultException = lpProcessCardSwipeResponse[Loop].MAGNEFLEXFaultException;
                                        }
                                        else
                                        {
                                            lpProcessCardSwipeResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null,null,Convert.ToString(localProcessCardSwipeOperationStatus), "Device Operation Failed", null);
                                            lpRequestCardSwipeResponse[Loop].MAGNEFLEXFaultException = lpProcessCardSwipeResponse[Loop].MAGNEFLEXFaultException;
                                        }
                                    }
                                    else
                                    {
                                        lpProcessCardSwipeResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null,null,Convert.ToString(localProcessCardSwipeOperationStatus), "Device Operation Failed", null);
                                        lpRequestCardSwipeResponse[Loop].MAGNEFLEXFaultException = lpProcessCardSwipeResponse[Loop].MAGNEFLEXFaultException;
                                    }
                                }

                            }
                            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException ex)
                            {
                                // Both helpers are cleared and closed, and the fault is stored on
                                // both responses; the loop continues with the next slot.
                                m_MTPPSCRAHelper.clearAllData();
                                m_MTPPSCRAHelper.closeDevice(true);
                                m_MTSCRAHelper.clearAllData();
                                m_MTSCRAHelper.closeDevice(false);
                                lpProcessCardSwipeResponse[Loop].MAGNEFLEXFaultException = ex;
                                lpRequestCardSwipeResponse[Loop].MAGNEFLEXFaultException = ex;
                            }
                            catch (Exception ex)
                            {
                                m_MTPPSCRAHelper.clearAllData();
                                m_MTPPSCRAHelper.closeDevice(true);
                                m_MTSCRAHelper.clearAllData();
                                m_MTSCRAHelper.closeDevice(false);
                                m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessCardSwipe");
                                // Non-fault exceptions become 101 with their message on both
                                // responses.
                                lpProcessCardSwipeResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(101), ex.Message, null);
                                lpRequestCardSwipeResponse[Loop].MAGNEFLEXFaultException = lpProcessCardSwipeResponse[Loop].MAGNEFLEXFaultException;
                            }
                            // Both helpers are closed after every read slot, so each slot opens
                            // its reader afresh.
                            m_MTPPSCRAHelper.closeDevice(true);
                            m_MTSCRAHelper.closeDevice(false);
                        }
                        else
                        {
                            // Both helpers are closed even when nothing was opened; a real open
                            // failure is recorded as 104.
                            m_MTPPSCRAHelper.closeDevice(true);
                            m_MTSCRAHelper.closeDevice(false);
                            if (NoDevice == false && lpRequest[Loop].DeviceType != MAGNEFLEXCommon.MTDeviceType.None)
                            {
                                m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessCardSwipe:Device Open Failed");
                                m_MAGNEFLEXCommon.debugMessage("+ BLL:ProcessCardSwipe:Create Exception");
                                lpProcessCardSwipeResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null,null,Convert.ToString(104), "Device Open Failed", null);
                                lpRequestCardSwipeResponse[Loop].MAGNEFLEXFaultException = lpProcessCardSwipeResponse[Loop].MAGNEFLEXFaultException;
                                m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessCardSwipe:Create Exception");
                            }
                        }
                    }
                    catch (MAGNEFLEXCommon.MAGNEFLEXFaultException ex)
                    {
                        m_MTPPSCRAHelper.clearAllData();
                        m_MTPPSCRAHelper.closeDevice(true);
                        m_MTSCRAHelper.clearAllData();
                        m_MTSCRAHelper.closeDevice(false);
                        m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessCardSwipe");
                        // Only the gateway response receives this fault; the slot's device
                        // response is left as it was.
                        lpProcessCardSwipeResponse[Loop].MAGNEFLEXFaultException = ex;
                    }
                    catch (Exception ex)
                    {
                        m_MTPPSCRAHelper.clearAllData();
                        m_MTPPSCRAHelper.closeDevice(true);
                        m_MTSCRAHelper.clearAllData();
                        m_MTSCRAHelper.closeDevice(false);
                        m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessCardSwipe");
                        lpProcessCardSwipeResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(101), ex.Message, null);
                    }
                }

                // Every slot is forwarded to MPPG, failed ones included, and the returned array
                // replaces the local responses.
                if (ACTIVEPAYMENTSERVICE.Equals("MPPG") == true)
                {
                    m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessCardSwipe: Calling MPPG");
                    lpProcessCardSwipeResponse = m_MPPGHelper.ProcessCardSwipe(lpRequestCardSwipeResponse, lpRequest);
                    m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessCardSwipe: Called MPPG");
                    FillMaskedDataCardSwipe(lpRequest, ref lpProcessCardSwipeResponse, lpRequestCardSwipeResponse, lpRequestCardSwipeResponse.Length);
                }
                else if (ACTIVEPAYMENTSERVICE.Equals("DecryptAndForward") == true)
                {
                    m_MAGNEFLEXCommon.debugMessage("+ BLL:ProcessCardSwipe: Calling DecryptAndForward");
                    // Only slot 0 is forwarded on this path, and FillMaskedDataCardSwipe is
                    // limited to slot 0 to match.
                    lpProcessCardSwipeResponse[0] = m_DecryptForwardHelper.ProcessCardSwipe(lpRequestCardSwipeResponse[0], lpRequest[0]);
                    m_MAGNEFLEXCommon.debugMessage("+ BLL:ProcessCardSwipe: Called DecryptAndForward");
                    FillMaskedDataCardSwipe(lpRequest, ref lpProcessCardSwipeResponse, lpRequestCardSwipeResponse, 1);
                }
                // Devices were already closed per slot, so only helper data is cleared here.
                m_MTPPSCRAHelper.clearAllData();
                m_MTSCRAHelper.clearAllData();
            }
            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException ex)
            {
                m_MTPPSCRAHelper.clearAllData();
                m_MTPPSCRAHelper.closeDevice(true);
                m_MTSCRAHelper.clearAllData();
                m_MTSCRAHelper.closeDevice(false);
                m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessCardSwipe");
                // Devices are closed before the fault is rethrown to the caller.
                throw ex;
            }
            catch (Exception ex)
            {
                m_MTPPSCRAHelper.clearAllData();
                m_MTPPSCRAHelper.closeDevice(true);
                m_MTSCRAHelper.clearAllData();
                m_MTSCRAHelper.closeDevice(false);
                m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessCardSwipe");
                // Non-fault exceptions become 101 with their message and no transaction IDs.
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null,null,Convert.ToString(101),ex.Message,null);
            }
            m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessCardSwipe SUCCESS");
            return lpProcessCardSwipeResponse;
        }

        /// <summary>
        /// Adds masked track data from each manual-entry response to the gateway response's
        /// AdditionalOutputData, keeping existing entries. It works like FillMaskedDataCardSwipe:
        /// eDynamo slots read SCRA masked tracks and other types read PPSCRA Card.Track1 to Track3.
        /// Slots with a fault or without a device TransactionOutput are skipped.
        /// </summary>
        private void FillMaskedDataManualCard(ProcessManualCardRequest[] ProcessManualCardRequest, ref ProcessManualCardResponse[] ProcessManualCardResponse, RequestManualCardResponse[] ManualCardResponse, int Size)
        {
            m_MAGNEFLEXCommon.debugMessage("+ BLL:FillMaskedDataManualCard");
            if (ManualCardResponse != null)
            {
                // Size must not exceed either array; ProcessManualCard passes 1 on the
                // DecryptAndForward path.
                for (int Loop = 0; Loop < Size; Loop++)
                {
                    List<KeyValuePair<string, string>> lpProcessManualCardOutputAdditionalData = null;
                    if (ProcessManualCardResponse[Loop].MAGNEFLEXFaultException == null)
                    {
                        if (ManualCardResponse[Loop].TransactionOutput != null)
                        {                            
                            if (ProcessManualCardResponse[Loop].AdditionalOutputData == null)
                            {
                                lpProcessManualCardOutputAdditionalData = new List<KeyValuePair<string, string>>();
                            }
                            else
                            {
                                lpProcessManualCardOutputAdditionalData = ProcessManualCardResponse[Loop].AdditionalOutputData.ToList();
                            }                            

                            if (ProcessManualCardRequest[Loop].DeviceType == MAGNEFLEXCommon.MTDeviceType.eDynamo)
                            {
                                if (ManualCardResponse[Loop].TransactionOutput.ManualCardOutput != null
                                    && ManualCardResponse[Loop].TransactionOutput.ManualCardOutput.SCRAManualCardOutput != null
                                    && ManualCardResponse[Loop].TransactionOutput.ManualCardOutput.SCRAManualCardOutput.CardData != null)
                                {
                                    if (ManualCardResponse[Loop].TransactionOutput.ManualCardOutput.SCRAManualCardOutput.CardData.Track1Masked != null)
                                    {
                                        lpProcessManualCardOutputAdditionalData.Add(new KeyValuePair<string, string>("Track1 Masked", ManualCardResponse[Loop].TransactionOutput.ManualCardOutput.SCRAManualCardOutput.CardData.Track1Masked));
                                    }
                                    if (ManualCardResponse[Loop].TransactionOutput.ManualCardOutput.SCRAManualCardOutput.CardData.Track2Masked != null)
                                    {
                                        lpProcessManualCardOutputAdditionalData.Add(new KeyValuePair<string, string>("Track2 Masked", ManualCardResponse[Loop].TransactionOutput.ManualCardOutput.SCRAManualCardOutput.CardData.Track2Masked));
                                    }
                                    if (ManualCardResponse[Loop].TransactionOutput.ManualCardOutput.SCRAManualCardOutput.CardData.Track3Masked != null)
                                    {
                                        lpProcessManualCardOutputAdditionalData.Add(new KeyValuePair<string, string>("Track3 Masked", ManualCardResponse[Loop].TransactionOutput.ManualCardOutput.SCRAManualCardOutput.CardData.Track3Masked));
                                    }
                                }
                            }
                            else
                            {
                                // CardData.Card must be set when CardData is present, because Card
                                // itself is not null-checked.
                                if (ManualCardResponse[Loop].TransactionOutput.ManualCardOutput != null
                                    && ManualCardResponse[Loop].TransactionOutput.ManualCardOutput.PPSCRAManualCardOutput != null
                                    && ManualCardResponse[Loop].TransactionOutput.ManualCardOutput.PPSCRAManualCardOutput.CardData != null)
                                {
                                    if (ManualCardResponse[Loop].TransactionOutput.ManualCardOutput.PPSCRAManualCardOutput.CardData.Card.Track1 != null)
                                    {
                                        lpProcessManualCardOutputAdditionalData.Add(new KeyValuePair<string, string>("Track1 Masked", ManualCardResponse[Loop].TransactionOutput.ManualCardOutput.PPSCRAManualCardOutput.CardData.Card.Track1));
                                    }
                                    if (ManualCardResponse[Loop].TransactionOutput.ManualCardOutput.PPSCRAManualCardOutput.CardData.Card.Track2 != null)
                                    {
                                        lpProcessManualCardOutputAdditionalData.Add(new KeyValuePair<string, string>("Track2 Masked", ManualCardResponse[Loop].TransactionOutput.ManualCardOutput.PPSCRAManualCardOutput.CardData.Card.Track2));
                                    }
                                    if (ManualCardResponse[Loop].TransactionOutput.ManualCardOutput.PPSCRAManualCardOutput.CardData.Card.Track3 != null)
                                    {
                                        lpProcessManualCardOutputAdditionalData.Add(new KeyValuePair<string, string>("Track3 Masked", ManualCardResponse[Loop].TransactionOutput.ManualCardOutput.PPSCRAManualCardOutput.CardData.Card.Track3));
                                    }
                                }
                            }
                            // Written back only when there are entries, so a null list of extra
                            // data stays null.
                            if (lpProcessManualCardOutputAdditionalData.ToArray().Length > 0)
                            {
                                ProcessManualCardResponse[Loop].AdditionalOutputData = lpProcessManualCardOutputAdditionalData.ToArray();
                            }
                        }
                    }
                }
            }
            m_MAGNEFLEXCommon.debugMessage("- BLL:FillMaskedDataManualCard");

        }

        /// <summary>
        /// Takes a manually entered card on PPSCRA readers only. eDynamo slots get fault 102
        /// "Function is not supported on this device" without any device access. Every other type,
        /// mDynamo included, counts as no device and copies the last read slot's response. Each
        /// read slot is opened, read and closed in turn, and all slots are then forwarded to the
        /// gateway.
        /// </summary>
        public ProcessManualCardResponse[] ProcessManualCard(ProcessManualCardRequest[] lpRequest)
        {

            m_MAGNEFLEXCommon.debugMessage("+ BLL:ProcessManualCard");
            ProcessManualCardResponse[] lpProcessManualCardResponse = new ProcessManualCardResponse[lpRequest.Length];
            RequestManualCardRequest[] lpRequestManualCardRequest = new RequestManualCardRequest[lpRequest.Length];
            RequestManualCardResponse[] lpRequestManualCardResponse = new RequestManualCardResponse[lpRequest.Length];
            try
            {
                bool DeviceOpen = false;
                bool NoDevice = false;
                int sourceIndex = 0;


                // Only the PPSCRA helper is cleared up front, since it is the only one this method
                // reads through.
                m_MTPPSCRAHelper.clearAllData();


                for (int Loop = 0; Loop < lpRequest.Length; Loop++)
                {
                    try
                    {
                        lpProcessManualCardResponse[Loop] = new ProcessManualCardResponse();
                        lpRequestManualCardRequest[Loop] = new RequestManualCardRequest();
                        lpRequestManualCardResponse[Loop] = new RequestManualCardResponse();
                        lpProcessManualCardResponse[Loop].TransactionOutput = new ManualCardTransactionOutput();

                        if (lpRequest[Loop].DeviceType == MAGNEFLEXCommon.MTDeviceType.eDynamo)
                        {
                            // The fault is set on both responses, and NoDevice keeps the slot away
                            // from the device block.
                            lpProcessManualCardResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null,null,Convert.ToString(102), "Function is not supported on this device", null);
                            lpRequestManualCardResponse[Loop].MAGNEFLEXFaultException = lpProcessManualCardResponse[Loop].MAGNEFLEXFaultException;
                            NoDevice = true;
                        }
                        else if (lpRequest[Loop].DeviceType == MAGNEFLEXCommon.MTDeviceType.PPSCRA)
                        {
                            // Unlike ProcessCardSwipe, which calls clearEMVData before opening,
                            // this path clears all helper data.
                            m_MTPPSCRAHelper.clearAllData();
                            m_MTPPSCRAHelper.openDevice(lpRequest[Loop].DeviceID);
                            DeviceOpen = m_MTPPSCRAHelper.isDeviceOpened();
                            NoDevice = false;
                        }
                        else
                        {
                            NoDevice = true;
                            // A shared object, not a copy, when the source slot has no fault.
                            if (lpRequestManualCardResponse[sourceIndex].MAGNEFLEXFaultException == null)
                            {
                                lpRequestManualCardResponse[Loop] = lpRequestManualCardResponse[sourceIndex];

                            }
                        }
                        // DeviceOpen carries over between slots; eDynamo slots, like slots with
                        // no device, skip this block (NoDevice) and keep their 102.
                        if (DeviceOpen == true && NoDevice == false)
                        {
                            m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessManualCard:Device Opened");
                            
                            lpRequestManualCardRequest[Loop].DeviceID = lpRequest[Loop].DeviceID;
                            sourceIndex = Loop;
                            int localProcessManualCardStatus = 0, localProcessManualCardOperationStatus = 0;

                            try
                            {
                                int localInt = 0;
                                // Wait time and options default to 0 when missing or non-numeric;
                                // the result of TryParse is ignored.
                                Int32.TryParse(PROCESSMANUALCARD_WAITTIME, out localInt);
                                lpRequestManualCardRequest[Loop].WaitTime = localInt;

                                Int32.TryParse(PROCESSMANUALCARD_OPTIONS, out localInt);
                                lpRequestManualCardRequest[Loop].PPSCRAParams.Options = localInt;

                                if (lpRequest[Loop].DeviceType == MAGNEFLEXCommon.MTDeviceType.eDynamo)
                                {
                                    m_MTSCRAHelper.clearAllData();
                                }
                                else
                                {
                                    Int32.TryParse(PROCESSMANUALCARD_TONES, out localInt);
                                    lpRequestManualCardRequest[Loop].PPSCRAParams.Tones = localInt;

                                    m_MTPPSCRAHelper.clearAllData();
                                    // PPSCRA read. Only the PPSCRA card data is inspected, so
                                    // CardData must be present in the helper's response.
                                    lpRequestManualCardResponse[Loop] = m_MTPPSCRAHelper.RequestManualCard(lpRequestManualCardRequest[Loop]);

                                    localProcessManualCardStatus = lpRequestManualCardResponse[Loop].TransactionOutput.ManualCardOutput.PPSCRAManualCardOutput.CardData.CardStatus;
                                    localProcessManualCardOperationStatus = lpRequestManualCardResponse[Loop].TransactionOutput.ManualCardOutput.PPSCRAManualCardOutput.CardData.OperationStatus;
                                }
                                m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessManualCard Operation Status=" + localProcessManualCardOperationStatus + ",CardStatus=" + localProcessManualCardStatus);
                                // Only the operation status creates a fault; the card status is
                                // logged but, unlike in ProcessCardSwipe, not checked.
                                if (localProcessManualCardOperationStatus != 0)
                                {
                                    // Operation status 2 is reported as a timeout and any other
                                    // non-zero value as "Device Operation Failed", with the status
                                    // as the code.
                                    if (localProcessManualCardOperationStatus == 2)
                                    {
                                        lpProcessManualCardResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null,null,Convert.ToString(localProcessManualCardOperationStatus), "Device Operation Timeout", null);
                                        lpRequestManualCardResponse[Loop].MAGNEFLEXFaultException = lpProcessManualCardResponse[Loop].MAGNEFLEXFaultException;
                                    }
                                    else
                                    {
                                        lpProcessManualCardResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null,null,Convert.ToString(localProcessManualCardOperationStatus), "Device Operation Failed", null);
                                        lpRequestManualCardResponse[Loop].MAGNEFLEXFaultException = lpProcessManualCardResponse[Loop].MAGNEFLEXFaultException;
                                    }
                                }
                            }
                            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException ex)
                            {
                                m_MTPPSCRAHelper.clearAllData();
                                m_MTPPSCRAHelper.closeDevice(true);
                                m_MTSCRAHelper.clearAllData();
                                m_MTSCRAHelper.closeDevice(false);
                                // Both helpers are cleared and closed; the fault goes onto both
                                // responses and the loop continues.
                                lpProcessManualCardResponse[Loop].MAGNEFLEXFaultException = ex;
                                lpRequestManualCardResponse[Loop].MAGNEFLEXFaultException = ex;
                            }
                            catch (Exception ex)
                            {
                                m_MTPPSCRAHelper.clearAllData();
                                m_MTPPSCRAHelper.closeDevice(true);
                                m_MTSCRAHelper.clearAllData();
                                m_MTSCRAHelper.closeDevice(false);
                                m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessManualCard");
                                // Only the gateway response receives this 101 fault; the device
                                // response keeps no fault.
                                lpProcessManualCardResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(101), ex.Message, null);
                            }
                            
                            // Both helpers are closed after each read slot.
                            m_MTPPSCRAHelper.closeDevice(true);
                            m_MTSCRAHelper.closeDevice(false);
                        }
                        else
                        {
                            m_MTPPSCRAHelper.closeDevice(true);
                            m_MTSCRAHelper.closeDevice(false);
                            // A PPSCRA reader that did not open is recorded as code 104 "Device
                            // Open Failed".
                            if (NoDevice == false && lpRequest[Loop].DeviceType != MAGNEFLEXCommon.MTDeviceType.None)
                            {
                                m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessManualCard:Device Open Failed");

                                lpProcessManualCardResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(104), "Device Open Failed", null);
                                lpRequestManualCardResponse[Loop].MAGNEFLEXFaultException = lpProcessManualCardResponse[Loop].MAGNEFLEXFaultException;
                            }
                        }
                    }
                    catch (MAGNEFLEXCommon.MAGNEFLEXFaultException ex)
                    {
                        m_MTPPSCRAHelper.clearAllData();
                        m_MTPPSCRAHelper.closeDevice(true);
                        m_MTSCRAHelper.clearAllData();
                        m_MTSCRAHelper.closeDevice(false);
                        m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessManualCard");
                        // Only the gateway response receives this fault; the slot's device
                        // response is left as it was.
                        lpProcessManualCardResponse[Loop].MAGNEFLEXFaultException = ex;
                    }
                    catch (Exception ex)
                    {
                        m_MTPPSCRAHelper.clearAllData();
                        m_MTPPSCRAHelper.closeDevice(true);
                        m_MTSCRAHelper.clearAllData();
                        m_MTSCRAHelper.closeDevice(false);
                        m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessManualCard");
                        lpProcessManualCardResponse[Loop].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(101), ex.Message, null);
                    }
                }
                if (ACTIVEPAYMENTSERVICE.Equals("MPPG") == true)
                {
                    m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessManualCard: Calling MPPG");
                    // Every slot is forwarded, faulted ones included, and the returned array
                    // replaces the local responses.
                    lpProcessManualCardResponse = m_MPPGHelper.ProcessManualCard(lpRequestManualCardResponse, lpRequest);
                    m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessManualCard: Called MPPG");

                    FillMaskedDataManualCard(lpRequest, ref lpProcessManualCardResponse, lpRequestManualCardResponse, lpRequestManualCardResponse.Length);
                }
                else if (ACTIVEPAYMENTSERVICE.Equals("DecryptAndForward") == true)
                {
                    m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessManualCard: Calling DecryptAndForward");
                    // Only slot 0 is forwarded on this path, and the masked-data step is limited
                    // to slot 0.
                    lpProcessManualCardResponse[0] = m_DecryptForwardHelper.ProcessManualCard(lpRequestManualCardResponse[0], lpRequest[0]);
                    m_MAGNEFLEXCommon.debugMessage(": BLL:ProcessManualCard: Called DecryptAndForward");
                    FillMaskedDataManualCard(lpRequest, ref lpProcessManualCardResponse, lpRequestManualCardResponse, 1);

                }
                m_MTPPSCRAHelper.clearAllData();
            }
            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException ex)
            {
                m_MTPPSCRAHelper.clearAllData();
                m_MTPPSCRAHelper.closeDevice(true);
                m_MTSCRAHelper.clearAllData();
                m_MTSCRAHelper.closeDevice(false);
                m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessManualCard");
                // Devices are closed before the fault is rethrown to the caller.
                throw ex;
            }
            catch (Exception ex)
            {
                m_MTPPSCRAHelper.clearAllData();
                m_MTPPSCRAHelper.closeDevice(true);
                m_MTSCRAHelper.clearAllData();
                m_MTSCRAHelper.closeDevice(false);
                m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessManualCard");
                // Non-fault exceptions become 101 with their message and no transaction IDs.
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(101), ex.Message, null);
            }
            m_MAGNEFLEXCommon.debugMessage("- BLL:ProcessManualCard SUCCESS");
            return lpProcessManualCardResponse;
        }


        /// <summary>
        /// For eDynamo, only GET requests are accepted; they run through the SCRA helper after a
        /// clear and open, and other request types fail with 101. Every other device type goes to
        /// the PPSCRA helper with no request-type check. Faults leave as
        /// FaultException&lt;MAGNEFLEXException&gt;, keeping the internal fault's code, transaction
        /// IDs, additional data and timestamp.
        /// </summary>
        public RequestEMVTagsResponse RequestEMVTags(RequestEMVTagsRequest RequestEMVTagsRequest)
        {

            m_MAGNEFLEXCommon.debugMessage("+ BLL:RequestEMVTags");
            RequestEMVTagsResponse lpResponse = new RequestEMVTagsResponse();
            try
            {

                if (RequestEMVTagsRequest.DeviceType == MAGNEFLEXCommon.MTDeviceType.eDynamo)
                {
                    if (RequestEMVTagsRequest.TransactionInput.RequestType == RequestType.GET)
                    {
                        m_MTSCRAHelper.clearAllData();
                        m_MTSCRAHelper.openDevice(RequestEMVTagsRequest.ConnectionType, RequestEMVTagsRequest.DeviceID);
                        lpResponse = m_MTSCRAHelper.RequestEMVTags(RequestEMVTagsRequest);
                    }
                    else
                    {
                        m_MAGNEFLEXCommon.debugMessage("- BLL:RequestEMVTags");
                        // Caught by the internal-fault handler below, so it reaches the client as
                        // a WCF fault with code 101.
                        throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null,null,Convert.ToString(101), "Command not supported for this device type", null);
                    }
                }
                else
                {
                    m_MTPPSCRAHelper.clearEMVData();
                    m_MTPPSCRAHelper.openDevice(RequestEMVTagsRequest.DeviceID);
                    lpResponse = m_MTPPSCRAHelper.RequestEMVTags(RequestEMVTagsRequest);
                }
            }
            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException ex)
            {
                // The client receives the internal fault's transaction IDs and timestamp as well
                // as its message and code.
                MAGNEFLEXException lpMAGNEFLEXException = new MAGNEFLEXException();
                lpMAGNEFLEXException.AdditionalData = ex.AdditionalData;
                lpMAGNEFLEXException.MagTranID = ex.MagTranID;
                lpMAGNEFLEXException.CustomerTransactionID = ex.CustomerTransactionID;
                lpMAGNEFLEXException.TransactionUTCTimestamp = ex.TransactionUTCTimestamp;
                m_MAGNEFLEXCommon.debugMessage("- BLL:RequestEMVTags");
                throw new FaultException<MAGNEFLEXException>(lpMAGNEFLEXException, ex.Message, ex.Code);
            }
            catch (FaultException ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- BLL:RequestEMVTags");
                // Other WCF faults keep only their message, under code 101.
                throw new FaultException<MAGNEFLEXException>(new MAGNEFLEXException(), ex.Message, new FaultCode(Convert.ToString(101)));
            }
            catch (Exception ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- BLL:RequestEMVTags");
                throw new FaultException<MAGNEFLEXException>(new MAGNEFLEXException(), ex.Message, new FaultCode(Convert.ToString(101)));
            }
            m_MAGNEFLEXCommon.debugMessage("- BLL:RequestEMVTags");
            return lpResponse;
        }

        /// <summary>
        /// For eDynamo, NORMAL commands go to RequestSendCommand and any other command type to
        /// RequestSendExtendedCommand, with CloseDevice passed through. Other devices accept NORMAL
        /// commands only and fail anything else with 101. It opens no device itself; ProcessEMVSRED
        /// calls it after opening the SCRA reader. Every failure leaves as
        /// FaultException&lt;MAGNEFLEXException&gt;.
        /// </summary>
        public RequestSendCommandResponse RequestSendCommand(RequestSendCommandRequest RequestSendCommandRequest, bool CloseDevice)
        {
            m_MAGNEFLEXCommon.debugMessage("+ BLL:RequestSendCommand");
            RequestSendCommandResponse lpResponse = new RequestSendCommandResponse();
            try
            {
                if(RequestSendCommandRequest.DeviceType == MAGNEFLEXCommon.MTDeviceType.eDynamo)
                {
                    if(RequestSendCommandRequest.CommandType == MAGNEFLEXCommon.CommandType.NORMAL)
                    {
                        lpResponse = m_MTSCRAHelper.RequestSendCommand(RequestSendCommandRequest);
                    }
                    else
                    {
                        lpResponse = m_MTSCRAHelper.RequestSendExtendedCommand(RequestSendCommandRequest, CloseDevice);
                    }
                }
                else
                {
                    if (RequestSendCommandRequest.CommandType == MAGNEFLEXCommon.CommandType.NORMAL)
                    {
                        lpResponse = m_MTPPSCRAHelper.RequestSendCommand(RequestSendCommandRequest);
                    }                   
                    else
                    {
                        m_MAGNEFLEXCommon.debugMessage("- BLL:RequestSendCommand");
                        // Caught by the internal-fault handler below and returned to the client as
                        // a WCF fault with code 101.
                        throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null,null,Convert.ToString(101), "Command not supported for this device type", null);
                    }
                }
            }
            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- BLL:RequestSendCommand");
                // Conversion to the wire fault copies additional data, both transaction IDs and
                // the timestamp, and keeps the original message and code.
                throw new FaultException<MAGNEFLEXException>(new MAGNEFLEXException { AdditionalData = ex.AdditionalData, MagTranID = ex.MagTranID, CustomerTransactionID = ex.CustomerTransactionID, TransactionUTCTimestamp = ex.TransactionUTCTimestamp }, ex.Message, ex.Code);
            }
            catch (FaultException ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- BLL:RequestSendCommand");
                // WCF faults from the helpers lose their code and detail; only their message
                // survives, under 101.
                throw new FaultException<MAGNEFLEXException>(new MAGNEFLEXException(), ex.Message, new FaultCode(Convert.ToString(101)));
            }
            catch (Exception ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- BLL:RequestSendCommand");
                throw new FaultException<MAGNEFLEXException>(new MAGNEFLEXException(), ex.Message, new FaultCode(Convert.ToString(101)));
            }
            m_MAGNEFLEXCommon.debugMessage("- BLL:RequestSendCommand");
            return lpResponse;
        }  
    }
}

/*
 * Wraps one MTPPSCRANET.MTPPSCRA reader object behind blocking request methods. Each request
 * clears the cached results, starts an asynchronous device call, then blocks on a manual-reset
 * EventWaitHandle until the matching library event handler fills a shared field and sets that
 * handle, or until a timeout in seconds runs out. openDevice wires the handlers to the library
 * events. RequestSignature and RequestSendCommand open the device themselves; the swipe, smart
 * card, EMV tag, acquirer response and manual card requests need it open already. Results pass
 * from handler to caller through instance fields, and failures surface as MAGNEFLEXFaultException
 * carrying a numeric code string.
 */
using System;
using System.Threading;
using FENLAFEN;
using MTPPSCRANET;
using NSMTEMVTLVParser;
using System.Configuration;
namespace MAGNEFLEX.Core
{
    /// <summary>
    /// All requests on one instance share one device object, one set of result buffers and five
    /// wait handles. A second request started while another is still waiting would clear the same
    /// buffers and replace the same handle the first one is blocked on. Most request paths end by
    /// closing the device, so the caller opens it again before the next request that needs it.
    /// </summary>
    class MTPPSCRAHelper
    {
        #region NESTED CLASSES REGION

        private class PowerUpICCCompleteEventArgs : EventArgs
        {
            internal PowerUpICCCompleteEventArgs(byte opsts, byte cardsts, byte[] data)
            {

            }
        }

        /// <summary>
        /// Each error value has its own bit (0x02, 0x04, 0x08, 0x10), so one status byte can carry
        /// several at once. For example, 0x06 flags both track 1 and track 2, and 0 means no bit is
        /// set. getMTPPSCRACardStatusMessage reports any non-zero value as a read error.
        /// </summary>
        public enum CardStatus : byte
        {
            OK = 0,
            Track1Error = 0x02,    /* start sentinel or end sentinal error */
            Track2Error = 0x04,    /* start sentinel or end sentinal error */
            Track3Error = 0x08,    /* start sentinel or end sentinal error */
            ICCError = 0x10    /* fallback case */
        };

        /// <summary>
        /// SysErr, NotAuth and Tamper are single bits (0x80, 0x40, 0x10). PINKey (0x03) and MSRKey
        /// (0x0C) each cover two adjacent bits, bits 0–1 and bits 2–3, so neither is a single-bit
        /// flag.
        /// </summary>
        public enum DeviceState : byte
        {
            SysErr = 0x80,
            NotAuth = 0x40,
            Tamper = 0x10,
            PINKey = 0x03,
            MSRKey = 0x0C
        };

        /// <summary>
        /// Values 0x00 to 0x05 are the same numbers getMTPPSCRAOperationStatusMessage turns into
        /// text. The error codes sit in a separate range starting at 0x80.
        /// </summary>
        public enum DeviceStatus : byte
        {
            OK = 0x00,
            UserCancel = 0x01,// <result>user cancel</result>
            Timeout = 0x02,//<result>time out</result>
            HostCancel = 0x03,// 	<result>host cancel</result>
            VerifyFail = 0x04,//<result>verify fail</result>
            KBSecurity = 0x05,// <result>keypad security error</result>
            SecurityError = 0x80,// <result>security error</result>
            NotIdleError = 0x81,//<result>Not idle error</result> // for internal use by MSR teller function only.
            DataError = 0x82,// <result>data error</result>  for internal use by MSR teller function only. // PAN length error or invalid entry.
            LengthEror = 0x83,//<result>length error</result>
            PANExistsError = 0x84// <result>Pan Exists </result>// if a previous transaction is running
        };

        #endregion

        #region Declarations

        //MAGNEFLEX Version 3.0.4 Modification[2]. Keep one card swipe event init outside (in the parent class MTPPSCRA).
        protected MTPPSCRANET.MTPPSCRA m_MTPPSCRA = new MTPPSCRANET.MTPPSCRA();
        //END MAGNEFLEX Version 3.0.4 Modification[2].
        
        private EventWaitHandle m_HandleSignatureWaitComplete;

        /// <summary>
        /// Set by evCardSwipeComplete. RequestCardSwipe and RequestManualCard wait on it, since the
        /// library reports both keyed and swiped cards through the same handler.
        /// </summary>
        private EventWaitHandle m_HandleCardDataWaitComplete;

        /// <summary>
        /// Set by both evEMVDataComplete (ARQC stage) and evEMVTransactionComplete (batch stage).
        /// RequestSmartCard and SendAcquirerResponse both wait on it, so whichever of those events
        /// arrives first ends the current wait.
        /// </summary>
        private EventWaitHandle m_HandleSmartCardWaitComplete;

        /// <summary>
        /// Set by evDataReady. Only the SET branch of RequestSendCommand waits on it.
        /// </summary>
        private EventWaitHandle m_HandleSendCommandWaitComplete;

        /// <summary>
        /// Set by evEMVTagsComplete. RequestEMVTags waits on it for GET requests and for SET
        /// operations other than delete and erase-all.
        /// </summary>
        private EventWaitHandle m_HandleSetEMVTagWaitComplete;

        private MAGNEFLEXHelper m_MAGNEFLEXHelper = new MAGNEFLEXHelper();

        private MAGNEFLEXCommon.MAGNEFLEXState m_MAGNEFLEXState;


        /// <summary>
        /// Swipe and keyed-entry result buffer that evCardSwipeComplete fills. RequestCardSwipe
        /// hands this object to the caller. When the caller asks for clearing, the field is pointed
        /// at a new object rather than emptied, so the response keeps its data.
        /// </summary>
        private MAGNEFLEXCommon.MTPPSCRACardData m_CardData = new MAGNEFLEXCommon.MTPPSCRACardData();

       
        /// <summary>
        /// EMV result buffer. evEMVDataComplete writes the ARQC stage into it and
        /// evEMVTransactionComplete writes the batch stage. clearEMVData resets it field by field
        /// to its no-result markers.
        /// </summary>
        private BLL.SmartCardTransactionOutput m_SmartCardTransactionOutput = new BLL.SmartCardTransactionOutput();

        /// <summary>
        /// Holds the hex text and operation status of the last EMV tag reply. evEMVTagsComplete
        /// writes it, and RequestEMVTags reads EMVTagData after its wait ends.
        /// </summary>
        private MAGNEFLEXCommon.MTPPSCRAEMVTagInfo m_EMVTagInfo = new MAGNEFLEXCommon.MTPPSCRAEMVTagInfo();

        /// <summary>
        /// Hex reply of the last SET special command. evDataReady stores it only when the text
        /// starts with "01". clearCommandData resets it to empty, which is what a caller sees if
        /// the wait ends without a stored reply.
        /// </summary>
        public string m_DeviceResponseData = string.Empty;

        /// <summary>
        /// Status and raw bytes from evSignatureCaptureComplete, copied into the RequestSignature
        /// response. clearAllData does not reset this field, so the last signature stays here after
        /// the request ends.
        /// </summary>
        public MAGNEFLEXCommon.MTPPSCRASignatureInfo m_SignatureData = new MAGNEFLEXCommon.MTPPSCRASignatureInfo();

        private MPPGHelper m_MPPGHelper = new MPPGHelper();

        private MAGNEFLEXCommon m_MAGNEFLEXCommon = new MAGNEFLEXCommon();

        /// <summary>
        /// Read once, when the instance's fields are initialised. It is null when the key is absent
        /// from the app settings; int.TryParse then returns false and each request falls back to
        /// DEFAULT_DEVICE_THREADWAITTIMEOUT.
        /// </summary>
        private  string DEVICE_THREADWAITTIMEOUT =  ConfigurationManager.AppSettings["DEVICE_THREADWAITTIMEOUT"];
        /// <summary>
        /// Extra seconds added to a request's own wait time before the host stops waiting. With the
        /// default, a 30-second device request is waited on for 35 seconds.
        /// </summary>
        private  int DEFAULT_DEVICE_THREADWAITTIMEOUT = 5;

        #endregion



        #region METHODS

        /// <summary>
        /// Creates all five handles unsignaled in manual-reset mode, so a handle stays set once
        /// set. For that reason each request swaps in a fresh handle before it starts, so that a
        /// signal left over from an earlier request does not end the new wait at once. The device
        /// itself is not opened here.
        /// </summary>
        public MTPPSCRAHelper()
        {
            m_MAGNEFLEXCommon.debugMessage("MTPPSCRAHelper");
            //Release
            m_HandleCardDataWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);
            m_HandleSignatureWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);
            m_HandleSendCommandWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);
            m_HandleSetEMVTagWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);
            m_HandleSmartCardWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);

            //MAGNEFLEX Version 3.0.4 Modification[2]. 
            //This API has to be called to staisfy the MTPPSCRANET.DLL version used
            m_MTPPSCRA.getDeviceList();
            //END MAGNEFLEX Version 3.0.4 Modification[2].
        }



        /// <summary>
        /// Sends the acquirer response bytes to the reader, then blocks until the smart card handle
        /// is set, normally by evEMVTransactionComplete with the batch data. lpTimeout is in
        /// seconds and no configured margin is added, so 20 becomes a 20000 ms wait. The returned
        /// response carries the shared EMV output. A null array skips both the device call and the
        /// wait, and returns that output as it stands. Failure paths clear the EMV data before
        /// throwing.
        /// </summary>
        public BLL.RequestSmartCardResponse SendAcquirerResponse(byte[] lpAryARPC, int lpTimeout)
        {
            
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:SendAcquirerResponse");

            int iResult = -1;

            BLL.RequestSmartCardResponse response = new BLL.RequestSmartCardResponse();

            response.TransactionOutput = m_SmartCardTransactionOutput;

            try
            {
                if (m_MTPPSCRA.isDeviceOpened())
                {
                    try
                    {
                        //Release
                        if (lpAryARPC != null)
                        {
                            // A fresh unsignaled handle. The ARQC event from RequestSmartCard set
                            // the previous one, and without this swap the wait below would end
                            // immediately.
                            m_HandleSmartCardWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);
                            
                            m_MAGNEFLEXCommon.debugMessage("+  MTPPSCRAHelper:SendAcquirerResponse:AcquirerResponse 1");
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:SendAcquirerResponse:AcquirerResponse:Length:" + lpAryARPC.Length);
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:SendAcquirerResponse:AcquirerResponse:" + m_MAGNEFLEXHelper.byteToHex(lpAryARPC));

                            // The return code is kept but only examined after the wait. A failed
                            // send is therefore reported only once the event arrives or the
                            // timeout expires.
                            iResult = m_MTPPSCRA.sendAcquirerResponse(lpAryARPC, lpAryARPC.Length);
                            
                            m_MAGNEFLEXCommon.debugMessage("-  MTPPSCRAHelper:SendAcquirerResponse:AcquirerResponse 1");
                            

                            m_MAGNEFLEXCommon.debugMessage("-  MTPPSCRAHelper:SendAcquirerResponse:WaitTime:" + lpTimeout);

                            // WaitOne takes milliseconds, hence the multiplication by 1000. It
                            // returns true when a handler, or a disconnect event, set the handle
                            // within that time.
                            if (m_HandleSmartCardWaitComplete.WaitOne(((lpTimeout) * 1000)))
                            {
                                // Even when the event did arrive, a non-zero send result fails
                                // with code 101 and puts the numeric result in the message.
                                if (iResult != 0)
                                {
                                    m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:SendAcquirerResponse:tResult" + iResult);
                                    m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:SendAcquirerResponse:Timeout");
                                    throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(101), "Device Operation Failed:ResultCode:" + iResult, null);
                                }
                            }
                            else
                            {
                                // On timeout the EMV output is reset before throwing, so a later
                                // reader of the shared output does not see this transaction's ARQC
                                // or batch.
                                clearEMVData();
                                m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:SendAcquirerResponse:Timeout");
                                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(101), "Device Operation Timeout:Send Acquirer Response", null);
                            }
                        }
                        else
                        {
                            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:SendAcquirerResponse:ARPC NULL");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Faults thrown in the block above pass through here first. They then
                        // reach the outer MAGNEFLEXFaultException catch, which clears again and
                        // rethrows them unchanged.
                        clearEMVData();
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:SendAcquirerResponse");
                        throw ex;
                    }
                }
                else
                {
                    // Device not open gives code 104. This method only checks the device state; it
                    // never opens or closes the device.
                    clearEMVData();
                    m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:SendAcquirerResponse");
                    throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(104), "Device Open Failed", null);
                }
            }
            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException ex)
            {
                clearEMVData();
                m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:SendAcquirerResponse");
                throw ex;
            }
            catch (Exception ex)
            {
                // Any other exception is wrapped as code 101 with the original message. This catch
                // does not reset the EMV data.
                m_MAGNEFLEXCommon.debugMessage("-MTPPSCRAHelper: SendAcquirerResponse");
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(101), ex.Message, null);

            }

            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:SendAcquirerResponse");
            return response;
        }

        /// <summary>
        /// Returns the shared EMV output field as it currently stands.
        /// </summary>
        private BLL.SmartCardTransactionOutput getSmartCardTransactionOutput()
        {
            return m_SmartCardTransactionOutput;
        }

        public Boolean isDeviceOpened()
        {
            return m_MTPPSCRA.isDeviceOpened();
        }

        /// <summary>
        /// Asks the open reader for a card swipe and blocks until evCardSwipeComplete fills
        /// m_CardData. It then copies the card's serial number, KSN, MagnePrint and encrypted
        /// tracks into the response and closes the device, ending the session. A device that is not
        /// open gives code 104 and a timeout gives 103. The device is closed on success and on
        /// failure alike. lpbClearData decides whether the helper drops its buffer after the
        /// response has taken it.
        /// </summary>
        public BLL.RequestCardSwipeResponse RequestCardSwipe(BLL.RequestCardSwipeRequest lpRequest, bool lpbClearData)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:RequestCardSwipe");

            BLL.RequestCardSwipeResponse response = new BLL.RequestCardSwipeResponse();

            // The nested output objects are built up front, so each level of the response exists
            // before any device work starts.
            response.TransactionOutput = new BLL.CardRequestTransactionOutput();
            response.TransactionOutput.CardSwipeOutput = new DeviceCardSwipeOutput();
            response.TransactionOutput.CardSwipeOutput.PPSCRACardSwipeOutput = new PPSCRACardSwipeOutput();
            response.TransactionOutput.CardSwipeOutput.PPSCRACardSwipeOutput.CardData = new MAGNEFLEXCommon.MTPPSCRACardData();
            try
            {
                if (m_MTPPSCRA.isDeviceOpened())
                {
                    // Clears before the request, so a card left from an earlier swipe is not
                    // returned if the event does not refill the buffer.
                    clearAllData();

                    //Release
                    m_HandleCardDataWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);
                    // Only starts the request. The result comes back later through
                    // onCardRequestComplete, which openDevice wired to evCardSwipeComplete.
                    m_MTPPSCRA.requestCard(lpRequest.WaitTime, lpRequest.PPSCRAParams.DisplayMessage, lpRequest.PPSCRAParams.Tones, lpRequest.PPSCRAParams.FieldSeparator);

                    int iWaitTime = 0;
                    // The margin is the configured value when DEVICE_THREADWAITTIMEOUT parses as
                    // an integer, otherwise 5 seconds. A setting of "10" gives 10, while a missing
                    // key or "ten" gives 5.
                    int threadWaitTimeout= DEFAULT_DEVICE_THREADWAITTIMEOUT;
                    if (int.TryParse(DEVICE_THREADWAITTIMEOUT, out iWaitTime))
                    {
                        threadWaitTimeout = iWaitTime;
                    }

                    // The wait is WaitTime plus the margin, in milliseconds. WaitTime 30 with the
                    // default margin gives (30 + 5) * 1000 = 35000 ms, so the host keeps waiting 5
                    // seconds past the time passed to the device.
                    if (m_HandleCardDataWaitComplete.WaitOne((lpRequest.WaitTime + threadWaitTimeout) * 1000))
                    {
                        // The response takes m_CardData itself. The next lines copy CardStatus and
                        // OperationStatus out of the nested Card onto that same CardData object.
                        response.TransactionOutput.CardSwipeOutput.PPSCRACardSwipeOutput.CardData = m_CardData;
                        response.TransactionOutput.CardSwipeOutput.PPSCRACardSwipeOutput.CardData.Card = m_CardData.Card;
                        response.TransactionOutput.CardSwipeOutput.PPSCRACardSwipeOutput.CardData.CardData = m_CardData.CardData;
                        response.TransactionOutput.CardSwipeOutput.PPSCRACardSwipeOutput.CardData.CardStatus = m_CardData.Card.CardStatus;
                        response.TransactionOutput.CardSwipeOutput.PPSCRACardSwipeOutput.CardData.CardType = m_CardData.CardType;
                        response.TransactionOutput.CardSwipeOutput.PPSCRACardSwipeOutput.CardData.OperationStatus = m_CardData.Card.CardOperationStatus;
                        // The flat swipe fields mirror the Card properties: the serial number, the
                        // KSN, the encrypted MagnePrint with its status, and the three encrypted
                        // tracks.
                        response.TransactionOutput.CardSwipeOutput.DeviceSN = m_CardData.Card.SerialNumber;
                        response.TransactionOutput.CardSwipeOutput.KSN = m_CardData.Card.KSN;
                        response.TransactionOutput.CardSwipeOutput.MagnePrint = m_CardData.Card.EncMP;
                        response.TransactionOutput.CardSwipeOutput.MagnePrintStatus = m_CardData.Card.MPSTS;
                        response.TransactionOutput.CardSwipeOutput.Track1 = m_CardData.Card.EncTrack1;
                        response.TransactionOutput.CardSwipeOutput.Track2 = m_CardData.Card.EncTrack2;
                        response.TransactionOutput.CardSwipeOutput.Track3 = m_CardData.Card.EncTrack3;


                        // The device is closed on success too, and this happens before
                        // lpbClearData is looked at.
                        closeDevice(true);



                    }
                    else
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestCardSwipe:Timeout");
                        // On the timeout path the buffers are cleared and the device closed, then
                        // code 103 is thrown. The catch below clears and closes once more, and
                        // closeDevice returns early once the device is already closed.
                        clearAllData();
                        closeDevice(true);
                        throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(103), "Device Operation Timeout", null);

                    }
                }
                else
                {
                    m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestCardSwipe:Device Open Failed");
                    clearAllData();
                    closeDevice(true);
                    throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(104), "Device Open Failed", null);
                }
                
                if (lpbClearData == true)
                {
                    // The response keeps this swipe's card data; the helper starts a new buffer.
                    m_CardData = new MAGNEFLEXCommon.MTPPSCRACardData();
                    // Runs only on success. clearAllData now acts on the new empty buffer and on
                    // the EMV, tag and command fields, while the response keeps the old buffer.
                    clearAllData();
                }
            }
            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException ex)
            {
                // Every fault, including those thrown above, ends with cleared buffers and a
                // closed device before it is rethrown. The next catch wraps non-fault exceptions
                // as code 101 with the original message.
                m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestCardSwipe:Exception:" + ex.Message);
                clearAllData();
                closeDevice(true);
                throw ex;
            }
            catch (Exception ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestCardSwipe:Exception:" + ex.Message);
                clearAllData();
                closeDevice(true);
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(101), ex.Message, null);

            }
            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestCardSwipe");
            return response;
        }

        /// <summary>
        /// Starts an EMV chip transaction on the open reader and blocks until the smart card handle
        /// is set. evEMVDataComplete sets it when the ARQC arrives and evEMVTransactionComplete
        /// sets it when the batch arrives, so the response holds whichever came first; DataType
        /// tells which. Amount and cashback arrive as strings with an optional decimal point.
        /// Unlike the swipe path, this method does not close the device on any path.
        /// </summary>
        public BLL.RequestSmartCardResponse RequestSmartCard(BLL.RequestSmartCardRequest lpRequest, bool QwickChipMode)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:RequestSmartCard:QwickChipMode=" + (QwickChipMode  ? "true":"false"));

            BLL.RequestSmartCardResponse response = new BLL.RequestSmartCardResponse();

            
            try
            {
                // Clears before the device check, so even a failure with code 104 leaves the
                // buffers empty.
                clearAllData();
                if (m_MTPPSCRA.isDeviceOpened())
                {
                    //Release
                    m_HandleSmartCardWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);
                    // Six-byte buffers for the amount and the cashback. Both start all zero, and
                    // stringTo6Bytes fills them.
                    byte[] aTransAmount = new byte[6];
                    byte[] aTransCash = new byte[6];

                    int iWaitTime = 0;
                    int threadWaitTimeout = DEFAULT_DEVICE_THREADWAITTIMEOUT;
                    if (int.TryParse(DEVICE_THREADWAITTIMEOUT, out iWaitTime))
                    {
                        threadWaitTimeout = iWaitTime;
                    }

                    try
                    {
                        //Release
                        lpRequest.Amount = lpRequest.Amount.Replace(".", "");

                        // A false return from the converter fails with code 105; the cashback
                        // check below fails the same way with code 106.
                        if (m_MAGNEFLEXHelper.stringTo6Bytes(0x00, lpRequest.Amount, ref aTransAmount) == false)
                        {
                            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestSmartCard");
                            throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(105), "Invalid Amount", null);
                        }

                        //Release
                        lpRequest.CashBack = lpRequest.CashBack.Replace(".","");

                        if (m_MAGNEFLEXHelper.stringTo6Bytes(0x00, lpRequest.CashBack, ref aTransCash) == false)
                        {
                            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestSmartCard");
                            throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(106), "Invalid Cashback", null);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Rethrows everything unchanged. The outer catches then pass faults
                        // through and wrap other exceptions as code 101.
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestSmartCard");
                        throw ex;
                    }
                    // Twenty-nine additional request bytes, all zero except index 15, which is set
                    // to 1 when QwickChipMode is on.
                    byte[] addntReqData = new byte[29];

                    if (QwickChipMode)
                    {
                        addntReqData[15] = 1;
                    }

                    // Both ConfirmationWaitTime and PINEntryWaitTime go to the device, but only
                    // ConfirmationWaitTime plus the margin bounds the host wait below.
                    m_MTPPSCRA.requestSmartCard(lpRequest.CardType,
                                            lpRequest.PPSCRAParams.ConfirmationWaitTime,
                                            lpRequest.PPSCRAParams.PINEntryWaitTime,
                                            lpRequest.PPSCRAParams.Tones,
                                            lpRequest.Options,
                                            aTransAmount,
                                            lpRequest.TransactionType,
                                            aTransCash,
                                            addntReqData
                                );

                   

                    // ConfirmationWaitTime 60 with a margin of 5 gives a 65000 ms wait. Only a
                    // signaled wait attaches the shared EMV output to the response; a timeout
                    // throws code 103.
                    if (m_HandleSmartCardWaitComplete.WaitOne((lpRequest.PPSCRAParams.ConfirmationWaitTime + threadWaitTimeout) * 1000))
                    {
                        response.TransactionOutput = m_SmartCardTransactionOutput;
                       
                    }
                    else
                    {

                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestSmartCard");
                        throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(103), "Device Operation Timeout", null);
                    }
                }
                else
                {
                    m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestSmartCard");

                    throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(104), "Device Open Failed", null);
                }
            }

            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestSmartCard");
                throw ex;
            }

            catch (Exception ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestSmartCard");
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(101), ex.Message, null);
            }
            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestSmartCard");
            return response;
        }

        /// <summary>
        /// Opens the named device itself, requests a signature and blocks until
        /// evSignatureCaptureComplete stores the status and raw signature bytes, which are then
        /// copied into the response. The device is closed on every path. A timeout gives code 103
        /// and a device that did not open gives 104. Buffers are cleared on success as well as on
        /// failure; the response keeps the signature because clearAllData does not touch
        /// m_SignatureData.
        /// </summary>
        public RequestSignatureResponse RequestSignature(RequestSignatureRequest lpRequest)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:RequestSignature");

            RequestSignatureResponse response = new RequestSignatureResponse();
            response.TransactionOutput = new RequestSignatureTransactionOutput();
            try
            {
                // openDevice also ends any open session and attaches the event handlers before the
                // request is sent.
                this.openDevice(lpRequest.DeviceID);

                if (m_MTPPSCRA.isDeviceOpened())
                {
                    clearAllData();

                    //Release
                    m_HandleSignatureWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);

                    int iWaitTime = 0;
                    int threadWaitTimeout = DEFAULT_DEVICE_THREADWAITTIMEOUT;
                    if (int.TryParse(DEVICE_THREADWAITTIMEOUT, out iWaitTime))
                    {
                        threadWaitTimeout = iWaitTime;
                    }


                    
                    m_MTPPSCRA.requestSignature(lpRequest.WaitTime, lpRequest.TransactionInput.Tones, lpRequest.TransactionInput.Options);

                    // WaitTime 45 with a configured margin of 10 gives a 55000 ms wait.
                    if (m_HandleSignatureWaitComplete.WaitOne((lpRequest.WaitTime + threadWaitTimeout) * 1000))
                    {
                        response.TransactionOutput.OperationStatus = m_SignatureData.SignatureOperationStatus;
                        
                        response.TransactionOutput.Data = m_SignatureData.SignatureData;

                        closeDevice(true);

                    }
                    else
                    {
                        clearAllData();

                        closeDevice(true);

                        throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(103), "Device Operation Timeout", null);
                    }
                }
                else
                {
                    clearAllData();

                    closeDevice(true);

                    throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(104), "Device Open Failed", null);
                }

                // Reached only on success, after the device has already been closed.
                clearAllData();
            }

            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestSignature");
                clearAllData();
                closeDevice(true);
                throw ex;
            }
            catch (Exception ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestSignature");
                clearAllData();
                closeDevice(true);
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(101), ex.Message, null);
            }

            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestSignature");

            return response;
        }

        /// <summary>
        /// Opens the named device and runs a raw special command. SET sends TransactionInput.Data
        /// and waits for evDataReady to store a reply starting with "01". GET calls
        /// getSpecialCommand, which returns its reply bytes directly, so no wait is involved.
        /// Either way the reply goes back as hex text. Any other request type fails with code 103,
        /// and the device is closed on every path.
        /// </summary>
        public RequestSendCommandResponse RequestSendCommand(RequestSendCommandRequest lpRequest)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:RequestSendCommand");

            RequestSendCommandResponse response = new RequestSendCommandResponse();
            response.TransactionOutput = new SendCommandTransactionOutput();

            // Never changed in this method, so each close here also ends the session.
            Boolean closeDevice_endSession = true;

            try
            {
                this.openDevice(lpRequest.DeviceID);

                if (m_MTPPSCRA.isDeviceOpened())
                {
                    clearAllData();

                    int iWaitTime = 0;
                    int threadWaitTimeout = DEFAULT_DEVICE_THREADWAITTIMEOUT;
                    if (int.TryParse(DEVICE_THREADWAITTIMEOUT, out iWaitTime))
                    {
                        threadWaitTimeout = iWaitTime;
                    }

                    // Both handles are renewed, but only the send-command handle is waited on
                    // below.
                    m_HandleCardDataWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);

                    m_HandleSendCommandWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);

                    if (lpRequest.TransactionInput.RequestType == RequestType.SET)
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestSendCommand:SET:Data:" + lpRequest.TransactionInput.Data);

                        // A non-zero return fails at once with code 102, without waiting for any
                        // event.
                        int tResult = m_MTPPSCRA.sendSpecialCommand(lpRequest.TransactionInput.Data);

                        if (tResult != 0)
                        {

                            clearAllData();


                            closeDevice(closeDevice_endSession);

                            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestSendCommand:ERROR_DEVICE_OPERATION_FAILED");

                            throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(102), "Device Operation Failed", null);

                        }

                        // Ends when evDataReady sets the handle: either after storing a reply that
                        // starts with "01", or with null data. In the null case, and on a
                        // disconnect, Data gets m_DeviceResponseData as cleared, an empty string.
                        if(m_HandleSendCommandWaitComplete.WaitOne((lpRequest.WaitTime + threadWaitTimeout) * 1000))
                        {

                            response.TransactionOutput.Data = this.m_DeviceResponseData;

                            closeDevice(closeDevice_endSession);

                        }
                        else
                        {
                            clearAllData();

                            closeDevice(closeDevice_endSession);

                            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestSendCommand:ERROR_DEVICE_OPERATION_TIMEOUT");

                            throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(103), "Device Operation Timeout", null);
                        }
                        
                     
                    }
                    else if(lpRequest.TransactionInput.RequestType == RequestType.GET)
                    {
                       // Synchronous: the reply comes back from the call itself. A null reply
                       // leaves the response Data unset, and the call still succeeds.
                       byte[] tRespnose = m_MTPPSCRA.getSpecialCommand(lpRequest.TransactionInput.Data);


                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestSendCommand:GET:Data:" + lpRequest.TransactionInput.Data);
                      
                        if (tRespnose != null)
                        {
                            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestSendCommand:GET:Response:" + m_MAGNEFLEXHelper.byteToHex(tRespnose));
                            response.TransactionOutput.Data = m_MAGNEFLEXHelper.byteToHex(tRespnose);
                        }

                        closeDevice(closeDevice_endSession);
                        
                    }
                    else
                    {
                        // An unknown request type reuses code 103, the same code as a timeout,
                        // with its own message.
                        clearAllData();
                        closeDevice(closeDevice_endSession);
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestSendCommand:INVALID Request Type");
                        throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(103), "Invalid Request Type", null);
                    }



                }
                else
                {
                    // There is no explicit close here. The catch below clears the buffers and
                    // calls closeDevice, which returns early when the device is not open.
                    m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestSendCommand:Device Open Failed");
                    throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(104), "Device Open Failed", null);
                }
               
            }
            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestSendCommand");
                clearAllData();
                closeDevice(closeDevice_endSession);
                throw ex;
            }

            catch (Exception ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestSendCommand");
                clearAllData();
                closeDevice(closeDevice_endSession);
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(101), ex.Message, null);
            }

            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestSendCommand");
            
            return response;
        }

        /// <summary>
        /// IPS200 No EMV tags
        /// </summary>
        /// <param name="lpRequest"></param>
        /// <returns></returns>
        public RequestEMVTagsResponse RequestEMVTags(RequestEMVTagsRequest lpRequest)
        {
            // Reads or writes EMV tags on an already open device, and gives code 104 otherwise.
            // The tag bytes come from the hex text in TransactionInput.Data. A non-zero return
            // from the request call fails with code 102. A non-zero device status code is not an
            // error: it is copied into TransactionStatus and the method returns without waiting.
            // Otherwise it waits for evEMVTagsComplete and returns the reply as hex. The device is
            // closed on every path, though this method never opens it.
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:RequestEMVTags");

            RequestEMVTagsResponse response = new RequestEMVTagsResponse();
            response.TransactionOutput = new EMVTagsTransactionOutput();

            try
            {

                if (m_MTPPSCRA.isDeviceOpened())
                {
                    clearAllData();
                    
                    int iWaitTime = 0;
                    int threadWaitTimeout = DEFAULT_DEVICE_THREADWAITTIMEOUT;
                    if (int.TryParse(DEVICE_THREADWAITTIMEOUT, out iWaitTime))
                    {
                        threadWaitTimeout = iWaitTime;
                    }

                    m_HandleSetEMVTagWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);
                    // Converted before the request type is checked, so the hex is parsed even when
                    // the type turns out to be invalid.
                    byte[] gTags = m_MAGNEFLEXHelper.hexToByteArray(lpRequest.TransactionInput.Data);

                    if (lpRequest.TransactionInput.RequestType == RequestType.GET)
                    {
                        //GET
                        m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:RequestEMVTags:GET");
                        int tResult = m_MTPPSCRA.requestGetEMVTags(lpRequest.TransactionInput.TagType, lpRequest.TransactionInput.TagOperation, gTags, gTags.Length, lpRequest.TransactionInput.DataBase, lpRequest.TransactionInput.TransactionType, null);

                        if (tResult != 0)
                        {
                            clearAllData();
                            closeDevice(true);
                            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestEMVTags Return Status="+ tResult + "");
                            throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(102), "Device Operation Failed", null);
                        }

                        m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:RequestEMVTags Status Code="+ m_MTPPSCRA.getStatusCode() + "");
                        //EMV NOT SUPPORTED BY THE DEVICE
                        if (m_MTPPSCRA.getStatusCode() != 0)
                        {
                            // The status code is cast to a byte for TransactionStatus. Data stays
                            // unset and no exception is raised.
                            response.TransactionOutput.TransactionStatus = (byte)m_MTPPSCRA.getStatusCode();
                            closeDevice(true);
                        }
                        else if(m_HandleSetEMVTagWaitComplete.WaitOne((lpRequest.WaitTime + threadWaitTimeout) * 1000))
                        {
                            // This is an empty string when evEMVTagsComplete reported a non-zero
                            // status or null tags, because clearAllData emptied it before the
                            // request.
                            response.TransactionOutput.Data = m_EMVTagInfo.EMVTagData;
                            closeDevice(true);
                        }
                        else
                        {
                            clearAllData();
                            closeDevice(true);
                            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestEMVTags:Timeout");
                            throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(103), "Device Operation Timeout", null);
                        }

                    }
                    else if(lpRequest.TransactionInput.RequestType == RequestType.SET)
                    {
                        //SET
                        m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:RequestEMVTags:SET");

                         int tResult = m_MTPPSCRA.requestSetEMVTags(lpRequest.TransactionInput.TagType, lpRequest.TransactionInput.TagOperation, gTags, gTags.Length, lpRequest.TransactionInput.DataBase, lpRequest.TransactionInput.TransactionType, null);
                        
                         if (tResult != 0)
                        {
                            clearAllData();
                            closeDevice(true);
                            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestEMVTags Return Status=" + tResult + "");
                            throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(102), "Device Operation Failed", null);
                        }

                    m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:RequestEMVTags Status Code=" + m_MTPPSCRA.getStatusCode() + "");
                        //EMV NOT SUPPORTED BY THE DEVICE
                        if (m_MTPPSCRA.getStatusCode() != 0)
                        {
                            response.TransactionOutput.TransactionStatus = (byte)m_MTPPSCRA.getStatusCode();
                            closeDevice(true);
                        }
                       else if ((lpRequest.TransactionInput.TagOperation == (byte)TagOperation.DELETE_TAG) || (lpRequest.TransactionInput.TagOperation == (byte)TagOperation.ERASE_ALL_TAGS))
                        {
                            
                            // Delete and erase-all operations are not waited on. The device is
                            // closed right after the status check and Data stays unset.
                            closeDevice(true);
                        }
                        else if (m_HandleSetEMVTagWaitComplete.WaitOne((lpRequest.WaitTime + threadWaitTimeout) * 1000))
                        {
                            response.TransactionOutput.Data = m_EMVTagInfo.EMVTagData;
                            closeDevice(true);
                        }
                        else
                        {
                            clearAllData();
                            closeDevice(true);
                            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestEMVTags:Timeout");
                            throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(103), "Device Operation Timeout", null);
                        }
                   
        }
                    else
                    {
                        clearAllData();
                        closeDevice(true);
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestEMVTags:INVALID Request Type");
                        // An unknown request type reuses code 103, the same code as a timeout.
                        throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(103), "Invalid Request Type", null);
                    }
                }
                else
                {
                    m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestEMVTags:Device Open Failed");
                    throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(104), "Device Open Failed", null);
                }
               
            }
            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestEMVTags");
                clearAllData();
                closeDevice(true);
                throw ex;
            }
            catch (Exception ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestEMVTags");
                clearAllData();
                closeDevice(true);
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(101), ex.Message, null);
            }

            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:RequestEMVTags");

            return response;

        }
        private void clearCommandData()
        {
            m_DeviceResponseData = String.Empty;
        }

        /// <summary>
        /// Empties the card text and clears the nested Card in place. The buffer object itself is
        /// kept, unlike the replacement done in RequestCardSwipe.
        /// </summary>
        private void clearCardSwipeData()
        {
            m_CardData.CardData = String.Empty;
            m_CardData.Card.clear();
        }

        /// <summary>
        /// Resets every cached result except m_SignatureData. Request methods call it before
        /// starting, so a result from an earlier request is not returned when the new one fails to
        /// fill the buffer.
        /// </summary>
        public void clearAllData()
        {
            clearCardSwipeData();
            clearCommandData();
            clearEMVData();
            clearEMVTagData();
        }

        public void clearEMVTagData()
        {
            m_EMVTagInfo.EMVTagData = "";
            m_EMVTagInfo.EMVTagOperationStatus = 0X00;
        }
        /// <summary>
        /// Restores the no-result markers: null for the data, key and serial fields, UNKNOWN for
        /// the data type, transaction type and status, -1 for the operation and approval statuses,
        /// and 0 padded bytes.
        /// </summary>
        public void clearEMVData()
        {
            m_SmartCardTransactionOutput.ARQCData = null;
            m_SmartCardTransactionOutput.RawARQCData = null;
            m_SmartCardTransactionOutput.BatchData = null;
            m_SmartCardTransactionOutput.RawBatchData = null;
            m_SmartCardTransactionOutput.DataType = SmartCardDataType.UNKNOWN;
            m_SmartCardTransactionOutput.OperationStatus = -1;
            m_SmartCardTransactionOutput.ApprovalStatus = -1;
            m_SmartCardTransactionOutput.EMVSREDData = null;
            m_SmartCardTransactionOutput.EncryptionType = null;
            m_SmartCardTransactionOutput.DeviceSerialNumber = null;
            m_SmartCardTransactionOutput.KSN = null;
            m_SmartCardTransactionOutput.NumberOfPaddedBytes = 0;
            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.UNKNOWN;
            m_SmartCardTransactionOutput.TransactionType = MAGNEFLEXCommon.SmartCardTransactionType.UNKNOWN;
        }

        /// <summary>
        /// Opens the named device, ends any session with endSession(0x00), then subscribes this
        /// helper's handlers to each library event. The handlers are public virtual, so when a
        /// subclass overrides one, the delegate created here calls the override. Any exception is
        /// rethrown to the caller.
        /// </summary>
        public void openDevice(string lpstrDeviceName)
        {
            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:openDevice:" + lpstrDeviceName + "");

            try
            {

                m_MTPPSCRA.openDevice(lpstrDeviceName);
                // Runs right after opening, before any handler is attached.
                m_MTPPSCRA.endSession(0x00);
                
                // Of the handlers attached here, only those for swipe, EMV data, EMV transaction,
                // signature, tags, data-ready and connection state change this helper's state; the
                // others only log.
                m_MTPPSCRA.onCardRequestComplete += new MTPPSCRANET.OnCardRequestCompleteEvent(evCardSwipeComplete);
                
                m_MTPPSCRA.onEMVDataComplete += new MTPPSCRANET.OnEMVCompleteDataCompleteEvent(evEMVDataComplete);
                
                m_MTPPSCRA.onEmvTransactionComplete += new MTPPSCRANET.OnEMVTransactionCompleteEvent(evEMVTransactionComplete);
                
                m_MTPPSCRA.onSignatureArrived += new MTPPSCRANET.OnSignatureArriveCompleteEvent(evSignatureCaptureComplete);
                m_MTPPSCRA.onPowerUpICC += new MTPPSCRANET.OnPowerUpICCCompleteEvent(evPowerUpICCComplete);
                m_MTPPSCRA.onAPDUArrived += new MTPPSCRANET.OnAPDUArriveCompleteEvent(evAPDUComplete);
                m_MTPPSCRA.onEMVTagsComplete += new MTPPSCRANET.OnEMVTagsCompleteEvent(evEMVTagsComplete);
                m_MTPPSCRA.onGetCAPublicKey += new MTPPSCRANET.OnGetCAPublicKeyCompleteEvent(evCAPublicKeyComplete);
               m_MTPPSCRA.onPinRequestComplete += new MTPPSCRANET.OnPINRequestCompleteEvent(evPINComplete);
               m_MTPPSCRA.onDeviceStateUpdated += new MTPPSCRANET.OnDeviceStateUpdateCompleteEvent(evDeviceStateChange);
                m_MTPPSCRA.onDisplayRequestComplete += new MTPPSCRANET.OnDisplayRequestCompleteEvent(evDisplayComplete);

                m_MTPPSCRA.onDeviceConnectionStateChanged += new MTPPSCRANET.OnDeviceConnectionStateChanged(evDeviceConnectionStateChange);

               m_MTPPSCRA.onClearTextUserDataEntry += new MTPPSCRANET.OnClearTextUserDataEntryCompleteEvent(evClearTextDataRequestComplete);
                m_MTPPSCRA.onKeyInput += new MTPPSCRANET.OnKeyInputCompleteEvent(evKeyComplete);
                m_MTPPSCRA.onProgressUpdated += new MTPPSCRANET.OnProgressUpdateEvent(evProgressUpdated);
                m_MTPPSCRA.onDataReady += new MTPPSCRANET.OnDataReadyCompleteEvent(evDataReady);
                
            }
            catch (Exception ex)
            {
               
                throw ex;
            }
        }

        /// <summary>
        /// Maps the last card operation status, 0x00 to 0x05, to text. Any other value, such as
        /// 0x81, keeps the text "Unknown".
        /// </summary>
        public string getMTPPSCRAOperationStatusMessage()
        {

            string strOperationStatus = "Unknown";

            switch (this.m_CardData.Card.CardOperationStatus)
            {
                case 0x00:
                    {
                        strOperationStatus = "OK";
                        break;
                    }
                case 0x01:
                    {
                        strOperationStatus = "User Cancel";
                        break;
                    }
                case 0x02:
                    {
                        strOperationStatus = "Timeout";
                        break;
                    }
                case 0x03:
                    {
                        strOperationStatus = "Host Cancel";
                        break;
                    }
                case 0x04:
                    {
                        strOperationStatus = "Verify Fail";
                        break;
                    }
                case 0x05:
                    {
                        strOperationStatus = "KeyPad Security";
                        break;
                    }
            }

            return strOperationStatus;
        }

        /// <summary>
        /// Only a status of 0 reads "OK". Any set error bit, such as 0x04 or 0x06, gives "Card Read
        /// Error".
        /// </summary>
        public string getMTPPSCRACardStatusMessage()
        {

            string strCardStatus = "Card Read Error";

            byte cardStatus = this.m_CardData.Card.CardStatus;

            switch (cardStatus)
            {
                case 0x00:
                    {
                        //OK
                        strCardStatus = "OK";
                        break;
                    }
            }

            return strCardStatus;
        }

        /// <summary>
        /// Turns the TransactionStatus set by evEMVTransactionComplete into text. UNKNOWN, which
        /// clearEMVData sets and which remains when batch parsing fails, falls through to the
        /// default message.
        /// </summary>
        public string getMTPPSCRAEMVTransactionMessage()
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:getMTPPSCRATransactionMessage");
            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:getMTPPSCRATransactionMessage:" + this.m_SmartCardTransactionOutput.TransactionStatus + "");

            switch (this.m_SmartCardTransactionOutput.TransactionStatus)
            {
                case MAGNEFLEXCommon.EMVTransactionStatus.ACCEPT:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:ACCEPT");
                        return "Transaction Accepted";

                    }
                case MAGNEFLEXCommon.EMVTransactionStatus.DECLINE:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_DECLINE");

                        return "Transaction Declined";
                    }

                case MAGNEFLEXCommon.EMVTransactionStatus.ERROR:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:ERROR");

                        return "Transaction Error";
                    }

                case MAGNEFLEXCommon.EMVTransactionStatus.CANCELLED_BY_HOST:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_CANCELLED_BY_HOST");

                        return "Transaction Error, Cancelled By Host";
                    }

                case MAGNEFLEXCommon.EMVTransactionStatus.CONFIRM_AMOUNT_NO:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_CONFIRM_AMOUNT_NO");

                        return "Transaction Error, Amount Was Not Confirmed";
                    }
                case MAGNEFLEXCommon.EMVTransactionStatus.CONFIRM_AMOUNT_TIMEOUT:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_CONFIRM_AMOUNT_TIMEOUT");

                        return "Transaction Error, Confirm Amount Timeout";
                    }
                case MAGNEFLEXCommon.EMVTransactionStatus.CONFIRM_AMOUNT_CANCEL:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_CONFIRM_AMOUNT_CANCEL");

                        return "Transaction Error Confirm Amount Cancelled";
                    }
                case MAGNEFLEXCommon.EMVTransactionStatus.MSR_SELECT_CREDIT:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_MSR_SELECT_CREDIT");

                        return "Credit Selected ";
                    }

                case MAGNEFLEXCommon.EMVTransactionStatus.MSR_SELECT_DEBIT:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_MSR_SELECT_DEBIT");

                        return "Debit Selected ";
                    }

                case MAGNEFLEXCommon.EMVTransactionStatus.MSR_SELECT_CREDIT_DEBIT_TIMEOUT:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_MSR_SELECT_CREDIT_DEBIT_TIMEOUT");

                        return "Transaction Error, Debit Timeout";
                    }

                case MAGNEFLEXCommon.EMVTransactionStatus.MSR_SELECT_CREDIT_DEBIT_CANCEL:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_MSR_SELECT_CREDIT_DEBIT_CANCEL");

                        return "Transaction Error, Debit Cancelled";
                    }

                case MAGNEFLEXCommon.EMVTransactionStatus.SIGNATURE_CAPTURE_CANCELLED_BY_HOST:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_SIGNATURE_CAPTURE_CANCELLED_BY_HOST");

                        return "Transaction Error, Singature Cancelled By Host";
                    }

                case MAGNEFLEXCommon.EMVTransactionStatus.SIGNATURE_CAPTURE_CANCELLED_BY_USER:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_SIGNATURE_CAPTURE_CANCELLED_BY_USER");

                        return "Transaction Error, Signature Cancelled By User";
                    }

                case MAGNEFLEXCommon.EMVTransactionStatus.SIGNATURE_CAPTURE_TIMEOUT:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_SIGNATURE_CAPTURE_TIMEOUT");

                        return "Transaction Error, Signature Timeout";
                    }

                case MAGNEFLEXCommon.EMVTransactionStatus.PIN_ENTRY_CANCELLED_BY_HOST:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_PIN_ENTRY_CANCELLED_BY_HOST");

                        return "Transaction Error, PIN Entry Cancelled By Host ";
                    }
                case MAGNEFLEXCommon.EMVTransactionStatus.PIN_ENTRY_TIMEOUT:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_PIN_ENTRY_TIMEOUT");

                        return "Transaction Error, PIN Entry Timeout ";
                    }

                case MAGNEFLEXCommon.EMVTransactionStatus.PIN_ENTRY_CANCELLED_BY_USER:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_PIN_ENTRY_CANCELLED_BY_USER");

                        return "Transaction Error, PIN Entry Cancelled By User";
                    }

                case MAGNEFLEXCommon.EMVTransactionStatus.MANUAL_SELECTION_CANCELLED_BY_HOST:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_MANUAL_SELECTION_CANCELLED_BY_HOST");

                        return "Transaction Error, Manual Selection Cancelled By Host";
                    }
                case MAGNEFLEXCommon.EMVTransactionStatus.MANUAL_SELECTION_TIMEOUT:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_MANUAL_SELECTION_TIMEOUT");

                        return "Transaction Error, Manual Selection Timeout";
                    }

                case MAGNEFLEXCommon.EMVTransactionStatus.MANUAL_SELECTION_CANCELLED_BY_USER:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_MANUAL_SELECTION_CANCELLED_BY_USER");

                        return "Transaction Error, Manual Selection Cancelled By User";
                    }

                case MAGNEFLEXCommon.EMVTransactionStatus.WAITING_FOR_CARD_CANCELLED_BY_HOST:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_WAITING_FOR_CARD_CANCELLED_BY_HOST");

                        return "Transaction Error, Wait For Card Cancelled By Host";
                    }
                case MAGNEFLEXCommon.EMVTransactionStatus.WAITING_FOR_CARD_TIMEOUT:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_WAITING_FOR_CARD_TIMEOUT");

                        return "Transaction Error, Wait For Card Timeout";
                    }
                case MAGNEFLEXCommon.EMVTransactionStatus.WAITING_FOR_CARD_CANCELLED_BY_USER:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_WAITING_FOR_CARD_CANCELLED_BY_USER");

                        return "Transaction Error,Wait For Card Cancelled By User";
                    }
                default:
                    {
                        m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:getMTPPSCRATransactionMessage:PPSCRA_EMV_TRANSACTION_MESSAGE_UNKNOWN");

                        return "Transaction Error Unknown ";
                    }
            }
        }
        /// <summary>
        /// Returns the helper's current buffer. After RequestCardSwipe with lpbClearData true, this
        /// is the new empty buffer, not the one the response holds.
        /// </summary>
        public MAGNEFLEXCommon.MTPPSCRACardData getCardData()
        {
            return m_CardData;
        }

        /// <summary>
        /// Returns early when the device is not open, so the repeated calls on error paths do no
        /// device work. With lpbEndSession true, endSession(0x00) is sent before the close.
        /// Exceptions from the library are logged and rethrown.
        /// </summary>
        public void closeDevice(Boolean lpbEndSession)
        {

            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:closeDevice:EndSession:" + lpbEndSession.ToString() + "");

            try
            {
                if (!m_MTPPSCRA.isDeviceOpened())
                {
                    return;
                }

                if (lpbEndSession == true)
                {
                    m_MTPPSCRA.endSession(0x00);
                }

                m_MTPPSCRA.closeDevice();

                m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:closeDevice:EndSession:" + lpbEndSession.ToString() + "");
            }

            catch (Exception ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:closeDevice:EndSession:" + lpbEndSession.ToString() + "");
                throw ex;
            }

            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:closeDevice:EndSession:" + lpbEndSession.ToString() + "");
        }
        #endregion

        #region EVENT HANDLERS

        /// <summary>
        /// Receives raw data from the reader. Hex text starting with "01" is stored as the SET
        /// command reply and the send-command handle is set. Any other non-null data is logged and
        /// ignored, so the SET waiter stays blocked until further data or its timeout. Null data
        /// sets the handle with nothing stored.
        /// </summary>
        public virtual void evDataReady(byte[] lpData)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:evDataReady");

            if (lpData != null)
            {
                string strData = m_MAGNEFLEXHelper.byteToHex(lpData);
                
                // The "01" test is made on the hex text, so it checks the first two characters of
                // the converted string.
                if (strData.StartsWith("01"))
                {
                    m_DeviceResponseData = strData;
                }
                else
                {
                    m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evDataReady:Data=" + strData + "" );
                    return;
                }

                m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evDataReady:Data=" + m_DeviceResponseData + "");
            }

            m_HandleSendCommandWaitComplete.Set();

            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:evDataReady");


        }

        public virtual void evProgressUpdated(byte lpOpStatus, int lpUpdateItem, double lpUpdateProgress)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:evProgressUpdated");

            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:evProgressUpdated");
        }

        public virtual void evKeyComplete(byte lpStatus, byte lpKey)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:evKeyComplete");

            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:evKeyComplete");

        }
        /// <summary>
        /// The status is always recorded. The tag bytes become hex text only when the status is 0
        /// and bytes are present; otherwise EMVTagData keeps its earlier value, which is empty
        /// after clearAllData. The handle is set in every case, so a failed status ends the
        /// RequestEMVTags wait without a timeout.
        /// </summary>
        public virtual void evEMVTagsComplete(byte lpOpStatus, byte[] lpTags)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:evEMVTagsComplete");
            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTagsComplete:Status:"+lpOpStatus + "");

            m_EMVTagInfo.EMVTagOperationStatus = lpOpStatus;

            if ((lpOpStatus == 0x00) && (lpTags != null))
            {
                this.m_EMVTagInfo.EMVTagData = m_MAGNEFLEXHelper.byteToHex(lpTags);
            }

            m_HandleSetEMVTagWaitComplete.Set();
            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:evEMVTagsComplete");

        }

        /// <summary>
        /// Stores the ARQC as hex and as raw bytes, marks the output as ARQC / EMV_ARQC and
        /// releases the RequestSmartCard wait. SendAcquirerResponse is the method that then waits
        /// for the batch stage on the same handle.
        /// </summary>
        public virtual void evEMVDataComplete(byte lpOpStatus, byte[] lpArqc)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:evEMVDataComplete");

            m_SmartCardTransactionOutput.OperationStatus = lpOpStatus;

            m_SmartCardTransactionOutput.DataType = SmartCardDataType.ARQC;

            m_SmartCardTransactionOutput.ARQCData = m_MAGNEFLEXHelper.byteToHex(lpArqc);

            m_SmartCardTransactionOutput.RawARQCData = lpArqc;

            m_SmartCardTransactionOutput.TransactionType = MAGNEFLEXCommon.SmartCardTransactionType.EMV_ARQC;

            m_HandleSmartCardWaitComplete.Set();

            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:evEMVDataComplete");

        }

        public virtual void evAPDUComplete(byte lpOpStatus, byte[] lpSecuredAPDU)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:evAPDUComplete");
            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:evAPDUComplete");
        }

        public virtual void evCAPublicKeyComplete(byte lpOpStatus, byte[] lpSecuredKey)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:evCAPublicKeyComplete");
            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:evCAPublicKeyComplete");
        }

        
        /// <summary>
        /// Only the Disconnected state changes anything. The waiter then takes the signaled branch
        /// and builds its response from whatever the buffers hold; a swipe request, for example,
        /// returns the buffer that was cleared before the request.
        /// </summary>
        public virtual void evDeviceConnectionStateChange(FENLAFEN.MTConnectionState lpState)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:evDeviceConnectionStateChange");

            switch (lpState)
            {
                case FENLAFEN.MTConnectionState.Connected:
                    {
                        m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evDeviceConnectionStateChange:Connected");
                        break;
                    }
                case FENLAFEN.MTConnectionState.Connecting:
                    {
                        m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evDeviceConnectionStateChange:Connecting");
                        break;
                    }
                case FENLAFEN.MTConnectionState.Disconnected:
                    {
                        // All five handles are set, so every blocked request returns at once
                        // instead of running to its timeout.
                        m_HandleCardDataWaitComplete.Set();
                        m_HandleSignatureWaitComplete.Set();
                        m_HandleSendCommandWaitComplete.Set();
                        m_HandleSetEMVTagWaitComplete.Set();
                        m_HandleSmartCardWaitComplete.Set();
                        m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evDeviceConnectionStateChange:Disconnected");
                        break;
                    }
                case FENLAFEN.MTConnectionState.Error:
                    {
                        m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evDeviceConnectionStateChange:Error");
                        break;
                    }
            }

            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:evDeviceConnectionStateChange");
        }

        /// <summary>
        /// Stores the batch data as hex and as raw bytes and marks the output as BATCH /
        /// EMV_COMPLETE. It then reads the first byte of the parser's transaction status and maps
        /// it to an EMVTransactionStatus before releasing the smart card wait.
        /// </summary>
        public virtual void evEMVTransactionComplete(byte lpOpStatus, byte[] lpBatchData)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:evEMVTransactionComplete");
            
            m_SmartCardTransactionOutput.OperationStatus = lpOpStatus;
            m_SmartCardTransactionOutput.DataType = SmartCardDataType.BATCH;
            m_SmartCardTransactionOutput.BatchData = m_MAGNEFLEXHelper.byteToHex(lpBatchData);
            m_SmartCardTransactionOutput.RawBatchData = lpBatchData;
            m_SmartCardTransactionOutput.TransactionType = MAGNEFLEXCommon.SmartCardTransactionType.EMV_COMPLETE;
            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:BatchData:" + m_SmartCardTransactionOutput.BatchData);

            try
            {
                // If the parser or getTransactionStatus throws, or the status array is empty so
                // that index 0 throws, the empty catch below leaves TransactionStatus as it was,
                // which is UNKNOWN after clearEMVData.
                MTEMVTLVParser emvParser = new MTEMVTLVParser(lpBatchData, true);
                //Release
                int transactionStatus = emvParser.getTransactionStatus()[0];
                m_MAGNEFLEXCommon.debugMessage(":MTPPSCRAHelper:evEMVTransactionComplete:Status=" + transactionStatus);
                // Codes 0x00 to 0x02 and 0x10 to 0x23 map one to one onto named statuses, except
                // 0x1E, which has no case. 0xFF maps to WAITING_FOR_CARD_CANCELLED_BY_USER. Every
                // unlisted code, such as 0x1E or 0x05, is recorded as DECLINE.
                switch (transactionStatus)
                {
                    case 0x00:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:ACCEPT");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.ACCEPT;
                            break;
                        }
                    case 0x01:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:DECLINE");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.DECLINE;
                            break;
                        }
                    case 0x02:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:ERROR");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.ERROR;
                            break;
                        }

                    case 0x10:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:CANCELLED_BY_HOST");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.CANCELLED_BY_HOST;
                            break;
                        }
                    case 0x11:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:CONFIRM_AMOUNT_NO");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.CONFIRM_AMOUNT_NO;
                            break;
                        }
                    case 0x12:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:CONFIRM_AMOUNT_TIMEOUT");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.CONFIRM_AMOUNT_TIMEOUT;
                            break;
                        }
                    case 0x13:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:CONFIRM_AMOUNT_CANCEL");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.CONFIRM_AMOUNT_CANCEL;
                            break;
                        }
                    case 0x14:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:MSR_SELECT_CREDIT");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.MSR_SELECT_CREDIT;
                            break;
                        }
                    case 0x15:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:MSR_SELECT_DEBIT");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.MSR_SELECT_DEBIT;
                            break;
                        }
                    case 0x16:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:MSR_SELECT_CREDIT_DEBIT_TIMEOUT");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.MSR_SELECT_CREDIT_DEBIT_TIMEOUT;
                            break;
                        }
                    case 0x17:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:MSR_SELECT_CREDIT_DEBIT_CANCEL");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.MSR_SELECT_CREDIT_DEBIT_CANCEL;
                            break;
                        }
                    case 0x18:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:SIGNATURE_CAPTURE_CANCELLED_BY_HOST");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.SIGNATURE_CAPTURE_CANCELLED_BY_HOST;
                            break;
                        }
                    case 0x19:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:SIGNATURE_CAPTURE_TIMEOUT");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.SIGNATURE_CAPTURE_TIMEOUT;
                            break;
                        }
                    case 0x1A:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:SIGNATURE_CAPTURE_CANCELLED_BY_USER");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.SIGNATURE_CAPTURE_CANCELLED_BY_USER;
                            break;
                        }
                    case 0x1B:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:PIN_ENTRY_CANCELLED_BY_HOST");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.PIN_ENTRY_CANCELLED_BY_HOST;
                            break;
                        }
                    case 0x1C:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:PIN_ENTRY_TIMEOUT");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.PIN_ENTRY_TIMEOUT;
                            break;
                        }
                    case 0x1D:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:PIN_ENTRY_CANCELLED_BY_USER");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.PIN_ENTRY_CANCELLED_BY_USER;
                            break;
                        }
                    case 0x1F:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:MANUAL_SELECTION_CANCELLED_BY_HOST");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.MANUAL_SELECTION_CANCELLED_BY_HOST;
                            break;
                        }
                    case 0x20:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:MANUAL_SELECTION_TIMEOUT");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.MANUAL_SELECTION_TIMEOUT;
                            break;
                        }
                    case 0x21:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:MANUAL_SELECTION_CANCELLED_BY_USER");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.MANUAL_SELECTION_CANCELLED_BY_USER;
                            break;
                        }

                    case 0x22:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:WAITING_FOR_CARD_CANCELLED_BY_HOST");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.WAITING_FOR_CARD_CANCELLED_BY_HOST;
                            break;
                        }

                    case 0x23:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:WAITING_FOR_CARD_TIMEOUT");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.WAITING_FOR_CARD_TIMEOUT;
                            break;
                        }

                    case 0xFF:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:WAITING_FOR_CARD_CANCELLED_BY_USER");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.WAITING_FOR_CARD_CANCELLED_BY_USER;
                            break;
                        }
                    default:
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evEMVTransactionComplete:DECLINE");
                            m_SmartCardTransactionOutput.TransactionStatus = MAGNEFLEXCommon.EMVTransactionStatus.DECLINE;
                            break;
                        }
                }
            }
            catch (Exception)
            { 
            
            }
            
            // Set after the try, so the waiter is released even when the status could not be
            // parsed.
            m_HandleSmartCardWaitComplete.Set();


            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:evEMVTransactionComplete");
        }

        public virtual void evDisplayComplete(byte status)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:evDisplayComplete");
            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:evDisplayComplete");
        }

        public virtual void evDeviceStateChange(MTPPSCRANET.DEV_STATE_STAT lpStatus)
        {

            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:evDeviceStateChange:CertStatus=" + lpStatus.nDevCertStatus + ",DeviceState=" + lpStatus.nDeviceState + ",DeviceStatus=" + lpStatus.nDeviceStatus + ",HardwareStatus=" + lpStatus.nHWStatus + ",MasterSessionKeyStatus=" + lpStatus.nICCMasterSessKeyStatus + ",SessionStatus=" + lpStatus.nSessionState);
            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:evDeviceStateChange");

        }

        public virtual void evPINComplete(string lpPINData)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:evPINComplete");
            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:evPINComplete");
        }


        /// <summary>
        /// Stores the status and the byte array exactly as received; a null array goes straight
        /// into the RequestSignature response.
        /// </summary>
        public virtual void evSignatureCaptureComplete(byte lpOpStatus, byte[] lpSigData)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:evSignatureCaptureComplete");

            m_SignatureData.SignatureOperationStatus = lpOpStatus;

            m_SignatureData.SignatureData = lpSigData;

            m_HandleSignatureWaitComplete.Set();

            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:evSignatureCaptureComplete");
        }

        public virtual void evClearTextDataRequestComplete(CLEAR_TEXT_USER_ENTRY_DATA lpClearTextEntryData)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:evClearTextDataRequestComplete");
            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:evClearTextDataRequestComplete");
        }

        public virtual void evPowerUpICCComplete(byte lpOpStatus,  byte[] lpATR)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:evPowerUpICCComplete");
            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:evPowerUpICCComplete");
        }

        /// <summary>
        /// Clears the old Card, takes the library's current card object and the card text from the
        /// event, then releases the waiter. It serves both RequestCardSwipe and RequestManualCard,
        /// which share the card-data handle.
        /// </summary>
        public virtual void evCardSwipeComplete(string lpCardData)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTPPSCRAHelper:evCardSwipeComplete");
            m_MAGNEFLEXCommon.debugMessage(": MTPPSCRAHelper:evCardSwipeComplete:CardOperationStatus=" + m_MTPPSCRA.card.CardOperationStatus + ",CardStatus=" + m_MTPPSCRA.card.CardStatus + "");

            m_CardData.Card.clear();

            m_CardData.Card = m_MTPPSCRA.card;

            m_CardData.CardData = lpCardData;

            m_HandleCardDataWaitComplete.Set();

            m_MAGNEFLEXCommon.debugMessage("- MTPPSCRAHelper:evCardSwipeComplete");
        }

        #endregion



        /// <summary>
        /// Asks the open reader for keyed card entry and fills the response much like a swipe,
        /// adding the status code the library returns. The wait uses the fixed 5-second margin, not
        /// the configured one. Completion is judged after the wait from the card's operation
        /// status, where -1 means a timeout. The device is closed on every path, and buffers are
        /// cleared only before the request.
        /// </summary>
        public BLL.RequestManualCardResponse RequestManualCard(BLL.RequestManualCardRequest lpRequest)
        {
            BLL.RequestManualCardResponse response = new BLL.RequestManualCardResponse();

            response.TransactionOutput = new BLL.ManualCardRequestTransactionOutput();
            response.TransactionOutput.ManualCardOutput = new DeviceManualCardOutput();
            response.TransactionOutput.ManualCardOutput.PPSCRAManualCardOutput = new PPSCRAManualCardOutput();
            response.TransactionOutput.ManualCardOutput.PPSCRAManualCardOutput.CardData = new MAGNEFLEXCommon.MTPPSCRACardData();
            try
            {
                if (m_MTPPSCRA.isDeviceOpened())
                {
                    clearAllData();

                    int iStatusCode = 0;
                    //Release
                    m_HandleCardDataWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);

                    // iStatusCode is passed by ref and comes back holding the library's status code,
                    // which the output returns under the same name.
                    m_MTPPSCRA.requestManualCardData(lpRequest.WaitTime, lpRequest.PPSCRAParams.Tones, lpRequest.PPSCRAParams.Options, ref iStatusCode);
                     
                      // WaitTime 30 gives (30 + 5) * 1000 = 35000 ms, whatever
                      // DEVICE_THREADWAITTIMEOUT says.
                      m_HandleCardDataWaitComplete.WaitOne((lpRequest.WaitTime + DEFAULT_DEVICE_THREADWAITTIMEOUT) * 1000);

                      response.TransactionOutput.ManualCardOutput.PPSCRAManualCardOutput.CardData = m_CardData;
                        response.TransactionOutput.ManualCardOutput.PPSCRAManualCardOutput.CardData.Card = m_CardData.Card;
                        response.TransactionOutput.ManualCardOutput.PPSCRAManualCardOutput.CardData.CardData = m_CardData.CardData;
                        response.TransactionOutput.ManualCardOutput.PPSCRAManualCardOutput.CardData.CardStatus = m_CardData.Card.CardStatus;
                        response.TransactionOutput.ManualCardOutput.PPSCRAManualCardOutput.CardData.OperationStatus = m_CardData.Card.CardOperationStatus;
                        response.TransactionOutput.ManualCardOutput.DeviceSN = m_CardData.Card.SerialNumber;
                        response.TransactionOutput.ManualCardOutput.iStatusCode = iStatusCode;
                        response.TransactionOutput.ManualCardOutput.KSN = m_CardData.Card.KSN;
                        response.TransactionOutput.ManualCardOutput.MagnePrint = m_CardData.Card.EncMP;
                        response.TransactionOutput.ManualCardOutput.MagnePrintStatus = m_CardData.Card.MPSTS;
                        response.TransactionOutput.ManualCardOutput.Track1 = m_CardData.Card.EncTrack1;
                        response.TransactionOutput.ManualCardOutput.Track2 = m_CardData.Card.EncTrack2;
                        response.TransactionOutput.ManualCardOutput.Track3 = m_CardData.Card.EncTrack3;
                        closeDevice(true);

                        // Checked after the close, so a status of -1 still leaves the device
                        // closed before code 103 is thrown.
                        if (response.TransactionOutput.ManualCardOutput.PPSCRAManualCardOutput.CardData.OperationStatus == (-1))
                        {

                            throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(103), "Device Operation Timeout", null);

                        }
                    
                    
                }
                else
                {
                    throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(104), "Device Open Failed", null);
                }

            }

            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException ex)
            {

                // Closes again on every fault; closeDevice returns early when the device is
                // already closed.
                closeDevice(true);

                throw ex;
            }

            catch (Exception ex)
            {

                closeDevice(true);

                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(101), ex.Message, null);
            }

            return response;
        }

    }
}

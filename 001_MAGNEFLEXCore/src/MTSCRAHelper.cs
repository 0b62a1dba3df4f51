using System;
using System.Threading;
using FENLAFEN;
using MTPPSCRANET;
using System.Configuration;
namespace MAGNEFLEX.Core
{
    /// <summary>
    /// Wraps one eDynamo reader. The reader is driven through the same MTPPSCRA class as the PIN
    /// pad, on the address in the DeviceID, so this helper reuses MTPPSCRAHelper: its wait
    /// handles, event handlers, EMV status mapping, NORMAL commands and EMV tag reads. What differs
    /// is here: the connection type on open, the OEM flag and serial (report 0x1A), extended
    /// commands (report 0x30), the reader's swipe output and the ARPC sent twice.
    /// </summary>
    class MTSCRAHelper : MTPPSCRAHelper
    {
        #region Declarations

        private EventWaitHandle m_HandleExtendedCommandWaitComplete;

        private string m_ExtendedResponseData = string.Empty;

        private MAGNEFLEXHelper m_MAGNEFLEXHelper = new MAGNEFLEXHelper();

        private MAGNEFLEXCommon m_MAGNEFLEXCommon = new MAGNEFLEXCommon();

        private string DEVICE_THREADWAITTIMEOUT = ConfigurationManager.AppSettings["DEVICE_THREADWAITTIMEOUT"];
        private int DEFAULT_DEVICE_THREADWAITTIMEOUT = 5;

        #endregion

        #region METHODS

        public MTSCRAHelper()
        {
            m_MAGNEFLEXCommon.debugMessage("MTSCRAHelper");
            m_HandleExtendedCommandWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);
        }

        /// <summary>
        /// The DeviceID carries the address (IP://host:port for TCPIP); MTPPSCRA picks the
        /// transport from its prefix.
        /// </summary>
        public void openDevice(FENLAFEN.MTConnectionType lpConnectionType, string lpstrDeviceName)
        {
            m_MAGNEFLEXCommon.debugMessage(": MTSCRAHelper:openDevice:" + lpConnectionType + ":" + lpstrDeviceName + "");

            this.openDevice(lpstrDeviceName);
        }

        /// <summary>
        /// Report 0x1A sub-index 03 answers 1A 03 01 flags; bit 0 of flags is OEM. False when the
        /// device is not open.
        /// </summary>
        public Boolean isDeviceOEM()
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTSCRAHelper:isDeviceOEM");

            Boolean bOEM = false;

            if (m_MTPPSCRA.isDeviceOpened())
            {
                byte[] tResponse = m_MTPPSCRA.getSpecialCommand("1A03");

                if ((tResponse != null) && (tResponse.Length >= 4) && (tResponse[0] == 0x1A) && (tResponse[1] == 0x03))
                {
                    bOEM = ((tResponse[3] & 0x01) != 0);
                }
            }

            m_MAGNEFLEXCommon.debugMessage("- MTSCRAHelper:isDeviceOEM:" + bOEM.ToString());
            return bOEM;
        }

        /// <summary>
        /// Report 0x1A sub-index 02 answers 1A 02 len serial. Returns the serial bytes as hex (12
        /// bytes, 24 digits, as the set-date command in BLL expects), or an empty string.
        /// </summary>
        public string GetDeviceSerial()
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTSCRAHelper:GetDeviceSerial");

            string strSerial = string.Empty;

            if (m_MTPPSCRA.isDeviceOpened())
            {
                byte[] tResponse = m_MTPPSCRA.getSpecialCommand("1A02");

                if ((tResponse != null) && (tResponse.Length >= 3) && (tResponse[0] == 0x1A) && (tResponse[1] == 0x02) && (tResponse.Length >= 3 + tResponse[2]))
                {
                    byte[] aSerial = new byte[tResponse[2]];
                    Array.Copy(tResponse, 3, aSerial, 0, aSerial.Length);
                    strSerial = m_MAGNEFLEXHelper.byteToHex(aSerial);
                }
            }

            m_MAGNEFLEXCommon.debugMessage("- MTSCRAHelper:GetDeviceSerial:" + strSerial);
            return strSerial;
        }

        /// <summary>
        /// Swipes through the PIN pad request, then fills the reader's output: TrackDecodeStatus
        /// (two hex digits per track, "00" decoded, "01" not decoded) and the masked tracks. The
        /// encrypted fields are already on CardSwipeOutput. Faults as in MTPPSCRAHelper: 103
        /// timeout, 104 not open, 101 other.
        /// </summary>
        public new BLL.RequestCardSwipeResponse RequestCardSwipe(BLL.RequestCardSwipeRequest lpRequest, bool lpbClearData)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTSCRAHelper:RequestCardSwipe");

            BLL.RequestCardSwipeResponse response = null;

            try
            {
                response = base.RequestCardSwipe(lpRequest, false);

                MTPPSCRANET.MTPPSCRACard tCard = response.TransactionOutput.CardSwipeOutput.PPSCRACardSwipeOutput.CardData.Card;

                // A card operation that did not end OK (timeout, cancel) decoded no track.
                string strNotOK = (tCard.CardOperationStatus != 0) ? "01" : null;

                response.TransactionOutput.CardSwipeOutput.SCRACardSwipeOutput = new SCRACardSwipeOutput();
                response.TransactionOutput.CardSwipeOutput.SCRACardSwipeOutput.CardData = new MAGNEFLEXCommon.MTSCRACardData();
                response.TransactionOutput.CardSwipeOutput.SCRACardSwipeOutput.CardData.TrackDecodeStatus =
                    (strNotOK ?? (((tCard.CardStatus & (byte)CardStatus.Track1Error) != 0) ? "01" : "00")) +
                    (strNotOK ?? (((tCard.CardStatus & (byte)CardStatus.Track2Error) != 0) ? "01" : "00")) +
                    (strNotOK ?? (((tCard.CardStatus & (byte)CardStatus.Track3Error) != 0) ? "01" : "00"));
                response.TransactionOutput.CardSwipeOutput.SCRACardSwipeOutput.CardData.Track1Masked = tCard.Track1;
                response.TransactionOutput.CardSwipeOutput.SCRACardSwipeOutput.CardData.Track2Masked = tCard.Track2;
                response.TransactionOutput.CardSwipeOutput.SCRACardSwipeOutput.CardData.Track3Masked = tCard.Track3;

                m_MAGNEFLEXCommon.debugMessage(": MTSCRAHelper:RequestCardSwipe:TrackDecodeStatus=" + response.TransactionOutput.CardSwipeOutput.SCRACardSwipeOutput.CardData.TrackDecodeStatus);

                // The PIN pad output holds this helper's own card buffer, which the next request
                // clears; the reader's output above holds copies.
                response.TransactionOutput.CardSwipeOutput.PPSCRACardSwipeOutput = null;

                if (lpbClearData == true)
                {
                    clearAllData();
                }
            }
            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- MTSCRAHelper:RequestCardSwipe:Exception:" + ex.Message);
                throw ex;
            }
            catch (Exception ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- MTSCRAHelper:RequestCardSwipe:Exception:" + ex.Message);
                clearAllData();
                closeDevice(true);
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(101), ex.Message, null);
            }

            m_MAGNEFLEXCommon.debugMessage("- MTSCRAHelper:RequestCardSwipe");
            return response;
        }

        /// <summary>
        /// Starts the EMV transaction as the PIN pad does; the reader's card wait time takes the
        /// place of the confirmation wait. Expects an open device and leaves it open.
        /// </summary>
        public BLL.RequestSmartCardResponse RequestSmartCard(BLL.RequestSmartCardRequest lpRequest)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTSCRAHelper:RequestSmartCard");

            lpRequest.PPSCRAParams.ConfirmationWaitTime = lpRequest.SCRAParams.WaitTime;

            BLL.RequestSmartCardResponse response = base.RequestSmartCard(lpRequest, false);

            m_MAGNEFLEXCommon.debugMessage("- MTSCRAHelper:RequestSmartCard");
            return response;
        }

        /// <summary>
        /// Sends the ARPC and waits for the batch data as the PIN pad does. With lpbSendTwice the
        /// ARPC is sent once more after the batch has arrived; the reader acknowledges it and sends
        /// no second batch, so its result is only logged.
        /// </summary>
        public BLL.RequestSmartCardResponse SendAcquirerResponse(byte[] lpAryARPC, int lpTimeout, bool lpbSendTwice)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTSCRAHelper:SendAcquirerResponse:SendTwice=" + lpbSendTwice.ToString());

            BLL.RequestSmartCardResponse response = null;

            try
            {
                response = base.SendAcquirerResponse(lpAryARPC, lpTimeout);

                if ((lpbSendTwice == true) && (lpAryARPC != null))
                {
                    int iResult = m_MTPPSCRA.sendAcquirerResponse(lpAryARPC, lpAryARPC.Length);
                    m_MAGNEFLEXCommon.debugMessage(": MTSCRAHelper:SendAcquirerResponse:AcquirerResponse 2:Result:" + iResult);
                }
            }
            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- MTSCRAHelper:SendAcquirerResponse");
                throw ex;
            }
            catch (Exception ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- MTSCRAHelper:SendAcquirerResponse");
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(101), ex.Message, null);
            }

            m_MAGNEFLEXCommon.debugMessage("- MTSCRAHelper:SendAcquirerResponse");
            return response;
        }

        /// <summary>
        /// The reader reports the same transaction status codes (DFDF1A) as the PIN pad.
        /// </summary>
        public string getMTSCRAEMVTransactionMessage()
        {
            m_MAGNEFLEXCommon.debugMessage(": MTSCRAHelper:getMTSCRAEMVTransactionMessage");

            return getMTPPSCRAEMVTransactionMessage();
        }

        /// <summary>
        /// Extended command through report 0x30. Opens the device itself if it is not open, and
        /// closes it afterwards only when lpbCloseDevice is true (BLL keeps it open between the
        /// set-date command and the EMV request). GET is a raw GET of 30+Data. Anything else is
        /// sent as a SET of 30+Data (BLL's own mDynamo command leaves RequestType unset); the
        /// device ACKs it and then sends input report 30 status response, which is returned as
        /// hex. WaitTime is in milliseconds (BLL passes 5000), plus the configured margin in
        /// seconds. Faults: 102 send failed, 103 timeout, 104 not open, 101 other.
        /// </summary>
        public RequestSendCommandResponse RequestSendExtendedCommand(RequestSendCommandRequest lpRequest, bool lpbCloseDevice)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MTSCRAHelper:RequestSendExtendedCommand:CloseDevice:" + lpbCloseDevice.ToString());

            RequestSendCommandResponse response = new RequestSendCommandResponse();
            response.TransactionOutput = new SendCommandTransactionOutput();

            try
            {
                if (!m_MTPPSCRA.isDeviceOpened())
                {
                    this.openDevice(lpRequest.ConnectionType, lpRequest.DeviceID);
                }

                if (m_MTPPSCRA.isDeviceOpened())
                {
                    int iWaitTime = 0;
                    int threadWaitTimeout = DEFAULT_DEVICE_THREADWAITTIMEOUT;
                    if (int.TryParse(DEVICE_THREADWAITTIMEOUT, out iWaitTime))
                    {
                        threadWaitTimeout = iWaitTime;
                    }

                    // The command bytes follow the report id; an odd-length command is padded on
                    // its own left, as the library pads hex, so that the id stays 30.
                    string strCommand = lpRequest.TransactionInput.Data ?? string.Empty;
                    if ((strCommand.Length % 2) == 1)
                    {
                        strCommand = "0" + strCommand;
                    }

                    m_ExtendedResponseData = string.Empty;

                    m_HandleExtendedCommandWaitComplete = new EventWaitHandle(false, EventResetMode.ManualReset);

                    if (lpRequest.TransactionInput.RequestType == RequestType.GET)
                    {
                        m_MAGNEFLEXCommon.debugMessage(": MTSCRAHelper:RequestSendExtendedCommand:GET:Data:" + lpRequest.TransactionInput.Data);

                        byte[] tResponse = m_MTPPSCRA.getSpecialCommand("30" + strCommand);

                        if (tResponse != null)
                        {
                            response.TransactionOutput.Data = m_MAGNEFLEXHelper.byteToHex(tResponse);
                        }
                    }
                    else
                    {
                        m_MAGNEFLEXCommon.debugMessage(": MTSCRAHelper:RequestSendExtendedCommand:SET:Data:" + lpRequest.TransactionInput.Data);

                        int tResult = m_MTPPSCRA.sendSpecialCommand("30" + strCommand);

                        // A command the device refused (ACK status not 00) gets no input report.
                        if ((tResult != 0) || (m_MTPPSCRA.getStatusCode() != 0))
                        {
                            m_MAGNEFLEXCommon.debugMessage("- MTSCRAHelper:RequestSendExtendedCommand:ERROR_DEVICE_OPERATION_FAILED:" + tResult + ":" + m_MTPPSCRA.getStatusCode());
                            throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(102), "Device Operation Failed", null);
                        }

                        // Set by evDataReady on input report 0x30, or by a disconnect.
                        if (m_HandleExtendedCommandWaitComplete.WaitOne(lpRequest.WaitTime + (threadWaitTimeout * 1000)))
                        {
                            response.TransactionOutput.Data = m_ExtendedResponseData;
                        }
                        else
                        {
                            m_MAGNEFLEXCommon.debugMessage("- MTSCRAHelper:RequestSendExtendedCommand:ERROR_DEVICE_OPERATION_TIMEOUT");
                            throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(103), "Device Operation Timeout", null);
                        }
                    }

                    m_MAGNEFLEXCommon.debugMessage(": MTSCRAHelper:RequestSendExtendedCommand:Response:" + response.TransactionOutput.Data);
                }
                else
                {
                    m_MAGNEFLEXCommon.debugMessage("- MTSCRAHelper:RequestSendExtendedCommand:Device Open Failed");
                    throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(104), "Device Open Failed", null);
                }
            }
            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- MTSCRAHelper:RequestSendExtendedCommand");
                if (lpbCloseDevice == true)
                {
                    closeDevice(true);
                }
                throw ex;
            }
            catch (Exception ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- MTSCRAHelper:RequestSendExtendedCommand");
                if (lpbCloseDevice == true)
                {
                    closeDevice(true);
                }
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(null, null, Convert.ToString(101), ex.Message, null);
            }

            if (lpbCloseDevice == true)
            {
                closeDevice(true);
            }

            m_MAGNEFLEXCommon.debugMessage("- MTSCRAHelper:RequestSendExtendedCommand");
            return response;
        }

        #endregion

        #region EVENT HANDLERS

        /// <summary>
        /// Input report 0x30 answers an extended command; everything else goes to the PIN pad
        /// handler (the ACK report 01 of a NORMAL SET).
        /// </summary>
        public override void evDataReady(byte[] lpData)
        {
            if ((lpData != null) && (lpData.Length > 0) && (lpData[0] == 0x30))
            {
                m_MAGNEFLEXCommon.debugMessage("+ MTSCRAHelper:evDataReady");

                m_ExtendedResponseData = m_MAGNEFLEXHelper.byteToHex(lpData);

                m_MAGNEFLEXCommon.debugMessage(": MTSCRAHelper:evDataReady:Data=" + m_ExtendedResponseData + "");

                m_HandleExtendedCommandWaitComplete.Set();

                m_MAGNEFLEXCommon.debugMessage("- MTSCRAHelper:evDataReady");
                return;
            }

            base.evDataReady(lpData);
        }

        /// <summary>
        /// A disconnect also releases a pending extended command.
        /// </summary>
        public override void evDeviceConnectionStateChange(FENLAFEN.MTConnectionState lpState)
        {
            if (lpState == FENLAFEN.MTConnectionState.Disconnected)
            {
                m_HandleExtendedCommandWaitComplete.Set();
            }

            base.evDeviceConnectionStateChange(lpState);
        }

        #endregion
    }
}

/*
 * Translates the application's batch payment requests into calls on the MPPG v3 service client and
 * maps the replies back into the application's own response types. Each Process method builds one
 * service request per entry, by index. The swipe, manual and EMV methods also take a parallel
 * array of device read results. Credentials come from an XML "Authentication" entry in the
 * additional request data, or else from app settings. Each method makes one batched service call,
 * then copies results back by the same index. Per-item service faults become
 * MAGNEFLEXFaultException objects on the outputs, and any exception during a call is rethrown as a
 * fault with code 107. Shared state is only the configuration fields and one service client per
 * instance, and each service-calling method first sets the process-wide TLS 1.2 protocol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Xml;
using MAGNEFLEX.Core.MPPGV3WS;
using System.Net;

namespace MAGNEFLEX.Core
{
    /// <summary>
    /// Instances keep no per-call state. Every Process method allocates its own request, response
    /// and output arrays, so the only state shared between calls is the settings read when the
    /// instance is constructed and the single service client.
    /// </summary>
    class MPPGHelper
    {
        /// <summary>
        /// Used only for its AUTHENTICATION_USERNAME, AUTHENTICATION_CUSTOMERCODE and
        /// AUTHENTICATION_PASSWORD members, which are passed to SelectSingleNode as XPath
        /// expressions when credentials are read from a request.
        /// </summary>
        private MAGNEFLEXHelper m_MAGNEFLEXHelper = new MAGNEFLEXHelper();
        /// <summary>
        /// Used only for debugMessage tracing. By the convention followed throughout, a leading '+'
        /// marks entry into a step, '-' its exit and ':' an intermediate value.
        /// </summary>
        private MAGNEFLEXCommon m_MAGNEFLEXCommon = new MAGNEFLEXCommon();

        /// <summary>
        /// One generated client per helper instance. All four service operations go through it with
        /// one call per batch, and ProcessManualCard reuses the card-swipe operation rather than
        /// having its own.
        /// </summary>
        MPPGv3ServiceClient m_MPPGClient = new MPPGv3ServiceClient();

        /// <summary>
        /// These three settings are the fallback credentials, used as a set whenever a request does
        /// not supply all three of its own. The AppSettings indexer returns null for a missing key,
        /// and a null is then sent as that credential.
        /// </summary>
        String MPPG_USERNAME = ConfigurationManager.AppSettings["MPPG_UserName"];
        String MPPG_CUSTOMERCODE = ConfigurationManager.AppSettings["MPPG_CustomerCode"];
        String MPPG_PASSWORD = ConfigurationManager.AppSettings["MPPG_Password"];
        /// <summary>
        /// Comma-separated list read only by IsMSRTransaction. A missing or empty setting makes
        /// that method return false for every card, so EMV reads are sent as EMV unless the device
        /// reports fallback.
        /// </summary>
        string EMV_CARD_TYPES = ConfigurationManager.AppSettings["ProcessEMVSRED_EMVCardTypes"];
        /// <summary>
        /// Read only by ProcessEMVSRED, which substitutes it for IssuerAuthenticationData when a
        /// successful reply carries none; if the key is missing the substitute is null.
        /// </summary>
        string FIXED_ISSUERAUTHENTICATIONDATA = ConfigurationManager.AppSettings["FIXED_ISSUERAUTHENTICATIONDATA"];

        /// <summary>
        /// Create the KeyValuePar for Transaction Details
        /// </summary>
        private KeyValuePair<String, String>[] UpdateTarnsactionDetailsMPPG(
            KeyValuePair<string, string>[] lpData)
        {
            // Builds a new array instead of editing the caller's. Each key has every '{' and '}'
            // removed wherever it occurs, and values pass through unchanged, so {Ref} becomes Ref
            // and a{b}c becomes abc. Order and duplicates are kept, so two keys that differ only
            // by braces end up identical. A null input gives an empty array, not null.
            List<KeyValuePair<String, String>> lrList = new List<KeyValuePair<string, string>>();

            try
            {
                if (lpData != null)
                {
                    String lsKey = String.Empty;
                    foreach (KeyValuePair<string, string> lpKeyValPar in lpData)
                    {
                        lsKey = lpKeyValPar.Key;
                        // Replace removes all occurrences, not just a leading and trailing pair,
                        // so {{x}} also becomes x.
                        lsKey = lsKey.Replace("{", "");
                        lsKey = lsKey.Replace("}", "");

                        lrList.Add(new KeyValuePair<String, String>(lsKey, lpKeyValPar.Value));
                    }
                }
            }
            catch (Exception ex)
            {

            }
            
            // An array is always returned, so callers assign a non-null details array even when
            // the input had no entries.
            return lrList.ToArray();
        }


        /// <summary>
        /// Sends a batch of encrypted card swipes to the service's ProcessCardSwipe operation.
        /// lpCardSwipeResponse holds the device read for each request at the same index and must be
        /// at least as long as lpRequest. The three arrays below share that indexing, so output i
        /// always describes request i. One output is returned per request, even when the service
        /// answers nothing, and any exception aborts the whole batch.
        /// </summary>
        public ProcessCardSwipeResponse[] ProcessCardSwipe(
            BLL.RequestCardSwipeResponse[] lpCardSwipeResponse,
            ProcessCardSwipeRequest[] lpRequest)
        {

            // used to store the customer guid if already passed in the aditional request data
            m_MAGNEFLEXCommon.debugMessage("+ MPPGHelper:ProcessCardSwipe");
            MAGNEFLEX.Core.MPPGV3WS.ProcessCardSwipeResponse[] lrResponse = new MAGNEFLEX.Core.MPPGV3WS.ProcessCardSwipeResponse[lpRequest.Length];
            MAGNEFLEX.Core.MPPGV3WS.ProcessCardSwipeRequest[] lrRequest = new MAGNEFLEX.Core.MPPGV3WS.ProcessCardSwipeRequest[lpRequest.Length];
            // Outputs and their sub-objects are created for every index before the call, so items
            // the service does not answer still come back as empty, non-null responses.
            ProcessCardSwipeResponse[] lrOut = new ProcessCardSwipeResponse[lpRequest.Length];
            // One GUID for the whole call, not one per request. Requests without their own
            // CUSTOMERTRANSACTIONID share it, and the second and third catch blocks report it as
            // both identifiers of the rethrown fault.
            string lsCustomerTransactionID = System.Guid.NewGuid().ToString();

            try
            {
                
                // This sets the process-wide ServicePointManager default, not a setting of this
                // client alone. It replaces any other enabled protocols for connections opened
                // afterwards in the application domain, and it runs before the client's call
                // below.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                for (int i = 0; i < lpRequest.Length; i++)
                {
                    // The output's nested objects exist before anything is read, so the copies in
                    // the response loop never write into a null CardSwipeOutput or
                    // TransactionOutput.
                    lrOut[i] = new ProcessCardSwipeResponse();
                    lrOut[i].TransactionOutput = new CardSwipeTransactionOutput();
                    lrOut[i].CardSwipeOutput = new CardSwipeOutput();

                    lrResponse[i] = new MAGNEFLEX.Core.MPPGV3WS.ProcessCardSwipeResponse();
                    lrRequest[i] = new MAGNEFLEX.Core.MPPGV3WS.ProcessCardSwipeRequest();

                    lrResponse[i].CardSwipeOutput = new MAGNEFLEX.Core.MPPGV3WS.CardSwipeOutput();
                    lrResponse[i].TransactionOutput = new MAGNEFLEX.Core.MPPGV3WS.TransactionOutput();
                    lrRequest[i].CardSwipeInput = new MAGNEFLEX.Core.MPPGV3WS.CardSwipeInput();
                    lrRequest[i].CardSwipeInput.EncryptedCardSwipe = new MAGNEFLEX.Core.MPPGV3WS.EncryptedCardSwipe();
                    lrRequest[i].TransactionInput = new MAGNEFLEX.Core.MPPGV3WS.TransactionInput();
                    lrRequest[i].CardSwipeInput.EncryptedCardSwipe = new MAGNEFLEX.Core.MPPGV3WS.EncryptedCardSwipe();
                    m_MAGNEFLEXCommon.debugMessage(": MPPGHelper:ProcessCardSwipe:All Created");

                    m_MAGNEFLEXCommon.debugMessage("+ MPPGHelper:ProcessCardSwipe:CardSwipeOutput");
                    // A device-side fault is copied to the output, but this request is still built
                    // and sent with its encrypted swipe fields left unset. If the service then
                    // reports a fault for this index, that fault replaces the device fault.
                    // Otherwise the device fault stays next to the service's results.
                    if (lpCardSwipeResponse[i].MAGNEFLEXFaultException != null)
                    {
                        m_MAGNEFLEXCommon.debugMessage(": MPPGHelper:ProcessCardSwipe:Fault Detected");
                        lrOut[i].MAGNEFLEXFaultException = lpCardSwipeResponse[i].MAGNEFLEXFaultException;
                    }
                    else if (lpCardSwipeResponse[i].TransactionOutput != null)
                    {
                        // Track data, device serial number, KSN, MagnePrint and MagnePrintStatus
                        // are passed through exactly as the device result reported them.
                        lrRequest[i].CardSwipeInput.EncryptedCardSwipe.Track1 = lpCardSwipeResponse[i].TransactionOutput.CardSwipeOutput.Track1;
                        lrRequest[i].CardSwipeInput.EncryptedCardSwipe.Track2 = lpCardSwipeResponse[i].TransactionOutput.CardSwipeOutput.Track2;
                        lrRequest[i].CardSwipeInput.EncryptedCardSwipe.Track3 = lpCardSwipeResponse[i].TransactionOutput.CardSwipeOutput.Track3;
                        lrRequest[i].CardSwipeInput.EncryptedCardSwipe.DeviceSN = lpCardSwipeResponse[i].TransactionOutput.CardSwipeOutput.DeviceSN;
                        lrRequest[i].CardSwipeInput.EncryptedCardSwipe.KSN = lpCardSwipeResponse[i].TransactionOutput.CardSwipeOutput.KSN;
                        lrRequest[i].CardSwipeInput.EncryptedCardSwipe.MagnePrint = lpCardSwipeResponse[i].TransactionOutput.CardSwipeOutput.MagnePrint;
                        lrRequest[i].CardSwipeInput.EncryptedCardSwipe.MagnePrintStatus = lpCardSwipeResponse[i].TransactionOutput.CardSwipeOutput.MagnePrintStatus;
                    }
                    m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:ProcessCardSwipe:CardSwipeOutput");

                    m_MAGNEFLEXCommon.debugMessage("+ MPPGHelper:ProcessCardSwipe:TransactionInput");
                    // The type is translated by name through GetMPPGTransactionType, so a value it
                    // does not list is sent as VOID. TransactionInput must be non-null on each
                    // caller request; it is dereferenced without a check.
                    lrRequest[i].TransactionInput.TransactionType = GetMPPGTransactionType(lpRequest[i].TransactionInput.TransactionType);
                    lrRequest[i].TransactionInput.ProcessorName = lpRequest[i].TransactionInput.ProcessorName;
                    m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:ProcessCardSwipe:TransactionInput");

                    m_MAGNEFLEXCommon.debugMessage("+ MPPGHelper:ProcessCardSwipe:CardSwipeInput");
                    // CVV and ZIP are copied as given, including null, because the service request
                    // has its own CardSwipeInput created above.
                    lrRequest[i].CardSwipeInput.CVV = lpRequest[i].CardSwipeInput.CVV;
                    lrRequest[i].CardSwipeInput.ZIP = lpRequest[i].CardSwipeInput.ZIP;
                    m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:ProcessCardSwipe:CardSwipeInput");

                    // Detail keys reach the service with their braces stripped by
                    // UpdateTarnsactionDetailsMPPG, and absent details are left unset.
                    if (lpRequest[i].TransactionInput.TransactionInputDetails != null)
                    {
                        lrRequest[i].TransactionInput.TransactionInputDetails = UpdateTarnsactionDetailsMPPG(lpRequest[i].TransactionInput.TransactionInputDetails);
                    }

                    // The additional data is forwarded to the service and is also the only source
                    // scanned below for caller credentials and a caller-supplied transaction id.
                    if (lpRequest[i].AdditionalRequestData != null)
                    {
                        lrRequest[i].AdditionalRequestData = lpRequest[i].AdditionalRequestData;
                    }


                    lrRequest[i].Authentication = new MAGNEFLEX.Core.MPPGV3WS.Authentication();
                    // Credentials start empty. They are taken from the request only if the scan
                    // below finds all three non-empty; otherwise the configured defaults are
                    // applied.
                    Boolean lbUseDefaultData = true;

                    String lsCustomerCode = "";
                    String lsUserName = "";
                    String lsPassword = "";


                    if (lrRequest[i].AdditionalRequestData != null)
                    {
                        foreach (KeyValuePair<String, String> lpEntry in lrRequest[i].AdditionalRequestData)
                        {
                            // Keys match regardless of case through ToUpper, so authentication or
                            // Authentication also match. The value must be an XML document, and
                            // each XPath from m_MAGNEFLEXHelper takes the InnerText of its first
                            // matching node. A missing node leaves that credential as it was, so a
                            // later AUTHENTICATION entry in the same data can fill it in or
                            // overwrite it.
                            if (lpEntry.Key.ToUpper().Equals("AUTHENTICATION"))
                            {
                                XmlDocument lxAuthentication = new XmlDocument();
                                // With no resolver, LoadXml does not fetch external DTDs or entity
                                // content that the caller's value refers to.
                                lxAuthentication.XmlResolver = null;
                                XmlNode lxNode = null;

                                try
                                {
                                    lxAuthentication.LoadXml(lpEntry.Value);
                                    lxNode = lxAuthentication.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_USERNAME);
                                    if (lxNode != null)
                                    {
                                        lsUserName = lxNode.InnerText;
                                    }

                                    lxNode = lxAuthentication.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_CUSTOMERCODE);
                                    if (lxNode != null)
                                    {
                                        lsCustomerCode = lxNode.InnerText;
                                    }

                                    lxNode = lxAuthentication.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_PASSWORD);
                                    if (lxNode != null)
                                    {
                                        lsPassword = lxNode.InnerText;
                                    }
                                }
                                catch (Exception lpEx)
                                {
                                    // Here, unlike the other Process methods, a malformed value is
                                    // thrown rather than recorded on the output. The exception
                                    // leaves the loop and reaches the outer catch blocks, which
                                    // each rethrow a new fault with code 107. So the whole batch
                                    // is abandoned before the service is called, and the caller
                                    // does not receive the 101 code built here.
                                    throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                                                null,
                                                lsCustomerTransactionID,
                                                System.Convert.ToString(101),
                                                "Invalid Authentication Data Format",
                                                null);
                                }
                            }
                            else if (lpEntry.Key.ToUpper().Equals("CUSTOMERTRANSACTIONID"))
                            {
                                // The caller's id replaces the shared GUID. Because
                                // lsCustomerTransactionID is declared outside the loop, this value
                                // also applies to every later request in the batch that does not
                                // set its own.
                                lsCustomerTransactionID = lpEntry.Value;
                            }
                        }

                        // All three values must be non-empty for the caller's credentials to be
                        // used, and a partial set is discarded entirely. For example, a username
                        // and password without a customer code sends all three configured defaults
                        // instead.
                        if (lsCustomerCode.Length > 0 &&
                        lsUserName.Length > 0 &&
                        lsPassword.Length > 0)
                        {
                            lbUseDefaultData = false;

                            lrRequest[i].Authentication.CustomerCode = lsCustomerCode;
                            lrRequest[i].Authentication.Username = lsUserName;
                            lrRequest[i].Authentication.Password = lsPassword;
                        }
                    }

                    // Also reached when AdditionalRequestData is null, in which case no scan
                    // happens at all.
                    if (lbUseDefaultData)
                    {
                        lrRequest[i].Authentication.CustomerCode = MPPG_CUSTOMERCODE;
                        lrRequest[i].Authentication.Username = MPPG_USERNAME;
                        lrRequest[i].Authentication.Password = MPPG_PASSWORD;
                    }


                    // Assigned after the scan so that a CUSTOMERTRANSACTIONID entry in this
                    // request, or one carried over from an earlier request, takes effect.
                    lrRequest[i].CustomerTransactionID = lsCustomerTransactionID;
                    lrRequest[i].TransactionInput.Amount = lpRequest[i].TransactionInput.Amount;
                }

                m_MAGNEFLEXCommon.debugMessage("+ MPPGHelper:ProcessCardSwipe:Calling MPPG");
                // One call for the whole batch. The returned array replaces lrResponse, so only
                // the service's objects are read below. An exception from the call or its
                // transport goes to the catch blocks, and no partial outputs are returned.
                lrResponse = m_MPPGClient.ProcessCardSwipe(lrRequest);
                m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:ProcessCardSwipe:Calling MPPG");

                // A null result leaves every output as it was created above, carrying only any
                // device faults copied earlier.
                if (lrResponse != null)
                {
                    m_MAGNEFLEXCommon.debugMessage(": MPPGHelper:ProcessCardSwipe:MPPG:Response Length:" + lrResponse.Length);
                    // The loop runs over the service's array but writes lrOut at the same index,
                    // so the service must answer in request order and with no more entries than
                    // were sent. If it sends fewer, the trailing outputs stay empty.
                    for (int i = 0; i < lrResponse.Length; i++)
                    {
                        m_MAGNEFLEXCommon.debugMessage("+ MPPGHelper:ProcessCardSwipe:MPPG:Common Data:");
                        // A per-item service fault becomes a MAGNEFLEXFaultException on that
                        // output, keeping the service's own code and reason and replacing any
                        // device fault stored earlier. Other items in the batch are unaffected.
                        if (lrResponse[i].MPPGv3WSFault != null)
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MPPGHelper:ProcessCardSwipe:Fault Detected:MPPG");
                            lrOut[i].MagTranID = lrResponse[i].MPPGv3WSFault.MagTranID;
                            lrOut[i].CustomerTransactionID = lrResponse[i].MPPGv3WSFault.CustomerTransactionID;
                            lrOut[i].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                                lrResponse[i].MPPGv3WSFault.MagTranID,
                                lrResponse[i].MPPGv3WSFault.CustomerTransactionID,
                                lrResponse[i].MPPGv3WSFault.FaultCode,
                                lrResponse[i].MPPGv3WSFault.FaultReason,
                                null);
                        }
                        else
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MPPGHelper:ProcessCardSwipe:No Fault Detected:MPPG");

                            // On success the identifiers come from the reply, so a caller-supplied
                            // or generated id is echoed back only as the service returns it.
                            lrOut[i].CustomerTransactionID = lrResponse[i].CustomerTransactionID;
                            lrOut[i].MagTranID = lrResponse[i].MagTranID;
                            lrOut[i].TransactionUTCTimestamp = lrResponse[i].TransactionUTCTimestamp;
                            m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:ProcessCardSwipe:MPPG:Common Data:");

                            m_MAGNEFLEXCommon.debugMessage("+ MPPGHelper:ProcessCardSwipe:MPPG:CardSwipeOutput Output:");
                            // CardSwipeOutput and TransactionOutput are each optional in the
                            // reply, and a missing one leaves the empty object created before the
                            // call.
                            if (lrResponse[i].CardSwipeOutput != null)
                            {
                                lrOut[i].CardSwipeOutput.CardID = lrResponse[i].CardSwipeOutput.CardID;
                                lrOut[i].CardSwipeOutput.IsReplay = lrResponse[i].CardSwipeOutput.IsReplay;
                                lrOut[i].CardSwipeOutput.MagnePrintScore = lrResponse[i].CardSwipeOutput.MagnePrintScore;

                                // AdditionalOutputData is copied only when present. Otherwise the
                                // output keeps whatever its fresh object held.
                                if(lrResponse[i].CardSwipeOutput.AdditionalOutputData != null)
                                {
                                    lrOut[i].CardSwipeOutput.AdditionalOutputData = lrResponse[i].CardSwipeOutput.AdditionalOutputData;
                                }
                            }
                            m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:ProcessCardSwipe:MPPG:CardSwipeOutput Output:");

                            // TransactionOutputDetails is copied only when present; the other
                            // transaction fields are copied as they are, including nulls.
                            if (lrResponse[i].TransactionOutput != null)
                            {
                                lrOut[i].TransactionOutput.TransactionMessage = lrResponse[i].TransactionOutput.TransactionMessage;
                                lrOut[i].TransactionOutput.TransactionStatus = lrResponse[i].TransactionOutput.TransactionStatus;
                                lrOut[i].TransactionOutput.AuthCode = lrResponse[i].TransactionOutput.AuthCode;
                                lrOut[i].TransactionOutput.AuthorizedAmount = lrResponse[i].TransactionOutput.AuthorizedAmount;
                                lrOut[i].TransactionOutput.AVSResult = lrResponse[i].TransactionOutput.AVSResult;
                                lrOut[i].TransactionOutput.CVVResult = lrResponse[i].TransactionOutput.CVVResult;
                                lrOut[i].TransactionOutput.Token = lrResponse[i].TransactionOutput.Token;
                                lrOut[i].TransactionOutput.IsTransactionApproved = lrResponse[i].TransactionOutput.IsTransactionApproved;
                                lrOut[i].TransactionOutput.TransactionID = lrResponse[i].TransactionOutput.TransactionID;

                                if(lrResponse[i].TransactionOutput.TransactionOutputDetails != null)
                                {
                                    lrOut[i].TransactionOutput.TransactionOutputDetails = lrResponse[i].TransactionOutput.TransactionOutputDetails;
                                }
                            }
                            m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:ProcessCardSwipe:MPPG:Transaction Output:");
                        }
                    }
                }
            }
            catch (FaultException<MAGNEFLEXException> lpFaultEx)
            {
                // A FaultException<MAGNEFLEXException> carries its identifiers in Detail, so they
                // are passed on. The other two catch blocks have no such detail read and use the
                // local id for both identifiers.
                m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:ProcessCardSwipe");
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                    lpFaultEx.Detail.MagTranID,
                    lpFaultEx.Detail.CustomerTransactionID,
                    System.Convert.ToString(107),
                    lpFaultEx.Message,
                    null);             
            }
            catch (FaultException<MPPGv3WSFault> lpFaultEx)
            {
                // Detail is not read here. The local id, either the GUID or the last
                // caller-supplied value, fills both the MagTranID and customer transaction id
                // slots, with the fault's message as the reason.
                m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:ProcessCardSwipe");
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                    lsCustomerTransactionID,
                    lsCustomerTransactionID,
                    System.Convert.ToString(107),
                    lpFaultEx.Message,
                    null);
            }
            catch (Exception ex)
            {
                // Any other exception also ends here. That includes exceptions raised while
                // building requests, such as a device array shorter than lpRequest, a request
                // without TransactionInput, or the malformed-authentication throw above if it is
                // not one of the two fault types.
                m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:ProcessCardSwipe");
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                    lsCustomerTransactionID,
                    lsCustomerTransactionID,
                    System.Convert.ToString(107),
                    ex.Message,
                    null);
            }

            m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:ProcessCardSwipe:Success");
            // Reached only when no exception occurred. Per-item faults travel inside the outputs
            // rather than being thrown.
            return lrOut;
        }

        /// <summary>
        /// Sends manually entered card data through the service's card-swipe operation. The
        /// device's ManualCardOutput fields are placed in an EncryptedCardSwipe, and the reply's
        /// CardSwipeOutput is copied back into ManualCardOutput. Request building follows
        /// ProcessCardSwipe except for MagnePrint and for a malformed authentication value, which
        /// is recorded on the output instead of aborting the batch. lpManualCardResponse must be
        /// indexed alongside lpRequest and be at least as long.
        /// </summary>
        public ProcessManualCardResponse[] ProcessManualCard(
            BLL.RequestManualCardResponse[] lpManualCardResponse,
            ProcessManualCardRequest[] lpRequest)
        {
          
            MAGNEFLEX.Core.MPPGV3WS.ProcessCardSwipeResponse[] lrResponse = new MAGNEFLEX.Core.MPPGV3WS.ProcessCardSwipeResponse[lpRequest.Length];
            MAGNEFLEX.Core.MPPGV3WS.ProcessCardSwipeRequest[] lrRequest = new MAGNEFLEX.Core.MPPGV3WS.ProcessCardSwipeRequest[lpRequest.Length];
            ProcessManualCardResponse[] lrOut = new ProcessManualCardResponse[lpRequest.Length]; 
            // As in ProcessCardSwipe, one GUID serves the whole batch until a request supplies its
            // own CUSTOMERTRANSACTIONID.
            string lsCustomerTransactionID = System.Guid.NewGuid().ToString();

            try
            {

                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                for (int i = 0; i < lpRequest.Length; i++)
                {
                    lrRequest[i] = new MAGNEFLEX.Core.MPPGV3WS.ProcessCardSwipeRequest();
                    lrResponse[i] = new MAGNEFLEX.Core.MPPGV3WS.ProcessCardSwipeResponse();
                    // Outputs are created before the call, so every index has a non-null
                    // ManualCardOutput and TransactionOutput to copy into later.
                    lrOut[i] = new ProcessManualCardResponse();
                    lrOut[i].TransactionOutput = new ManualCardTransactionOutput();
                    lrOut[i].ManualCardOutput = new ManualCardOutput();

                    lrResponse[i].CardSwipeOutput = new MAGNEFLEX.Core.MPPGV3WS.CardSwipeOutput();
                    lrRequest[i].CardSwipeInput = new MAGNEFLEX.Core.MPPGV3WS.CardSwipeInput();
                    lrRequest[i].CardSwipeInput.EncryptedCardSwipe = new MAGNEFLEX.Core.MPPGV3WS.EncryptedCardSwipe();
                    lrRequest[i].TransactionInput = new MAGNEFLEX.Core.MPPGV3WS.TransactionInput();
                    lrRequest[i].CardSwipeInput.EncryptedCardSwipe = new MAGNEFLEX.Core.MPPGV3WS.EncryptedCardSwipe();

                    // A device fault is copied to the output, but the request is still sent with
                    // empty swipe fields, and a service fault for this index replaces it later.
                    if (lpManualCardResponse[i].MAGNEFLEXFaultException != null)
                    {
                        lrOut[i].MAGNEFLEXFaultException = lpManualCardResponse[i].MAGNEFLEXFaultException;
                    }
                    else if (lpManualCardResponse[i].TransactionOutput != null)
                    {
                        lrRequest[i].CardSwipeInput.EncryptedCardSwipe.Track1 = lpManualCardResponse[i].TransactionOutput.ManualCardOutput.Track1;
                        lrRequest[i].CardSwipeInput.EncryptedCardSwipe.Track2 = lpManualCardResponse[i].TransactionOutput.ManualCardOutput.Track2;
                        lrRequest[i].CardSwipeInput.EncryptedCardSwipe.Track3 = lpManualCardResponse[i].TransactionOutput.ManualCardOutput.Track3;
                        lrRequest[i].CardSwipeInput.EncryptedCardSwipe.DeviceSN = lpManualCardResponse[i].TransactionOutput.ManualCardOutput.DeviceSN;
                        lrRequest[i].CardSwipeInput.EncryptedCardSwipe.KSN = lpManualCardResponse[i].TransactionOutput.ManualCardOutput.KSN;
                        lrRequest[i].CardSwipeInput.EncryptedCardSwipe.MagnePrintStatus = lpManualCardResponse[i].TransactionOutput.ManualCardOutput.MagnePrintStatus;
                        // MagnePrint is not copied from the device result as in ProcessCardSwipe.
                        // This fixed literal is sent in its place, while MagnePrintStatus is still
                        // copied from the device.
                        lrRequest[i].CardSwipeInput.EncryptedCardSwipe.MagnePrint = "0000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000";
                    }

                    lrRequest[i].TransactionInput.TransactionType = GetMPPGTransactionType(lpRequest[i].TransactionInput.TransactionType);
                    lrRequest[i].TransactionInput.ProcessorName = lpRequest[i].TransactionInput.ProcessorName;

                    // CVV and ZIP are read from ManualCardInput rather than CardSwipeInput and
                    // placed in the service's CardSwipeInput.
                    lrRequest[i].CardSwipeInput.CVV = lpRequest[i].ManualCardInput.CVV;
                    lrRequest[i].CardSwipeInput.ZIP = lpRequest[i].ManualCardInput.ZIP;


                    // Details get their braces stripped exactly as for swipes.
                    if (lpRequest[i].TransactionInput.TransactionInputDetails != null)
                    {
                        lrRequest[i].TransactionInput.TransactionInputDetails =
                            UpdateTarnsactionDetailsMPPG(lpRequest[i].TransactionInput.TransactionInputDetails);
                    }

                    if (lpRequest[i].AdditionalRequestData != null)
                    {
                        lrRequest[i].AdditionalRequestData = lpRequest[i].AdditionalRequestData;
                    }


                    // Credentials and the customer transaction id are resolved by the same scan
                    // and all-or-nothing rule as in ProcessCardSwipe.
                    lrRequest[i].Authentication = new MAGNEFLEX.Core.MPPGV3WS.Authentication();
                    Boolean lbUseDefaultData = true;

                    String lsCustomerCode = "";
                    String lsUserName = "";
                    String lsPassword = "";

                    if (lrRequest[i].AdditionalRequestData != null)
                    {
                        foreach (KeyValuePair<String, String> lpEntry in lrRequest[i].AdditionalRequestData)
                        {
                            // Matching is case-insensitive and XML-based, with each found node
                            // overwriting the credential gathered so far.
                            if (lpEntry.Key.ToUpper().Equals("AUTHENTICATION"))
                            {
                                XmlDocument lxAuthentication = new XmlDocument();
                                lxAuthentication.XmlResolver = null;
                                XmlNode lxNode = null;

                                try
                                {
                                    lxAuthentication.LoadXml(lpEntry.Value);
                                    lxNode = lxAuthentication.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_USERNAME);
                                    if (lxNode != null)
                                    {
                                        lsUserName = lxNode.InnerText;
                                    }

                                    lxNode = lxAuthentication.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_CUSTOMERCODE);
                                    if (lxNode != null)
                                    {
                                        lsCustomerCode = lxNode.InnerText;
                                    }

                                    lxNode = lxAuthentication.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_PASSWORD);
                                    if (lxNode != null)
                                    {
                                        lsPassword = lxNode.InnerText;
                                    }
                                }
                                catch (Exception lpEx)
                                {
                                    // The malformed value is recorded on this output with code 101
                                    // and the scan continues. The request is still sent with
                                    // whatever complete credentials the scan produced, or the
                                    // defaults. A service fault for this index replaces the 101
                                    // fault; if the service succeeds, the fault stays next to the
                                    // copied results.
                                    lrOut[i].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                                        null,
                                        lsCustomerTransactionID,
                                        System.Convert.ToString(101),
                                        "Invalid Authentication Data Format",
                                        null);
                                }
                            }
                            else if (lpEntry.Key.ToUpper().Equals("CUSTOMERTRANSACTIONID"))
                            {
                                // The caller's id carries into later requests of the batch that do
                                // not set their own, because the variable is declared outside the
                                // loop.
                                lsCustomerTransactionID = lpEntry.Value;
                            }
                        }

                        // All three must be non-empty; otherwise all three configured defaults are
                        // used.
                        if (lsCustomerCode.Length > 0 &&
                            lsUserName.Length > 0 &&
                            lsPassword.Length > 0)
                        {
                            lbUseDefaultData = false;

                            lrRequest[i].Authentication.CustomerCode = lsCustomerCode;
                            lrRequest[i].Authentication.Username = lsUserName;
                            lrRequest[i].Authentication.Password = lsPassword;
                        }
                    }

                    if (lbUseDefaultData)
                    {
                        lrRequest[i].Authentication.CustomerCode = MPPG_CUSTOMERCODE;
                        lrRequest[i].Authentication.Username = MPPG_USERNAME;
                        lrRequest[i].Authentication.Password = MPPG_PASSWORD;
                    }


                    // Set after the scan, so this request's own CUSTOMERTRANSACTIONID, if any, is
                    // used.
                    lrRequest[i].CustomerTransactionID = lsCustomerTransactionID;
                    lrRequest[i].TransactionInput.Amount = lpRequest[i].TransactionInput.Amount;
                }

                // The manual batch goes to the same ProcessCardSwipe operation as swipes, and the
                // returned array replaces lrResponse. Any exception here or earlier goes to the
                // catch blocks with code 107.
                lrResponse = m_MPPGClient.ProcessCardSwipe(lrRequest);

                // A null result leaves every output as created, with only device or authentication
                // faults set.
                if (lrResponse != null)
                {
                    for (int i = 0; i < lrResponse.Length; i++)
                    {
                        // A service fault replaces any device or authentication fault recorded
                        // earlier for this index; the reply must keep request order.
                        if (lrResponse[i].MPPGv3WSFault != null)
                        {
                            lrOut[i].MagTranID = lrResponse[i].MPPGv3WSFault.MagTranID;
                            lrOut[i].CustomerTransactionID = lrResponse[i].MPPGv3WSFault.CustomerTransactionID;
                            lrOut[i].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                                lrResponse[i].MPPGv3WSFault.MagTranID,
                                lrResponse[i].MPPGv3WSFault.CustomerTransactionID,
                                lrResponse[i].MPPGv3WSFault.FaultCode,
                                lrResponse[i].MPPGv3WSFault.FaultReason,
                                null);
                        }
                        else
                        {
                            lrOut[i].CustomerTransactionID = lrResponse[i].CustomerTransactionID;
                            lrOut[i].MagTranID = lrResponse[i].MagTranID;
                            lrOut[i].TransactionUTCTimestamp = lrResponse[i].TransactionUTCTimestamp;

                            // TransactionOutputDetails is copied only when present; the other
                            // fields are copied as returned, including nulls.
                            if (lrResponse[i].TransactionOutput != null)
                            {
                                lrOut[i].TransactionOutput.TransactionMessage = lrResponse[i].TransactionOutput.TransactionMessage;
                                lrOut[i].TransactionOutput.TransactionStatus = lrResponse[i].TransactionOutput.TransactionStatus;
                                lrOut[i].TransactionOutput.AuthCode = lrResponse[i].TransactionOutput.AuthCode;
                                lrOut[i].TransactionOutput.AuthorizedAmount = lrResponse[i].TransactionOutput.AuthorizedAmount;
                                lrOut[i].TransactionOutput.AVSResult = lrResponse[i].TransactionOutput.AVSResult;
                                lrOut[i].TransactionOutput.CVVResult = lrResponse[i].TransactionOutput.CVVResult;
                                lrOut[i].TransactionOutput.IsTransactionApproved = lrResponse[i].TransactionOutput.IsTransactionApproved;
                                lrOut[i].TransactionOutput.TransactionID = lrResponse[i].TransactionOutput.TransactionID;
                                lrOut[i].TransactionOutput.Token = lrResponse[i].TransactionOutput.Token;

                                if (lrResponse[i].TransactionOutput.TransactionOutputDetails != null)
                                {
                                    lrOut[i].TransactionOutput.TransactionOutputDetails = lrResponse[i].TransactionOutput.TransactionOutputDetails;
                                }
                            }

                            // The service's CardSwipeOutput fields are mapped one by one onto
                            // ManualCardOutput, the only output shape this method returns.
                            if (lrResponse[i].CardSwipeOutput != null)
                            {
                                lrOut[i].ManualCardOutput.CardID = lrResponse[i].CardSwipeOutput.CardID;
                                lrOut[i].ManualCardOutput.IsReplay = lrResponse[i].CardSwipeOutput.IsReplay;
                                lrOut[i].ManualCardOutput.MagnePrintScore = lrResponse[i].CardSwipeOutput.MagnePrintScore;

                                if(lrResponse[i].CardSwipeOutput.AdditionalOutputData != null)
                                {
                                    lrOut[i].ManualCardOutput.AdditionalOutputData = lrResponse[i].CardSwipeOutput.AdditionalOutputData;
                                }
                            }
                        }

                    }
                }
            }
            catch (FaultException<MAGNEFLEXException> lpFaultEx)
            {
                // Unlike ProcessCardSwipe, these catch blocks do not log before rethrowing, but
                // they build the same code-107 faults.
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                    lpFaultEx.Detail.MagTranID,
                    lpFaultEx.Detail.CustomerTransactionID,
                    System.Convert.ToString(107),
                    lpFaultEx.Message,
                    null);
            }
            catch (FaultException<MPPGv3WSFault> lpFaultEx)
            {
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                    lsCustomerTransactionID,
                    lsCustomerTransactionID,
                    System.Convert.ToString(107),
                    lpFaultEx.Message,
                    null);
            }
            catch (Exception ex)
            {
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                    lsCustomerTransactionID,
                    lsCustomerTransactionID,
                    System.Convert.ToString(107),
                    ex.Message,
                    null);
            }
      
            // Per-item faults are returned inside the outputs, and only exceptions are thrown.
            return lrOut;
        }

        /// <summary>
        /// Sends transactions identified by ReferenceTransactionID and ReferenceAuthCode instead of
        /// card data, so no device array is needed. Credentials and the customer transaction id are
        /// resolved first. Then the transaction input is rebuilt from the caller's values and one
        /// batched call is made. Outputs use the service's TransactionOutput type directly.
        /// </summary>
        public ProcessReferenceIDResponse[] ProcessReferenceID(
            ProcessReferenceIDRequest[] lpRequest)
        {

            
            ProcessReferenceIDResponse[] lrOut = new ProcessReferenceIDResponse[lpRequest.Length];
            MAGNEFLEX.Core.MPPGV3WS.ProcessReferenceIDResponse[] lrResponse = new MAGNEFLEX.Core.MPPGV3WS.ProcessReferenceIDResponse[lpRequest.Length];
            MAGNEFLEX.Core.MPPGV3WS.ProcessReferenceIDRequest[] lrRequest = new MAGNEFLEX.Core.MPPGV3WS.ProcessReferenceIDRequest[lpRequest.Length];

            // One GUID for the batch, overridden by a request's CUSTOMERTRANSACTIONID, which then
            // also applies to later requests that supply none.
            string lsCustomerTransactionID = System.Guid.NewGuid().ToString();

            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                for (int i = 0; i < lpRequest.Length; i++)
                {
                    lrRequest[i] = new MAGNEFLEX.Core.MPPGV3WS.ProcessReferenceIDRequest();
                    lrResponse[i] = new MAGNEFLEX.Core.MPPGV3WS.ProcessReferenceIDResponse();
                    lrOut[i] = new ProcessReferenceIDResponse();
                    // The output's TransactionOutput is the service type itself and is filled
                    // field by field after the call.
                    lrOut[i].TransactionOutput = new MAGNEFLEX.Core.MPPGV3WS.TransactionOutput();
                    lrResponse[i].TransactionOutput = new MAGNEFLEX.Core.MPPGV3WS.TransactionOutput();
                    lrRequest[i].TransactionInput = new MAGNEFLEX.Core.MPPGV3WS.ReferenceIDTransactionInput();
                    // Authentication is created once here and is not touched when TransactionInput
                    // is replaced later in the loop, so the credentials chosen below survive that
                    // replacement.
                    lrRequest[i].Authentication = new MAGNEFLEX.Core.MPPGV3WS.Authentication();


                    // Forwarded to the service and scanned below for credentials and a
                    // caller-supplied transaction id.
                    if (lpRequest[i].AdditionalRequestData != null)
                        lrRequest[i].AdditionalRequestData = lpRequest[i].AdditionalRequestData;

                    if (lpRequest[i].TransactionInput.TransactionInputDetails != null)
                        lrRequest[i].TransactionInput.TransactionInputDetails = UpdateTarnsactionDetailsMPPG(lpRequest[i].TransactionInput.TransactionInputDetails);

                    Boolean lbUseDefaultData = true;

                    String lsCustomerCode = "";
                    String lsUserName = "";
                    String lsPassword = "";

                    // Same scan as ProcessCardSwipe: case-insensitive keys, XPath-selected
                    // credential values, and all three required before the caller's set replaces
                    // the defaults.
                    if (lrRequest[i].AdditionalRequestData != null)
                    {
                        foreach (KeyValuePair<String, String> lpEntry in lrRequest[i].AdditionalRequestData)
                        {
                            if (lpEntry.Key.ToUpper().Equals("AUTHENTICATION"))
                            {
                                XmlDocument lxAuthentication = new XmlDocument();
                                lxAuthentication.XmlResolver = null;
                                XmlNode lxNode = null;

                                try
                                {
                                    lxAuthentication.LoadXml(lpEntry.Value);
                                    lxNode = lxAuthentication.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_USERNAME);
                                    if (lxNode != null)
                                    {
                                        lsUserName = lxNode.InnerText;
                                    }

                                    lxNode = lxAuthentication.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_CUSTOMERCODE);
                                    if (lxNode != null)
                                    {
                                        lsCustomerCode = lxNode.InnerText;
                                    }

                                    lxNode = lxAuthentication.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_PASSWORD);
                                    if (lxNode != null)
                                    {
                                        lsPassword = lxNode.InnerText;
                                    }
                                }
                                catch (Exception lpEx)
                                {
                                    // As in ProcessManualCard, a malformed value is recorded with
                                    // code 101 and the batch continues. The request is still sent,
                                    // and a service fault for this index replaces this fault.
                                    lrOut[i].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                                                                                                            null,
                                                                                                            lsCustomerTransactionID,
                                                                                                            System.Convert.ToString(101),
                                                                                                            "Invalid Authentication Data Format",
                                                                                                            null);
                                }
                            }
                            else if (lpEntry.Key.ToUpper().Equals("CUSTOMERTRANSACTIONID"))
                            {
                                // Carries into later requests of the batch, since the variable
                                // lives outside the loop.
                                lsCustomerTransactionID = lpEntry.Value;
                            }
                        }

                        // A partial set of caller credentials is discarded in favour of all three
                        // defaults.
                        if (lsCustomerCode.Length > 0 &&
                            lsUserName.Length > 0 &&
                            lsPassword.Length > 0)
                        {
                            lbUseDefaultData = false;

                            lrRequest[i].Authentication.CustomerCode = lsCustomerCode;
                            lrRequest[i].Authentication.Username = lsUserName;
                            lrRequest[i].Authentication.Password = lsPassword;
                        }
                    }

                    if (lbUseDefaultData)
                    {
                        lrRequest[i].Authentication.CustomerCode = MPPG_CUSTOMERCODE;
                        lrRequest[i].Authentication.Username = MPPG_USERNAME;
                        lrRequest[i].Authentication.Password = MPPG_PASSWORD;
                    }

                    // The id and Authentication are set on the request itself, not on
                    // TransactionInput, so they survive the replacement that follows.
                    lrRequest[i].CustomerTransactionID = lsCustomerTransactionID;
                    // The input object is replaced here, so the caller's details are stripped of
                    // their braces again below.
                    lrRequest[i].TransactionInput = new MAGNEFLEX.Core.MPPGV3WS.ReferenceIDTransactionInput();
                    // Only these fields are copied into the rebuilt input: amount, processor, the
                    // mapped transaction type, the two reference fields and the stripped details.
                    lrRequest[i].TransactionInput.Amount = lpRequest[i].TransactionInput.Amount;
                    lrRequest[i].TransactionInput.ProcessorName = lpRequest[i].TransactionInput.ProcessorName;
                    // A type GetMPPGTransactionType does not list is sent as VOID.
                    lrRequest[i].TransactionInput.TransactionType = GetMPPGTransactionType(lpRequest[i].TransactionInput.TransactionType);
                    lrRequest[i].TransactionInput.ReferenceTransactionID = lpRequest[i].TransactionInput.ReferenceTransactionID;
                    lrRequest[i].TransactionInput.ReferenceAuthCode = lpRequest[i].TransactionInput.ReferenceAuthCode;
                    if (lpRequest[i].TransactionInput.TransactionInputDetails != null)
                        lrRequest[i].TransactionInput.TransactionInputDetails = UpdateTarnsactionDetailsMPPG(lpRequest[i].TransactionInput.TransactionInputDetails);
                }

                // One batched call, and the service's array replaces lrResponse. Its entries must
                // be in request order and no more numerous than the requests.
                lrResponse = m_MPPGClient.ProcessReferenceID(lrRequest);

                // A null result leaves each output with only any 101 authentication fault recorded
                // above.
                if (lrResponse != null)
                {
                    for (int i = 0; i < lrResponse.Length; i++)
                    {
                        // A per-item service fault becomes this output's fault, replacing any
                        // authentication fault, with the service's code and reason.
                        if (lrResponse[i].MPPGv3WSFault != null)
                        {
                            lrOut[i].MagTranID = lrResponse[i].MPPGv3WSFault.MagTranID;
                            lrOut[i].CustomerTransactionID = lrResponse[i].MPPGv3WSFault.CustomerTransactionID;
                            lrOut[i].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                                lrResponse[i].MPPGv3WSFault.MagTranID,
                                lrResponse[i].MPPGv3WSFault.CustomerTransactionID,
                                lrResponse[i].MPPGv3WSFault.FaultCode,
                                lrResponse[i].MPPGv3WSFault.FaultReason,
                                null);
                        }
                        else
                        {
                            lrOut[i].CustomerTransactionID = lrResponse[i].CustomerTransactionID;
                            lrOut[i].MagTranID = lrResponse[i].MagTranID;
                            lrOut[i].TransactionUTCTimestamp = lrResponse[i].TransactionUTCTimestamp;

                            // Unlike the swipe path, TransactionOutputDetails is copied without a
                            // presence check, and AVS and CVV results are not copied at all.
                            if (lrResponse[i].TransactionOutput != null)
                            {
                                lrOut[i].TransactionOutput.TransactionID = lrResponse[i].TransactionOutput.TransactionID;
                                lrOut[i].TransactionOutput.TransactionMessage = lrResponse[i].TransactionOutput.TransactionMessage;
                                lrOut[i].TransactionOutput.TransactionStatus = lrResponse[i].TransactionOutput.TransactionStatus;
                                lrOut[i].TransactionOutput.IsTransactionApproved = lrResponse[i].TransactionOutput.IsTransactionApproved;
                                lrOut[i].TransactionOutput.AuthCode = lrResponse[i].TransactionOutput.AuthCode;
                                lrOut[i].TransactionOutput.AuthorizedAmount = lrResponse[i].TransactionOutput.AuthorizedAmount;
                                lrOut[i].TransactionOutput.TransactionOutputDetails = lrResponse[i].TransactionOutput.TransactionOutputDetails;
                                lrOut[i].TransactionOutput.Token = lrResponse[i].TransactionOutput.Token;
                            }
                        }
                    }
                }
            }
            catch (FaultException<MAGNEFLEXException> lpFaultEx)
            {
                // Identifiers come from the fault's Detail here. The other two catch blocks use
                // the local id for both.
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                    lpFaultEx.Detail.MagTranID,
                    lpFaultEx.Detail.CustomerTransactionID,
                    System.Convert.ToString(107),
                    lpFaultEx.Message,
                    null);
            }
            catch (FaultException<MPPGv3WSFault> lpFaultEx)
            {
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                    lsCustomerTransactionID,
                    lsCustomerTransactionID,
                    System.Convert.ToString(107),
                    lpFaultEx.Message,
                    null);
            }
            catch (Exception ex)
            {
                // Any other exception, including a request without TransactionInput, is rethrown
                // with code 107 and the local id.
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                    lsCustomerTransactionID,
                    lsCustomerTransactionID,
                    System.Convert.ToString(107),
                    ex.Message,
                    null);
            }

            // Reached only without an exception. Per-item faults travel inside the outputs.
            return lrOut;
        }

        /// <summary>
        /// Sends transactions that use a stored Token instead of card data. Its structure matches
        /// ProcessReferenceID: credentials and the customer transaction id are resolved first. Then
        /// the input is rebuilt from the caller's amount, processor, type and details, and the
        /// token is set on the request itself before one batched call.
        /// </summary>
        public ProcessTokenResponse[] ProcessToken(
           ProcessTokenRequest[] lpRequest)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MPPGHelper:ProcessToken");

            ProcessTokenResponse[] lrOut = new ProcessTokenResponse[lpRequest.Length];
            MAGNEFLEX.Core.MPPGV3WS.ProcessTokenResponse[] lrResponse = new MAGNEFLEX.Core.MPPGV3WS.ProcessTokenResponse[lpRequest.Length];
            MAGNEFLEX.Core.MPPGV3WS.ProcessTokenRequest[] lrRequest = new MAGNEFLEX.Core.MPPGV3WS.ProcessTokenRequest[lpRequest.Length];

            // One GUID for the batch, overridden by a request's CUSTOMERTRANSACTIONID, which also
            // applies to later requests that supply none.
            string lsCustomerTransactionID = System.Guid.NewGuid().ToString();

            try
            {

                // Process-wide protocol setting, applied before the client's call below as in the
                // other Process methods.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                for (int i = 0; i < lpRequest.Length; i++)
                {
                    lrRequest[i] = new MAGNEFLEX.Core.MPPGV3WS.ProcessTokenRequest();
                    lrResponse[i] = new MAGNEFLEX.Core.MPPGV3WS.ProcessTokenResponse();
                    lrOut[i] = new ProcessTokenResponse();
                    // The service's TransactionOutput type is used for the output, created empty
                    // so the copies below never meet null.
                    lrOut[i].TransactionOutput = new MAGNEFLEX.Core.MPPGV3WS.TransactionOutput();
                    lrResponse[i].TransactionOutput = new MAGNEFLEX.Core.MPPGV3WS.TransactionOutput();
                    lrRequest[i].TransactionInput = new MAGNEFLEX.Core.MPPGV3WS.TransactionInput();
                    // Created once, and kept when TransactionInput is replaced later in the loop.
                    lrRequest[i].Authentication = new MAGNEFLEX.Core.MPPGV3WS.Authentication();

                    // Forwarded to the service and scanned below.
                    if (lpRequest[i].AdditionalRequestData != null)
                    {
                        lrRequest[i].AdditionalRequestData = lpRequest[i].AdditionalRequestData;
                    }

                    if (lpRequest[i].TransactionInput.TransactionInputDetails != null)
                    {
                        lrRequest[i].TransactionInput.TransactionInputDetails = UpdateTarnsactionDetailsMPPG(lpRequest[i].TransactionInput.TransactionInputDetails);
                    }

                    Boolean lbUseDefaultData = true;

                    String lsCustomerCode = "";
                    String lsUserName = "";
                    String lsPassword = "";

                    // Same case-insensitive, XPath-based scan and all-or-nothing credential rule
                    // as the other Process methods.
                    if (lrRequest[i].AdditionalRequestData != null)
                    {
                        foreach (KeyValuePair<String, String> lpEntry in lrRequest[i].AdditionalRequestData)
                        {
                            if (lpEntry.Key.ToUpper().Equals("AUTHENTICATION"))
                            {
                                XmlDocument lxAuthentication = new XmlDocument();
                                lxAuthentication.XmlResolver = null;
                                XmlNode lxNode = null;

                                try
                                {
                                    lxAuthentication.LoadXml(lpEntry.Value);
                                    lxNode = lxAuthentication.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_USERNAME);
                                    if (lxNode != null)
                                    {
                                        lsUserName = lxNode.InnerText;
                                    }

                                    lxNode = lxAuthentication.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_CUSTOMERCODE);
                                    if (lxNode != null)
                                    {
                                        lsCustomerCode = lxNode.InnerText;
                                    }

                                    lxNode = lxAuthentication.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_PASSWORD);
                                    if (lxNode != null)
                                    {
                                        lsPassword = lxNode.InnerText;
                                    }
                                }
                                catch (Exception lpEx)
                                {
                                    // Recorded on the output with code 101. The batch continues,
                                    // the request is still sent, and a service fault for this
                                    // index replaces this fault.
                                    lrOut[i].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                                                                                                       null,
                                                                                                       lsCustomerTransactionID,
                                                                                                       System.Convert.ToString(101),
                                                                                                       "Invalid Authentication Data Format",
                                                                                                       null);
                                }
                            }
                            else if (lpEntry.Key.ToUpper().Equals("CUSTOMERTRANSACTIONID"))
                            {
                                // Carries into later requests that do not set their own, because
                                // the variable is declared outside the loop.
                                lsCustomerTransactionID = lpEntry.Value;
                            }
                        }

                        // A partial set of caller credentials is discarded and all three defaults
                        // are used.
                        if (lsCustomerCode.Length > 0 &&
                                   lsUserName.Length > 0 &&
                                   lsPassword.Length > 0)
                        {
                            lbUseDefaultData = false;

                            lrRequest[i].Authentication.CustomerCode = lsCustomerCode;
                            lrRequest[i].Authentication.Username = lsUserName;
                            lrRequest[i].Authentication.Password = lsPassword;
                        }
                    }

                    if (lbUseDefaultData)
                    {
                        lrRequest[i].Authentication.CustomerCode = MPPG_CUSTOMERCODE;
                        lrRequest[i].Authentication.Username = MPPG_USERNAME;
                        lrRequest[i].Authentication.Password = MPPG_PASSWORD;
                    }


                    // Set on the request, so it survives the input replacement that follows.
                    lrRequest[i].CustomerTransactionID = lsCustomerTransactionID;
                    // As in ProcessReferenceID, this new input object gets the brace-stripped
                    // details again.
                    lrRequest[i].TransactionInput = new MAGNEFLEX.Core.MPPGV3WS.TransactionInput();
                    lrRequest[i].TransactionInput.Amount = lpRequest[i].TransactionInput.Amount;
                    lrRequest[i].TransactionInput.ProcessorName = lpRequest[i].TransactionInput.ProcessorName;
                    lrRequest[i].TransactionInput.TransactionType = GetMPPGTransactionType(lpRequest[i].TransactionInput.TransactionType);
                    // Token is a request-level field and is passed on unchanged, including null.
                    lrRequest[i].Token = lpRequest[i].Token;
                    if (lpRequest[i].TransactionInput.TransactionInputDetails != null)
                        lrRequest[i].TransactionInput.TransactionInputDetails = UpdateTarnsactionDetailsMPPG(lpRequest[i].TransactionInput.TransactionInputDetails);

                }

                // One batched call whose array replaces lrResponse; entries are read by request
                // index.
                lrResponse = m_MPPGClient.ProcessToken(lrRequest);

                if (lrResponse != null)
                {
                    for (int i = 0; i < lrResponse.Length; i++)
                    {
                        // A service fault replaces any 101 authentication fault already stored on
                        // this output.
                        if (lrResponse[i].MPPGv3WSFault != null)
                        {
                            lrOut[i].MagTranID = lrResponse[i].MPPGv3WSFault.MagTranID;
                            lrOut[i].CustomerTransactionID = lrResponse[i].MPPGv3WSFault.CustomerTransactionID;
                            lrOut[i].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                                lrResponse[i].MPPGv3WSFault.MagTranID,
                                lrResponse[i].MPPGv3WSFault.CustomerTransactionID,
                                lrResponse[i].MPPGv3WSFault.FaultCode,
                                lrResponse[i].MPPGv3WSFault.FaultReason,
                                null);
                        }
                        else
                        {
                            lrOut[i].CustomerTransactionID = lrResponse[i].CustomerTransactionID;
                            lrOut[i].MagTranID = lrResponse[i].MagTranID;
                            lrOut[i].TransactionUTCTimestamp = lrResponse[i].TransactionUTCTimestamp;

                            // TransactionOutputDetails is copied without a presence check, and AVS
                            // and CVV results are not copied.
                            if (lrResponse[i].TransactionOutput != null)
                            {
                                lrOut[i].TransactionOutput.TransactionID = lrResponse[i].TransactionOutput.TransactionID;
                                lrOut[i].TransactionOutput.TransactionMessage = lrResponse[i].TransactionOutput.TransactionMessage;
                                lrOut[i].TransactionOutput.TransactionStatus = lrResponse[i].TransactionOutput.TransactionStatus;
                                lrOut[i].TransactionOutput.IsTransactionApproved = lrResponse[i].TransactionOutput.IsTransactionApproved;
                                lrOut[i].TransactionOutput.AuthCode = lrResponse[i].TransactionOutput.AuthCode;
                                lrOut[i].TransactionOutput.AuthorizedAmount = lrResponse[i].TransactionOutput.AuthorizedAmount;
                                lrOut[i].TransactionOutput.Token = lrResponse[i].TransactionOutput.Token;
                                lrOut[i].TransactionOutput.TransactionOutputDetails = lrResponse[i].TransactionOutput.TransactionOutputDetails;
                            }
                        }
                    }
                }

                // Logged only after a completed call, because the catch blocks of this method do
                // not log.
                m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:ProcessToken");
            }
            catch (FaultException<MAGNEFLEXException> lpFaultEx)
            {
                // Identifiers come from the fault's Detail. The next two catch blocks use the
                // local id for both.
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                    lpFaultEx.Detail.MagTranID,
                    lpFaultEx.Detail.CustomerTransactionID,
                    System.Convert.ToString(107),
                    lpFaultEx.Message,
                    null);
            }
            catch (FaultException<MPPGv3WSFault> lpFaultEx)
            {
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                    lsCustomerTransactionID,
                    lsCustomerTransactionID,
                    System.Convert.ToString(107),
                    lpFaultEx.Message,
                    null);
            }
            catch (Exception ex)
            {
                // Any other exception, including one raised while building requests, is rethrown
                // with code 107.
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                    lsCustomerTransactionID,
                    lsCustomerTransactionID,
                    System.Convert.ToString(107),
                    ex.Message,
                    null);
            }

            // Reached only without an exception. Per-item faults are inside the outputs.
            return lrOut;
        }

        /// <summary>
        /// Decides whether an EMV read should be sent as magnetic stripe. It returns true only when
        /// CardType exactly equals one entry of the comma-separated EMV_CARD_TYPES setting. The
        /// comparison is ordinal and case-sensitive with no trimming. With a setting of "A, B" the
        /// entries are "A" and " B", so a card type of "B" does not match. ProcessEMVSRED calls it
        /// only when no fallback was signalled and the device result is present.
        /// </summary>
        private Boolean IsMSRTransaction(String CardType)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MPPGHelper:IsMSRTransaction");

            // Each early return gives false, so a missing or empty setting, or a missing card
            // type, leads ProcessEMVSRED to choose EMV unless fallback applies.
            if (EMV_CARD_TYPES == null)
            {
                m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:IsMSRTransaction:EMV_CARD_TYPES null");
                return false;
            }

            if (EMV_CARD_TYPES.Length == 0)
            {
                m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:IsMSRTransaction:EMV_CARD_TYPES Length 0");
                return false;
            }

            if (CardType == null)
            {
                m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:IsMSRTransaction:CardType null");
                return false;
            }

            if (CardType.Length == 0)
            {
                m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:IsMSRTransaction:CardType Length 0");
                return false;
            }

            m_MAGNEFLEXCommon.debugMessage(": MPPGHelper:IsMSRTransaction:EMV_CARD_TYPES=" + EMV_CARD_TYPES);

            // Empty entries are kept, so a trailing comma adds an empty entry. That entry never
            // matches, because an empty CardType was already rejected.
            String[] lrMSRCards = EMV_CARD_TYPES.Split(',');

            if (lrMSRCards != null)
            {
                if (lrMSRCards.Length > 0)
                {
                    for (int i = 0; i < lrMSRCards.Length; i++)
                    {
                        m_MAGNEFLEXCommon.debugMessage(": IsMSRTransaction: Compare [" + lrMSRCards[i] + "]=[" + CardType + "]");

                        // The first match returns; later entries are not checked.
                        if (CardType.Equals(lrMSRCards[i]))
                        {
                            m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:IsMSRTransaction:true");
                            return true;
                        }
                    }
                }
                else
                {
                    m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:IsMSRTransaction:EMV_CARD_TYPES Length 0, No Card Type Defined");
                }
            }
            else
            {
                m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:IsMSRTransaction:EMV_CARD_TYPES, No Card Type Defined");
            }

            m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:IsMSRTransaction:false");
            return false;
        }

        /// <summary>
        /// Sends EMV SRED reads from lpSmartCardResponse, indexed alongside lpRequest; note the
        /// parameter order is reversed from the swipe and manual methods. For each item it chooses
        /// whether the service treats the data as EMV or as magnetic stripe. A missing
        /// IssuerAuthenticationData in a successful reply is replaced by the configured fixed
        /// value. A service fault does not replace a fault already on the output.
        /// </summary>
        public ProcessEMVSREDResponse[] ProcessEMVSRED(
            ProcessEMVSREDRequest[] lpRequest,
            BLL.RequestSmartCardResponse[] lpSmartCardResponse)
        {

            m_MAGNEFLEXCommon.debugMessage("+ MPPGHelper:ProcessEMVSRED");
            ProcessEMVSREDResponse[] lrOut = new ProcessEMVSREDResponse[lpRequest.Length];
            MAGNEFLEX.Core.MPPGV3WS.ProcessEMVSREDResponse[] lrResponse = new MAGNEFLEX.Core.MPPGV3WS.ProcessEMVSREDResponse[lpRequest.Length];
            MAGNEFLEX.Core.MPPGV3WS.ProcessEMVSREDRequest[] lrRequest = new MAGNEFLEX.Core.MPPGV3WS.ProcessEMVSREDRequest[lpRequest.Length];

            // One GUID for the batch, overridden by a request's CUSTOMERTRANSACTIONID, which also
            // applies to later requests that supply none.
            string lsCustomerTransactionID = System.Guid.NewGuid().ToString();

            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                m_MAGNEFLEXCommon.debugMessage(": MPPGHelper:ProcessEMVSRED:::Length:" + lpRequest.Length);

                for (int i = 0; i < lpRequest.Length; i++)
                {
                    lrOut[i] = new ProcessEMVSREDResponse();
                    // Outputs are created before the call, so every index returns a non-null
                    // output even if the service answers fewer items.
                    lrOut[i].TransactionOutput = new EMVSREDTransactionOutput();

                    lrRequest[i] = new MAGNEFLEX.Core.MPPGV3WS.ProcessEMVSREDRequest();
                    lrResponse[i] = new MAGNEFLEX.Core.MPPGV3WS.ProcessEMVSREDResponse();
                    lrRequest[i].EMVSREDInput = new MAGNEFLEX.Core.MPPGV3WS.EMVSREDInput();

                    // Fallback defaults to false and is set only from a non-null
                    // FallbackIndicator. A device fault or a missing device result leaves it
                    // false.
                    Boolean lbFallBack = false;

                    // A device fault is copied to the output, but the request is still sent with
                    // its EMVSREDInput fields unset. Unlike the other methods, a later service
                    // fault does not replace it.
                    if (lpSmartCardResponse[i].MAGNEFLEXFaultException != null)
                    {
                        lrOut[i].MAGNEFLEXFaultException = lpSmartCardResponse[i].MAGNEFLEXFaultException;
                    }
                    else if (lpSmartCardResponse[i].TransactionOutput != null)
                    {
                        // Encryption type, padded byte count, KSN and the encrypted data are
                        // passed through as the device reported them.
                        lrRequest[i].EMVSREDInput.EncryptionType = lpSmartCardResponse[i].TransactionOutput.EncryptionType;
                        lrRequest[i].EMVSREDInput.NumberOfPaddedBytes = lpSmartCardResponse[i].TransactionOutput.NumberOfPaddedBytes;
                        lrRequest[i].EMVSREDInput.KSN = lpSmartCardResponse[i].TransactionOutput.KSN;
                        lrRequest[i].EMVSREDInput.EMVSREDData = lpSmartCardResponse[i].TransactionOutput.EMVSREDData;
                        m_MAGNEFLEXCommon.debugMessage(": MPPGHelper:ProcessEMVSRED::[" + i + "]:EncryptionType:" + lrRequest[i].EMVSREDInput.EncryptionType);
                        m_MAGNEFLEXCommon.debugMessage(": MPPGHelper:ProcessEMVSRED::[" + i + "]:NumberOfPaddedBytes:" + lrRequest[i].EMVSREDInput.NumberOfPaddedBytes);
                        m_MAGNEFLEXCommon.debugMessage(": MPPGHelper:ProcessEMVSRED::[" + i + "]:KSN:" + lrRequest[i].EMVSREDInput.KSN);
                        m_MAGNEFLEXCommon.debugMessage(": MPPGHelper:ProcessEMVSRED::[" + i + "]:EMVSREDData:" + lrRequest[i].EMVSREDInput.EMVSREDData);
                        // Only the exact string "00" means no fallback. Any other non-null value,
                        // such as "01", selects fallback and therefore MagStripe mode below.
                        if (lpSmartCardResponse[i].TransactionOutput.FallbackIndicator != null)
                        {
                            if (lpSmartCardResponse[i].TransactionOutput.FallbackIndicator.Equals("00"))
                            {
                                lbFallBack = false;
                            }
                            else
                            {
                                lbFallBack = true;
                            }
                        }
                    }

                    // The transaction input is created here and, unlike in the reference and token
                    // methods, is not replaced later.
                    lrRequest[i].TransactionInput = new MAGNEFLEX.Core.MPPGV3WS.TransactionInput();

                    if (lpRequest[i].AdditionalRequestData != null)
                        lrRequest[i].AdditionalRequestData = lpRequest[i].AdditionalRequestData;

                    // Details get their braces stripped as in the other methods.
                    if (lpRequest[i].TransactionInput.TransactionInputDetails != null)
                    {
                        lrRequest[i].TransactionInput.TransactionInputDetails = UpdateTarnsactionDetailsMPPG(lpRequest[i].TransactionInput.TransactionInputDetails);
                    }

                    // Credentials and the customer transaction id follow the same scan and
                    // all-or-nothing rule as the other methods.
                    lrRequest[i].Authentication = new MAGNEFLEX.Core.MPPGV3WS.Authentication();

                    Boolean lbUseDefaultData = true;
                    String lsCustomerCode = "";
                    String lsUserName = "";
                    String lsPassword = "";

                    if (lrRequest[i].AdditionalRequestData != null)
                    {
                        foreach (KeyValuePair<String, String> lpEntry in lrRequest[i].AdditionalRequestData)
                        {
                            // Case-insensitive key match. Each XPath-selected node overwrites the
                            // value gathered so far.
                            if (lpEntry.Key.ToUpper().Equals("AUTHENTICATION"))
                            {
                                XmlDocument lxAuthentication = new XmlDocument();
                                lxAuthentication.XmlResolver = null;
                                XmlNode lxNode = null;

                                try
                                {
                                    lxAuthentication.LoadXml(lpEntry.Value);
                                    lxNode = lxAuthentication.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_USERNAME);
                                    if (lxNode != null)
                                        lsUserName = lxNode.InnerText;

                                    lxNode = lxAuthentication.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_CUSTOMERCODE);
                                    if (lxNode != null)
                                        lsCustomerCode = lxNode.InnerText;

                                    lxNode = lxAuthentication.SelectSingleNode(m_MAGNEFLEXHelper.AUTHENTICATION_PASSWORD);
                                    if (lxNode != null)
                                        lsPassword = lxNode.InnerText;
                                }
                                catch (Exception lpEx)
                                {
                                    // Recorded with code 101 and the batch continues. Because a
                                    // later service fault does not overwrite an existing fault
                                    // here, this 101 fault is what the caller sees for the item.
                                    m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:ProcessEMVSRED:Invalid Authentication Data Format");
                                    lrOut[i].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                                                                                                            null,
                                                                                                            lsCustomerTransactionID,
                                                                                                            System.Convert.ToString(101),
                                                                                                            "Invalid Authentication Data Format",
                                                                                                            null);
                                }
                            }
                            else if (lpEntry.Key.ToUpper().Equals("CUSTOMERTRANSACTIONID"))
                            {
                                // Carries into later requests of the batch that do not set their
                                // own.
                                lsCustomerTransactionID = lpEntry.Value;
                            }
                        }

                        // A partial set of caller credentials is discarded and all three defaults
                        // are used.
                        if (lsCustomerCode.Length > 0 &&
                            lsUserName.Length > 0 &&
                            lsPassword.Length > 0)
                        {
                            lbUseDefaultData = false;

                            lrRequest[i].Authentication.CustomerCode = lsCustomerCode;
                            lrRequest[i].Authentication.Username = lsUserName;
                            lrRequest[i].Authentication.Password = lsPassword;
                        }
                    }

                    if (lbUseDefaultData)
                    {
                        lrRequest[i].Authentication.CustomerCode = MPPG_CUSTOMERCODE;
                        lrRequest[i].Authentication.Username = MPPG_USERNAME;
                        lrRequest[i].Authentication.Password = MPPG_PASSWORD;
                    }

                    // Set after the scan so this request's own CUSTOMERTRANSACTIONID, if any, is
                    // used.
                    lrRequest[i].CustomerTransactionID = lsCustomerTransactionID;
                    lrRequest[i].TransactionInput.Amount = lpRequest[i].TransactionInput.Amount;

                    // Payment mode is decided in order. Fallback gives MagStripe. Otherwise, with
                    // no device fault and a device result present, a card type listed in the
                    // setting gives MagStripe and any other type gives EMV. A device fault or a
                    // missing result gives EMV. For example, indicator "01" gives MagStripe
                    // whatever the card type, while "00" with a listed card type also gives
                    // MagStripe through IsMSRTransaction.
                    if(lbFallBack)
                    {
                        lrRequest[i].EMVSREDInput.PaymentMode = MAGNEFLEX.Core.MPPGV3WS.PaymentMode.MagStripe;
                    }
                    else if(lpSmartCardResponse[i].MAGNEFLEXFaultException == null)
                    {
                        if (lpSmartCardResponse[i].TransactionOutput != null)
                        {
                            if (IsMSRTransaction(lpSmartCardResponse[i].TransactionOutput.CardType))
                            {
                                lrRequest[i].EMVSREDInput.PaymentMode = MAGNEFLEX.Core.MPPGV3WS.PaymentMode.MagStripe;
                            }
                            else
                            {
                                lrRequest[i].EMVSREDInput.PaymentMode = MAGNEFLEX.Core.MPPGV3WS.PaymentMode.EMV;
                            }
                        }
                        else
                        {
                            // No device result and no device fault: EMV is sent with empty EMV
                            // fields.
                            lrRequest[i].EMVSREDInput.PaymentMode = MAGNEFLEX.Core.MPPGV3WS.PaymentMode.EMV;
                        }
                    }
                    else
                    {
                        // A device fault also gets EMV, although the request carries no device
                        // data.
                        lrRequest[i].EMVSREDInput.PaymentMode = MAGNEFLEX.Core.MPPGV3WS.PaymentMode.EMV;
                    }

                    // A type that GetMPPGTransactionType does not list is sent as VOID.
                    lrRequest[i].TransactionInput.TransactionType = GetMPPGTransactionType(lpRequest[i].TransactionInput.TransactionType);
                    lrRequest[i].TransactionInput.ProcessorName = lpRequest[i].TransactionInput.ProcessorName;

                    m_MAGNEFLEXCommon.debugMessage(": MPPGHelper:ProcessEMVSRED::[" + i + "]:PaymentMode:" + lrRequest[i].EMVSREDInput.PaymentMode);
                    m_MAGNEFLEXCommon.debugMessage(": MPPGHelper:ProcessEMVSRED::[" + i + "]:TransactionType:" + lrRequest[i].TransactionInput.TransactionType);
                    m_MAGNEFLEXCommon.debugMessage(": MPPGHelper:ProcessEMVSRED::[" + i + "]:ProcessorName:" + lrRequest[i].TransactionInput.ProcessorName);
                    lrResponse[i].TransactionOutput = new MAGNEFLEX.Core.MPPGV3WS.TransactionOutput();
                }
                m_MAGNEFLEXCommon.debugMessage("+ MPPGHelper:ProcessEMVSRED:Calling MPPG");
                // One batched call for all items, and the returned array replaces lrResponse.
                // Items are matched back to outputs by index, so the service must answer in
                // request order.
                lrResponse = m_MPPGClient.ProcessEMVSRED(lrRequest);
                m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:ProcessEMVSRED:Calling MPPG");

                // A null result leaves every output with only any device or authentication fault
                // recorded earlier.
                if (lrResponse != null)
                {
                    for (int i = 0; i < lrResponse.Length; i++)
                    {
                        // A successful item must carry TransactionOutput, because it is
                        // dereferenced without a check here. Without it, a NullReferenceException
                        // ends in the general catch and the whole batch is reported as a code-107
                        // fault.
                        if (lrResponse[i].MPPGv3WSFault == null)
                        {
                            m_MAGNEFLEXCommon.debugMessage(": MPPGHelper:ProcessEMVSRED:No Fault Detected[" + i + "]");
                            lrOut[i].CustomerTransactionID = lrResponse[i].CustomerTransactionID;
                            lrOut[i].MagTranID = lrResponse[i].MagTranID;
                            lrOut[i].TransactionOutput.TransactionID = lrResponse[i].TransactionOutput.TransactionID;
                            lrOut[i].TransactionOutput.TransactionMessage = lrResponse[i].TransactionOutput.TransactionMessage;
                            lrOut[i].TransactionOutput.TransactionStatus = lrResponse[i].TransactionOutput.TransactionStatus;                            
                            lrOut[i].TransactionOutput.IssuerAuthenticationData = lrResponse[i].TransactionOutput.IssuerAuthenticationData;
                            lrOut[i].TransactionOutput.IssuerScriptTemplate1 = lrResponse[i].TransactionOutput.IssuerScriptTemplate1;
                            lrOut[i].TransactionOutput.IssuerScriptTemplate2 = lrResponse[i].TransactionOutput.IssuerScriptTemplate2;
                            lrOut[i].TransactionOutput.AuthCode = lrResponse[i].TransactionOutput.AuthCode;
                            lrOut[i].TransactionOutput.AuthorizedAmount = lrResponse[i].TransactionOutput.AuthorizedAmount;
                            lrOut[i].TransactionOutput.AVSResult = lrResponse[i].TransactionOutput.AVSResult;
                            lrOut[i].TransactionOutput.CVVResult = lrResponse[i].TransactionOutput.CVVResult;
                            lrOut[i].TransactionOutput.Token = lrResponse[i].TransactionOutput.Token;
                            lrOut[i].TransactionOutput.IsTransactionApproved = lrResponse[i].TransactionOutput.IsTransactionApproved;
                            lrOut[i].TransactionOutput.TransactionOutputDetails = lrResponse[i].TransactionOutput.TransactionOutputDetails;
                            // EMVSREDOutput is passed through as the service's own object rather
                            // than copied field by field.
                            lrOut[i].EMVSREDOutput = lrResponse[i].EMVSREDOutput;
                            lrOut[i].TransactionUTCTimestamp = lrResponse[i].TransactionUTCTimestamp;
                            m_MAGNEFLEXCommon.debugMessage(": MPPGHelper:ProcessEMVSRED:TransactionStatus:[" + i + "]:" + (lrOut[i].TransactionOutput.TransactionStatus != null ?
                                lrOut[i].TransactionOutput.TransactionStatus : "null"));
                            m_MAGNEFLEXCommon.debugMessage(": MPPGHelper:ProcessEMVSRED:IsTransactionApproved:[" + i + "]:" + (lrOut[i].TransactionOutput.IsTransactionApproved ? "true" : "false"));
                            m_MAGNEFLEXCommon.debugMessage(": MPPGHelper:ProcessEMVSRED:IssuerAuthenticationData:[" + i + "]:" +
                            (lrOut[i].TransactionOutput.IssuerAuthenticationData != null ? lrOut[i].TransactionOutput.IssuerAuthenticationData : "null"));

                            // The configured value is substituted only when the service returned
                            // null, and any non-null value from the service is kept. If the
                            // setting itself is missing, the field stays null.
                            if (lrOut[i].TransactionOutput.IssuerAuthenticationData == null)
                            {
                                lrOut[i].TransactionOutput.IssuerAuthenticationData = FIXED_ISSUERAUTHENTICATIONDATA;
                            }

                            m_MAGNEFLEXCommon.debugMessage(": MPPGHelper:ProcessEMVSRED:IssuerScriptTemplate1:[" + i + "]:" +
                                    (lrOut[i].TransactionOutput.IssuerScriptTemplate1 != null ? lrOut[i].TransactionOutput.IssuerScriptTemplate1 : "null"));

                            m_MAGNEFLEXCommon.debugMessage(": MPPGHelper:ProcessEMVSRED:IssuerScriptTemplate2:[" + i + "]:" +
                                    (lrOut[i].TransactionOutput.IssuerScriptTemplate2 != null ? lrOut[i].TransactionOutput.IssuerScriptTemplate2 : "null"));
                        }
                        else
                        {
                            // The fault's code and reason are logged before being stored.
                            m_MAGNEFLEXCommon.debugMessage(": MPPGHelper:ProcessEMVSRED:Fault Detected:[" + i + "]:"
                                + lrResponse[i].MPPGv3WSFault.FaultCode + ":"
                                + lrResponse[i].MPPGv3WSFault.FaultReason);
                            // MagTranID and the customer transaction id are always taken from the
                            // service fault, even when an earlier fault is kept below.
                            lrOut[i].MagTranID = lrResponse[i].MPPGv3WSFault.MagTranID;
                            lrOut[i].CustomerTransactionID = lrResponse[i].MPPGv3WSFault.CustomerTransactionID;

                            // An earlier fault, such as a device fault or a code-101
                            // authentication fault, is kept instead of being replaced. The caller
                            // then sees the first problem for this item, with identifiers from the
                            // service fault.
                            if (lrOut[i].MAGNEFLEXFaultException == null)
                            {
                                lrOut[i].MAGNEFLEXFaultException = new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                                        lrResponse[i].MPPGv3WSFault.MagTranID,
                                        lrResponse[i].MPPGv3WSFault.CustomerTransactionID,
                                        lrResponse[i].MPPGv3WSFault.FaultCode,
                                        lrResponse[i].MPPGv3WSFault.FaultReason,
                                        null);
                            }
                        }
                    }
                }
            }
            catch (FaultException<MPPGv3WSFault> lpFaultEx)
            {
                // The catch order differs from the other methods. Since
                // FaultException<MPPGv3WSFault> and FaultException<MAGNEFLEXException> are
                // unrelated closed generic types, each exception still matches the same block.
                // Here the local id fills both identifiers.
                m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:ProcessEMVSRED:" + lpFaultEx.Message);
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                    lsCustomerTransactionID,
                    lsCustomerTransactionID,
                    System.Convert.ToString(107),
                    lpFaultEx.Message,
                    null);
            }
            catch (FaultException<MAGNEFLEXException> lpFaultEx)
            {
                m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:ProcessEMVSRED:" + lpFaultEx.Message);
                // Identifiers come from the fault's Detail, and the message is logged before the
                // code-107 fault is thrown.
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                    lpFaultEx.Detail.MagTranID,
                    lpFaultEx.Detail.CustomerTransactionID,
                    System.Convert.ToString(107),
                    lpFaultEx.Message,
                    null);
            }
            catch (Exception ex)
            {
                m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:ProcessEMVSRED:" + ex.Message);
                // Any other exception, including one raised while building requests, is logged and
                // rethrown with code 107 and the local id.
                throw new MAGNEFLEXCommon.MAGNEFLEXFaultException(
                    lsCustomerTransactionID,
                    lsCustomerTransactionID,
                    System.Convert.ToString(107),
                    ex.Message,
                    null);
            }
            // Reached only without an exception. Per-item faults travel inside the outputs.
            m_MAGNEFLEXCommon.debugMessage("- MPPGHelper:ProcessEMVSRED");
            return lrOut;
        }


        /// <summary>
        /// Maps the application's TransactionType to the service enum by matching names. AUTHORIZE,
        /// SALE, CAPTURE, FORCE, REFUND, VOID, REJECT and TOKEN each return their namesake. Any
        /// value not listed, such as an integer cast to the enum, falls through the switch and
        /// returns VOID, so an unmapped type reaches the service as VOID instead of raising an
        /// error.
        /// </summary>
        public MAGNEFLEX.Core.MPPGV3WS.TransactionType GetMPPGTransactionType(TransactionType lpTransactionType)
        {
            try
            {
                switch (lpTransactionType)
                {
                    case TransactionType.AUTHORIZE:
                        {
                            return MAGNEFLEX.Core.MPPGV3WS.TransactionType.AUTHORIZE;
                        }
                    case TransactionType.SALE:
                        {
                            return MAGNEFLEX.Core.MPPGV3WS.TransactionType.SALE;
                        }
                    case TransactionType.CAPTURE:
                        {
                            return MAGNEFLEX.Core.MPPGV3WS.TransactionType.CAPTURE;
                        }
                    case TransactionType.FORCE:
                        {
                            return MAGNEFLEX.Core.MPPGV3WS.TransactionType.FORCE;
                        }
                    case TransactionType.REFUND:
                        {
                            return MAGNEFLEX.Core.MPPGV3WS.TransactionType.REFUND;
                        }
                    case TransactionType.VOID:
                        {
                            return MAGNEFLEX.Core.MPPGV3WS.TransactionType.VOID;
                        }
                    case TransactionType.REJECT:
                        {
                            return MAGNEFLEX.Core.MPPGV3WS.TransactionType.REJECT;
                        }
                    case TransactionType.TOKEN:
                        {
                            return MAGNEFLEX.Core.MPPGV3WS.TransactionType.TOKEN;
                        }
                }
            }
            catch (Exception lpEx)
            {
            }

            // Default for every value the switch does not match.
            return MAGNEFLEX.Core.MPPGV3WS.TransactionType.VOID;
        }
    }
}

/*
 * Accepts payment requests, mostly as arrays so several transactions travel in one call, and
 * checks that each request object and its required parts are present. It then passes the whole
 * array or the single request to the BLL instance and returns what the BLL produces. Validation
 * finishes before the BLL is called, so one bad element rejects the whole batch before any of it
 * is processed. Exceptions from the BLL call are rethrown as FaultException<MAGNEFLEXException>:
 * the program's own fault type keeps its message, code and transaction details, while any other
 * exception becomes fault code "101" carrying only its message. The two instance fields are the
 * only shared state, so one service object reuses one BLL and one helper for all its calls.
 */
using System;
using System.Xml.Serialization;
using System.ServiceModel;
using System.ServiceModel.Web;

using static MAGNEFLEX.Core.MAGNEFLEXCommon;
using MAGNEFLEX;
using MAGNEFLEX.Core.MPPGV3WS;
namespace MAGNEFLEX.Core
{
    /// <summary>
    /// Each public method is an operation that maps one request shape to the matching BLL method;
    /// no method keeps data between calls beyond the two fields below.
    /// </summary>
    public class MAGNEFLEXService 
    {
        /// <summary>
        /// Created once with the service object and used by every operation for the actual
        /// processing, so any state it holds is shared across calls made on the same instance.
        /// </summary>
        private BLL m_BLL = new BLL();
        /// <summary>
        /// Used only for debugMessage tracing, and only inside ProcessCardSwipe.
        /// </summary>
        private MAGNEFLEXCommon m_MAGNEFLEXCommon = new MAGNEFLEXCommon();
        /// <summary>
        /// Takes a batch of reference-ID requests; a null array is rejected, but an empty array
        /// passes the checks and goes to the BLL as it is.
        /// </summary>
        public ProcessReferenceIDResponse[] ProcessReferenceID(ProcessReferenceIDRequest[] ProcessReferenceIDRequest)
        {
            ProcessReferenceIDResponse[] Response;

            // Input errors all use fault code "101", the same code given below to failures that
            // are not the program's own fault type.
            if (ProcessReferenceIDRequest == null)
            {
                throw new FaultException<MAGNEFLEXException>(
                   new MAGNEFLEXException(),
                   "Invalid Request Object",
                   new FaultCode(Convert.ToString(101)));
            }

            Response = new ProcessReferenceIDResponse[ProcessReferenceIDRequest.Length];

            // Every element is checked before anything is processed; the message carries the index
            // of the first element whose TransactionInput is null, for example "[2]" when elements
            // 0 and 1 pass and element 2 does not.
            for (int i = 0; i < ProcessReferenceIDRequest.Length; i++)
            {
                if (ProcessReferenceIDRequest[i].TransactionInput == null)
                {
                    throw new FaultException<MAGNEFLEXException>(
                       new MAGNEFLEXException(),
                       "Invalid TransactionInput Request Object [" + i + "]",
                       new FaultCode(Convert.ToString(101)));
                }

                Response[i] = new ProcessReferenceIDResponse();
                Response[i].TransactionOutput = new MPPGV3WS.TransactionOutput();
            }

            try
            {
                // Only this call is inside the try, so only exceptions raised while the BLL
                // processes the batch are translated below; the input faults above reach the
                // caller as thrown.
                Response = this.m_BLL.ProcessReferenceID(ProcessReferenceIDRequest);
            }
            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException e)
            {
                // The program's own fault type is unpacked so the detail object keeps
                // AdditionalData, MagTranID, CustomerTransactionID and TransactionUTCTimestamp,
                // and the fault keeps the original message and code; C# requires this catch to
                // stay ahead of catch (Exception).
                throw new FaultException<MAGNEFLEXException>(
                   new MAGNEFLEXException() { AdditionalData = e.AdditionalData, MagTranID = e.MagTranID, CustomerTransactionID = e.CustomerTransactionID, TransactionUTCTimestamp = e.TransactionUTCTimestamp },
                   e.Message,
                   e.Code);
            }
            catch (FaultException e)
            {
                // Any other FaultException, typed faults included, is rewrapped with code "101",
                // so its original fault code and detail are replaced and only the message
                // survives.
                throw new FaultException<MAGNEFLEXException>(
                   new MAGNEFLEXException(),
                   e.Message,
                   new FaultCode(Convert.ToString(101)));
            }
            catch (Exception e)
            {
                // Remaining exceptions, such as a NullReferenceException raised inside the BLL,
                // become fault code "101" with the exception message as the reason, so the caller
                // receives a service fault.
                throw new FaultException<MAGNEFLEXException>(
                   new MAGNEFLEXException(),
                   e.Message,
                   new FaultCode(Convert.ToString(101)));
            }

            return Response;

        }
        /// <summary>
        /// Same validation and fault mapping as ProcessReferenceID, applied to token requests; an
        /// empty array is likewise handed to the BLL.
        /// </summary>
        public ProcessTokenResponse[] ProcessToken(ProcessTokenRequest[] ProcessTokenRequest)
        {
            ProcessTokenResponse[] Response;

            if (ProcessTokenRequest == null)
            {
                throw new FaultException<MAGNEFLEXException>(
                   new MAGNEFLEXException(),
                   "Invalid Request Object",
                   new FaultCode(Convert.ToString(101)));
            }

            Response = new ProcessTokenResponse[ProcessTokenRequest.Length];

            for (int i = 0; i < ProcessTokenRequest.Length; i++)
            {
                // The index in the message identifies the first element lacking TransactionInput.
                if (ProcessTokenRequest[i].TransactionInput == null)
                {
                    throw new FaultException<MAGNEFLEXException>(
                       new MAGNEFLEXException(),
                       "Invalid TransactionInput Request Object [" + i + "]",
                       new FaultCode(Convert.ToString(101)));
                }

                Response[i] = new ProcessTokenResponse();
                Response[i].TransactionOutput = new MPPGV3WS.TransactionOutput();               
            }

            try
            {
                // Only the BLL call is guarded; the three translations below match those of
                // ProcessReferenceID.
                Response = this.m_BLL.ProcessToken(ProcessTokenRequest);
            }
            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException e)
            {
                throw new FaultException<MAGNEFLEXException>(
                   new MAGNEFLEXException() { AdditionalData = e.AdditionalData, MagTranID = e.MagTranID, CustomerTransactionID = e.CustomerTransactionID, TransactionUTCTimestamp = e.TransactionUTCTimestamp },
                   e.Message,
                   e.Code);
            }
            catch (FaultException e)
            {
                throw new FaultException<MAGNEFLEXException>(
                   new MAGNEFLEXException(),
                   e.Message,
                   new FaultCode(Convert.ToString(101)));
            }
            catch (Exception e)
            {
                throw new FaultException<MAGNEFLEXException>(
                   new MAGNEFLEXException(),
                   e.Message,
                   new FaultCode(Convert.ToString(101)));
            }

            return Response;

        }

        /// <summary>
        /// Unlike the two operations above, this one rejects an empty array, which also keeps the
        /// device-type check on element 0 within bounds.
        /// </summary>
        public ProcessEMVSREDResponse[] ProcessEMVSRED(ProcessEMVSREDRequest[] ProcessEMVSREDRequest)
        {
            ProcessEMVSREDResponse[] Response;

            if (ProcessEMVSREDRequest == null || ProcessEMVSREDRequest.Length == 0)
            {
                throw new FaultException<MAGNEFLEXException>(
                   new MAGNEFLEXException(),
                   "Invalid Request Object",
                   new FaultCode(Convert.ToString(101)));
            }

            Response = new ProcessEMVSREDResponse[ProcessEMVSREDRequest.Length];

            // Only the first element's DeviceType is checked, and the message shows the enum's
            // numeric value rather than its name.
            if (ProcessEMVSREDRequest[0].DeviceType == MTDeviceType.None)
            {
                throw new FaultException<MAGNEFLEXException>(
                   new MAGNEFLEXException(),
                   "Invalid Device Type [" + (int)ProcessEMVSREDRequest[0].DeviceType + "]",
                   new FaultCode(Convert.ToString(101)));
            }

            for (int i = 0; i < ProcessEMVSREDRequest.Length; i++)
            {
                if (ProcessEMVSREDRequest[i].TransactionInput == null)
                {
                    throw new FaultException<MAGNEFLEXException>(
                       new MAGNEFLEXException(),
                       "Invalid TransactionInput Request Object [" + i + "]",
                       new FaultCode(Convert.ToString(101)));
                }

                Response[i] = new ProcessEMVSREDResponse();
                Response[i].TransactionOutput = new EMVSREDTransactionOutput();
            }

            try
            {
                // Exceptions from the EMV processing are translated below exactly as in the other
                // batch operations.
                Response = this.m_BLL.ProcessEMVSRED(ProcessEMVSREDRequest);
            }
            catch (MAGNEFLEXCommon.MAGNEFLEXFaultException e)
            {
                throw new FaultException<MAGNEFLEXException>(
                   new MAGNEFLEXException() { AdditionalData = e.AdditionalData, MagTranID = e.MagTranID, CustomerTransactionID = e.CustomerTransactionID, TransactionUTCTimestamp = e.TransactionUTCTimestamp },
                   e.Message,
                   e.Code);
            }
            catch (FaultException e)
            {
                throw new FaultException<MAGNEFLEXException>(
                   new MAGNEFLEXException(),
                   e.Message,
                   new FaultCode(Convert.ToString(101)));
            }
            catch (Exception e)
            {
                throw new FaultException<MAGNEFLEXException>(
                   new MAGNEFLEXException(),
                   e.Message,
                   new FaultCode(Convert.ToString(101)));
            }

            return Response;

        }

        /// <summary>
        /// Follows the ProcessEMVSRED pattern but also requires CardSwipeInput on each element, and
        /// traces progress through debugMessage: "+" marks entry to a step, "-" its exit and ":" an
        /// intermediate value.
        /// </summary>
        public ProcessCardSwipeResponse[] ProcessCardSwipe(ProcessCardSwipeRequest[] ProcessCardSwipeRequest)
        {
            m_MAGNEFLEXCommon.debugMessage("+ MagneFlexService:ProcessCardSwipe:");
            if (ProcessCardSwipeRequest == null || ProcessCardSwipeRequest.Length == 0)
            {
                // Every exit path, each throw included, first writes the matching "-" line so the
                // trace shows where the call ended.
                m_MAGNEFLEXCommon.debugMessage("- MagneFlexService:ProcessCardSwipe:");
                throw new FaultException<MAGNEFLEXException>(
                   new MAGNEFLEXException(),
                   "Invalid Request Object",
                   new FaultCode(Convert.ToString(101)));

            }

            if (ProcessCardSwipeRequest[0].DeviceType == MTDeviceType.None)
            {
                m_MAGNEFLEXCommon.debugMessage("- MagneFlexService:ProcessCardSwipe:");
                throw new FaultException<MAGNEFLEXException>(
                   new MAGNEFLEXException(),
                   "Invalid Device Type [" + (int)ProcessCardSwipeRequest[0].DeviceType + "]",
                   new FaultCode(Convert.ToString(101)));
            }

            for (int i = 0; i < ProcessCardSwipeRequest.Length; i++)
            {
                // CardSwipeInput is checked before TransactionInput, so an element missing both is
                // reported as a CardSwipeInput error.
                if (ProcessCardSwipeRequest[i].CardSwipeInput == null)
                {
                    m_MAGNEFLEXCommon.debugMessage("- MagneFlexService:ProcessCardSwipe:");
                    throw new FaultException<MAGNEFLEXException>(
                       new MAGNEFLEXException(),
                       "Invalid CardSwipeInput Request Object [" + i + "]",
                       new FaultCode(Convert.ToString(101)));
                }

                if (ProcessCardSwipeRequest[i].TransactionInput == null)
                {
                    m_MAGNEFLEXCommon.debugMessage("- MagneFlexService:ProcessCardSwipe:");
                    throw new FaultException<MAGNEFLEXException>(
                       new MAGNEFLEXException(),
                       "Invalid TransactionInput Request Object [" + i + "]",
                       new FaultCode(Convert.ToString(101)));
                }
            }
            ProcessCardSwipeResponse[] Response = new ProcessCardSwipeResponse[ProcessCardSwipeRequest.Length];

            // Logs the batch size, so three requests produce a line ending in "Size:3".
            m_MAGNEFLEXCommon.debugMessage(": MagneFlexService:ProcessCardSwipe:Size:" + ProcessCardSwipeRequest.Length);
            for (int i = 0; i < Response.Length; i++)
            {
                m_MAGNEFLEXCommon.debugMessage("+ MagneFlexService:ProcessCardSwipe:Create TransactionOutput");
                Response[i] = new ProcessCardSwipeResponse();
                Response[i].TransactionOutput = new CardSwipeTransactionOutput();
                m_MAGNEFLEXCommon.debugMessage("- MagneFlexService:ProcessCardSwipe:Create TransactionOutput");
            }


            try
            {
                // The paired "+" and "-" lines around the BLL call show in the trace whether it
                // returned or threw.
                m_MAGNEFLEXCommon.debugMessage("+ MagneFlexService:ProcessCardSwipe:Calling BLL");
                Response = this.m_BLL.ProcessCardSwipe(ProcessCardSwipeRequest);
                m_MAGNEFLEXCommon.debugMessage("- MagneFlexService:ProcessCardSwipe:Calling BLL");
        }
        catch (MAGNEFLEXCommon.MAGNEFLEXFaultException e)
        {
            // Carries the BLL fault's transaction details into the fault detail, the same four
            // fields the other operations copy in initializer form.
            MAGNEFLEXException ex = new MAGNEFLEXException();
            ex.AdditionalData = e.AdditionalData;
            ex.MagTranID = e.MagTranID;
            ex.CustomerTransactionID = e.CustomerTransactionID;
            ex.TransactionUTCTimestamp = e.TransactionUTCTimestamp;

            m_MAGNEFLEXCommon.debugMessage("- MagneFlexService:ProcessCardSwipe:");
            throw new FaultException<MAGNEFLEXException>(
               ex,
               e.Message,
               e.Code);
        }
        catch (FaultException e)
        {
            m_MAGNEFLEXCommon.debugMessage("- MagneFlexService:ProcessCardSwipe:");
            throw new FaultException<MAGNEFLEXException>(
                new MAGNEFLEXException(),
                e.Message,
                new FaultCode(Convert.ToString(101)));
        }
        catch (Exception e)
        {
            m_MAGNEFLEXCommon.debugMessage("- MagneFlexService:ProcessCardSwipe:");
            throw new FaultException<MAGNEFLEXException>(
               new MAGNEFLEXException(),
               e.Message,
               new FaultCode(Convert.ToString(101)));
        }

        // The success path writes the closing "-" trace before returning the BLL's array.
        m_MAGNEFLEXCommon.debugMessage("- MagneFlexService:ProcessCardSwipe:");
        return Response;

         
    }
    /// <summary>
    /// Requires ManualCardInput as well as TransactionInput on each element; the device check and
    /// fault mapping otherwise match ProcessEMVSRED.
    /// </summary>
    public ProcessManualCardResponse[] ProcessManualCard(ProcessManualCardRequest[] ProcessManualCardRequest)
    {
        ProcessManualCardResponse[] Response;

        if (ProcessManualCardRequest == null || ProcessManualCardRequest.Length == 0)
        {
            throw new FaultException<MAGNEFLEXException>(
               new MAGNEFLEXException(),
               "Invalid Request Object",
               new FaultCode(Convert.ToString(101)));

        }

        if (ProcessManualCardRequest[0].DeviceType == MTDeviceType.None)
        {
            throw new FaultException<MAGNEFLEXException>(
               new MAGNEFLEXException(),
               "Invalid Device Type [" + (int)ProcessManualCardRequest[0].DeviceType + "]",
               new FaultCode(Convert.ToString(101)));
        }

        for (int i = 0; i < ProcessManualCardRequest.Length; i++)
        {
            // ManualCardInput is checked first, so an element missing both inputs is reported as a
            // ManualCardInput error.
            if (ProcessManualCardRequest[i].ManualCardInput == null)
            {
                throw new FaultException<MAGNEFLEXException>(
                   new MAGNEFLEXException(),
                   "Invalid ManualCardInput Request Object [" + i + "]",
                   new FaultCode(Convert.ToString(101)));
            }

            if (ProcessManualCardRequest[i].TransactionInput == null)
            {
                throw new FaultException<MAGNEFLEXException>(
                   new MAGNEFLEXException(),
                   "Invalid TransactionInput Request Object [" + i + "]",
                   new FaultCode(Convert.ToString(101)));
            }
        }

        Response = new ProcessManualCardResponse[ProcessManualCardRequest.Length];

        // Here the response setup sits inside the try as well, so an exception while creating the
        // output objects would also be turned into a fault.
        try
        {
            for (int i = 0; i < ProcessManualCardRequest.Length; i++)
            {
                Response[i] = new ProcessManualCardResponse();
                Response[i].TransactionOutput = new ManualCardTransactionOutput();
            }

            Response = this.m_BLL.ProcessManualCard(ProcessManualCardRequest);
        }
        catch (MAGNEFLEXCommon.MAGNEFLEXFaultException e)
        {
            throw new FaultException<MAGNEFLEXException>(
               new MAGNEFLEXException() { AdditionalData = e.AdditionalData, MagTranID = e.MagTranID, CustomerTransactionID = e.CustomerTransactionID, TransactionUTCTimestamp = e.TransactionUTCTimestamp },
               e.Message,
               e.Code);
        }
        catch (FaultException e)
        {
            throw new FaultException<MAGNEFLEXException>(
               new MAGNEFLEXException(),
               e.Message,
               new FaultCode(Convert.ToString(101)));
        }
        catch (Exception e)
        {
            throw new FaultException<MAGNEFLEXException>(
               new MAGNEFLEXException(),
               e.Message,
               new FaultCode(Convert.ToString(101)));
        }

        return Response;


    }

    /// <summary>
    /// Handles one request rather than a batch. Its checks sit inside the try, so a validation
    /// fault is caught by the FaultException handler and rethrown with the same message and code
    /// "101"; the caller sees the same message and code either way.
    /// </summary>
    public RequestSignatureResponse RequestSignature(RequestSignatureRequest RequestSignatureRequest)
    {
        RequestSignatureResponse Response = new RequestSignatureResponse();
        try
        {
            if (RequestSignatureRequest == null)
            {
                throw new FaultException<MAGNEFLEXException>(
                   new MAGNEFLEXException(),
                   "Invalid Parameter",
                   new FaultCode(Convert.ToString(101)));
            }

            if (RequestSignatureRequest.TransactionInput == null)
            {
                throw new FaultException<MAGNEFLEXException>(
                   new MAGNEFLEXException(),
                   "Invalid TransactionInput Parameter",
                   new FaultCode(Convert.ToString(101)));
            }

            Response = this.m_BLL.RequestSignature(RequestSignatureRequest);
        }
        catch (MAGNEFLEXCommon.MAGNEFLEXFaultException e)
        {
            // Only AdditionalData and TransactionUTCTimestamp are copied here; MagTranID and
            // CustomerTransactionID stay at whatever a new MAGNEFLEXException holds.
            throw new FaultException<MAGNEFLEXException>(
               new MAGNEFLEXException() { AdditionalData = e.AdditionalData, TransactionUTCTimestamp = e.TransactionUTCTimestamp },
               e.Message,
               e.Code);
        }
        catch (FaultException e)
        {
            throw new FaultException<MAGNEFLEXException>(
               new MAGNEFLEXException(),
               e.Message,
               new FaultCode(Convert.ToString(101)));
        }
        catch (Exception e)
        {
            throw new FaultException<MAGNEFLEXException>(
               new MAGNEFLEXException(),
               e.Message,
               new FaultCode(Convert.ToString(101)));
        }

        return Response;
    }

    /// <summary>
    /// Single-request operation that also requires TransactionInput.Data; its checks run outside
    /// the try, so their faults reach the caller as thrown.
    /// </summary>
    public RequestEMVTagsResponse RequestEMVTags(RequestEMVTagsRequest RequestEMVTagsRequest)
    {
        RequestEMVTagsResponse Response = new RequestEMVTagsResponse();
        if (RequestEMVTagsRequest == null)
        {
            throw new FaultException<MAGNEFLEXException>(
               new MAGNEFLEXException(),
               "Invalid Request Object",
               new FaultCode(Convert.ToString(101)));
        }

        if (RequestEMVTagsRequest.TransactionInput == null)
        {
            throw new FaultException<MAGNEFLEXException>(
               new MAGNEFLEXException(),
               "Invalid TransactionInput Request Object",
               new FaultCode(Convert.ToString(101)));
        }

        // Checks run from the outer object inward, so each property is read only after its parent
        // is known to be non-null.
        if (RequestEMVTagsRequest.TransactionInput.Data == null)
        {
            throw new FaultException<MAGNEFLEXException>(
               new MAGNEFLEXException(),
               "Invalid TransactionInput.Data Request Object",
               new FaultCode(Convert.ToString(101)));
        }

        try
        {
            // Faults from the EMV tag request are translated below with all four transaction
            // fields copied.
            Response = this.m_BLL.RequestEMVTags(RequestEMVTagsRequest);
        }
        catch (MAGNEFLEXCommon.MAGNEFLEXFaultException e)
        {
            throw new FaultException<MAGNEFLEXException>(
               new MAGNEFLEXException() { AdditionalData = e.AdditionalData, MagTranID = e.MagTranID, CustomerTransactionID = e.CustomerTransactionID, TransactionUTCTimestamp = e.TransactionUTCTimestamp },
               e.Message,
               e.Code);
        }
        catch (FaultException e)
        {
            throw new FaultException<MAGNEFLEXException>(
               new MAGNEFLEXException(),
               e.Message,
               new FaultCode(Convert.ToString(101)));
        }
        catch (Exception e)
        {
            throw new FaultException<MAGNEFLEXException>(
               new MAGNEFLEXException(),
               e.Message,
               new FaultCode(Convert.ToString(101)));
        }


        return Response;

    }



    /// <summary>
    /// Same three checks as RequestEMVTags, applied to a device command request.
    /// </summary>
    public RequestSendCommandResponse RequestSendCommand(RequestSendCommandRequest RequestSendCommandRequest)
    {
        RequestSendCommandResponse Response = new RequestSendCommandResponse();
        if (RequestSendCommandRequest == null)
        {
            throw new FaultException<MAGNEFLEXException>(
               new MAGNEFLEXException(),
               "Invalid Request Object",
               new FaultCode(Convert.ToString(101)));
        }

        if (RequestSendCommandRequest.TransactionInput == null)
        {
            throw new FaultException<MAGNEFLEXException>(
               new MAGNEFLEXException(),
               "Invalid TransactionInput Request Object",
               new FaultCode(Convert.ToString(101)));
        }

        if (RequestSendCommandRequest.TransactionInput.Data == null)
        {
            throw new FaultException<MAGNEFLEXException>(
               new MAGNEFLEXException(),
               "Invalid TransactionInput.Data Request Object",
               new FaultCode(Convert.ToString(101)));
        }

        try
        {
            // The second argument is always true from this operation; its effect lies in the BLL.
            Response = this.m_BLL.RequestSendCommand(RequestSendCommandRequest, true);
        }
        catch (MAGNEFLEXCommon.MAGNEFLEXFaultException e)
        {
            throw new FaultException<MAGNEFLEXException>(
               new MAGNEFLEXException() { AdditionalData = e.AdditionalData, MagTranID = e.MagTranID, CustomerTransactionID = e.CustomerTransactionID, TransactionUTCTimestamp = e.TransactionUTCTimestamp },
               e.Message,
               e.Code);
        }
        catch (FaultException e)
        {
            throw new FaultException<MAGNEFLEXException>(
               new MAGNEFLEXException(),
               e.Message,
               new FaultCode(Convert.ToString(101)));
        }
        catch (Exception e)
        {
            throw new FaultException<MAGNEFLEXException>(
               new MAGNEFLEXException(),
               e.Message,
               new FaultCode(Convert.ToString(101)));
        }

        return Response;

    }
}
}

/*
 * Declares a WCF client proxy for a batched payment gateway service, together with its data
 * contracts. Each operation takes an array of requests and returns an array of responses. Every
 * client method passes the array unchanged to the channel that ClientBase builds from
 * configuration and returns the channel's result. Requests pair Authentication with card data (a
 * swipe, EMV SRED data, a token or an earlier transaction's reference) and a TransactionInput.
 * Responses carry TransactionOutput, card output, IDs, a UTC timestamp and their own
 * MPPGv3WSFault. A failure can therefore come back inside an array element instead of as an
 * exception.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

// The client and the data contracts of the MPPG v3 service, beside its interface in
// IMPPGv3Service.cs. The data contracts use the namespace of the interface's FaultContracts and
// enums. This file depends only on the interface file and the framework, so that a host of the
// same contract can compile the two alone.
namespace MAGNEFLEX.Core.MPPGV3WS
{
    /// <summary>
    /// Endpoint and binding come from the configuration (client endpoint with contract
    /// "MPPGV3WS.IMPPGv3Service").
    /// </summary>
    public class MPPGv3ServiceClient : ClientBase<IMPPGv3Service>, IMPPGv3Service
    {
        /// <summary>
        /// The base constructor reads the endpoint from configuration and fails when no matching
        /// client endpoint exists.
        /// </summary>
        public MPPGv3ServiceClient()
        {
        }

        /// <summary>
        /// A batch call: every request in the array goes in one message. Request and response both
        /// carry CustomerTransactionID, which a caller can use to match them.
        /// </summary>
        public ProcessCardSwipeResponse[] ProcessCardSwipe(ProcessCardSwipeRequest[] ProcessCardSwipeRequests)
        {
            return Channel.ProcessCardSwipe(ProcessCardSwipeRequests);
        }

        /// <summary>
        /// Returns the channel's task unawaited; call errors surface when it is awaited.
        /// </summary>
        public System.Threading.Tasks.Task<ProcessCardSwipeResponse[]> ProcessCardSwipeAsync(ProcessCardSwipeRequest[] ProcessCardSwipeRequests)
        {
            return Channel.ProcessCardSwipeAsync(ProcessCardSwipeRequests);
        }

        /// <summary>
        /// Same pattern for EMV SRED batches.
        /// </summary>
        public ProcessEMVSREDResponse[] ProcessEMVSRED(ProcessEMVSREDRequest[] ProcessEMVSREDRequests)
        {
            return Channel.ProcessEMVSRED(ProcessEMVSREDRequests);
        }

        public System.Threading.Tasks.Task<ProcessEMVSREDResponse[]> ProcessEMVSREDAsync(ProcessEMVSREDRequest[] ProcessEMVSREDRequests)
        {
            return Channel.ProcessEMVSREDAsync(ProcessEMVSREDRequests);
        }

        /// <summary>
        /// Charges against an earlier transaction, named by its reference ID, instead of against
        /// new card data.
        /// </summary>
        public ProcessReferenceIDResponse[] ProcessReferenceID(ProcessReferenceIDRequest[] ProcessReferenceIDRequests)
        {
            return Channel.ProcessReferenceID(ProcessReferenceIDRequests);
        }

        public System.Threading.Tasks.Task<ProcessReferenceIDResponse[]> ProcessReferenceIDAsync(ProcessReferenceIDRequest[] ProcessReferenceIDRequests)
        {
            return Channel.ProcessReferenceIDAsync(ProcessReferenceIDRequests);
        }

        /// <summary>
        /// Passes the call through like the others; the request and response types it uses have no
        /// members.
        /// </summary>
        public ProcessManualEntryResponse[] ProcessManualEntry(ProcessManualEntryRequest[] ProcessManualEntryRequests)
        {
            return Channel.ProcessManualEntry(ProcessManualEntryRequests);
        }

        public System.Threading.Tasks.Task<ProcessManualEntryResponse[]> ProcessManualEntryAsync(ProcessManualEntryRequest[] ProcessManualEntryRequests)
        {
            return Channel.ProcessManualEntryAsync(ProcessManualEntryRequests);
        }

        /// <summary>
        /// Charges a stored token instead of card data.
        /// </summary>
        public ProcessTokenResponse[] ProcessToken(ProcessTokenRequest[] ProcessTokenRequests)
        {
            return Channel.ProcessToken(ProcessTokenRequests);
        }

        public System.Threading.Tasks.Task<ProcessTokenResponse[]> ProcessTokenAsync(ProcessTokenRequest[] ProcessTokenRequests)
        {
            return Channel.ProcessTokenAsync(ProcessTokenRequests);
        }
    }

    /// <summary>
    /// A per-response fault. When set, the element failed even though the batch call returned
    /// normally.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public class MPPGv3WSFault
    {
        [DataMember]
        public string CustomerTransactionID { get; set; }

        /// <summary>
        /// The code is a string, so comparisons with numeric codes must be done as text.
        /// </summary>
        [DataMember]
        public string FaultCode { get; set; }

        [DataMember]
        public string FaultReason { get; set; }

        [DataMember]
        public string MagTranID { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public class Authentication
    {
        [DataMember]
        public string CustomerCode { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string Username { get; set; }
    }

    /// <summary>
    /// Shared by the swipe, EMV SRED and token requests.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public class TransactionInput
    {
        /// <summary>
        /// Nullable: left null when no amount is sent.
        /// </summary>
        [DataMember]
        public decimal? Amount { get; set; }

        [DataMember]
        public string ProcessorName { get; set; }

        [DataMember]
        public KeyValuePair<string, string>[] TransactionInputDetails { get; set; }

        /// <summary>
        /// A non-nullable enum, so a missing element leaves the enum's zero value rather than null.
        /// </summary>
        [DataMember]
        public TransactionType TransactionType { get; set; }
    }

    /// <summary>
    /// Names the earlier transaction by its ID and auth code; otherwise matches TransactionInput.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public class ReferenceIDTransactionInput
    {
        [DataMember]
        public decimal? Amount { get; set; }

        [DataMember]
        public string ProcessorName { get; set; }

        [DataMember]
        public string ReferenceAuthCode { get; set; }

        [DataMember]
        public string ReferenceTransactionID { get; set; }

        [DataMember]
        public KeyValuePair<string, string>[] TransactionInputDetails { get; set; }

        [DataMember]
        public TransactionType TransactionType { get; set; }
    }

    /// <summary>
    /// The outcome of one request; every field is optional except IsTransactionApproved.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public class TransactionOutput
    {
        [DataMember]
        public string AVSResult { get; set; }

        [DataMember]
        public string AuthCode { get; set; }

        [DataMember]
        public decimal? AuthorizedAmount { get; set; }

        [DataMember]
        public string CVVResult { get; set; }

        /// <summary>
        /// Not nullable: a missing element reads as false, the same as a decline.
        /// </summary>
        [DataMember]
        public bool IsTransactionApproved { get; set; }

        /// <summary>
        /// The issuer fields are strings passed through unparsed.
        /// </summary>
        [DataMember]
        public string IssuerAuthenticationData { get; set; }

        [DataMember]
        public string IssuerScriptTemplate1 { get; set; }

        [DataMember]
        public string IssuerScriptTemplate2 { get; set; }

        /// <summary>
        /// A token the gateway may return; ProcessTokenRequest.Token takes such a value on a later
        /// call.
        /// </summary>
        [DataMember]
        public string Token { get; set; }

        [DataMember]
        public string TransactionID { get; set; }

        [DataMember]
        public string TransactionMessage { get; set; }

        [DataMember]
        public KeyValuePair<string, string>[] TransactionOutputDetails { get; set; }

        /// <summary>
        /// Free-form status text beside the IsTransactionApproved flag; the two are not reconciled
        /// here.
        /// </summary>
        [DataMember]
        public string TransactionStatus { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public class EncryptedCardSwipe
    {
        [DataMember]
        public string DeviceSN { get; set; }

        [DataMember]
        public string KSN { get; set; }

        [DataMember]
        public string MagnePrint { get; set; }

        [DataMember]
        public string MagnePrintStatus { get; set; }

        [DataMember]
        public string Track1 { get; set; }

        [DataMember]
        public string Track2 { get; set; }

        [DataMember]
        public string Track3 { get; set; }
    }

    /// <summary>
    /// CVV and ZIP travel beside the encrypted swipe, not inside it.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public class CardSwipeInput
    {
        [DataMember]
        public string CVV { get; set; }

        [DataMember]
        public EncryptedCardSwipe EncryptedCardSwipe { get; set; }

        [DataMember]
        public string ZIP { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public class CardSwipeOutput
    {
        [DataMember]
        public KeyValuePair<string, string>[] AdditionalOutputData { get; set; }

        [DataMember]
        public string CardID { get; set; }

        [DataMember]
        public bool? IsReplay { get; set; }

        [DataMember]
        public decimal? MagnePrintScore { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public class EMVSREDInput
    {
        [DataMember]
        public string EMVSREDData { get; set; }

        [DataMember]
        public string EncryptionType { get; set; }

        [DataMember]
        public string KSN { get; set; }

        /// <summary>
        /// Not nullable: a missing element deserializes as 0.
        /// </summary>
        [DataMember]
        public int NumberOfPaddedBytes { get; set; }

        /// <summary>
        /// Also a non-nullable enum defaulting to its zero value; the v2 service's EMVSREDInput has
        /// no such member.
        /// </summary>
        [DataMember]
        public PaymentMode PaymentMode { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public class EMVSREDOutput
    {
        [DataMember]
        public KeyValuePair<string, string>[] AdditionalOutputData { get; set; }

        [DataMember]
        public string CardID { get; set; }

        [DataMember]
        public bool? IsReplay { get; set; }
    }

    /// <summary>
    /// With no DataMember Order, members are serialized alphabetically under their property names,
    /// so a rename changes the wire contract.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public class ProcessCardSwipeRequest
    {
        [DataMember]
        public KeyValuePair<string, string>[] AdditionalRequestData { get; set; }

        [DataMember]
        public Authentication Authentication { get; set; }

        [DataMember]
        public CardSwipeInput CardSwipeInput { get; set; }

        [DataMember]
        public string CustomerTransactionID { get; set; }

        [DataMember]
        public TransactionInput TransactionInput { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public class ProcessCardSwipeResponse
    {
        [DataMember]
        public CardSwipeOutput CardSwipeOutput { get; set; }

        [DataMember]
        public string CustomerTransactionID { get; set; }

        /// <summary>
        /// Checked per element; a response can hold this fault while TransactionOutput is null.
        /// </summary>
        [DataMember]
        public MPPGv3WSFault MPPGv3WSFault { get; set; }

        [DataMember]
        public string MagTranID { get; set; }

        [DataMember]
        public TransactionOutput TransactionOutput { get; set; }

        [DataMember]
        public string TransactionUTCTimestamp { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public class ProcessEMVSREDRequest
    {
        [DataMember]
        public KeyValuePair<string, string>[] AdditionalRequestData { get; set; }

        [DataMember]
        public Authentication Authentication { get; set; }

        [DataMember]
        public string CustomerTransactionID { get; set; }

        [DataMember]
        public EMVSREDInput EMVSREDInput { get; set; }

        [DataMember]
        public TransactionInput TransactionInput { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public class ProcessEMVSREDResponse
    {
        [DataMember]
        public string CustomerTransactionID { get; set; }

        [DataMember]
        public EMVSREDOutput EMVSREDOutput { get; set; }

        [DataMember]
        public MPPGv3WSFault MPPGv3WSFault { get; set; }

        [DataMember]
        public string MagTranID { get; set; }

        [DataMember]
        public TransactionOutput TransactionOutput { get; set; }

        [DataMember]
        public string TransactionUTCTimestamp { get; set; }
    }

    /// <summary>
    /// The member is still called TransactionInput, but its type is ReferenceIDTransactionInput, so
    /// code copied from the other requests will not compile unchanged.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public class ProcessReferenceIDRequest
    {
        [DataMember]
        public KeyValuePair<string, string>[] AdditionalRequestData { get; set; }

        [DataMember]
        public Authentication Authentication { get; set; }

        [DataMember]
        public string CustomerTransactionID { get; set; }

        [DataMember]
        public ReferenceIDTransactionInput TransactionInput { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public class ProcessReferenceIDResponse
    {
        [DataMember]
        public string CustomerTransactionID { get; set; }

        [DataMember]
        public MPPGv3WSFault MPPGv3WSFault { get; set; }

        [DataMember]
        public string MagTranID { get; set; }

        [DataMember]
        public TransactionOutput TransactionOutput { get; set; }

        [DataMember]
        public string TransactionUTCTimestamp { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public class ProcessTokenRequest
    {
        [DataMember]
        public KeyValuePair<string, string>[] AdditionalRequestData { get; set; }

        [DataMember]
        public Authentication Authentication { get; set; }

        [DataMember]
        public string CustomerTransactionID { get; set; }

        /// <summary>
        /// Stands in for card data; no card input member exists on this request.
        /// </summary>
        [DataMember]
        public string Token { get; set; }

        [DataMember]
        public TransactionInput TransactionInput { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public class ProcessTokenResponse
    {
        [DataMember]
        public string CustomerTransactionID { get; set; }

        [DataMember]
        public MPPGv3WSFault MPPGv3WSFault { get; set; }

        [DataMember]
        public string MagTranID { get; set; }

        [DataMember]
        public TransactionOutput TransactionOutput { get; set; }

        [DataMember]
        public string TransactionUTCTimestamp { get; set; }
    }

    /// <summary>
    /// Named by the interface only; nothing calls ProcessManualEntry.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public class ProcessManualEntryRequest
    {
    }

    /// <summary>
    /// Has no members, so any content the service returns for it is dropped during deserialization.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public class ProcessManualEntryResponse
    {
    }
}

/*
 * Declares a WCF client proxy and the data contracts that travel with it. Every client method
 * hands its argument unchanged to the channel that ClientBase builds from configuration and
 * returns that channel's result; no work happens here. A request bundles Authentication, the card
 * data (EncryptedCardSwipe or EMVSREDInput), optional key/value extras and the PayloadInfo to
 * forward. A response returns the card output, the transaction IDs, a UTC timestamp and the
 * forwarded call's reply as PayloadResponse.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

// The client and the data contracts of the DecryptAndForward v2 service, beside its interface in
// IDecryptAndForward.cs. The data contracts use the namespace of the interface's FaultContracts.
// This file depends only on the interface file and the framework, so that a host of the same
// contract can compile the two alone.
namespace MAGNEFLEX.Core.DecryptAndForwardV2WS
{
    /// <summary>
    /// Endpoint and binding come from the configuration (client endpoint with contract
    /// "DecryptAndForwardV2WS.IDecryptAndForward").
    /// </summary>
    public class DecryptAndForwardClient : ClientBase<IDecryptAndForward>, IDecryptAndForward
    {
        /// <summary>
        /// The base constructor takes its endpoint from configuration and fails when no matching
        /// client endpoint is configured.
        /// </summary>
        public DecryptAndForwardClient()
        {
        }

        /// <summary>
        /// Blocks until the service replies; a typed service fault arrives as a FaultException, not
        /// as a null response.
        /// </summary>
        public ProcessCardSwipeResponse ProcessCardSwipe(ProcessCardSwipeRequest processCardSwipeRequest)
        {
            return Channel.ProcessCardSwipe(processCardSwipeRequest);
        }

        /// <summary>
        /// Returns the channel's task unawaited, so exceptions appear when the task is awaited, not
        /// when this method returns.
        /// </summary>
        public System.Threading.Tasks.Task<ProcessCardSwipeResponse> ProcessCardSwipeAsync(ProcessCardSwipeRequest processCardSwipeRequest)
        {
            return Channel.ProcessCardSwipeAsync(processCardSwipeRequest);
        }

        /// <summary>
        /// Same pattern as ProcessCardSwipe, for EMV SRED data.
        /// </summary>
        public ProcessEMVSREDResponse ProcessEMVSRED(ProcessEMVSREDRequest processEMVSREDRequest)
        {
            return Channel.ProcessEMVSRED(processEMVSREDRequest);
        }

        public System.Threading.Tasks.Task<ProcessEMVSREDResponse> ProcessEMVSREDAsync(ProcessEMVSREDRequest processEMVSREDRequest)
        {
            return Channel.ProcessEMVSREDAsync(processEMVSREDRequest);
        }
    }

    /// <summary>
    /// Detail of the service's typed fault; the client reads only the fault's message.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/DecryptAndForwardCoreNSV2")]
    public class DecryptForwardFaultException
    {
    }

    /// <summary>
    /// The credentials are sent as plain data members; nothing here checks or hides them.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/DecryptAndForwardCoreNSV2")]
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
    /// The processor request the service forwards: its URL, body and HTTP headers.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/DecryptAndForwardCoreNSV2")]
    public class PayloadInfo
    {
        /// <summary>
        /// An array of pairs rather than a dictionary, so order is kept and a header name may
        /// appear more than once.
        /// </summary>
        [DataMember]
        public KeyValuePair<string, string>[] Headers { get; set; }

        [DataMember]
        public string Payload { get; set; }

        [DataMember]
        public string Uri { get; set; }
    }

    /// <summary>
    /// All fields are strings passed through as given; their format is not checked on this side.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/DecryptAndForwardCoreNSV2")]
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

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/DecryptAndForwardCoreNSV2")]
    public class CardSwipeOutput
    {
        /// <summary>
        /// Extra results as key/value pairs; an absent element leaves the property null, not an
        /// empty array.
        /// </summary>
        [DataMember]
        public KeyValuePair<string, string>[] AdditionalOutputData { get; set; }

        [DataMember]
        public string CardID { get; set; }

        /// <summary>
        /// Nullable, so "not reported" (null) stays distinct from false.
        /// </summary>
        [DataMember]
        public bool? IsReplay { get; set; }

        [DataMember]
        public decimal? MagnePrintScore { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/DecryptAndForwardCoreNSV2")]
    public class EMVSREDInput
    {
        [DataMember]
        public string EMVSREDData { get; set; }

        [DataMember]
        public string EncryptionType { get; set; }

        [DataMember]
        public string KSN { get; set; }

        /// <summary>
        /// Not nullable: if the element is missing it deserializes as 0.
        /// </summary>
        [DataMember]
        public int NumberOfPaddedBytes { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/DecryptAndForwardCoreNSV2")]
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
    /// With no DataMember Order, members go on the wire in alphabetical order under their property
    /// names, so renaming one changes the contract the service expects.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/DecryptAndForwardCoreNSV2")]
    public class ProcessCardSwipeRequest
    {
        [DataMember]
        public KeyValuePair<string, string>[] AdditionalRequestData { get; set; }

        [DataMember]
        public Authentication Authentication { get; set; }

        [DataMember]
        public string CustomerTransactionID { get; set; }

        [DataMember]
        public EncryptedCardSwipe EncryptedCardSwipe { get; set; }

        [DataMember]
        public PayloadInfo PayloadInfo { get; set; }
    }

    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/DecryptAndForwardCoreNSV2")]
    public class ProcessCardSwipeResponse
    {
        [DataMember]
        public CardSwipeOutput CardSwipeOutput { get; set; }

        [DataMember]
        public string CustomerTransactionID { get; set; }

        [DataMember]
        public string MagTranID { get; set; }

        /// <summary>
        /// Returned as a plain string and not parsed here.
        /// </summary>
        [DataMember]
        public string PayloadResponse { get; set; }

        /// <summary>
        /// A string rather than a DateTime, so whatever format the service sends passes through
        /// unparsed.
        /// </summary>
        [DataMember]
        public string TransactionUTCTimestamp { get; set; }
    }

    /// <summary>
    /// Mirrors ProcessCardSwipeRequest, with EMVSREDInput in place of EncryptedCardSwipe.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/DecryptAndForwardCoreNSV2")]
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
        public PayloadInfo PayloadInfo { get; set; }
    }

    /// <summary>
    /// Unlike the card swipe response, its output has no MagnePrintScore.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/DecryptAndForwardCoreNSV2")]
    public class ProcessEMVSREDResponse
    {
        [DataMember]
        public string CustomerTransactionID { get; set; }

        [DataMember]
        public EMVSREDOutput EMVSREDOutput { get; set; }

        [DataMember]
        public string MagTranID { get; set; }

        [DataMember]
        public string PayloadResponse { get; set; }

        [DataMember]
        public string TransactionUTCTimestamp { get; set; }
    }
}

/*
 * Declares the WCF service contract that clients call, plus the enums carried in its messages. The
 * first five operations each take an array of requests and return an array of responses. The last
 * three take and return a single message. Every operation declares MAGNEFLEXException as its typed
 * SOAP fault.
 */
using System.ServiceModel;
using System.Runtime.Serialization;

namespace MAGNEFLEX.Core
{
    [ServiceContract]
    public interface IMAGNEFLEX
    {
        [OperationContract, FaultContract(typeof(MAGNEFLEXException))]
        ProcessCardSwipeResponse[] ProcessCardSwipe(ProcessCardSwipeRequest[] ProcessCardSwipeRequest);

        [OperationContract, FaultContract(typeof(MAGNEFLEXException))]
        ProcessEMVSREDResponse[] ProcessEMVSRED(ProcessEMVSREDRequest[] ProcessEMVSREDRequest);

        [OperationContract, FaultContract(typeof(MAGNEFLEXException))]
        ProcessReferenceIDResponse[] ProcessReferenceID(ProcessReferenceIDRequest[] ProcessReferenceIDRequest);

        [OperationContract, FaultContract(typeof(MAGNEFLEXException))]
        ProcessTokenResponse[] ProcessToken(ProcessTokenRequest[] ProcessTokenRequest);

        [OperationContract, FaultContract(typeof(MAGNEFLEXException))]
        ProcessManualCardResponse[] ProcessManualCard(ProcessManualCardRequest[] ProcessManualCardRequest);

        [OperationContract, FaultContract(typeof(MAGNEFLEXException))]
        RequestSignatureResponse RequestSignature(RequestSignatureRequest RequestSignatureRequest);

        [OperationContract, FaultContract(typeof(MAGNEFLEXException))]
        RequestSendCommandResponse RequestSendCommand(RequestSendCommandRequest RequestSendCommandRequest);

        [OperationContract, FaultContract(typeof(MAGNEFLEXException))]
        RequestEMVTagsResponse RequestEMVTags(RequestEMVTagsRequest RequestEMVTagsRequest);
    }

    /// <summary>
    /// Values start at 1, so 0, the default of an unset field, matches no named member.
    /// </summary>
    [DataContract]
    public enum RequestType
    {
        [EnumMember]
        GET = 1,
        [EnumMember]
        SET = 2
    }

    [DataContract]
    public enum SmartCardDataType
    {
        [EnumMember]
        ARQC = 1,
        /// <summary>
        /// Members without a value count on from the one before: BATCH is 2 and UNKNOWN is 3.
        /// </summary>
        [EnumMember]
        BATCH,
        [EnumMember]
        UNKNOWN
    }

    [DataContract]
    public enum TransactionType
    {
        /// <summary>
        /// The values run from 1 to 8 and match MPPGV3WS.TransactionType name for name, so a
        /// numeric cast between the two keeps the same member.
        /// </summary>
        [EnumMember]
        SALE = 1,
        [EnumMember]
        AUTHORIZE,
        [EnumMember]
        CAPTURE,
        [EnumMember]
        VOID,
        [EnumMember]
        REFUND,
        [EnumMember]
        FORCE,
        [EnumMember]
        REJECT,
        [EnumMember]
        TOKEN
    }
}

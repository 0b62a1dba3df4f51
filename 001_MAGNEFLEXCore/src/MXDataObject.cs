using System;
using System.Collections.Generic;
using System.Linq;
using static MAGNEFLEX.Core.MAGNEFLEXCommon;
using FENLAFEN;
using System.Runtime.Serialization;


namespace MAGNEFLEX.Core
{
    /// <summary>
    /// Exception thrown from DOTNET API
    /// </summary>
    [DataContract]
    public class MAGNEFLEXException
    {
        /// <summary>
        /// MAGTRANID of the MAGNETIC transaction
        /// </summary>
        [DataMember]
        public string MagTranID { get; set; }
   
        /// <summary>
        /// MAGNETIC platform time of receipt of this request
        /// </summary>
        [DataMember]
        public string TransactionUTCTimestamp { get; set; }
   
        /// <summary>
        /// Leave it ''
        /// </summary>
        [DataMember]
        public string CustomerTransactionID { get; set; }
   
        /// <summary>
        /// Additonal Data include following
        /// 1.FaultStatus  MAGNEFLEXCommon.MXFaultStatus
        /// 2.FaultMessage Exception message
        /// 3.PID device ID 
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] AdditionalData { get; set; }
    }

    /// <summary>
    /// Primary Business entity passed by the caller
    /// </summary>
    [DataContract]
    public class TransactionInput
    {
        /// <summary>
        ///  this is the mandatory field
        /// </summary>
        [DataMember(IsRequired = true)]
        public TransactionType TransactionType { get; set; }

        /// <summary>
        /// Name of the Processor (Optional)
        /// </summary>
        [DataMember]
        public string ProcessorName { get; set; }

        /// <summary>
        ///  this is the mandatory field
        /// </summary>
        [DataMember(IsRequired = true)]
        public Nullable<decimal> Amount { get; set; }

        /// <summary>
        /// Optional include additional input data
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] TransactionInputDetails { get; set; }
    }

    /// <summary>
    /// The TransactionInput object used for RefundbyReference,VoidbyReference transactions
    /// </summary>
    [DataContract]
    public class ReferenceIDTransactionInput : TransactionInput
    {
        /// <summary>
        /// The identifier of the earlier transaction that the refund or void refers to. IsRequired
        /// makes deserialization fail when the element is missing, so the request never reaches the
        /// handler without it.
        /// </summary>
        [DataMember(IsRequired = true)]
        public string ReferenceTransactionID { get; set; }
        /// <summary>
        /// required for Visa, Mastercard, Amex, and Discover. Please provide it when it is required.
        /// </summary>
        [DataMember]
        public string ReferenceAuthCode { get; set; }
    }

    /// <summary>
    /// Business input object for wrapper API : ProcessReferenceID
    /// </summary>
    [DataContract]
    public class ProcessReferenceIDRequest
    {
        /// <summary>
        /// IsRequired makes deserialization reject a request whose TransactionInput element is
        /// missing. The element may still be sent as nil, so handlers should not assume it is
        /// non-null.
        /// </summary>
        [DataMember(IsRequired = true)]
        public ReferenceIDTransactionInput TransactionInput { get; set; }

        /// <summary>
        /// Optional extra key/value data for the request. It stays null when the caller omits it,
        /// so readers must handle null as well as an empty array.
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] AdditionalRequestData { get; set; }
    }

    /// <summary>
    /// Extends the gateway's ProcessReferenceIDResponse. The inherited members are serialized
    /// together with the fault and extra output data added here.
    /// </summary>
    [DataContract]
    public class ProcessReferenceIDResponse : MPPGV3WS.ProcessReferenceIDResponse
    {

        /// <summary>
        /// A public field rather than a property. It is still serialized because it carries
        /// DataMember.
        /// </summary>
        [DataMember]
        public MAGNEFLEXFaultException MAGNEFLEXFaultException;

        /// <summary>
        /// Optional include additional output data.
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] AdditionalOutputData { get; set; }

    }

    /// <summary>
    /// TransactionInput object to be used for types Refund, Void and ForcePost.
    /// </summary>
    public class TokenTransactionInput : TransactionInput
    {
    }
    /// <summary>
    /// Business input object for wrapper API : ProcessToken
    /// </summary>
    [DataContract]
    public class ProcessTokenRequest
    {
        /// <summary>
        /// CRMToken or KHToken
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Token { get; set; }

        /// <summary>
        /// IsRequired makes deserialization reject a request whose TransactionInput element is
        /// missing. TokenTransactionInput has no DataContract attribute of its own and adds no
        /// members, so only the inherited TransactionInput members are carried.
        /// </summary>
        [DataMember(IsRequired = true)]
        public TokenTransactionInput TransactionInput { get; set; }

        /// <summary>
        /// Optional extra key/value data for the request. It stays null when the caller omits it.
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] AdditionalRequestData { get; set; }
    }

    /// <summary>
    /// Extends the gateway's ProcessTokenResponse. The inherited members are serialized together
    /// with the fault and extra output data added here.
    /// </summary>
    [DataContract]
    public class ProcessTokenResponse : MPPGV3WS.ProcessTokenResponse
    {

        /// <summary>
        /// A public field rather than a property. It is still serialized because it carries
        /// DataMember.
        /// </summary>
        [DataMember]
        public MAGNEFLEXFaultException MAGNEFLEXFaultException;

        /// <summary>
        /// Optional include additional output data.
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] AdditionalOutputData { get; set; }

    }

    /// <summary>
    /// Result of an EMV SRED transaction as returned to the merchant system. All members are
    /// optional on the wire.
    /// </summary>
    [DataContract]
    public class EMVSREDTransactionOutput
    {

        /// <summary>
        /// TransactionID. Will be a primary key field for this row set.
        /// </summary>
        [DataMember]
        public string TransactionID { get; set; }

        /// <summary>
        /// TransactionStatus from DB. AUTHORIZED - Transaction is Approved. DECLINED - Transaction is Declined.
        /// </summary>
        [DataMember]
        public string TransactionStatus { get; set; }

        /// <summary>
        /// this transaction token provided by the platform.
        /// </summary>
        [DataMember]
        public string Token { get; set; }

        /// <summary>
        /// this transaction status message provided by the platform.
        /// </summary>
        [DataMember]
        public string TransactionMessage { get; set; }

        /// <summary>
        /// this transaction auth code provided by the platform.
        /// </summary>
        [DataMember]
        public string AuthCode { get; set; }

        /// <summary>
        /// this transaction AVS Result code provided by the platform.
        /// </summary>
        [DataMember]
        public string AVSResult { get; set; }

        /// <summary>
        /// this transaction Issuer Authentication Data provided by the platform.
        /// </summary>
        [DataMember]
        public string IssuerAuthenticationData { get; set; }

        /// <summary>
        /// this transaction Host Issuer Script Template 1 provided by the platform.
        /// </summary>
        [DataMember]
        public string IssuerScriptTemplate1 { get; set; }

        /// <summary>
        /// this transaction Host Issuer Script Template 2 provided by the platform.
        /// </summary>
        [DataMember]
        public string IssuerScriptTemplate2 { get; set; }

        /// <summary>
        ///  True - Approved, False - Declined.
        /// </summary>
        [DataMember]
        public bool IsTransactionApproved { get; set; }
        /// <summary>
        /// Card verification result text from the platform. It is null when none is returned.
        /// </summary>
        [DataMember]
        public string CVVResult { get; set; }

        /// <summary>
        /// Nullable, so a missing authorized amount can be told apart from an authorized amount of
        /// zero.
        /// </summary>
        [DataMember]
        public Nullable<decimal> AuthorizedAmount { get; set; }
        /// <summary>
        /// For future use.
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] TransactionOutputDetails { get; set; }

    }

    /// <summary>
    /// Primary Business entity passed by the caller for SREDTransaction
    /// </summary>
    [DataContract]
    public class EMVSREDTransactionInput : TransactionInput
    {
 
        /// <summary>
        /// The amount of cash that should be returned back to the consumer.
        /// </summary>
        [DataMember]
        public Nullable<decimal> CashBack { get; set; }
    }

    /// <summary>
    /// One contactless choice made on the device. The index and status are plain ints, so when they
    /// are omitted they deserialize as 0.
    /// </summary>
    [DataContract]
    public class UserSelection
    {

        /// <summary>
        /// Index value of the choce returned by device
        /// </summary>
        [DataMember]
        public int UserSelectionIndex { get; set; }
  
        /// <summary>
        /// Status of the choice
        /// </summary>
        [DataMember]
        public int UserSelectionStatus { get; set; }
  
        /// <summary>
        /// user choice message displayed on the device
        /// </summary>
        [DataMember]
        public string UserSelectionMessage { get; set; }
    }

    /// <summary>
    /// Business input object for wrapper api : ProcessEMVSRED
    /// </summary>
    [DataContract]
    public class ProcessEMVSREDRequest
    {
        /// <summary>
        /// PID supplied when make this request
        /// </summary>
        [DataMember]
        public string DeviceID { get; set; }

        /// <summary>
        /// Type of connection
        /// </summary>
        [DataMember(IsRequired = true)]
        public MTConnectionType ConnectionType { get; set; }

        /// <summary>
        /// Type of device
        /// </summary>
        [DataMember(IsRequired = true)]
        public MTDeviceType DeviceType { get; set; }

        /// <summary>
        /// Options parameter
        /// </summary>
        [DataMember]
        public int Options { get; set; }

        /// <summary>
        /// Transaction input details for the EMV transaction
        /// </summary>
        [DataMember(IsRequired = true)]
        public EMVSREDTransactionInput TransactionInput { get; set; }

        /// <summary>
        /// Optional extra key/value data for the EMV request. It stays null when the caller omits
        /// it.
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] AdditionalRequestData { get; set; }

        /// <summary>
        /// Input variable to collect User Selections of CTLS.
        /// </summary>
        [DataMember]
        public UserSelection[] UserSelection { get; set; }

    }

    /// <summary>
    /// response structure for ProcessEMVSRED WS
    /// </summary>
    [DataContract]
    public class ProcessEMVSREDResponse
    {

        /// <summary>
        /// faultstatus with code and status
        /// </summary>
        [DataMember]
        public MAGNEFLEXFaultException MAGNEFLEXFaultException;
  
        /// <summary>
        /// MagTranID of the MAGNETIC transaction.
        /// </summary>
        [DataMember]
        public string MagTranID { get; set; }

        /// <summary>
        /// MAGNETIC platform time of receipt of this request.
        /// </summary>
        [DataMember]
        public string TransactionUTCTimestamp { get; set; }

        /// <summary>
        /// CustomerTransactionID.
        /// </summary>
        [DataMember]
        public string CustomerTransactionID { get; set; }

        /// <summary>
        /// Transaction Output to merchant system.
        /// </summary>
        [DataMember]
        public EMVSREDTransactionOutput TransactionOutput { get; set; }

        /// <summary>
        /// The gateway's own EMV SRED output, carried alongside the merchant-facing
        /// TransactionOutput above.
        /// </summary>
        [DataMember]
        public MPPGV3WS.EMVSREDOutput EMVSREDOutput { get; set; }
    }

    /// <summary>
    /// Adds no members. It exists so that swipe results have their own type name in the contract
    /// while reusing the gateway's TransactionOutput members.
    /// </summary>
    [DataContract]
    public class CardSwipeTransactionOutput : MPPGV3WS.TransactionOutput
    {
    }

    /// <summary>
    /// Holder for PPSCRA card data. See the note on CardData about what is serialized.
    /// </summary>
    [DataContract]
    public class PPSCRACardSwipeOutput
    {
        /// <summary>
        /// CardData has no DataMember attribute, so DataContractSerializer leaves it out of the
        /// message, and this type goes over the wire with no members.
        /// </summary>
        public MTPPSCRACardData CardData;
    }
    /// <summary>
    /// Swipe result for SCRA devices, built on the gateway's EncryptedCardSwipe members.
    /// </summary>
    [DataContract]
    public class SCRACardSwipeOutput : MPPGV3WS.EncryptedCardSwipe
    {
        /// <summary>
        /// CardData has no DataMember attribute, so it is not serialized. Only members inherited
        /// from the gateway's EncryptedCardSwipe travel with this type.
        /// </summary>
        public MTSCRACardData CardData;
    }
    /// <summary>
    /// Device-level swipe result. Only CardReadError, PPSCRACardSwipeOutput and the inherited
    /// members are serialized.
    /// </summary>
    [DataContract]
    public class DeviceCardSwipeOutput : MPPGV3WS.EncryptedCardSwipe
    {
        /// <summary>
        /// A bool field, so it defaults to false when it is absent from the message.
        /// </summary>
        [DataMember]
        public bool CardReadError;
        /// <summary>
        /// PPSCRA-specific swipe data. It is null for other device types when it is not filled in.
        /// </summary>
        [DataMember]
        public PPSCRACardSwipeOutput PPSCRACardSwipeOutput;
        /// <summary>
        /// SCRACardSwipeOutput has no DataMember attribute, unlike the PPSCRA member above, so it
        /// is never sent to or read from the wire.
        /// </summary>
        public SCRACardSwipeOutput SCRACardSwipeOutput;
    }
    /// <summary>
    /// Adds no members. It gives manual entry its own contract type while keeping the swipe output
    /// shape.
    /// </summary>
    [DataContract]
    public class ManualCardTransactionOutput : CardSwipeTransactionOutput
    {
    }
    /// <summary>
    /// Adds no members. It reuses the PPSCRA swipe output shape for manual entry.
    /// </summary>
    [DataContract]
    public class PPSCRAManualCardOutput : PPSCRACardSwipeOutput
    {
    }
    /// <summary>
    /// Adds no members. It reuses the SCRA swipe output shape for manual entry.
    /// </summary>
    [DataContract]
    public class SCRAManualCardOutput : SCRACardSwipeOutput
    {
    }
    /// <summary>
    /// Device-level manual entry result. Unlike DeviceCardSwipeOutput, both device-specific members
    /// here are serialized.
    /// </summary>
    [DataContract]
    public class DeviceManualCardOutput : MPPGV3WS.EncryptedCardSwipe
    {
        /// <summary>
        /// A status code from the manual-entry operation. As an int it deserializes as 0 when it is
        /// omitted.
        /// </summary>
        [DataMember]
        public int iStatusCode;
        /// <summary>
        /// PPSCRA-specific manual entry data. It is serialized, but the type it holds carries no
        /// members on the wire.
        /// </summary>
        [DataMember]
        public PPSCRAManualCardOutput PPSCRAManualCardOutput;
        /// <summary>
        /// SCRA-specific manual entry data. It is serialized, but only with the inherited
        /// EncryptedCardSwipe members.
        /// </summary>
        [DataMember]
        public SCRAManualCardOutput SCRAManualCardOutput;
    }

    /// <summary>
    /// Optional verification values sent along with a card swipe. Both members may be null.
    /// </summary>
    [DataContract]
    public class CardSwipeInput
    {
        /// <summary>
        /// CVV for validation
        /// </summary>
        [DataMember]
        public string CVV { get; set; }

        /// <summary>
        /// Postal code used for address verification. It is null when it is not supplied.
        /// </summary>
        [DataMember]
        public string ZIP { get; set; }
    }

    /// <summary>
    /// Request for a card swipe sale. ConnectionType, DeviceType, TransactionInput and
    /// CardSwipeInput must all be present in the message or deserialization fails.
    /// </summary>
    [DataContract]
    public class ProcessCardSwipeRequest
    {
        /// <summary>
        /// PID supplied when make this request
        /// </summary>
        [DataMember]
        public string DeviceID { get; set; }

        /// <summary>
        /// Type of connection
        /// </summary>
        [DataMember(IsRequired = true)]

        public MTConnectionType ConnectionType { get; set; }

        /// <summary>
        /// Type of device
        /// </summary>
        [DataMember(IsRequired = true)]
        public MTDeviceType DeviceType { get; set; }

        /// <summary>
        /// Transaction Input Details like amount
        /// </summary>
        [DataMember(IsRequired = true)]
        public TransactionInput TransactionInput { get; set; }

        /// <summary>
        /// Transaction Input Card Swipe Details
        /// </summary>
        [DataMember(IsRequired = true)]
        public CardSwipeInput CardSwipeInput { get; set; }
        /// <summary>
        /// Any additional optional request data
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] AdditionalRequestData { get; set; }
    }

    /// <summary>
    /// Extends the gateway's CardSwipeOutput with the CRM token for the swiped card.
    /// </summary>
    [DataContract]
    public class CardSwipeOutput : MPPGV3WS.CardSwipeOutput
    {        
        /// <summary>
        /// CRM token represents swiped card.
        /// </summary>
        [DataMember]
        public string CRMToken { get; set; }
    }

    /// <summary>
    /// Response for a card swipe. CardSwipeOutput and TransactionOutput are separate members, and
    /// either may be null.
    /// </summary>
    [DataContract]
    public class ProcessCardSwipeResponse
    {
        /// <summary>
        /// faultstatus with code and status
        /// </summary>
        [DataMember]
        public MAGNEFLEXFaultException MAGNEFLEXFaultException;

        /// <summary>
        /// MagTranID of the MAGNETIC transaction
        /// </summary>
        [DataMember]
        public string MagTranID { get; set; }

        /// <summary>
        /// Time stamp
        /// </summary>
        [DataMember]
        public string TransactionUTCTimestamp { get; set; }

        /// <summary>
        /// CTID echoed back from the Platform and Payment Processor
        /// </summary>
        [DataMember]
        public string CustomerTransactionID { get; set; }

        /// <summary>
        /// Transaction output
        /// </summary>
        [DataMember]
        public CardSwipeOutput CardSwipeOutput  { get; set; }

        /// <summary>
        /// Optional additional output data
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] AdditionalOutputData { get; set; }

        /// <summary>
        /// Tigger for the Application type App/Mobile Wallet as CRM Token will be returned
        /// </summary>
        [DataMember]
        public CardSwipeTransactionOutput TransactionOutput { get; set; }


    }

    /// <summary>
    /// Adds no members. It is the manual-entry name for the swipe input shape.
    /// </summary>
    [DataContract]
    public class ManualCardInput : CardSwipeInput
    {
    }

    /// <summary>
    /// Request for a manual card entry sale. ManualCardInput is typed as CardSwipeInput, so a
    /// caller can send either that type or its subclass ManualCardInput.
    /// </summary>
    [DataContract]
    public class ProcessManualCardRequest
    {
        /// <summary>
        /// PID supplied when make this request
        /// </summary>
        [DataMember]
        public string DeviceID { get; set; }

        /// <summary>
        /// Type of connection
        /// </summary>
        [DataMember(IsRequired = true)]

        public MTConnectionType ConnectionType { get; set; }

        /// <summary>
        /// Type of device
        /// </summary>
        [DataMember(IsRequired = true)]
        public MTDeviceType DeviceType { get; set; }

        /// <summary>
        /// Transaction Input Details like amount
        /// </summary>
        [DataMember(IsRequired = true)]
        public TransactionInput TransactionInput { get; set; }

        /// <summary>
        /// Transaction Input Card Swipe Details
        /// </summary>
        [DataMember(IsRequired = true)]
        public CardSwipeInput ManualCardInput { get; set; }
        /// <summary>
        /// Any additional optional request data
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] AdditionalRequestData { get; set; }
    }

    /// <summary>
    /// Response for a manual card entry. Its members mirror ProcessCardSwipeResponse, but they use
    /// the manual-entry output types.
    /// </summary>
    [DataContract]
    public class ProcessManualCardResponse
    {
        /// <summary>
        /// faultstatus with code and status
        /// </summary>
        [DataMember]
        public MAGNEFLEXFaultException MAGNEFLEXFaultException;

        /// <summary>
        /// MagTranID of the MAGNETIC transaction
        /// </summary>
        [DataMember]
        public string MagTranID { get; set; }

        /// <summary>
        /// Time stamp
        /// </summary>
        [DataMember]
        public string TransactionUTCTimestamp { get; set; }

        /// <summary>
        /// CTID echoed back from the Platform and Payment Processor
        /// </summary>
        [DataMember]
        public string CustomerTransactionID { get; set; }

        /// <summary>
        /// Transaction output
        /// </summary>
        [DataMember]
        public ManualCardOutput ManualCardOutput { get; set; }

        /// <summary>
        /// Optional additional output data
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] AdditionalOutputData { get; set; }

        /// <summary>
        /// Tigger for the Application type App/Mobile Wallet as CRM Token will be returned
        /// </summary>
        [DataMember]
        public ManualCardTransactionOutput TransactionOutput { get; set; }

    }

    /// <summary>
    /// Adds no members. It reuses the swipe output shape, including CRMToken, for manual entry.
    /// </summary>
    [DataContract]
    public class ManualCardOutput : CardSwipeOutput
    {
    }

    /// <summary>
    /// Business Input class for ProcessEMVTag API
    /// </summary>
    [DataContract]
    public class EMVTagsTransactionInput
    {
        /// <summary>
        /// Type of Request - Get/Put Tags etc.
        /// </summary>
        [DataMember]
        public RequestType RequestType { get; set; }

        /// <summary>
        /// Transaction type of Purchase, Return or Balance inquiry
        /// </summary>
        [DataMember]
        public byte TransactionType { get; set; }

        /// <summary>
        /// Type of tags
        /// </summary>
        [DataMember]
        public int TagType { get; set; }

        /// <summary>
        /// Tag Operations to perfrom
        /// </summary>
        [DataMember]
        public int TagOperation { get; set; }

        /// <summary>
        /// Database to be used for the Tags
        /// </summary>
        [DataMember]
        public byte DataBase { get; set; }

        /// <summary>
        /// Data for put tag
        /// </summary>
        [DataMember]
        public string Data { get; set; }

        /// <summary>
        /// Transaction Details
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] TransactionInputDetails { get; set; }
    }

    /// <summary>
    /// Business Output for ProcessEMVTag API
    /// </summary>
    [DataContract]
    public class EMVTagsTransactionOutput
    {
        /// <summary>
        /// Status of the operations
        /// </summary>
        [DataMember]
        public int TransactionStatus { get; set; }

        /// <summary>
        /// Data returned from the platform
        /// </summary>
        [DataMember]
        public string Data { get; set; }

        /// <summary>
        /// Transaction Output contain list of tag value pairs
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] TransactionOutputDetails { get; set; }
    }

    /// <summary>
    /// Business Input object for wrapper API : ProcessEMVTag
    /// </summary>
    [DataContract]
    public class RequestEMVTagsRequest
    {
        /// <summary>
        /// PID supplied when make this request
        /// </summary>
        [DataMember]
        public string DeviceID { get; set; }

        /// <summary>
        /// Type of connection
        /// </summary>
        [DataMember]
        public MTConnectionType ConnectionType { get; set; }

        /// <summary>
        /// Type of device
        /// </summary>
        [DataMember]
        public MTDeviceType DeviceType { get; set; }

        /// <summary>
        /// Time duration to wait for user input
        /// </summary>
        [DataMember]
        public int WaitTime { get; set; }

        /// <summary>
        /// Business Transaction input details
        /// </summary>
        [DataMember]
        public EMVTagsTransactionInput TransactionInput { get; set; }

        /// <summary>
        /// Any additional optional request data
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] AdditionalRequestData { get; set; }

    }

    /// <summary>
    /// response structure for ProcessEMVTag WS
    /// </summary>
    [DataContract]
    public class RequestEMVTagsResponse
    {
        /// <summary>
        /// MagneFlex Business Transaction Output
        /// </summary>
        [DataMember]
        public EMVTagsTransactionOutput TransactionOutput { get; set; }

        /// <summary>
        /// Optional additional output data.
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] AdditionalOutputData { get; set; }

    }

    /// <summary>
    /// Business Input class for Send Command
    /// </summary>
    [DataContract]
    public class SendCommandTransactionInput
    {
        /// <summary>
        /// Type of Request 
        /// </summary>
        [DataMember(IsRequired = true)]
        public RequestType RequestType { get; set; }

        /// <summary>
        /// Send Command Data
        /// </summary>
        [DataMember(IsRequired = true)]
        public string Data { get; set; }

        /// <summary>
        /// Transaction Details
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] TransactionInputDetails { get; set; }
    }

    /// <summary>
    /// Business Output for Send Command API
    /// </summary>
    [DataContract]
    public class SendCommandTransactionOutput
    {
        /// <summary>
        /// Data returned from the platform
        /// </summary>
        [DataMember]
        public string Data { get; set; }

        /// <summary>
        /// Transaction Output contain list of command output
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] TransactionOutputDetails { get; set; }
    }

    /// <summary>
    /// Business Input object for wrapper API : RequestSendCommand
    /// </summary>
    [DataContract]
    public class RequestSendCommandRequest
    {
        /// <summary>
        /// PID supplied when make this request
        /// </summary>
        [DataMember]
        public string DeviceID { get; set; }

        /// <summary>
        /// Type of connection
        /// </summary>
        [DataMember(IsRequired = true)]
        public MTConnectionType ConnectionType { get; set; }

        /// <summary>
        /// Type of device
        /// </summary>
        [DataMember(IsRequired = true)]
        public MTDeviceType DeviceType { get; set; }

        /// <summary>
        /// Time duration to wait for user input
        /// </summary>
        [DataMember(IsRequired = true)]
        public int WaitTime { get; set; }

        /// <summary>
        /// Type of command to be issued
        /// </summary>
        [DataMember(IsRequired = true)]
        public CommandType CommandType { get; set; }


        /// <summary>
        /// Business Transaction input details
        /// </summary>
        [DataMember(IsRequired = true)]
        public SendCommandTransactionInput TransactionInput { get; set; }

        /// <summary>
        /// Any additional optional request data
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] AdditionalRequestData { get; set; }

    }

    /// <summary>
    /// response structure for RequestSendCommand WS
    /// </summary>
    [DataContract]
    public class RequestSendCommandResponse
    {
        /// <summary>
        /// MagneFlex Business Transaction Output
        /// </summary>
        [DataMember]
        public SendCommandTransactionOutput TransactionOutput { get; set; }

        /// <summary>
        /// Optional additional output data.
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] AdditionalOutputData { get; set; }

    }


    /// <summary>
    /// Business input structure for RequestSignature WS
    /// </summary>
    [DataContract]
    public class RequestSignatureTransactionInput
    {
        /// <summary>
        /// Signal generated - 0: Zero, 1:Start, 2:Stop, 3:Single Beep, 4:Double Beep, 5:Long Beep, 6:Error, other:Success
        /// </summary>
        [DataMember(IsRequired = true)]
        public int Tones { get; set; }

        /// <summary>
        /// Enable the whether the Value of Cancel or Apply button or verify to be returned as data for applicable operations else no data returned. 
        /// If Option Value is 1 : Cancel option is selected courtex applicable for PPSCRA. 
        /// If Option Value is 2 : Apply option is selected courtex applicable for PPSCRA. 
        /// If Option Value is 4 :Verify option is selected courtex applicable for PPSCRA/N3
        /// If Option Value is 8 : NoOfRetry Field contain the data returned from the platform courtex applicable for PPSCRA. 
        /// </summary>
        [DataMember(IsRequired = true)]
        public int Options { get; set; }

        /// <summary>
        /// Transaction Details
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] TransactionInputDetails { get; set; }
    }

    /// <summary>
    /// response structure for RequestSignature Transaction Output
    /// </summary>
    [DataContract]
    public class RequestSignatureTransactionOutput
    {
        /// <summary>
        /// the value returned from the request signature.
        /// For PPSCRA: 0x00->Success, 0x01->Device Not Present, 0x29->Device Response Timeout, 0x07->Signature cancel, 0x27->Device Battery Low, 0xF1->Communication Exception.
        /// For BBPOS: 0x00->Success, 0x01->Device Not Present, 0x02->Device Not Found, 0x03 onwards -> Defined in MAGTRANS_ERROR_TYPE structure in BBPOSAPI.DLL
        /// MTS: 0x00 to 0x0A -> Defined in MTS Product Spec Section:2.7.9. Request Signature (1D)
        /// </summary>
        [DataMember]
        public byte OperationStatus;

        /// <summary>
        /// Raw signature bytes from the device. DataContractSerializer writes a byte array as
        /// base64 text. The field is null when nothing is returned.
        /// </summary>
        [DataMember]
        public byte[] Data;

        /// <summary>
        /// Transaction Output contain list of tag value pairs
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] TransactionOutputDetails { get; set; }
    }

    /// <summary>
    /// response structure for RequestSignature WS
    /// </summary>
    [DataContract]
    public class RequestSignatureResponse
    {
        /// <summary>
        /// The signature result. It is null when the service does not set it.
        /// </summary>
        [DataMember]
        public RequestSignatureTransactionOutput TransactionOutput { get; set; }

        /// <summary>
        /// Optional additional output data.
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] AdditionalOutputData { get; set; }

    }

    /// <summary>
    /// Business Input object for wrapper API : RequestSignature
    /// </summary>
    [DataContract]
    public class RequestSignatureRequest
    {
        /// <summary>
        /// PID supplied when make this request
        /// </summary>
        [DataMember]
        public string DeviceID { get; set; }

        /// <summary>
        /// Type of connection
        /// </summary>
        [DataMember(IsRequired = true)]
        public MTConnectionType ConnectionType { get; set; }

        /// <summary>
        /// Time duration to wait for user input
        /// </summary>
        [DataMember(IsRequired = true)]
        public int WaitTime { get; set; }

        /// <summary>
        /// Business Transaction input details
        /// </summary>
        [DataMember(IsRequired = true)]
        public RequestSignatureTransactionInput TransactionInput;

        /// <summary>
        /// Any additional optional request data
        /// </summary>
        [DataMember]
        public KeyValuePair<String, String>[] AdditionalRequestData { get; set; }

    }
}

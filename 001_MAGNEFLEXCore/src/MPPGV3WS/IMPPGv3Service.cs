namespace MAGNEFLEX.Core.MPPGV3WS
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.ralberix.net/MPPGv3/", ConfigurationName="MPPGV3WS.IMPPGv3Service")]
    public interface IMPPGv3Service
    {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessCardSwipe", ReplyAction="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessCardSwipeResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(MAGNEFLEX.Core.MPPGV3WS.MPPGv3WSFault), Action="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessCardSwipeMPPGv3WSFaultFault", Name="MPPGv3WSFault", Namespace="http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
        ProcessCardSwipeResponse[] ProcessCardSwipe(ProcessCardSwipeRequest[] ProcessCardSwipeRequests);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessCardSwipe", ReplyAction="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessCardSwipeResponse")]
        System.Threading.Tasks.Task<ProcessCardSwipeResponse[]> ProcessCardSwipeAsync(ProcessCardSwipeRequest[] ProcessCardSwipeRequests);

        [System.ServiceModel.OperationContractAttribute(Action="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessEMVSRED", ReplyAction="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessEMVSREDResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(MAGNEFLEX.Core.MPPGV3WS.MPPGv3WSFault), Action="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessEMVSREDMPPGv3WSFaultFault", Name="MPPGv3WSFault", Namespace="http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
        ProcessEMVSREDResponse[] ProcessEMVSRED(ProcessEMVSREDRequest[] ProcessEMVSREDRequests);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessEMVSRED", ReplyAction="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessEMVSREDResponse")]
        System.Threading.Tasks.Task<ProcessEMVSREDResponse[]> ProcessEMVSREDAsync(ProcessEMVSREDRequest[] ProcessEMVSREDRequests);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessReferenceID", ReplyAction="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessReferenceIDResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(MAGNEFLEX.Core.MPPGV3WS.MPPGv3WSFault), Action="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessReferenceIDMPPGv3WSFaultFault", Name="MPPGv3WSFault", Namespace="http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
        ProcessReferenceIDResponse[] ProcessReferenceID(ProcessReferenceIDRequest[] ProcessReferenceIDRequests);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessReferenceID", ReplyAction="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessReferenceIDResponse")]
        System.Threading.Tasks.Task<ProcessReferenceIDResponse[]> ProcessReferenceIDAsync(ProcessReferenceIDRequest[] ProcessReferenceIDRequests);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessManualEntry", ReplyAction="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessManualEntryResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(MAGNEFLEX.Core.MPPGV3WS.MPPGv3WSFault), Action="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessManualEntryMPPGv3WSFaultFault", Name="MPPGv3WSFault", Namespace="http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
        ProcessManualEntryResponse[] ProcessManualEntry(ProcessManualEntryRequest[] ProcessManualEntryRequests);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessManualEntry", ReplyAction="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessManualEntryResponse")]
        System.Threading.Tasks.Task<ProcessManualEntryResponse[]> ProcessManualEntryAsync(ProcessManualEntryRequest[] ProcessManualEntryRequests);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessToken", ReplyAction="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessTokenResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(MAGNEFLEX.Core.MPPGV3WS.MPPGv3WSFault), Action="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessTokenMPPGv3WSFaultFault", Name="MPPGv3WSFault", Namespace="http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
        ProcessTokenResponse[] ProcessToken(ProcessTokenRequest[] ProcessTokenRequests);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessToken", ReplyAction="http://www.ralberix.net/MPPGv3/IMPPGv3Service/ProcessTokenResponse")]
        System.Threading.Tasks.Task<ProcessTokenResponse[]> ProcessTokenAsync(ProcessTokenRequest[] ProcessTokenRequests);
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="PaymentMode", Namespace="http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public enum PaymentMode {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MagStripe = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EMV = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ManualEntry = 3,
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="TransactionType", Namespace="http://schemas.datacontract.org/2004/07/MPPGv3WS.Core")]
    public enum TransactionType {

        [System.Runtime.Serialization.EnumMemberAttribute()]
        SALE = 1,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        AUTHORIZE = 2,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        CAPTURE = 3,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        VOID = 4,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        REFUND = 5,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        FORCE = 6,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        REJECT = 7,

        [System.Runtime.Serialization.EnumMemberAttribute()]
        TOKEN = 8,
    }
}

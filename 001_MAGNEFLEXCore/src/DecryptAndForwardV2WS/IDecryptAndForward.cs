namespace MAGNEFLEX.Core.DecryptAndForwardV2WS
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="DecryptAndForwardV2WS.IDecryptAndForward")]
    public interface IDecryptAndForward
    {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDecryptAndForward/ProcessCardSwipe", ReplyAction="http://tempuri.org/IDecryptAndForward/ProcessCardSwipeResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(MAGNEFLEX.Core.DecryptAndForwardV2WS.DecryptForwardFaultException), Action="http://tempuri.org/IDecryptAndForward/ProcessCardSwipeDecryptForwardFaultExcepti" +
            "onFault", Name="DecryptForwardFaultException", Namespace="http://schemas.datacontract.org/2004/07/DecryptAndForwardCoreNSV2")]
        ProcessCardSwipeResponse ProcessCardSwipe(ProcessCardSwipeRequest processCardSwipeRequest);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDecryptAndForward/ProcessCardSwipe", ReplyAction="http://tempuri.org/IDecryptAndForward/ProcessCardSwipeResponse")]
        System.Threading.Tasks.Task<ProcessCardSwipeResponse> ProcessCardSwipeAsync(ProcessCardSwipeRequest processCardSwipeRequest);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDecryptAndForward/ProcessEMVSRED", ReplyAction="http://tempuri.org/IDecryptAndForward/ProcessEMVSREDResponse")]
        [System.ServiceModel.FaultContractAttribute(typeof(MAGNEFLEX.Core.DecryptAndForwardV2WS.DecryptForwardFaultException), Action="http://tempuri.org/IDecryptAndForward/ProcessEMVSREDDecryptForwardFaultExceptio" +
            "nFault", Name="DecryptForwardFaultException", Namespace="http://schemas.datacontract.org/2004/07/DecryptAndForwardCoreNSV2")]
        ProcessEMVSREDResponse ProcessEMVSRED(ProcessEMVSREDRequest processEMVSREDRequest);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IDecryptAndForward/ProcessEMVSRED", ReplyAction="http://tempuri.org/IDecryptAndForward/ProcessEMVSREDResponse")]
        System.Threading.Tasks.Task<ProcessEMVSREDResponse> ProcessEMVSREDAsync(ProcessEMVSREDRequest processEMVSREDRequest);
    }
}

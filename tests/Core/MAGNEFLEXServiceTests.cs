/*
 * Checks that MAGNEFLEXService refuses malformed requests by throwing a
 * FaultException<MAGNEFLEXException> with fault code name "101" and a message naming the problem.
 * Each row of RejectedRequests pairs a call on the service with its expected message, and the
 * theory runs that call on a new service.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using MAGNEFLEX.Core;
using Xunit;

namespace MAGNEFLEX.Tests.MAGNEFLEXCore
{
    [Collection("Service")]
    public class MAGNEFLEXServiceTests
    {
        public static IEnumerable<object[]> RejectedRequests()
        {
            yield return new object[] { (Action<MAGNEFLEXService>)(s => s.ProcessReferenceID(null)), "Invalid Request Object" };
            // The second request has no TransactionInput, and the expected message ends in "[1]":
            // the bracketed number is the position of the offending request in the array.
            yield return new object[] { (Action<MAGNEFLEXService>)(s => s.ProcessToken(new[] {
                new ProcessTokenRequest { Token = "T1", TransactionInput = new TokenTransactionInput() }, new ProcessTokenRequest { Token = "T2" } })),
                "Invalid TransactionInput Request Object [1]" };
            // DeviceType None in the first (index 0) request gives the message suffix "[0]".
            yield return new object[] { (Action<MAGNEFLEXService>)(s => s.ProcessEMVSRED(new[] {
                new ProcessEMVSREDRequest { DeviceType = MAGNEFLEXCommon.MTDeviceType.None, TransactionInput = new EMVSREDTransactionInput() } })),
                "Invalid Device Type [0]" };
        }

        [Theory]
        [MemberData(nameof(RejectedRequests))]
        public void InvalidRequestsAreRefusedWithCode101(Action<MAGNEFLEXService> lCall, string lMessage)
        {
            // Assert.Throws fails unless the thrown type is exactly
            // FaultException<MAGNEFLEXException>.
            var lFault = Assert.Throws<FaultException<MAGNEFLEXException>>(() => lCall(new MAGNEFLEXService()));

            Assert.Equal("101", lFault.Code.Name);
            Assert.Equal(lMessage, lFault.Message);
        }
    }
}

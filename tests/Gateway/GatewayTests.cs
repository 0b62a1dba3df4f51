/*
 * Starts the StandIn gateway in process, with credentials read from appSettings, and sends
 * transactions through Core.MAGNEFLEXService against it. The fixture and the PIN pad fixture are
 * handed to each test in the "Service" collection. Approvals, declines and authentication faults
 * come back inside each response of a batch. An unreachable gateway instead throws the whole call
 * as a FaultException. GatewayDownIsFault107 stops the gateway and must start it again, because
 * the fixture is shared with the other tests.
 */
extern alias GatewayStandIn;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ServiceModel;
using Xunit;
using StandIn = GatewayStandIn::GatewayStandIn;

namespace MAGNEFLEX.Tests.Gateway
{
    /// <summary>The gateway stand-in, in process, on the ports of the endpoints in tests/App.config.</summary>
    public sealed class GatewayStandInFixture : IDisposable
    {
        /// <summary>
        /// Replaced by each Open, so after Dispose and Open it refers to a new instance.
        /// </summary>
        public StandIn.StandIn m_StandIn;

        public GatewayStandInFixture()
        {
            Open();
        }

        public void Open()
        {
            // The ports must match the client endpoints in tests/App.config, or the service's
            // calls reach nothing.
            m_StandIn = new StandIn.StandIn(19101, 19102, Credentials("MPPG_"), Credentials("DECRYPTANDFORWARD_"));
        }

        static StandIn.Credentials Credentials(string lPrefix)
        {
            // A missing key makes the AppSettings indexer return null, and that null is passed on
            // as it is.
            return new StandIn.Credentials(ConfigurationManager.AppSettings[lPrefix + "CustomerCode"], ConfigurationManager.AppSettings[lPrefix + "UserName"], ConfigurationManager.AppSettings[lPrefix + "Password"]);
        }

        public void Dispose()
        {
            m_StandIn.Dispose();
        }
    }

    /// <summary>
    /// Tests in one collection run one after another, which keeps the shutdown in
    /// GatewayDownIsFault107 from hitting tests that are still running.
    /// </summary>
    [Collection("Service")]
    public class GatewayTests
    {
        readonly GatewayStandInFixture m_Fixture;
        readonly string m_PinPad;

        public GatewayTests(GatewayStandInFixture lFixture, Device.PinPadFixture lPinPad)
        {
            m_Fixture = lFixture;
            m_PinPad = lPinPad.Address;
        }

        // A token the gateway issued to an earlier job: a swipe on the PIN pad stand-in through the service.
        string IssueToken()
        {
            // The token comes from the TransactionOutput of this 1.00 sale, which is read as
            // element 0 of the response array.
            var lSwipe = new Core.ProcessCardSwipeRequest { DeviceID = m_PinPad, DeviceType = Core.MAGNEFLEXCommon.MTDeviceType.PPSCRA, CardSwipeInput = new Core.CardSwipeInput(), TransactionInput = new Core.TransactionInput { TransactionType = Core.TransactionType.SALE, Amount = 1.00m } };
            return new Core.MAGNEFLEXService().ProcessCardSwipe(new[] { lSwipe })[0].TransactionOutput.Token;
        }

        static Core.ProcessTokenRequest TokenSale(string lToken)
        {
            return new Core.ProcessTokenRequest { Token = lToken, TransactionInput = new Core.TokenTransactionInput { TransactionType = Core.TransactionType.SALE, Amount = 12.50m } };
        }

        static Core.ProcessReferenceIDRequest Void(string lReference)
        {
            return new Core.ProcessReferenceIDRequest { TransactionInput = new Core.ReferenceIDTransactionInput { TransactionType = Core.TransactionType.VOID, ReferenceTransactionID = lReference } };
        }

        [Fact]
        public void TokenSaleThenVoidOfItsMagTranIDAreApproved()
        {
            // Responses are indexed like the request array, so [0] answers the single token sale.
            var lSale = new Core.MAGNEFLEXService().ProcessToken(new[] { TokenSale(IssueToken()) })[0];
            Assert.Null(lSale.MAGNEFLEXFaultException);
            Assert.True(lSale.TransactionOutput.IsTransactionApproved);
            Assert.Equal(12.50m, lSale.TransactionOutput.AuthorizedAmount);

            // The void refers to the sale by its MagTranID, and the void gets its own MagTranID.
            var lVoid = new Core.MAGNEFLEXService().ProcessReferenceID(new[] { Void(lSale.MagTranID) })[0];
            Assert.True(lVoid.TransactionOutput.IsTransactionApproved);
            Assert.NotEqual(lSale.MagTranID, lVoid.MagTranID);
        }

        [Fact]
        public void UnknownReferenceIsDeclinedAndWrongPasswordIsTheGatewaysFault()
        {
            var lWrongPassword = Void("no-such-transaction");
            // Only the password differs from the configured MPPG_ values, so the gateway rejects
            // this request for its authentication rather than for its reference.
            lWrongPassword.AdditionalRequestData = new[] { new KeyValuePair<string, string>("AUTHENTICATION", "<Authentication><UserName>" + ConfigurationManager.AppSettings["MPPG_UserName"] + "</UserName><CustomerCode>" + ConfigurationManager.AppSettings["MPPG_CustomerCode"] + "</CustomerCode><Password>wrong</Password></Authentication>") };

            // Both requests travel in one batch: the first is declined with status "05", and the
            // second fails alone, with its fault set in its own response.
            var lResponses = new Core.MAGNEFLEXService().ProcessReferenceID(new[] { Void("no-such-transaction"), lWrongPassword });
            Assert.False(lResponses[0].TransactionOutput.IsTransactionApproved);
            Assert.Equal("05", lResponses[0].TransactionOutput.TransactionStatus);
            Assert.Equal("401", lResponses[1].MAGNEFLEXFaultException.Code.Name);
        }

        [Fact]
        public void GatewayDownIsFault107()
        {
            // Stops the shared gateway, so the next call cannot reach it.
            m_Fixture.Dispose();
            try
            {
                // An unreachable gateway fails the whole call with fault code 107, unlike the
                // per-response 401 above.
                var lFault = Assert.Throws<FaultException<Core.MAGNEFLEXException>>(() => new Core.MAGNEFLEXService().ProcessToken(new[] { TokenSale("any") }));
                Assert.Equal("107", lFault.Code.Name);
            }
            finally
            {
                // Restarts the gateway in finally, so later tests in the collection find it
                // running even if an assertion failed.
                m_Fixture.Open();
            }
        }
    }
}

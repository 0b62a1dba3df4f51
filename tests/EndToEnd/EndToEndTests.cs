using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Text;
using FENLAFEN;
using MAGNEFLEX.Core;
using MAGNEFLEX.Tests.Device;
using MAGNEFLEX.Tests.Gateway;
using MTPPSCRANET;
using Xunit;
using static MAGNEFLEX.Core.MAGNEFLEXCommon;

namespace MAGNEFLEX.Tests.EndToEnd
{
    /// <summary>
    /// Every test that builds MAGNEFLEXService: BLL reads ActivePaymentService when it is built, and some
    /// tests switch it, so they run one at a time, against one gateway stand-in (ports of tests/App.config)
    /// and one PIN pad stand-in (a free port).
    /// </summary>
    [CollectionDefinition("Service", DisableParallelization = true)]
    public class ServiceCollection : ICollectionFixture<GatewayStandInFixture>, ICollectionFixture<PinPadFixture>
    {
    }

    /// <summary>Each job through MAGNEFLEXService, from the device stand-in to the gateway stand-in.</summary>
    [Collection("Service")]
    public class EndToEndTests
    {
        // The PinPadFixture's card, masked as the device masks it.
        const string SWIPED_TRACK2 = ";541333******0434=2712101?";

        readonly string m_Address;

        /// <summary>
        /// The collection fixture gives every test here the same PIN pad address.
        /// </summary>
        public EndToEndTests(PinPadFixture lpFixture)
        {
            m_Address = lpFixture.Address;
        }

        /// <summary>Calls a service built while ActivePaymentService names lpGateway, then restores it.</summary>
        static T Through<T>(string lpGateway, Func<MAGNEFLEXService, T> lpCall)
        {
            // The old value is put back in finally, so a call that throws does not leave the next
            // test on the wrong gateway.
            string lpActive = ConfigurationManager.AppSettings["ActivePaymentService"];
            ConfigurationManager.AppSettings["ActivePaymentService"] = lpGateway;
            try
            {
                return lpCall(new MAGNEFLEXService());
            }
            finally
            {
                ConfigurationManager.AppSettings["ActivePaymentService"] = lpActive;
            }
        }

        static string Value(KeyValuePair<string, string>[] lpData, string lpKey)
        {
            // Single throws unless the key appears exactly once, so each lookup also asserts that
            // the output holds the key once.
            return lpData.Single(d => d.Key == lpKey).Value;
        }

        static string Hex(string lpText)
        {
            // Outputs that report text as hex, such as the EMV output data, are compared through
            // this upper-case ASCII hex form.
            return BitConverter.ToString(Encoding.ASCII.GetBytes(lpText)).Replace("-", "");
        }

        ProcessCardSwipeRequest Swipe(MTDeviceType lpType, decimal lpAmount)
        {
            return new ProcessCardSwipeRequest { DeviceID = m_Address, ConnectionType = MTConnectionType.TCPIP, DeviceType = lpType, CardSwipeInput = new CardSwipeInput(), TransactionInput = new TransactionInput { TransactionType = TransactionType.SALE, Amount = lpAmount } };
        }

        ProcessManualCardRequest Manual(MTDeviceType lpType)
        {
            return new ProcessManualCardRequest { DeviceID = m_Address, ConnectionType = MTConnectionType.TCPIP, DeviceType = lpType, ManualCardInput = new ManualCardInput(), TransactionInput = new TransactionInput { TransactionType = TransactionType.SALE, Amount = 4.00m } };
        }

        ProcessEMVSREDRequest EMV(MTDeviceType lpType, decimal lpAmount)
        {
            return new ProcessEMVSREDRequest { DeviceID = m_Address, ConnectionType = MTConnectionType.TCPIP, DeviceType = lpType, TransactionInput = new EMVSREDTransactionInput { TransactionType = TransactionType.SALE, Amount = lpAmount, CashBack = 0.00m } };
        }

        [Fact]
        public void CardSwipeIsSentWithItsMaskedTracks()
        {
            // In a single call, 1.00 is approved and 12.05 is declined with status "05", so the
            // amount decides the gateway's answer.
            var lPinPad = Through("MPPG", s => s.ProcessCardSwipe(new[] { Swipe(MTDeviceType.PPSCRA, 1.00m), Swipe(MTDeviceType.PPSCRA, 12.05m) }));
            var lForwarded = Through("DecryptAndForward", s => s.ProcessCardSwipe(new[] { Swipe(MTDeviceType.PPSCRA, 2.5m) }))[0];
            var lReader = Through("MPPG", s => s.ProcessCardSwipe(new[] { Swipe(MTDeviceType.eDynamo, 3.00m) }))[0];

            Assert.True(lPinPad[0].TransactionOutput.IsTransactionApproved);
            Assert.Equal("05", lPinPad[1].TransactionOutput.TransactionStatus);
            Assert.False(lPinPad[1].TransactionOutput.IsTransactionApproved);
            // Every response, approved or declined and from either gateway or device type, must be
            // free of faults and carry the same masked track 2.
            foreach (var lResponse in lPinPad.Concat(new[] { lForwarded, lReader }))
            {
                Assert.Null(lResponse.MAGNEFLEXFaultException);
                Assert.Equal(SWIPED_TRACK2, Value(lResponse.AdditionalOutputData, "Track2 Masked"));
            }
            Assert.True(lForwarded.TransactionOutput.IsTransactionApproved);
            // Through DecryptAndForward, the authorized amount equals the requested 2.5.
            Assert.Equal(2.5m, lForwarded.TransactionOutput.AuthorizedAmount);
            Assert.True(lReader.TransactionOutput.IsTransactionApproved);
        }

        [Fact]
        public void ManualCardIsSentFromThePinPadAndRefusedOnTheReader()
        {
            var lPinPad = Through("MPPG", s => s.ProcessManualCard(new[] { Manual(MTDeviceType.PPSCRA) }))[0];
            var lForwarded = Through("DecryptAndForward", s => s.ProcessManualCard(new[] { Manual(MTDeviceType.PPSCRA) }))[0];
            var lReader = Through("MPPG", s => s.ProcessManualCard(new[] { Manual(MTDeviceType.eDynamo) }))[0];

            Assert.True(lPinPad.TransactionOutput.IsTransactionApproved);
            // The manual entry's masked track 2 ends at the expiry, without the "101" that the
            // swiped track carries.
            Assert.Equal(";541333******0434=2712?", Value(lPinPad.AdditionalOutputData, "Track2 Masked"));
            Assert.True(lForwarded.TransactionOutput.IsTransactionApproved);
            // The reader's refusal comes back inside the response as fault 102; it is not thrown.
            Assert.Equal("102", lReader.MAGNEFLEXFaultException.Code.Name);
            Assert.Equal("Function is not supported on this device", lReader.MAGNEFLEXFaultException.Message);
        }

        [Theory]
        [InlineData(MTDeviceType.PPSCRA, "MPPG")]
        [InlineData(MTDeviceType.PPSCRA, "DecryptAndForward")]
        [InlineData(MTDeviceType.eDynamo, "MPPG")]
        [InlineData(MTDeviceType.eDynamo, "DecryptAndForward")]
        public void EMVSaleGoesFromARQCThroughTheGatewayToTheBatch(MTDeviceType lpType, string lpGateway)
        {
            // The gateway's decision reaches the card in the ARPC; the card's batch status (DFDF1A) follows it.
            foreach (var lCase in new[] { Tuple.Create(1.00m, true, "00"), Tuple.Create(12.05m, false, "01") })
            {
                // The one-element response array lines up with the one request sent.
                var lResponse = Through(lpGateway, s => s.ProcessEMVSRED(new[] { EMV(lpType, lCase.Item1) }))[0];

                Assert.Null(lResponse.MAGNEFLEXFaultException);
                Assert.Equal(lCase.Item2, lResponse.TransactionOutput.IsTransactionApproved);
                // An approval yields batch status DFDF1A 00 and a decline yields 01.
                Assert.Contains("DFDF1A01" + lCase.Item3, Value(lResponse.TransactionOutput.TransactionOutputDetails, "BatchData"));
                // The EMV output reports the masked track 2 and the cardholder name as ASCII hex,
                // unlike the swipe outputs.
                Assert.Equal(Hex(SWIPED_TRACK2), Value(lResponse.EMVSREDOutput.AdditionalOutputData, "Track2 Masked"));
                Assert.Equal(Hex("DOE/JANE"), Value(lResponse.EMVSREDOutput.AdditionalOutputData, "CardHolderName"));
            }
        }

        [Fact]
        public void EMVReaderAfterASlotWithoutDeviceTypeIsRead()
        {
            // The PIN pad does not open (104); the slot without device type has no card to take; the non-OEM reader is read.
            var lReader = new PinPadStandIn.StandIn("5413330089010434", "DOE/JANE", "2712", "123456789012", false);
            try
            {
                var lNonOEM = EMV(MTDeviceType.eDynamo, 3.00m);
                lNonOEM.DeviceID = "IP://127.0.0.1:" + lReader.Start(0);
                var lPinPad = EMV(MTDeviceType.PPSCRA, 1.00m);
                // Port 1 on loopback is expected to refuse the connection, giving the PIN pad
                // request fault 104.
                lPinPad.DeviceID = "IP://127.0.0.1:1";
                // The responses are in request order, so index 2 is the eDynamo request after the
                // failed PIN pad and the request with DeviceType None.
                var lResponses = Through("MPPG", s => s.ProcessEMVSRED(new[] { lPinPad, EMV(MTDeviceType.None, 2.00m), lNonOEM }));

                Assert.Null(lResponses[2].MAGNEFLEXFaultException);
                Assert.True(lResponses[2].TransactionOutput.IsTransactionApproved);
                Assert.Contains("DFDF1A0100", Value(lResponses[2].TransactionOutput.TransactionOutputDetails, "BatchData"));
            }
            finally
            {
                lReader.Stop();
            }
        }

        [Fact]
        public void ReferenceIDThroughDecryptAndForwardReadsItsOwnFieldMap()
        {
            // The sale comes first so that the void has a real TransactionID to reference.
            var lSale = Through("DecryptAndForward", s => s.ProcessCardSwipe(new[] { Swipe(MTDeviceType.PPSCRA, 6.00m) }))[0];
            var lVoid = new ProcessReferenceIDRequest { TransactionInput = new ReferenceIDTransactionInput { TransactionType = TransactionType.VOID, Amount = 6.00m, ReferenceTransactionID = lSale.TransactionOutput.TransactionID } };
            const string MAP = "DECRYPTANDFORWARD_PROCESSOR_FIELDMAP_AUTHCODE_REFERENCEID_VOID";
            // The field map points AuthCode at the response's TransactionID, so equal values at
            // the end show that this map entry was read.
            ConfigurationManager.AppSettings[MAP] = "/Response/TransactionID";
            try
            {
                var lResponse = Through("DecryptAndForward", s => s.ProcessReferenceID(new[] { lVoid }))[0];

                Assert.True(lResponse.TransactionOutput.IsTransactionApproved);
                Assert.Equal(lResponse.TransactionOutput.TransactionID, lResponse.TransactionOutput.AuthCode);
            }
            finally
            {
                // Removed in finally so the added map entry never reaches later tests.
                ConfigurationManager.AppSettings.Remove(MAP);
            }
        }

        [Fact]
        public void ManualCardOnAPinPadThatHangsUpKeepsTheDevicesFault()
        {
            // A PIN pad that acknowledges each command (report 01 [00][id]) and hangs up on manual entry (11).
            var lListener = new TcpListener(IPAddress.Loopback, 0);
            lListener.Start();
            // Reads whatever arrives and scans it for C0 01 followed by a command byte. It answers
            // C0 02 01 00 <command> C0 for each one, but on command 0x11 it returns, and leaving
            // the using block disposes the client, which closes the connection.
            var lPad = System.Threading.Tasks.Task.Run(() =>
            {
                using (var lClient = lListener.AcceptTcpClient())
                {
                    var lStream = lClient.GetStream();
                    byte[] lBuffer = new byte[256];
                    for (int n; (n = lStream.Read(lBuffer, 0, lBuffer.Length)) > 0;)
                    {
                        for (int i = 0; i + 2 < n; i++)
                        {
                            if (lBuffer[i] == 0xC0 && lBuffer[i + 1] == 0x01)
                            {
                                if (lBuffer[i + 2] == 0x11)
                                {
                                    return;
                                }
                                // The reply echoes the command byte that was just read, at
                                // position i + 2.
                                lStream.Write(new byte[] { 0xC0, 0x02, 0x01, 0x00, lBuffer[i + 2], 0xC0 }, 0, 6);
                            }
                        }
                    }
                }
            });
            var lManual = Manual(MTDeviceType.PPSCRA);
            lManual.DeviceID = "IP://127.0.0.1:" + ((IPEndPoint)lListener.LocalEndpoint).Port;

            // The closed connection comes back as the device fault, 103, in the response; it is
            // not replaced by a different fault.
            var lFault = Through("MPPG", s => s.ProcessManualCard(new[] { lManual }))[0].MAGNEFLEXFaultException;
            lListener.Stop();

            Assert.Equal("103", lFault.Code.Name);
            Assert.Equal("Device Operation Timeout", lFault.Message);
        }

        [Fact]
        public void SignatureIsCapturedOnThePinPad()
        {
            // No Through is used here: the signature is taken from the PIN pad only.
            var lResponse = new MAGNEFLEXService().RequestSignature(new RequestSignatureRequest { DeviceID = m_Address, WaitTime = 4, TransactionInput = new RequestSignatureTransactionInput() });

            // 0 is the successful operation status.
            Assert.Equal(0, lResponse.TransactionOutput.OperationStatus);
            // 8 + 4 points of 4 bytes, then the end mark.
            Assert.Equal(12 * 4 + 4, lResponse.TransactionOutput.Data.Length);
        }

        RequestSendCommandRequest Command(MTDeviceType lpType, CommandType lpCommandType, RequestType lpRequestType, string lpData)
        {
            // WaitTime 1 keeps each command's wait short against the local PIN pad.
            return new RequestSendCommandRequest { DeviceID = m_Address, ConnectionType = MTConnectionType.TCPIP, DeviceType = lpType, CommandType = lpCommandType, WaitTime = 1, TransactionInput = new SendCommandTransactionInput { RequestType = lpRequestType, Data = lpData } };
        }

        [Fact]
        public void CommandsReachThePinPadAndTheReader()
        {
            // 0C is 12, the length of the serial "123456789012" that follows as hex.
            Assert.Equal("1A020C" + Hex("123456789012"), new MAGNEFLEXService().RequestSendCommand(Command(MTDeviceType.PPSCRA, CommandType.NORMAL, RequestType.GET, "1A02")).TransactionOutput.Data);
            Assert.Equal("1A0110" + Hex("PIN PAD STAND-IN"), new MAGNEFLEXService().RequestSendCommand(Command(MTDeviceType.eDynamo, CommandType.NORMAL, RequestType.GET, "1A01")).TransactionOutput.Data);
            // An EXTENDED SET is accepted on eDynamo; the same command on PPSCRA is refused in the
            // last test.
            Assert.Equal("30004501", new MAGNEFLEXService().RequestSendCommand(Command(MTDeviceType.eDynamo, CommandType.EXTENDED, RequestType.SET, "4501")).TransactionOutput.Data);
        }

        RequestEMVTagsRequest Tags(MTDeviceType lpType, RequestType lpRequestType, TagOperation lpOperation, string lpData)
        {
            // DataBase is 1 here, as in the direct MTPPSCRA tag test.
            return new RequestEMVTagsRequest { DeviceID = m_Address, ConnectionType = MTConnectionType.TCPIP, DeviceType = lpType, WaitTime = 1, TransactionInput = new EMVTagsTransactionInput { RequestType = lpRequestType, TagOperation = (int)lpOperation, DataBase = 1, Data = lpData } };
        }

        [Fact]
        public void EMVTagsSetOnThePinPadAreReadOnBoth()
        {
            // A SET echoes the data that was written.
            Assert.Equal("9F1A0208405F2A020978", new MAGNEFLEXService().RequestEMVTags(Tags(MTDeviceType.PPSCRA, RequestType.SET, TagOperation.WRITE_TAGS, "9F1A0208405F2A020978")).TransactionOutput.Data);

            Assert.Equal("5F2A0209789F1A020840", new MAGNEFLEXService().RequestEMVTags(Tags(MTDeviceType.PPSCRA, RequestType.GET, TagOperation.READ_TAGS, "5F2A9F1A")).TransactionOutput.Data);
            // The eDynamo request uses the same address, so it reads the 9F1A value that the PIN
            // pad request wrote.
            Assert.Equal("9F1A020840", new MAGNEFLEXService().RequestEMVTags(Tags(MTDeviceType.eDynamo, RequestType.GET, TagOperation.READ_TAGS, "9F1A")).TransactionOutput.Data);
        }

        [Fact]
        public void DevicesWhereNothingListensAreFault104()
        {
            var lListener = new TcpListener(IPAddress.Loopback, 0);
            lListener.Start();
            // The port is released before use, so nothing listens on it.
            string lDead = "IP://127.0.0.1:" + ((IPEndPoint)lListener.LocalEndpoint).Port;
            lListener.Stop();
            var lSwipe = Swipe(MTDeviceType.PPSCRA, 1.00m);
            var lManual = Manual(MTDeviceType.PPSCRA);
            var lEMV = EMV(MTDeviceType.eDynamo, 1.00m);
            lSwipe.DeviceID = lManual.DeviceID = lEMV.DeviceID = lDead;

            // All three batch calls share one Through call, so each fault comes from a service
            // built for MPPG.
            foreach (var lFault in Through("MPPG", s => new[] { s.ProcessCardSwipe(new[] { lSwipe })[0].MAGNEFLEXFaultException, s.ProcessManualCard(new[] { lManual })[0].MAGNEFLEXFaultException, s.ProcessEMVSRED(new[] { lEMV })[0].MAGNEFLEXFaultException }))
            {
                Assert.Equal("104", lFault.Code.Name);
                Assert.Equal("Device Open Failed", lFault.Message);
            }
            var lService = new MAGNEFLEXService();
            var lCommand = Command(MTDeviceType.PPSCRA, CommandType.NORMAL, RequestType.GET, "1A02");
            var lTags = Tags(MTDeviceType.PPSCRA, RequestType.GET, TagOperation.READ_TAGS, "9F1A");
            lCommand.DeviceID = lTags.DeviceID = lDead;
            // The single-response calls throw the open failure rather than returning it; only the
            // message is compared.
            Assert.Equal("Device Open Failed", Assert.Throws<FaultException<MAGNEFLEXException>>(() => lService.RequestSendCommand(lCommand)).Message);
            Assert.Equal("Device Open Failed", Assert.Throws<FaultException<MAGNEFLEXException>>(() => lService.RequestEMVTags(lTags)).Message);
        }

        [Fact]
        public void SingleRequestsTheirCodeCannotServeAreRefusedWith101()
        {
            var lService = new MAGNEFLEXService();
            // Three refusals: a signature request with no TransactionInput, an EXTENDED command on
            // PPSCRA, and a tag SET on eDynamo. All three throw code 101 before any device result
            // is used.
            foreach (var lCase in new[] {
                Tuple.Create((Action)(() => lService.RequestSignature(new RequestSignatureRequest { DeviceID = m_Address })), "Invalid TransactionInput Parameter"),
                Tuple.Create((Action)(() => lService.RequestSendCommand(Command(MTDeviceType.PPSCRA, CommandType.EXTENDED, RequestType.SET, "4501"))), "Command not supported for this device type"),
                Tuple.Create((Action)(() => lService.RequestEMVTags(Tags(MTDeviceType.eDynamo, RequestType.SET, TagOperation.WRITE_TAGS, "9F1A020840"))), "Command not supported for this device type") })
            {
                var lFault = Assert.Throws<FaultException<MAGNEFLEXException>>(lCase.Item1);
                Assert.Equal("101", lFault.Code.Name);
                Assert.Equal(lCase.Item2, lFault.Message);
            }
        }
    }
}

using System;
using System.Linq;
using System.Threading;
using MTPPSCRANET;
using Xunit;

namespace MAGNEFLEX.Tests.Device
{
    public class PinPadFixture : IDisposable
    {
        /// <summary>
        /// The card number, name, expiry and serial given here are the values that the tests later
        /// expect, masked or as hex, in tracks and outputs.
        /// </summary>
        public readonly PinPadStandIn.StandIn StandIn = new PinPadStandIn.StandIn("5413330089010434", "DOE/JANE", "2712", "123456789012", true);
        public readonly string Address;

        public PinPadFixture()
        {
            Address = "IP://127.0.0.1:" + StandIn.Start(0);
        }

        public void Dispose()
        {
            // Called once, after the last test that uses the fixture.
            StandIn.Stop();
        }
    }

    public class MTPPSCRATests : IClassFixture<PinPadFixture>
    {
        private readonly string m_Address;

        public MTPPSCRATests(PinPadFixture lpFixture)
        {
            m_Address = lpFixture.Address;
        }

        static string Hex(byte[] lpData)
        {
            // BitConverter gives upper-case pairs joined by dashes, so removing the dashes yields
            // the same upper-case hex that the expected strings use.
            return BitConverter.ToString(lpData).Replace("-", "");
        }

        static byte[] Bytes(string lpHex)
        {
            return Enumerable.Range(0, lpHex.Length / 2).Select(i => Convert.ToByte(lpHex.Substring(i * 2, 2), 16)).ToArray();
        }

        [Fact]
        public void CardRequestRaisesTheCardEventOnceWithTheCardsFields()
        {
            var lDevice = new MTPPSCRA();
            int lCalls = 0;
            string lCardData = null;
            var lDone = new ManualResetEvent(false);
            // Subscribed on each open, as MTPPSCRAHelper does: the second open must drop the first.
            for (int i = 0; i < 2; i++)
            {
                lDevice.openDevice(m_Address);
                // Two handlers are added across the two opens, so a count of 1 shows that the
                // second open dropped the first subscription.
                lDevice.onCardRequestComplete += lData => { lCalls++; lCardData = lData; lDone.Set(); };
            }

            // 0 means the request was accepted. "|" is the field separator that appears in the
            // event's card data string, as the last assertion shows.
            Assert.Equal(0, lDevice.requestCard(30, 1, 0, "|"));
            Assert.True(lDone.WaitOne(5000));
            // The pause gives a second, unwanted event time to arrive before lCalls is checked.
            Thread.Sleep(200);
            // The card is read before closeDevice so that its fields are still the ones from this
            // request.
            MTPPSCRACard lCard = lDevice.card;
            lDevice.closeDevice();

            Assert.Equal(1, lCalls);
            Assert.Equal(0, lCard.CardOperationStatus);
            // The masked tracks keep the first six and last four digits of 5413330089010434 and
            // replace the rest with asterisks.
            Assert.Equal("%B541333******0434^DOE/JANE^2712101?", lCard.Track1);
            Assert.Equal(";541333******0434=2712101?", lCard.Track2);
            // EncTrack2 is expected as upper-case hex of the unmasked ASCII track 2, so that field
            // must be passed through as hex of the device's bytes.
            Assert.Equal(Hex(System.Text.Encoding.ASCII.GetBytes(";5413330089010434=2712101?")), lCard.EncTrack2);
            Assert.Equal(Hex(System.Text.Encoding.ASCII.GetBytes("123456789012")), lCard.SerialNumber);
            // 20 hex characters is a 10-byte KSN.
            Assert.Equal(20, lCard.KSN.Length);
            Assert.StartsWith(lCard.Track1 + "|" + lCard.Track2 + "|", lCardData);
        }

        [Theory]
        [InlineData("3030", "DFDF1A0100")]
        [InlineData("3035", "DFDF1A0101")]
        public void StartEMVGivesTheARQCAndTheARPCGivesTheBatch(string lpResponseCode, string lpStatus)
        {
            var lDevice = new MTPPSCRA();
            byte[] lARQC = null, lBatch = null;
            // One AutoResetEvent serves both phases: after the first WaitOne returns, the event is
            // reset, ready for the batch event.
            var lDone = new AutoResetEvent(false);
            lDevice.openDevice(m_Address);
            lDevice.onEMVDataComplete += (lStatus, lData) => { lARQC = lData; lDone.Set(); };
            lDevice.onEmvTransactionComplete += (lStatus, lData) => { lBatch = lData; lDone.Set(); };

            // The amount 000000001234, the type 0x08 and the other amount 000000000500 are
            // expected back in the ARQC as 9F02, 9C and 9F03.
            lDevice.requestSmartCard(5, 30, 30, 0, 0, Bytes("000000001234"), 0x08, Bytes("000000000500"), new byte[29]);
            Assert.True(lDone.WaitOne(5000));
            string lHex = Hex(lARQC);
            Assert.Contains("9F0206000000001234", lHex);
            Assert.Contains("9F0306000000000500", lHex);
            Assert.Contains("9C0108", lHex);

            // An ARPC longer than one data block: len | F9 { KSN, 82, serial, FA { 70 { 8A, 91 } } }.
            string lARPC = "F937DFDF540A" + lHex.Substring(lHex.IndexOf("DFDF540A") + 8, 20) + "DFDF550182DFDF250C313233343536373839303132"
                + "FA1270108A02" + lpResponseCode + "910A00112233445566778899";
            // F9 37 plus 55 bytes is 57 = 0x39, the two-byte length prefix.
            byte[] lData2 = Bytes("0039" + lARPC);
            Assert.Equal(0, lDevice.sendAcquirerResponse(lData2, lData2.Length));
            Assert.True(lDone.WaitOne(5000));
            lDevice.closeDevice();

            // Response code 3030 yields batch status DFDF1A 00 and 3035 yields 01, as the inline
            // data pairs them.
            Assert.Contains(lpStatus, Hex(lBatch));
            Assert.Contains("9F0206000000001234", Hex(lBatch));
        }

        [Fact]
        public void SetEMVTagsThenGetReturnsThemOnANewConnection()
        {
            byte[] lTags = null;
            var lDone = new AutoResetEvent(false);
            byte[] lSet = Bytes("9F1A0208405F2A020978");
            var lDevice = new MTPPSCRA();
            lDevice.openDevice(m_Address);
            // This handler only signals; the tags are read in the second half of the test.
            lDevice.onEMVTagsComplete += (lStatus, lData) => lDone.Set();
            Assert.Equal(0, lDevice.requestSetEMVTags(0, (int)TagOperation.WRITE_TAGS, lSet, lSet.Length, 1, 0, null));
            Assert.True(lDone.WaitOne(5000));
            // Closing and reopening shows that the written tags live on the device side, not in
            // this MTPPSCRA instance.
            lDevice.closeDevice();

            byte[] lGet = Bytes("5F2A9F1A");
            lDevice.openDevice(m_Address);
            lDevice.onEMVTagsComplete += (lStatus, lData) => { lTags = lData; lDone.Set(); };
            Assert.Equal(0, lDevice.requestGetEMVTags(0, (int)TagOperation.READ_TAGS, lGet, lGet.Length, 1, 0, null));
            // The status code is already 0 right after the request, before the completion event
            // arrives.
            Assert.Equal(0, lDevice.getStatusCode());
            Assert.True(lDone.WaitOne(5000));
            lDevice.closeDevice();

            // Tags come back in the requested order (5F2A then 9F1A), not in the order they were
            // written.
            Assert.Equal("5F2A0209789F1A020840", Hex(lTags));
        }

        [Fact]
        public void OpeningAnAddressWhereNothingListensLeavesTheDeviceClosed()
        {
            // Listening on port 0 gets a free port from the OS; stopping the listener right away
            // leaves a port where nothing listens.
            var lListener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            lListener.Start();
            int lPort = ((System.Net.IPEndPoint)lListener.LocalEndpoint).Port;
            lListener.Stop();

            var lDevice = new MTPPSCRA();
            lDevice.openDevice("IP://127.0.0.1:" + lPort);

            // A failed open does not throw; it leaves the device closed.
            Assert.False(lDevice.isDeviceOpened());
            // With the device closed, endSession returns -1.
            Assert.Equal(-1, lDevice.endSession(0));
        }

        [Fact]
        public void CardSwipeThatClearsTheHelpersDataKeepsTheCardItReturns()
        {
            var lHelper = new MAGNEFLEX.Core.MTPPSCRAHelper();
            lHelper.openDevice(m_Address);

            // The second argument is true. The card is taken from the returned response, so it
            // must still hold its track and data however the helper treats its own copy
            // afterwards.
            var lCardData = lHelper.RequestCardSwipe(new MAGNEFLEX.Core.BLL.RequestCardSwipeRequest { WaitTime = 5 }, true).TransactionOutput.CardSwipeOutput.PPSCRACardSwipeOutput.CardData;

            Assert.Equal(";541333******0434=2712101?", lCardData.Card.Track2);
            Assert.NotEmpty(lCardData.CardData);
        }
    }
}

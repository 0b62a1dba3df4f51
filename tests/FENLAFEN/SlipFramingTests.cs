/*
 * Checks a SLIP-style framing pair: MTSliperOut turns a payload into wire bytes, and MTSlipperIn
 * takes bytes in chunks and raises OnDataReady once per complete frame. Decode records the frames
 * seen so far after each chunk, so a test can tell after which chunk a frame came out.
 */
using System.Collections.Generic;
using System.Linq;
using FENLAFEN;
using Xunit;

namespace MAGNEFLEX.Tests.Transport
{
    public class SlipFramingTests
    {
        // Feeds each chunk to a fresh decoder and returns the frames it raised after each Add.
        static List<List<byte[]>> Decode(params byte[][] lChunks)
        {
            var lDecoder = new MTSlipperIn();
            var lFrames = new List<byte[]>();
            lDecoder.OnDataReady += (lSender, lFrame) => lFrames.Add(lFrame);
            var lAfterEachAdd = new List<List<byte[]>>();
            foreach (var lChunk in lChunks)
            {
                lDecoder.Add(lChunk);
                // Copies the shared list, so each entry holds every frame raised up to that chunk
                // and is not changed by later chunks.
                lAfterEachAdd.Add(lFrames.ToList());
            }
            return lAfterEachAdd;
        }

        [Fact]
        public void EscapesRoundTripAndSplitReadsWaitForTheEnd()
        {
            byte[] lData = { 0x02, 0xC0, 0x1A, 0xDB, 0xDC, 0xDB, 0xDD, 0x00 };
            byte[] lWire = new MTSliperOut().Convert(lData);
            // Traced: the frame opens and closes with C0, each C0 in the data becomes DB DC and
            // each DB becomes DB DD, and 0x02, 0x1A and 0x00 pass unchanged.
            Assert.Equal(new byte[] { 0xC0, 0x02, 0xDB, 0xDC, 0x1A, 0xDB, 0xDD, 0xDC, 0xDB, 0xDD, 0xDD, 0x00, 0xC0 }, lWire);

            // Split between DB and DC: nothing until the closing C0, then the whole frame once.
            var lResult = Decode(lWire.Take(3).ToArray(), lWire.Skip(3).ToArray());
            // The first chunk, C0 02 DB, ends on the escape byte, so no frame may be raised yet.
            Assert.Empty(lResult[0]);
            Assert.Equal(lData, Assert.Single(lResult[1]));
        }

        [Fact]
        public void BackToBackFramesComeOutSeparatelyWithoutEmptyOnes()
        {
            var lOut = new MTSliperOut();
            byte[] lFirst = { 0x02, 0x01, 0x00, 0x30 };
            byte[] lSecond = { 0x03, 0x30, 0xC0 };
            // The encoded empty payload sits between the two frames, and the C0 inside lSecond is
            // escaped, so exactly the two payloads come out.
            var lFrames = Decode(lOut.Convert(lFirst).Concat(lOut.Convert(new byte[0])).Concat(lOut.Convert(lSecond)).ToArray())[0];
            Assert.Equal(new[] { lFirst, lSecond }, lFrames);
        }
    }
}

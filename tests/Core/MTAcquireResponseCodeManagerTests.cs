/*
 * Checks the issuer response record that MTAcquireResponseCodeManager.ConstructIssuerResponseData
 * builds: a 70 template holding an 8A response code, 91 issuer authentication data and issuer
 * scripts. It also checks that ConstructARPCFromIssuerRespData carries that record inside an FA
 * element. Expected bytes are written with H from MTEMVTLVParserTests, which is imported by the
 * using static directive.
 */
using System.Linq;
using MAGNEFLEX.Core;
using Xunit;
using static MAGNEFLEX.Tests.MAGNEFLEXCore.MTEMVTLVParserTests;

namespace MAGNEFLEX.Tests.MAGNEFLEXCore
{
    public class MTAcquireResponseCodeManagerTests
    {
        [Fact]
        public void ApprovalWrapsRawIssuerAuthenticationDataIn91()
        {
            // Status 0 with raw data: the record is 8A 02 3030 (4 bytes) plus 91 0A and 10 data
            // bytes (12 bytes), 16 bytes in all, so the header is 70 10.
            byte[] lResult = new MTAcquireResponseCodeManager().ConstructIssuerResponseData(0, H("11223344556677883030"), null, null);

            Assert.Equal(H("70108A023030910A11223344556677883030"), lResult);
        }

        [Fact]
        public void DeclineWithScriptsUsesTheLongLengthForm()
        {
            byte[] lScript1 = Enumerable.Repeat((byte)0xA5, 120).ToArray();   // value only: gets a 71 header
            byte[] lScript2 = H("72079F180400000002");                     // already tagged: copied as is

            byte[] lResult = new MTAcquireResponseCodeManager().ConstructIssuerResponseData(1, H("1122334455667788"), lScript1, lScript2);

            // Trace of the length: 8A 02 3035 (4) + 91 08 and 8 bytes (10) + 71 78 and 120 bytes
            // (122) + the 9-byte second script = 145 = 0x91. The 70 header uses the 82 00 91 form,
            // while the 120-byte script fits the short form 78.
            byte[] lExpected = H("708200918A02303591081122334455667788" + "7178").Concat(lScript1).Concat(lScript2).ToArray();
            Assert.Equal(lExpected, lResult);
        }

        /// <summary>
        /// Issuer data that already holds 8A is put into the 70 template unchanged. Even with
        /// status 1, the 8A value stays 3030 and is not replaced, and no 91 is added.
        /// </summary>
        [Theory]
        [InlineData("8A02303091081122334455667788", "700E8A02303091081122334455667788")]
        [InlineData("8A023030", "70048A023030")]
        public void IssuerDataCarrying8AIsCopiedUnwrapped(string lpIssuerData, string lpExpected)
        {
            byte[] lResult = new MTAcquireResponseCodeManager().ConstructIssuerResponseData(1, H(lpIssuerData), null, null);

            Assert.Equal(H(lpExpected), lResult);
        }

        [Fact]
        public void ARPCCarriesAnIssuerRecordLongerThan255Bytes()
        {
            // 127 bytes keeps each 71 header short (71 7F), yet pushes the whole record past 255
            // bytes.
            byte[] lScript = Enumerable.Repeat((byte)0xA5, 127).ToArray();
            byte[] lRecord = new MTAcquireResponseCodeManager().ConstructIssuerResponseData(0, H("1122334455667788"), lScript, lScript);

            byte[] lARPC = new MTAcquireResponseCodeManager().ConstructARPCFromIssuerRespData(MAGNEFLEXCommon.MTDeviceType.PPSCRA, new byte[10], H("3132333435363738"), false, 0, H("1122334455667788"), lScript, lScript);

            // 4 (8A) + 10 (91) + 2 × 129 (scripts) = 272 = 0x110 bytes of content, plus the 4-byte
            // header 70 82 01 10, gives 276.
            Assert.Equal(276, lRecord.Length);
            // The last 280 bytes of the ARPC are FA 82 01 14 (0x114 = 276) followed by the record,
            // so the record sits at the very end and its length uses the two-byte form.
            Assert.Equal(H("FA820114").Concat(lRecord), lARPC.Skip(lARPC.Length - 280));
        }
    }
}

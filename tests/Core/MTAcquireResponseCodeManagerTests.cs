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
            byte[] lResult = new MTAcquireResponseCodeManager().ConstructIssuerResponseData(0, H("11223344556677883030"), null, null);

            Assert.Equal(H("70108A023030910A11223344556677883030"), lResult);
        }

        [Fact]
        public void DeclineWithScriptsUsesTheLongLengthForm()
        {
            byte[] lScript1 = Enumerable.Repeat((byte)0xA5, 120).ToArray();   // value only: gets a 71 header
            byte[] lScript2 = H("72079F180400000002");                     // already tagged: copied as is

            byte[] lResult = new MTAcquireResponseCodeManager().ConstructIssuerResponseData(1, H("1122334455667788"), lScript1, lScript2);

            byte[] lExpected = H("708200918A02303591081122334455667788" + "7178").Concat(lScript1).Concat(lScript2).ToArray();
            Assert.Equal(lExpected, lResult);
        }

        [Fact]
        public void IssuerDataCarrying8AAnd91IsCopiedUnwrapped()
        {
            byte[] lResult = new MTAcquireResponseCodeManager().ConstructIssuerResponseData(1, H("8A02303091081122334455667788"), null, null);

            Assert.Equal(H("700E8A02303091081122334455667788"), lResult);
        }
    }
}

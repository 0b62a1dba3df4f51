/*
 * Tests MTEMVTLVParser in both of the modes that its constructor flag chooses. In device mode the
 * data is a two-byte big-endian length followed by nested TLV templates, and bytes past that
 * length are ignored. In the other mode the data is a flat issuer list, and tags are also found
 * inside scripts. H and Tlv build both the input and the expected values from the same parts. The
 * last test gives malformed input and expects null from the getters instead of an exception.
 */
using System;
using System.Linq;
using System.Text;
using NSMTEMVTLVParser;
using Xunit;

namespace MAGNEFLEX.Tests.MAGNEFLEXCore
{
    public class MTEMVTLVParserTests
    {
        /// <summary>
        /// Shared with MTAcquireResponseCodeManagerTests through using static. It takes two hex
        /// digits per byte, so an odd trailing digit is dropped by the integer division.
        /// </summary>
        internal static byte[] H(string lHex)
        {
            return Enumerable.Range(0, lHex.Length / 2).Select(i => Convert.ToByte(lHex.Substring(i * 2, 2), 16)).ToArray();
        }

        // BER-TLV element: short length form below 0x80, else 81 LL or 82 LL LL.
        static byte[] Tlv(string lTag, params byte[][] lParts)
        {
            byte[] lValue = lParts.SelectMany(p => p).ToArray();
            int lLen = lValue.Length;
            // Examples: 5 bytes gives 05, 200 bytes gives 81 C8, and 300 bytes gives 82 01 2C. The
            // tag hex is copied as written, so multi-byte tags such as DFDF54 need no tag encoding
            // here.
            byte[] lLength = lLen < 0x80 ? new[] { (byte)lLen }
                : lLen < 0x100 ? new byte[] { 0x81, (byte)lLen }
                : new byte[] { 0x82, (byte)(lLen >> 8), (byte)lLen };
            return H(lTag).Concat(lLength).Concat(lValue).ToArray();
        }

        [Fact]
        public void DeviceDataFindsTagsInNestedTemplatesWithLongLengths()
        {
            byte[] lKSN = H("FFFF9876543210E00001");
            byte[] lSerial = H("B5A3C2D1E0F00011");
            byte[] lName = Encoding.ASCII.GetBytes("TEST/CARDHOLDER");
            // 200 bytes forces the 81 length form on DFDF59, and every template above it (F8, 70,
            // FA, F9) then also needs a long length.
            byte[] lEncrypted = Enumerable.Range(0, 200).Select(i => (byte)i).ToArray();
            byte[] lBody = Tlv("F9", Tlv("DFDF54", lKSN), Tlv("DFDF55", H("82")), Tlv("DFDF25", lSerial),
                Tlv("FA", Tlv("70", Tlv("DFDF53", H("00")), Tlv("5F20", lName), Tlv("DFDF52", H("05")),
                    Tlv("F8", Tlv("DFDF59", lEncrypted), Tlv("DFDF56", lKSN), Tlv("DFDF57", H("80")), Tlv("DFDF58", H("03"))))));
            // 2-byte length, the TLV data, then bytes past the length (padding, MAC) to be ignored.
            byte[] lData = new[] { (byte)(lBody.Length >> 8), (byte)lBody.Length }.Concat(lBody).Concat(H("DFDF2501FF")).ToArray();

            // The true argument selects device-data mode, which reads the two-byte length prefix
            // first.
            var lParser = new MTEMVTLVParser(lData, true);

            Assert.Equal(lKSN, lParser.getKSN());
            // The trailing DFDF25 01 FF lies past the announced length. Getting lSerial here and
            // not FF shows those bytes are not parsed.
            Assert.Equal(lSerial, lParser.getDeviceSerial());
            Assert.Equal(lEncrypted, lParser.getEMVSREDBytes());
            Assert.Equal(H("80"), lParser.getTransactionDataEncryptionType());
            Assert.Equal(H("03"), lParser.getNumberOfPaddedBytes());
            Assert.Equal(H("00"), lParser.getFallBackIndicator());
            Assert.Equal(lName, lParser.getCardHolderName());
            Assert.Equal(H("05"), lParser.getCardType());
            // A lower-case tag string is accepted.
            Assert.Equal(H("82"), lParser.getValueForTag("dfdf55"));
            // Tags that are absent from the data give null rather than an empty array.
            Assert.Null(lParser.getTrack2MSR());
            Assert.Null(lParser.getTransactionStatus());
        }

        [Fact]
        public void IssuerDataIsAPlainListAndScriptsAreSearched()
        {
            byte[] lCommand = H("8424000008A1B2C3D4E5F60718");
            // Both elements are short enough for one-byte lengths, so the 71 header is exactly two
            // bytes.
            byte[] lScript = Tlv("71", Tlv("9F18", H("00000001")), Tlv("86", lCommand));
            byte[] lData = H("910A11223344556677883030").Concat(lScript).ToArray();

            // False selects the flat list: no length prefix, and 91 is read at the top level.
            var lParser = new MTEMVTLVParser(lData, false);

            Assert.Equal(H("11223344556677883030"), lParser.getIssuerAuthenticationData());
            // The script comes back as its value without the 71 tag and length, which here are the
            // first two bytes.
            Assert.Equal(lScript.Skip(2).ToArray(), lParser.getIssuerScript1());
            // 86 lies inside the 71 script, so getValueForTag looks into scripts as well as the
            // top level.
            Assert.Equal(lCommand, lParser.getValueForTag("86"));
            Assert.Null(lParser.getIssuerScript2());
            // With no 8A present, the lookup returns null.
            Assert.Null(lParser.getValueForTag("8A"));
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData("910A11223344", false)]      // value shorter than its length
        [InlineData("9102AABB01", false)]        // a good 91, then a stray byte
        [InlineData("9180AABB0000", false)]      // indefinite length
        [InlineData("9102AABB", true)]           // read as device data, 0x9102 bytes are announced
        [InlineData("00109102AABB", true)]       // device length past the end of the data
        public void DataThatIsNotTLVGivesNoTags(string lHex, bool lDeviceData)
        {
            // Null input is constructed without an exception, and it gives null from the getters
            // like the malformed cases.
            var lParser = new MTEMVTLVParser(lHex == null ? null : H(lHex), lDeviceData);

            Assert.Null(lParser.getIssuerAuthenticationData());
            Assert.Null(lParser.getKSN());
        }
    }
}

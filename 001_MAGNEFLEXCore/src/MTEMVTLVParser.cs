using System;
using System.Collections.Generic;

namespace NSMTEMVTLVParser
{
    /// <summary>
    /// BER-TLV parser for EMV data. Device data (deviceData == true) starts with a 2-byte
    /// big-endian length and the TLV list follows; bytes past that length (padding, MAC) are
    /// ignored. Issuer data (false) is a plain TLV list. Tags may span several bytes (low five bits
    /// of the first byte all set, then more bytes while bit 8 is set); lengths come in short form
    /// (below 0x80) or long form (0x81-0x84 and that many length bytes). Every constructed tag
    /// (bit 0x20 of its first byte) whose value is itself a TLV list is also searched, so a tag is
    /// found wherever it sits; the first occurrence wins. Null data, or data that is not a TLV
    /// list, gives no tags: every getter returns null and nothing throws.
    /// </summary>
    public class MTEMVTLVParser
    {
        // The tag each getter reads.
        private const string TAG_KSN = "DFDF56";
        private const string TAG_DEVICE_SERIAL = "DFDF25";
        private const string TAG_EMVSRED_DATA = "DFDF59";
        private const string TAG_ENCRYPTION_TYPE = "DFDF57";
        private const string TAG_NUMBER_OF_PADDED_BYTES = "DFDF58";
        private const string TAG_FALLBACK_INDICATOR = "DFDF53";
        private const string TAG_CARDHOLDER_NAME = "5F20";
        private const string TAG_SERVICE_CODE = "5F30";
        private const string TAG_MASKED_ICC_TRACK2 = "DFDF4D";
        private const string TAG_CARD_TYPE = "DFDF52";
        private const string TAG_MERCHANT_DATA = "F7";
        private const string TAG_TRACK1_MSR = "DFDF31";
        private const string TAG_TRACK2_MSR = "DFDF33";
        private const string TAG_TRACK3_MSR = "DFDF35";
        private const string TAG_TRANSACTION_STATUS = "DFDF1A";
        private const string TAG_ISSUER_AUTHENTICATION_DATA = "91";
        private const string TAG_ISSUER_SCRIPT1 = "71";
        private const string TAG_ISSUER_SCRIPT2 = "72";

        private Dictionary<string, byte[]> m_Tags = new Dictionary<string, byte[]>();

        public MTEMVTLVParser(byte[] lpData, bool lpDeviceData)
        {
            if (lpData == null)
            {
                return;
            }

            int lpStart = 0;
            int lpEnd = lpData.Length;
            if (lpDeviceData)
            {
                if (lpData.Length < 2)
                {
                    return;
                }
                lpStart = 2;
                lpEnd = 2 + ((lpData[0] << 8) | lpData[1]);
                if (lpEnd > lpData.Length)
                {
                    return;
                }
            }

            Dictionary<string, byte[]> lpTags = new Dictionary<string, byte[]>();
            if (parseList(lpData, lpStart, lpEnd, lpTags))
            {
                m_Tags = lpTags;
            }
        }

        /// <summary>
        /// Adds every tag of data[start..end) to lpTags, descending into constructed tags. False if
        /// the range is not a complete TLV list.
        /// </summary>
        private static bool parseList(byte[] lpData, int lpStart, int lpEnd, Dictionary<string, byte[]> lpTags)
        {
            int lpIndex = lpStart;
            while (lpIndex < lpEnd)
            {
                int lpTagStart = lpIndex;
                if ((lpData[lpIndex++] & 0x1F) == 0x1F)
                {
                    do
                    {
                        if (lpIndex >= lpEnd)
                        {
                            return false;
                        }
                    }
                    while ((lpData[lpIndex++] & 0x80) != 0);
                }
                bool lpConstructed = (lpData[lpTagStart] & 0x20) != 0;
                string lpTag = BitConverter.ToString(lpData, lpTagStart, lpIndex - lpTagStart).Replace("-", "");

                if (lpIndex >= lpEnd)
                {
                    return false;
                }
                int lpLength = lpData[lpIndex++];
                if (lpLength > 0x80 && lpLength <= 0x84)
                {
                    int lpCount = lpLength & 0x7F;
                    lpLength = 0;
                    for (int i = 0; i < lpCount; i++)
                    {
                        if (lpIndex >= lpEnd || lpLength > 0x7FFFFF)
                        {
                            return false;
                        }
                        lpLength = (lpLength << 8) | lpData[lpIndex++];
                    }
                }
                else if (lpLength >= 0x80)
                {
                    return false;
                }
                if (lpLength > lpEnd - lpIndex)
                {
                    return false;
                }

                byte[] lpValue = new byte[lpLength];
                Buffer.BlockCopy(lpData, lpIndex, lpValue, 0, lpLength);
                if (!lpTags.ContainsKey(lpTag))
                {
                    lpTags.Add(lpTag, lpValue);
                }

                if (lpConstructed)
                {
                    Dictionary<string, byte[]> lpInner = new Dictionary<string, byte[]>();
                    if (parseList(lpData, lpIndex, lpIndex + lpLength, lpInner))
                    {
                        foreach (KeyValuePair<string, byte[]> lpEntry in lpInner)
                        {
                            if (!lpTags.ContainsKey(lpEntry.Key))
                            {
                                lpTags.Add(lpEntry.Key, lpEntry.Value);
                            }
                        }
                    }
                }
                lpIndex += lpLength;
            }
            return true;
        }

        /// <summary>
        /// Value of the tag given as hex ("8A", "DFDF56"), or null if it is absent.
        /// </summary>
        public byte[] getValueForTag(string lpTag)
        {
            if (lpTag == null)
            {
                return null;
            }
            byte[] lpValue;
            m_Tags.TryGetValue(lpTag.Replace(" ", "").ToUpperInvariant(), out lpValue);
            return lpValue;
        }

        public byte[] getKSN() { return getValueForTag(TAG_KSN); }
        public byte[] getDeviceSerial() { return getValueForTag(TAG_DEVICE_SERIAL); }
        public byte[] getEMVSREDBytes() { return getValueForTag(TAG_EMVSRED_DATA); }
        public byte[] getTransactionDataEncryptionType() { return getValueForTag(TAG_ENCRYPTION_TYPE); }
        public byte[] getNumberOfPaddedBytes() { return getValueForTag(TAG_NUMBER_OF_PADDED_BYTES); }
        public byte[] getFallBackIndicator() { return getValueForTag(TAG_FALLBACK_INDICATOR); }
        public byte[] getCardHolderName() { return getValueForTag(TAG_CARDHOLDER_NAME); }
        public byte[] getServiceCode() { return getValueForTag(TAG_SERVICE_CODE); }
        public byte[] getMaskedICCTrack2() { return getValueForTag(TAG_MASKED_ICC_TRACK2); }
        public byte[] getCardType() { return getValueForTag(TAG_CARD_TYPE); }
        public byte[] getMerchantData() { return getValueForTag(TAG_MERCHANT_DATA); }
        public byte[] getTrack1MSR() { return getValueForTag(TAG_TRACK1_MSR); }
        public byte[] getTrack2MSR() { return getValueForTag(TAG_TRACK2_MSR); }
        public byte[] getTrack3MSR() { return getValueForTag(TAG_TRACK3_MSR); }
        public byte[] getTransactionStatus() { return getValueForTag(TAG_TRANSACTION_STATUS); }
        public byte[] getIssuerAuthenticationData() { return getValueForTag(TAG_ISSUER_AUTHENTICATION_DATA); }
        public byte[] getIssuerScript1() { return getValueForTag(TAG_ISSUER_SCRIPT1); }
        public byte[] getIssuerScript2() { return getValueForTag(TAG_ISSUER_SCRIPT2); }
    }
}

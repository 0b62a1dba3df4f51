/*
 * Converts between hex strings and bytes and formats optional text; stringTo6Bytes pads hex to
 * even length, then writes it right-aligned into six bytes of a caller's array through hexToByte.
 */
using System;
using System.Linq;

namespace MAGNEFLEX.Core
{
    internal class MAGNEFLEXHelper
    {
        #region Public Helper Functions

        /// <summary>
        /// Null or empty data yields "" instead of formatting, so ("Id={0}", "") returns "".
        /// </summary>
        public string formatStringIfNotEmpty(string format, string data)
        {
            string ret = "";
            if (!string.IsNullOrEmpty(data))
                ret = string.Format(format, data);
            return ret;
        }

        private string padToEvenLength(string hexString)
        {
            if (hexString.Length % 2 == 1)
            {
                hexString = "0" + hexString;
            }
            return hexString;
        }

        /// <summary>
        /// One digit is padded, so "A" gives 10; anything not two characters after padding returns
        /// 0.
        /// </summary>
        private byte hexToByte(string hexString)
        {
            byte ret = 0;
            if (hexString.Length % 2 == 1)
            {
                hexString = "0" + hexString;
            }

            if (hexString.Length == 2)
            {
                ret = Convert.ToByte(hexString, 16);
            }

            return ret;
        }

        /// <summary>
        /// Reads each pair starting at an even index; an odd-length string throws because the last
        /// Substring runs past the end.
        /// </summary>
        public byte[] hexToByteArray(string hex)
        {
            return Enumerable.Range(0, hex.Length)
                             .Where(x => x % 2 == 0)
                             .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                             .ToArray();
        }

        public string byteToHex(byte[] ba)
        {
            return BitConverter.ToString(ba).Replace("-", "");
        }

        /// <summary>
        /// Returns false if parsing fails or argIndex+6 passes the array end; bytes written before
        /// the fault stay.
        /// </summary>
        public bool stringTo6Bytes(int argIndex, string argData, ref byte[] argResult)
        {
            int totalLength = 6;
            int strPosition = 0;
            string modifyData = string.Empty;

            try
            {
                modifyData = padToEvenLength(argData);

                for (int i = 0; i < totalLength; i++)
                {
                    // Zero-fills leading slots, e.g. "ABC" becomes "0ABC", so slots 0 to 3 get 0
                    // and slots 4 and 5 get 0x0A and 0xBC; over twelve digits, only the first six
                    // pairs are written.
                    if (((totalLength - i) > (modifyData.Length / 2)))
                    {
                        argResult[argIndex] = 0;
                    }
                    else
                    {
                        if (strPosition < modifyData.Length)
                        {
                            argResult[argIndex] = hexToByte(modifyData[strPosition].ToString() + modifyData[strPosition + 1].ToString());
                        }
                        strPosition += 2;
                    }

                    argIndex++;
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion
        #region Auth Mapping

        public string AUTHENTICATION_USERNAME = "/Authentication/UserName";
        public string AUTHENTICATION_CUSTOMERCODE = "/Authentication/CustomerCode";
        public string AUTHENTICATION_PASSWORD = "/Authentication/Password";

        #endregion
        private MAGNEFLEXCommon m_MAGNEFLEXCommon = new MAGNEFLEXCommon();
    }
}

/*
 * Converts between byte arrays and hex strings and copies slices of arrays, next to a static debug
 * event and string.
 */
using System;

namespace TelsaLio
{
    public static class Debug
    {
        public static event EventHandler<string> onDebugString;
        public static string debugData = "";
        public static void WriteLine(string x)
        {
        }
    }
    public class utils
    {
        /// <summary>
        /// BitConverter joins bytes as dash-separated pairs, so removing the dashes turns {0x0A,
        /// 0xBC} into "0ABC".
        /// </summary>
        public static string ByteArrayToHexString(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", "");
        }

        public static byte[] HexStringToByteArray(string hex)
        {
            byte[] data = null;

            // An odd length gets a leading zero, so "ABC" parses as {0x0A, 0xBC}. An empty string
            // returns null, and any pair that is not valid hex becomes 0.
            if ((hex.Length % 2) == 1)
            {
                hex = "0" + hex;
            }

            if (hex.Length > 0)
            {
                data = new byte[hex.Length / 2];
            }

            for (int n = 0; n < hex.Length; n += 2)
            {
                string h = hex.Substring(n, 2);

                try
                {
                    data[n / 2] = Byte.Parse(h, System.Globalization.NumberStyles.HexNumber);
                }
                catch
                {
                    data[n / 2] = 0;
                }
            }

            return data;
        }

        /// <summary>
        /// A length of -1 copies from index to the end, so index 2 of five elements gives three. A
        /// null source, or an index at or past the end, returns null.
        /// </summary>
        public static T[] SubArray<T>(T[] Source, int index, int length = -1)
        {
            if (Source != null)
            {
                if (Source.Length > index)
                {
                    if (length == -1)
                    {
                        length = Source.Length - index;
                    }

                    T[] subArray = new T[length];
                    Array.Copy(Source, index, subArray, 0, length);
                    return subArray;
                }
            }

            return null;
        }
    }
}

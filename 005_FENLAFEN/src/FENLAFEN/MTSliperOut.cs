/*
 * Frames a byte sequence with SLIP: a 0xC0 delimiter at each end, with payload bytes 0xC0 and 0xDB
 * each escaped as a two-byte pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FENLAFEN
{
    public class MTSliperOut
    {
        /// <summary>
        /// For example, {0x01, 0xC0, 0xDB} becomes C0 01 DB DC DB DD C0, and empty input gives C0
        /// C0.
        /// </summary>
        public byte[] Convert(IEnumerable<byte> data)
        {
            List<byte> rawData = new List<byte>();

            rawData.Add(0xC0);

            foreach (byte nextByte in data)
            {
                if (nextByte == 0xC0)
                {
                    rawData.Add(0xDB);
                    rawData.Add(0xDC);
                }
                else if (nextByte == 0xDB)
                {
                    rawData.Add(0xDB);
                    rawData.Add(0xDD);
                }
                else
                {
                    rawData.Add(nextByte);
                }
            }
            rawData.Add(0xC0);

            return rawData.ToArray();
        }
    }
}

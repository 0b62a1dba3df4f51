// Stands in for the PIN pad (and the eDynamo card reader) that the core drives through
// MTPPSCRANET.MTPPSCRA (005_FENLAFEN/src/MTPPSCRANET) on FENLAFEN's TCP transport: a TCP server on
// 127.0.0.1 speaking the protocol defined at the top of MTPPSCRA.cs over SLIP frames (host: 00 get /
// 01 set; answers: 02 response or ACK, 03 input report), several connections at once. Every answer
// is computed from the command and from the test card it is started with:
// - a card request (03) or manual entry (11) gives card data: masked tracks from the PAN (first 6 and
//   last 4 digits shown), "encrypted" tracks that are the plain track bytes, a MagnePrint hash of PAN
//   and KSN, the KSN (a counter raised per transaction) and the 12-byte serial;
// - a start-EMV (A2) gives an ARQC (built in StartEMV, with the tags that 001's MTEMVTLVParser
//   reads) that echoes its amount, cash back and transaction type; the ARPC (A4) then gives a batch
//   whose status DFDF1A is 00 when the ARPC's 8A is 3030 and 01 otherwise; an ARPC without a
//   transaction in progress is only acknowledged;
// - a signature request (05) gives a stroke drawn from its wait, tones and options bytes;
// - EMV tags (A1): a set writes, deletes or erases in a tag store shared by all connections, a get
//   reads it;
// - any other set is acknowledged; the extended command (30) answers input report 30 00 <response>
//   (empty for 030C set date/time, else the command's first two bytes); gets answer device
//   information (1A 01 name, 1A 02 serial, 1A 03 OEM flag) and 30; any other get [id][82].
// Usage: PinPadStandIn.exe [--port 26026] [--pan 4111111111111111] [--name "TEST/CARD"]
//   [--exp 2812] [--serial 990000000001] [--no-oem]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using FENLAFEN;

namespace PinPadStandIn
{
    public class Program
    {
        public static void Main(string[] lpArgs)
        {
            Dictionary<string, string> lpOptions = new Dictionary<string, string>
            {
                { "port", "26026" }, { "pan", "4111111111111111" }, { "name", "TEST/CARD" }, { "exp", "2812" }, { "serial", "990000000001" },
            };
            bool bOEM = true;
            for (int i = 0; i < lpArgs.Length; i++)
            {
                string lpKey = lpArgs[i].TrimStart('-');
                if (lpKey == "no-oem")
                    bOEM = false;
                else if (lpOptions.ContainsKey(lpKey) && i + 1 < lpArgs.Length)
                    lpOptions[lpKey] = lpArgs[++i];
                else
                {
                    Console.Error.WriteLine("unknown option " + lpArgs[i]);
                    Environment.Exit(2);
                }
            }
            StandIn lpStandIn = new StandIn(lpOptions["pan"], lpOptions["name"], lpOptions["exp"], lpOptions["serial"], bOEM);
            lpStandIn.Log = Console.Out;
            int port = lpStandIn.Start(int.Parse(lpOptions["port"]));
            Console.WriteLine("PIN pad stand-in on IP://127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public class StandIn
    {
        public const int BLOCK_SIZE = 58;
        public TextWriter Log;

        internal readonly string m_PAN, m_Name, m_Expiry, m_ServiceCode = "101";
        internal readonly byte[] m_Serial = new byte[12];
        internal readonly bool m_bOEM;
        private int m_KSNCounter;
        private readonly SortedDictionary<string, byte[]> m_Tags = new SortedDictionary<string, byte[]>();
        private TcpListener m_Listener;

        public StandIn(string lpPAN, string lpName, string lpExpiry, string lpSerial, bool lpbOEM)
        {
            m_PAN = lpPAN;
            m_Name = lpName;
            m_Expiry = lpExpiry;
            byte[] serial = Encoding.ASCII.GetBytes(lpSerial);
            Array.Copy(serial, m_Serial, Math.Min(serial.Length, m_Serial.Length));
            m_bOEM = lpbOEM;
        }

        /// <summary>
        /// Listens on 127.0.0.1 (port 0: a free one) and returns the port.
        /// </summary>
        public int Start(int lpPort)
        {
            m_Listener = new TcpListener(IPAddress.Loopback, lpPort);
            m_Listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = m_Listener.AcceptTcpClient();
                        new Thread(() => new Session(this, client).Run()) { IsBackground = true }.Start();
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)m_Listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            m_Listener.Stop();
        }

        /// <summary>
        /// 10 bytes: a fixed prefix, then a 21-bit counter raised once per transaction.
        /// </summary>
        internal byte[] NextKSN()
        {
            int n = Interlocked.Increment(ref m_KSNCounter);
            return new byte[] { 0xFF, 0xFF, 0x98, 0x76, 0x54, 0x32, 0x10, (byte)(0xE0 | ((n >> 16) & 0x1F)), (byte)(n >> 8), (byte)n };
        }

        internal string Masked()
        {
            return m_PAN.Substring(0, 6) + new string('*', Math.Max(m_PAN.Length - 10, 0)) + m_PAN.Substring(m_PAN.Length - 4);
        }

        /// <summary>
        /// The tag store: keys are database + tag, values whole TLVs. Returns the TLVs written or read.
        /// </summary>
        internal byte[] Tags(byte lpDirection, byte lpOperation, byte lpDatabase, byte[] lpData, out byte lpStatus)
        {
            lpStatus = 0x00;
            string db = lpDatabase.ToString("X2") + ":";
            List<byte> result = new List<byte>();
            lock (m_Tags)
            {
                if (lpDirection == 0x01 && lpOperation == 0x03)
                {
                    foreach (string key in m_Tags.Keys.Where(k => k.StartsWith(db)).ToList())
                        m_Tags.Remove(key);
                    return null;
                }
                if (lpDirection == 0x01 && lpOperation != 0x02)
                {
                    List<byte[]> tlvs = Tlv.Split(lpData);
                    if (tlvs == null)
                    {
                        lpStatus = 0x82;
                        return null;
                    }
                    foreach (byte[] tlv in tlvs)
                    {
                        m_Tags[db + Tlv.Hex(Tlv.Tag(tlv, 0))] = tlv;
                        result.AddRange(tlv);
                    }
                    return result.ToArray();
                }
                List<string> tags = Tlv.TagList(lpData);
                if (tags == null)
                {
                    lpStatus = 0x82;
                    return null;
                }
                if (lpDirection == 0x01)
                {
                    foreach (string tag in tags)
                        m_Tags.Remove(db + tag);
                    return null;
                }
                IEnumerable<string> keys = (tags.Count == 0) ? m_Tags.Keys.Where(k => k.StartsWith(db)) : tags.Select(t => db + t);
                foreach (string key in keys)
                    if (m_Tags.ContainsKey(key))
                        result.AddRange(m_Tags[key]);
            }
            return result.ToArray();
        }
    }

    /// <summary>
    /// One connection: decodes the frames, answers each, and holds the EMV transaction in progress.
    /// </summary>
    class Session
    {
        private readonly StandIn m_StandIn;
        private readonly TcpClient m_Client;
        private NetworkStream m_Stream;
        private readonly MTSliperOut m_Out = new MTSliperOut();
        private readonly List<byte> m_Data = new List<byte>();
        private byte[] m_Amount, m_CashBack, m_KSN, m_EncData;
        private byte m_TransactionType, m_PadCount;
        private bool m_bTransaction;

        public Session(StandIn lpStandIn, TcpClient lpClient)
        {
            m_StandIn = lpStandIn;
            m_Client = lpClient;
        }

        public void Run()
        {
            MTSlipperIn input = new MTSlipperIn();
            input.OnDataReady += (sender, frame) => OnFrame(frame);
            try
            {
                m_Stream = m_Client.GetStream();
                byte[] buffer = new byte[2048];
                int count;
                while ((count = m_Stream.Read(buffer, 0, buffer.Length)) > 0)
                    input.Add(buffer.Take(count).ToArray());
            }
            catch (Exception)
            {
            }
            m_Client.Close();
        }

        private void Send(byte lpType, byte[] lpReport)
        {
            if (m_StandIn.Log != null)
                m_StandIn.Log.WriteLine("> " + lpType.ToString("X2") + " " + Tlv.Hex(lpReport));
            byte[] frame = m_Out.Convert(new[] { lpType }.Concat(lpReport));
            m_Stream.Write(frame, 0, frame.Length);
        }

        private void OnFrame(byte[] lpFrame)
        {
            if (lpFrame.Length < 2)
                return;
            if (m_StandIn.Log != null)
                m_StandIn.Log.WriteLine("< " + Tlv.Hex(lpFrame));
            byte id = lpFrame[1];
            byte[] p = lpFrame.Skip(2).ToArray();
            if (lpFrame[0] == 0x00)
            {
                Send(0x02, Get(id, p));
                return;
            }
            if (lpFrame[0] != 0x01)
                return;

            byte status = 0x00;
            List<byte[]> reports = new List<byte[]>();
            byte[] data = m_Data.ToArray();
            if (id != 0x10)
                m_Data.Clear();
            switch (id)
            {
                case 0x10:
                    if (p.Length >= 2)
                        m_Data.AddRange(p.Skip(2).Take(p[1]));
                    break;
                case 0x02:
                    m_bTransaction = false;
                    break;
                case 0x03:
                case 0x11:
                    reports = Blocks(0x22, 0x00, CardData(id == 0x03));
                    break;
                case 0x05:
                    reports = Blocks(0x23, 0x00, Signature(p));
                    break;
                case 0xA1:
                    if (p.Length < 5)
                    {
                        status = 0x83;
                        break;
                    }
                    byte[] tags = m_StandIn.Tags(p[0], p[2], p[3], data, out status);
                    if (tags != null)
                        reports = Blocks(0xA1, 0x00, tags);
                    break;
                case 0xA2:
                    if (p.Length < 18)
                    {
                        status = 0x83;
                        break;
                    }
                    reports = Blocks(0xA3, 0x00, StartEMV(p));
                    break;
                case 0xA4:
                    if (m_bTransaction)
                        reports = Blocks(0xAB, 0x00, Batch(data));
                    break;
                case 0x30:
                    reports.Add(new byte[] { 0x30, 0x00 }.Concat(Extended(p)).ToArray());
                    break;
            }
            Send(0x02, new byte[] { 0x01, status, id });
            foreach (byte[] report in reports)
                Send(0x03, report);
        }

        private byte[] Get(byte lpID, byte[] lpParams)
        {
            byte sub = (lpParams.Length > 0) ? lpParams[0] : (byte)0;
            if (lpID == 0x1A && sub == 0x01)
            {
                byte[] name = Encoding.ASCII.GetBytes("PIN PAD STAND-IN");
                return new byte[] { 0x1A, 0x01, (byte)name.Length }.Concat(name).ToArray();
            }
            if (lpID == 0x1A && sub == 0x02)
                return new byte[] { 0x1A, 0x02, (byte)m_StandIn.m_Serial.Length }.Concat(m_StandIn.m_Serial).ToArray();
            if (lpID == 0x1A && sub == 0x03)
                return new byte[] { 0x1A, 0x03, 0x01, (byte)(m_StandIn.m_bOEM ? 0x01 : 0x00) };
            if (lpID == 0x30)
                return new byte[] { 0x30, 0x00 }.Concat(Extended(lpParams)).ToArray();
            return new byte[] { lpID, 0x82 };
        }

        private static byte[] Extended(byte[] lpCommand)
        {
            if (lpCommand.Length >= 2 && lpCommand[0] == 0x03 && lpCommand[1] == 0x0C)
                return new byte[0];
            return lpCommand.Take(2).ToArray();
        }

        /// <summary>
        /// Reports 29 [type][op status][more][n][n bytes] carrying lpData.
        /// </summary>
        private static List<byte[]> Blocks(byte lpType, byte lpOpStatus, byte[] lpData)
        {
            List<byte[]> reports = new List<byte[]>();
            int offset = 0;
            do
            {
                int n = Math.Min(StandIn.BLOCK_SIZE, lpData.Length - offset);
                byte more = (byte)((offset + n < lpData.Length) ? 0x01 : 0x00);
                reports.Add(new byte[] { 0x29, lpType, lpOpStatus, more, (byte)n }.Concat(lpData.Skip(offset).Take(n)).ToArray());
                offset += n;
            } while (offset < lpData.Length);
            return reports;
        }

        private byte[] CardData(bool lpbSwipe)
        {
            StandIn s = m_StandIn;
            byte[] ksn = s.NextKSN();
            string track1 = lpbSwipe ? "%B" + s.m_PAN + "^" + s.m_Name + "^" + s.m_Expiry + s.m_ServiceCode + "?" : "";
            string track2 = ";" + s.m_PAN + "=" + s.m_Expiry + (lpbSwipe ? s.m_ServiceCode : "") + "?";
            List<byte> records = new List<byte>();
            Action<byte, byte[]> add = (field, value) => { records.Add(field); records.Add((byte)value.Length); records.AddRange(value); };
            add(0x01, Encoding.ASCII.GetBytes(track1.Replace(s.m_PAN, s.Masked())));
            add(0x02, Encoding.ASCII.GetBytes(track2.Replace(s.m_PAN, s.Masked())));
            add(0x03, new byte[0]);
            add(0x04, Encoding.ASCII.GetBytes(track1));
            add(0x05, Encoding.ASCII.GetBytes(track2));
            add(0x06, new byte[0]);
            if (lpbSwipe)
            {
                using (SHA256 sha = SHA256.Create())
                    add(0x07, sha.ComputeHash(Encoding.ASCII.GetBytes(s.m_PAN).Concat(ksn).ToArray()));
                add(0x08, new byte[4]);
            }
            add(0x09, ksn);
            add(0x0A, s.m_Serial);
            add(0x0B, new byte[] { 0x00 });
            return records.ToArray();
        }

        /// <summary>
        /// A zigzag stroke: 8 + wait % 24 points, 12 apart, whose height follows tones and options.
        /// </summary>
        private static byte[] Signature(byte[] lpParams)
        {
            byte[] p = lpParams.Concat(new byte[3]).ToArray();
            List<byte> data = new List<byte>();
            int points = 8 + p[0] % 24;
            for (int i = 0; i < points; i++)
            {
                int x = 10 + i * 12, y = 60 + ((i % 2 == 0) ? 1 : -1) * (10 + p[1] + p[2] % 40);
                data.AddRange(new[] { (byte)(x >> 8), (byte)x, (byte)(y >> 8), (byte)y });
            }
            data.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
            return data.ToArray();
        }

        private byte[] StartEMV(byte[] p)
        {
            StandIn s = m_StandIn;
            m_Amount = p.Skip(5).Take(6).ToArray();
            m_TransactionType = p[11];
            m_CashBack = p.Skip(12).Take(6).ToArray();
            m_KSN = s.NextKSN();

            // The card's data, in the clear (a stand-in), padded to whole 8-byte blocks.
            string track2 = s.m_PAN + "D" + s.m_Expiry + s.m_ServiceCode;
            List<byte> clear = new List<byte>();
            clear.AddRange(Tlv.Make("5A", Tlv.Bytes(s.m_PAN + ((s.m_PAN.Length % 2 == 1) ? "F" : ""))));
            clear.AddRange(Tlv.Make("5F24", Tlv.Bytes(s.m_Expiry + "31")));
            clear.AddRange(Tlv.Make("57", Tlv.Bytes(track2 + ((track2.Length % 2 == 1) ? "F" : ""))));
            m_PadCount = (byte)((8 - clear.Count % 8) % 8);
            clear.AddRange(new byte[m_PadCount]);
            m_EncData = clear.ToArray();
            m_bTransaction = true;

            return Tlv.DeviceData(Tlv.Make("F9",
                Tlv.Make("DFDF54", m_KSN), Tlv.Make("DFDF55", new byte[] { 0x82 }), Tlv.Make("DFDF25", s.m_Serial),
                Tlv.Make("FA", Tlv.Make("70",
                    Tlv.Make("DFDF53", new byte[] { 0x00 }), Tlv.Make("5F20", Encoding.ASCII.GetBytes(s.m_Name)),
                    Tlv.Make("5F30", Tlv.Bytes("0" + s.m_ServiceCode)), Tlv.Make("DFDF4D", MaskedTrack2()),
                    Tlv.Make("DFDF52", new byte[] { 0x05 }), Tlv.Make("9F02", m_Amount), Tlv.Make("9F03", m_CashBack),
                    Tlv.Make("9C", new byte[] { m_TransactionType }), Encrypted()))));
        }

        private byte[] Batch(byte[] lpARPC)
        {
            m_bTransaction = false;
            byte[] responseCode = Tlv.Find(lpARPC, 2, "8A");
            byte status = (responseCode != null && Tlv.Hex(responseCode) == "3030") ? (byte)0x00 : (byte)0x01;
            return Tlv.DeviceData(Tlv.Make("F9", Tlv.Make("DFDF25", m_StandIn.m_Serial),
                Tlv.Make("FA", Tlv.Make("F0",
                    Tlv.Make("F1", Tlv.Make("DFDF1A", new[] { status }), Tlv.Make("DFDF1B", new byte[] { 0x00 })),
                    Tlv.Make("F7", Tlv.Make("9F02", m_Amount), Tlv.Make("5F20", Encoding.ASCII.GetBytes(m_StandIn.m_Name)), Tlv.Make("DFDF4D", MaskedTrack2())),
                    Encrypted()))));
        }

        private byte[] MaskedTrack2()
        {
            return Encoding.ASCII.GetBytes(";" + m_StandIn.Masked() + "=" + m_StandIn.m_Expiry + m_StandIn.m_ServiceCode + "?");
        }

        private byte[] Encrypted()
        {
            return Tlv.Make("F8", Tlv.Make("DFDF59", m_EncData), Tlv.Make("DFDF56", m_KSN), Tlv.Make("DFDF57", new byte[] { 0x00 }), Tlv.Make("DFDF58", new[] { m_PadCount }));
        }
    }

    /// <summary>
    /// BER-TLV: building, and reading the tag, length and value at an offset.
    /// </summary>
    static class Tlv
    {
        public static string Hex(byte[] lpData)
        {
            return BitConverter.ToString(lpData).Replace("-", "");
        }

        public static byte[] Bytes(string lpHex)
        {
            return Enumerable.Range(0, lpHex.Length / 2).Select(i => Convert.ToByte(lpHex.Substring(i * 2, 2), 16)).ToArray();
        }

        public static byte[] Make(string lpTag, params byte[][] lpValues)
        {
            byte[] value = lpValues.SelectMany(v => v).ToArray();
            int n = value.Length;
            byte[] length = (n < 0x80) ? new[] { (byte)n } : (n < 0x100) ? new byte[] { 0x81, (byte)n } : new byte[] { 0x82, (byte)(n >> 8), (byte)n };
            return Bytes(lpTag).Concat(length).Concat(value).ToArray();
        }

        /// <summary>
        /// The device form: a 2-byte big-endian length, then the TLV.
        /// </summary>
        public static byte[] DeviceData(byte[] lpTLV)
        {
            return new[] { (byte)(lpTLV.Length >> 8), (byte)lpTLV.Length }.Concat(lpTLV).ToArray();
        }

        public static byte[] Tag(byte[] d, int i)
        {
            int start = i;
            if ((d[i++] & 0x1F) == 0x1F)
                while ((d[i++] & 0x80) != 0) { }
            return d.Skip(start).Take(i - start).ToArray();
        }

        /// <summary>
        /// Reads one TLV at i: its tag, value offset and length; false when it runs past end.
        /// </summary>
        private static bool Read(byte[] d, ref int i, int end, out byte[] tag, out int valueStart, out int valueLength)
        {
            tag = null;
            valueStart = valueLength = 0;
            try
            {
                tag = Tag(d, i);
                i += tag.Length;
                int n = d[i++];
                if ((n & 0x80) != 0)
                {
                    int count = n & 0x7F;
                    for (n = 0; count > 0; count--)
                        n = (n << 8) | d[i++];
                }
                valueStart = i;
                valueLength = n;
                i += n;
                return i <= end;
            }
            catch (IndexOutOfRangeException)
            {
                return false;
            }
        }

        /// <summary>
        /// The value of the first lpTag in d[lpOffset..], looking into constructed tags; null if none.
        /// </summary>
        public static byte[] Find(byte[] d, int lpOffset, string lpTag)
        {
            for (int i = lpOffset; i < d.Length; )
            {
                byte[] tag;
                int start, length;
                if (!Read(d, ref i, d.Length, out tag, out start, out length))
                    return null;
                byte[] value = d.Skip(start).Take(length).ToArray();
                if (Hex(tag) == lpTag)
                    return value;
                byte[] inner = ((tag[0] & 0x20) != 0) ? Find(value, 0, lpTag) : null;
                if (inner != null)
                    return inner;
            }
            return null;
        }

        /// <summary>
        /// The top-level TLVs of d, each whole; null when d is not a TLV list.
        /// </summary>
        public static List<byte[]> Split(byte[] d)
        {
            List<byte[]> list = new List<byte[]>();
            for (int i = 0; i < d.Length; )
            {
                int first = i, start, length;
                byte[] tag;
                if (!Read(d, ref i, d.Length, out tag, out start, out length))
                    return null;
                list.Add(d.Skip(first).Take(i - first).ToArray());
            }
            return list;
        }

        /// <summary>
        /// The tags listed one after another in d, as hex; null when the last one is cut short.
        /// </summary>
        public static List<string> TagList(byte[] d)
        {
            List<string> tags = new List<string>();
            try
            {
                for (int i = 0; i < d.Length; )
                {
                    byte[] tag = Tag(d, i);
                    tags.Add(Hex(tag));
                    i += tag.Length;
                }
            }
            catch (IndexOutOfRangeException)
            {
                return null;
            }
            return tags;
        }
    }
}

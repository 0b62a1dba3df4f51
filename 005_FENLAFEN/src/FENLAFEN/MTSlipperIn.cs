using System;
using System.Collections.Generic;

namespace FENLAFEN
{
    /// <summary>
    /// Undoes MTSliperOut: bytes are gathered across Add calls until a 0xC0, and then the frame
    /// between two 0xC0 is raised with DB DC turned back into C0 and DB DD into DB, so
    /// C0 01 DB DC C0 gives {01 C0}. Empty frames, such as the C0 C0 between two back-to-back
    /// frames, are dropped.
    /// </summary>
    public class MTSlipperIn
    {
        public event EventHandler<byte[]> OnDataReady;

        private List<byte> m_frame = new List<byte>();
        private bool m_escape = false;

        public void Add(byte[] data)
        {
            foreach (byte nextByte in data)
            {
                if (nextByte == 0xC0)
                {
                    m_escape = false;

                    if (m_frame.Count > 0)
                    {
                        byte[] frame = m_frame.ToArray();
                        m_frame.Clear();

                        if (OnDataReady != null)
                        {
                            OnDataReady(this, frame);
                        }
                    }
                }
                else if (m_escape)
                {
                    // DB followed by anything other than DC or DD is kept as that byte.
                    m_escape = false;

                    if (nextByte == 0xDC)
                    {
                        m_frame.Add(0xC0);
                    }
                    else if (nextByte == 0xDD)
                    {
                        m_frame.Add(0xDB);
                    }
                    else
                    {
                        m_frame.Add(nextByte);
                    }
                }
                else if (nextByte == 0xDB)
                {
                    m_escape = true;
                }
                else
                {
                    m_frame.Add(nextByte);
                }
            }
        }
    }
}

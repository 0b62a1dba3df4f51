/*
 * Wraps System.IO.Ports.SerialPort. Open configures and opens a new port, sends a short byte
 * sequence, and from then on raises OnDataReceived for each batch of bytes read. Failures in Open
 * or Close are reported through OnError and a false return, and Send writes raw bytes with no
 * framing of its own.
 */
using System;
using System.IO.Ports;
using System.Text;

namespace FENLAFEN
{
    public class MTSerialPCL
    {
        private SerialPort ComPort;

        public bool Open(string portName, int baud, int databits, StopBits sb, Handshake hs, Parity pb) //some of these could raise errors in theory.
        {
            try
            {
                ComPort = new System.IO.Ports.SerialPort();
                // The caller passes only the port number, e.g. 3 becomes COM3.
                ComPort.PortName = "COM" + portName;
                ComPort.BaudRate = baud;
                ComPort.DataBits = databits;
                ComPort.StopBits = sb;
                ComPort.Handshake = hs;
                ComPort.Parity = pb;
                ComPort.Open();
                // The handler is attached after Open succeeds, so it is never attached to a port
                // that failed to open.
                ComPort.DataReceived += COM_DataReceived;

                // This two-byte sequence goes out unframed, before any SLIP traffic, and a failure
                // writing it also makes Open return false.
                byte[] SYN_CHAR = { (byte)'S', 0x0A };
                Send(SYN_CHAR);

                return true;
            }
            catch (Exception)
            {
                // Removing a handler that was never added does nothing; OnError is raised with
                // null event arguments.
                ComPort.DataReceived -= COM_DataReceived;
                ComPort.Close();

                if (OnError != null)
                {
                    OnError(this, null);
                }

                return false;
            }
        }

        public bool Close()
        {
            try
            {
                ComPort.Close();
                return true;
            }
            catch (Exception)
            {
                if (OnError != null)
                {
                    OnError(this, null);
                }

                return false;
            }
        }

        public bool Send(byte[] data)
        {
            // Exceptions from Write, e.g. on a port that is not open, reach the caller; the return
            // value is always true.
            ComPort.Write(data, 0, data.Length);
            return true;
        }

        private void COM_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            // Read may return fewer bytes than BytesToRead reported, so the array is shrunk to the
            // count actually read; SerialPort raises DataReceived on a worker thread, so
            // OnDataReceived handlers run there.
            byte[] readBytes = new byte[ComPort.BytesToRead];
            Array.Resize(ref readBytes, ComPort.Read(readBytes, 0, readBytes.Length));

            if (OnDataReceived != null)
            {
                OnDataReceived(this, readBytes);
            }
        }

        public event EventHandler<byte[]> OnDataReceived;
        public event EventHandler OnError;
    }
}

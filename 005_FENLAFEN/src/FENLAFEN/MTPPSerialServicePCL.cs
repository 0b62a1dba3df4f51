/*
 * Runs a device connection over a serial port. setAddress parses the port settings out of an
 * address string into private fields. connect opens MTSerialPCL with those settings and moves the
 * base-class state through Connecting to Connected or Disconnected. Bytes arriving from the port
 * go to the SLIP decoder InFilter, which passes each completed frame whole to the command data
 * handler, while outgoing data is SLIP-framed by OutFilter before it is written. A serial error is
 * reported to the service state handler as Disconnected, and setAddress must succeed before
 * connect, because only setAddress fills the connection fields.
 */
using System;
using System.Globalization;
using System.IO.Ports;

namespace FENLAFEN
{
    public class MTPPSerialServicePCL : MTPPBaseService
    {
		// Parameters
		private string mPortName { get; set; }
		/// <summary>
		/// Together with the port name above, these settings keep their default values until
		/// setAddress parses a complete address, and connect passes all six to MTSerialPCL.Open.
		/// </summary>
		private int mBaudRate { get; set; }
		private int mDataBits { get; set; }
		private StopBits mStopBits { get; set; }
		private Parity mParityBits { get; set; }				
		private Handshake mHandShake { get; set; }

		/// <summary>
		/// comDevice raises chunks of received bytes, which InFilter turns into decoded frames, and
		/// OutFilter frames outgoing data; the constructor wires the handlers once, for the life of
		/// the object.
		/// </summary>
		MTSerialPCL comDevice = new MTSerialPCL();
		MTSlipperIn InFilter = new MTSlipperIn();
		MTSliperOut OutFilter = new MTSliperOut();		

		public MTPPSerialServicePCL()
		{
			//InFilter Handling
			InFilter.OnDataReady += InFilter_OnDataReady;

			// Inputs
			comDevice.OnDataReceived += comDevice_OnDataReceived;

			// Events
			comDevice.OnError += comDevice_OnError;
		}

		~MTPPSerialServicePCL()
		{            
        }


		/// <summary>
		/// InFilter calls this with each decoded frame, which is forwarded unchanged, whereas the
		/// TLS service drops the frame's first byte.
		/// </summary>
		private void InFilter_OnDataReady(object sender, byte[] e)
		{
			if (m_commandDataHandler != null)
			{
                m_commandDataHandler(e);
			}
		}


		//Event Handling
		private void comDevice_OnError(object sender, EventArgs e)
		{
			// Notify the error to the users
			if (m_serviceStateHandler != null)
			{
                // Only the handler is told; m_state is left as it is here, and connect later
                // resets it directly.
                m_serviceStateHandler(MTServiceState.Disconnected);
			}
		}


		//Data Handling
		private void comDevice_OnDataReceived(object sender, byte[] e)
		{
			// Each chunk holds however many bytes the port had waiting, so InFilter receives data
			// in arbitrary pieces and raises OnDataReady with decoded frames.
			InFilter.Add(e);
		}

        public override void connect()
        {
            // m_state is assigned directly, not through setState, so the Connecting transition
            // always starts from Disconnected.
            m_state = MTServiceState.Disconnected;
            setState(MTServiceState.Connecting);

            try
            {
                // Open catches its own exceptions, raises OnError and returns false, so after a
                // failed open comDevice_OnError reports Disconnected to the handler before
                // setState does.
                if (comDevice.Open(mPortName, mBaudRate, mDataBits, mStopBits, mHandShake, mParityBits))
                {
                    setState(MTServiceState.Connected);
                }
                else
                {
                    setState(MTServiceState.Disconnected);
                }
            }
            catch (Exception)
            {
                // Any exception that Open lets escape also ends in Disconnected.
                setState(MTServiceState.Disconnected);
            }

        }

        public override void disconnect()
        {
            setState(MTServiceState.Disconnecting);

            try
            {
                // Close catches its own failures, raising OnError and returning false; that result
                // is not checked, so Disconnected is set either way.
                comDevice.Close();
                setState(MTServiceState.Disconnected);
            }
            catch (Exception)
            {                              
            }
        }

        public override void sendData(byte[] data)
        {            
            // SLIP-framed by OutFilter, as incoming data is decoded by InFilter.
            comDevice.Send(OutFilter.Convert(data));            
        }
        
        public override void setAddress(string address)
        {
            const string ADDRESS_HEADER = "COM://";

            string upperAddress = address.ToUpper();

            // Default Ignore
            if ((upperAddress.IndexOf("PORT") < 0) ||
                (upperAddress.IndexOf("BAUD") < 0) ||
                (upperAddress.IndexOf("PARITY") < 0) ||
                (upperAddress.IndexOf("DATABITS") < 0) ||
                (upperAddress.IndexOf("STOPBITS") < 0) ||
                (upperAddress.IndexOf("HANDSHAKE") < 0))
            {
                // If any key is absent, the address is dropped without error and base.setAddress
                // is not called, so the earlier settings remain.
                return;
            }

            if (upperAddress.StartsWith(ADDRESS_HEADER))            
            {
                upperAddress = upperAddress.Substring(ADDRESS_HEADER.Length);
            }

            // Check parameters
            const string PORT = "PORT=";
            upperAddress = upperAddress.Substring(PORT.Length);

            int comma = upperAddress.IndexOf(',');
            if (comma >= 0)
            {
                // The port must parse as an unsigned number, or Parse throws and leaves setAddress
                // part way through; leading zeros are dropped, and Open later prepends COM.
                mPortName = (UInt32.Parse(upperAddress.Substring(0, comma))).ToString();
                upperAddress = upperAddress.Substring(comma + 1);
            }

            const string Baud = "BAUD=";
            upperAddress = upperAddress.Substring(Baud.Length);

            comma = upperAddress.IndexOf(',');
            if (comma >= 0)
            {
                // A non-numeric baud value throws here, after the port name has already been
                // stored.
                mBaudRate = Int32.Parse(upperAddress.Substring(0, comma));
                upperAddress = upperAddress.Substring(comma + 1);
            }

            const string Parity = "PARITY=";
            upperAddress  = upperAddress.Substring(Parity.Length);

            comma = upperAddress.IndexOf(',');
            if (comma >= 0)
            {
                // Only the five names below are matched; any other value leaves mParityBits as it
                // was, while the text still advances past the comma.
                string parityValue = upperAddress.Substring(0, comma).ToUpper(new CultureInfo("en-US"));
                if (parityValue == "NONE")
                {
                    mParityBits = System.IO.Ports.Parity.None;
                }
                else if (parityValue == "ODD")
                {
                    mParityBits = System.IO.Ports.Parity.Odd;
                }
                else if (parityValue == "EVEN")
                {
                    mParityBits = System.IO.Ports.Parity.Even;
                }
                else if (parityValue == "MARK")
                {
                    mParityBits = System.IO.Ports.Parity.Mark;
                }
                else if (parityValue == "SPACE")
                {
                    mParityBits = System.IO.Ports.Parity.Space;
                }

                upperAddress = upperAddress.Substring(comma + 1);
            }

            const string DataBits = "DATABITS=";
            upperAddress = upperAddress.Substring(DataBits.Length);

            comma = upperAddress.IndexOf(',');
            if (comma >= 0)
            {
                // Like the baud rate, this must be a plain integer or Parse throws.
                mDataBits = Int32.Parse(upperAddress.Substring(0, comma));
                upperAddress = upperAddress.Substring(comma + 1);
            }

            const string StopBits = "STOPBITS=";
            upperAddress = upperAddress.Substring(StopBits.Length);

            comma = upperAddress.IndexOf(',');
            if (comma >= 0)
            {
                // As with parity, an unmatched stop-bit name keeps the previous value.
                string stopbitValue = upperAddress.Substring(0, comma).ToUpper(new CultureInfo("en-US"));
                if (stopbitValue == "NONE")
                {
                    mStopBits = System.IO.Ports.StopBits.None;
                }
                else if (stopbitValue == "ONE")
                {
                    mStopBits = System.IO.Ports.StopBits.One;
                }
                else if (stopbitValue == "TWO")
                {
                    mStopBits = System.IO.Ports.StopBits.Two;
                }
                else if (stopbitValue == "ONEPOINTFIVE")
                {
                    mStopBits = System.IO.Ports.StopBits.OnePointFive;
                }

                upperAddress = upperAddress.Substring(comma + 1);
            }

            const string HandShake = "HANDSHAKE=";
            upperAddress = upperAddress.Substring(HandShake.Length);

            comma = upperAddress.IndexOf(',');
            // HANDSHAKE is normally last, so with no comma the whole remainder is the value; if a
            // comma follows, only the text before it is used.
            if (comma < 0)
            {
                string handshakeValue = upperAddress.ToUpper(new CultureInfo("en-US"));
                if (handshakeValue == "NONE")
                {
                    mHandShake = System.IO.Ports.Handshake.None;
                }
                else if (handshakeValue == "XONXOFF")
                {
                    mHandShake = System.IO.Ports.Handshake.XOnXOff;
                }
                else if (handshakeValue == "REQUESTTOSEND")
                {
                    mHandShake = System.IO.Ports.Handshake.RequestToSend;
                }
                else if (handshakeValue == "REQUESTTOSENDXONXOFF")
                {
                    mHandShake = System.IO.Ports.Handshake.RequestToSendXOnXOff;
                }
            }
            else if (comma >= 0)
            {
                string handshakeValue = upperAddress.Substring(0, comma).ToUpper(new CultureInfo("en-US"));
                if (handshakeValue == "NONE")
                {
                    mHandShake = System.IO.Ports.Handshake.None;
                }
                else if (handshakeValue == "XONXOFF")
                {
                    mHandShake = System.IO.Ports.Handshake.XOnXOff;
                }
                else if (handshakeValue == "REQUESTTOSEND")
                {
                    mHandShake = System.IO.Ports.Handshake.RequestToSend;
                }
                else if (handshakeValue == "REQUESTTOSENDXONXOFF")
                {
                    mHandShake = System.IO.Ports.Handshake.RequestToSendXOnXOff;
                }

                upperAddress = upperAddress.Substring(comma + 1);
            }

            // The base receives the address as given, not upper-cased, and only once every field
            // has parsed.
            base.setAddress(address);
        }
    }
}

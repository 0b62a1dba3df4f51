/*
 * Talks to a pad over TCP. Outgoing commands are wrapped by the output filter before they are
 * sent. Received bytes go to the input filter, which raises OnDataReady for each complete message,
 * and the message minus its first byte goes to the command handler. setAddress parses a host and
 * optional port from the address. connect opens the connection asynchronously and reports the
 * result as a service state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using TelsaLio;


namespace FENLAFEN {
    public class MTPPNETServicePCL : MTPPBaseService {
        public const string TCP_HEADER = "IP://";

        private string ip_address;
        /// <summary>
        /// Used when the address has no port.
        /// </summary>
        private string port_number = "26";

        private MTTCPPCL tcpDevice = new MTTCPPCL();
        private MTSlipperIn InFilter = new MTSlipperIn();
        private MTSliperOut OutFilter = new MTSliperOut();
        public MTPPNETServicePCL() {
            InFilter.OnDataReady += InFilter_OnDataReady;
            tcpDevice.OnDataReceived += tcpDevice_OnDataReceived;
            tcpDevice.OnError += tcpDevice_OnError;
        }

        ~MTPPNETServicePCL()
        {
        }

        /// <summary>
        /// Drops the first byte of each message and passes the rest, which may be empty, to the
        /// handler.
        /// </summary>
        void InFilter_OnDataReady(object sender, byte[] e)
        {
            if (m_commandDataHandler != null)
            {
                m_commandDataHandler.Invoke (e.Skip (1).ToArray ());
            }
        }

        /// <summary>
        /// Reports DISCONNECTED straight to the handler without setState, so m_state keeps its
        /// previous value.
        /// </summary>
        void tcpDevice_OnError(object sender, EventArgs e)
        {
            if (m_serviceStateHandler != null)
                m_serviceStateHandler(MTServiceState.SERVICE_DISCONNECTED);
        }

        void tcpDevice_OnDataReceived(object sender, byte[] e)
        {
            InFilter.Add(e);
        }

        /// <summary>
        /// Reports one fixed entry without any discovery; a null handler means nothing happens.
        /// </summary>
        public static void requestDeviceList(Action<MTConnectionType, System.Collections.Generic.List<MTDeviceInformation>> deviceListEventHandler)
        {
            if (deviceListEventHandler != null) {
                List<MTDeviceInformation> list = new List<MTDeviceInformation>();
                MTDeviceInformation device = new MTDeviceInformation();
                device.Address = "IP://10.57.10.120";
                device.Id = "IP://10.57.10.120";
                device.Name = "DynaPro@10.57.10.120";
                device.ProductId = 0x3004;
                list.Add(device);
                deviceListEventHandler(MTConnectionType.TCPIP, list);
            }
        }

        public override void connect()
        {
            // Reset without a notice, so the CONNECTING notice is always raised. The continuation
            // runs once Open completes and sets CONNECTED or DISCONNECTED from its result.
            m_state = MTServiceState.SERVICE_DISCONNECTED;

            setState(MTServiceState.SERVICE_CONNECTING);

            tcpDevice.Open(ip_address, (int)UInt32.Parse(port_number)).ContinueWith(t =>
            {
                if (t.Result == true)
                {
                    this.setState(MTServiceState.SERVICE_CONNECTED);
                }
                else
                {
                    this.setState(MTServiceState.SERVICE_DISCONNECTED);
                }
            });
        }
        public override void disconnect()
        {
            setState(MTServiceState.SERVICE_DISCONNECTING);

            tcpDevice.Close();

            setState(MTServiceState.SERVICE_DISCONNECTED);
        }

        public override void sendData(Byte[] data)
        {
            tcpDevice.Send(OutFilter.Convert(data));
        }

        public override void setAddress(string address)
        {
            string addr = address.ToUpper();

            if (addr.StartsWith(TCP_HEADER)) {
                addr = addr.Substring(TCP_HEADER.Length);
            }

            int portIndex = addr.IndexOf(':');
            if (portIndex >= 0) {
                port_number = UInt32.Parse (addr.Substring (portIndex + 1)).ToString();
                addr = addr.Substring(0, portIndex);
            }

            int i = addr.IndexOfAny (new char[] { '/', '\\' });
            if (i >= 0) {
                addr = addr.Substring (0, i);
            }

            ip_address = addr;

            base.setAddress(address);
        }

        /// <summary>
        /// Sends a framed two-byte get request: the get byte, then the low byte of responseId.
        /// </summary>
        protected override void getResponse(uint responseId)
        {
            tcpDevice.Send(OutFilter.Convert(new byte[] { (byte)SliperBytes.GetFeatureByte, (byte)responseId }));
        }

        private enum SliperBytes
        {
            GetFeatureByte = 0x00,
            SetFeatureByte = 0x01,
            ResponseByte = 0x02,
            InputByte = 0x03,
        }
    }
}

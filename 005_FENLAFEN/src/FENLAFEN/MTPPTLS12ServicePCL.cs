using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Net.Sockets;

namespace FENLAFEN
{
    public class MTPPTLS12ServicePCL : MTPPBaseService
    {
        /// <summary>
        ///  Constants
        /// </summary>
        public const string TLS12_HEADER = "TLS12://";
        private string ip_address;
        /// <summary>
        /// Used when the address has no :port part; it is kept as text and parsed again in connect.
        /// </summary>
        private string port_number = "26";

        /// <summary>
        /// GetFeatureByte is the first payload byte of the request built in getResponse.
        /// </summary>
        private enum SliperBytes { GetFeatureByte = 0x00, SetFeatureByte = 0x01, ResponseByte = 0x02, InputByte = 0x03 };

        MTTLS12 tls12Device = new MTTLS12();
        MTSlipperIn InFilter = new MTSlipperIn();
        MTSliperOut OutFilter = new MTSliperOut();

        public MTPPTLS12ServicePCL()
        {
            //InFilter Handling
            InFilter.OnDataReady += InFilter_OnDataReady;

            // Inputs
            tls12Device.OnDataReceived += tcpDevice_OnDataReceived;

            // Events
            tls12Device.OnError += tcpDevice_OnError;
        }

        ~MTPPTLS12ServicePCL()
        {
        }

        private void InFilter_OnDataReady(object sender, byte[] e)
        {
            if (m_commandDataHandler != null)
            {
                // The first byte of each decoded frame is dropped, e.g. {0x02, 0xAA, 0xBB} reaches
                // the handler as {0xAA, 0xBB}.
                m_commandDataHandler(e.Skip(1).ToArray());
            }
        }


        //Event Handling
        private void tcpDevice_OnError(object sender, EventArgs e)
        {
            // Notify the error to the users
            if (m_serviceStateHandler != null)
            {
                m_serviceStateHandler(MTServiceState.Disconnected);
            }
        }


        //Data Handling
        private void tcpDevice_OnDataReceived(object sender, byte[] e)
        {
            InFilter.Add(e);
        }

        /// <summary>
        /// Reports one hard-coded entry under MTConnectionType.Simulation; nothing is called when
        /// the handler is null.
        /// </summary>
        public static void requestDeviceList(Action<MTConnectionType, List<MTDeviceInformation>> deviceListEventHandler)
        {
            if (deviceListEventHandler != null)
            {
                List<MTDeviceInformation> tls12List = new List<MTDeviceInformation>();

                MTDeviceInformation tls12Information = new MTDeviceInformation();
                tls12Information.Address = "IP://10.57.10.120";
                tls12Information.Id = "IP://10.57.10.120";
                tls12Information.Name = "DynaPro@10.57.10.120";
                tls12Information.ProductId = 0x3004;
                tls12List.Add(tls12Information);

                deviceListEventHandler(MTConnectionType.Simulation, tls12List);
            }
        }

        public override void connect()
        {
            m_state = MTServiceState.Disconnected;
            setState(MTServiceState.Connecting);

            // Open returns a task, so connect returns while still Connecting, and the continuation
            // later sets Connected or Disconnected on whichever thread runs it.
            tls12Device.Open(ip_address, (int)UInt32.Parse(port_number)).ContinueWith(t =>
                {
                    if (t.Result == true)
                    {
                        setState(MTServiceState.Connected);
                    }
                    else
                    {
                        setState(MTServiceState.Disconnected);
                    }
                });
        }

        public override void disconnect()
        {
            setState(MTServiceState.Disconnecting);

            // Close's outcome is not checked; Disconnected follows immediately.
            tls12Device.Close();

            setState(MTServiceState.Disconnected);

        }

        public override void sendData(byte[] data)
        {
            tls12Device.Send(OutFilter.Convert(data));
        }

        public override void setAddress(string address)
        {
            string upperAddress = address.ToUpper(new CultureInfo("en-US"));
            
            if (upperAddress.StartsWith(TLS12_HEADER))
            {
                upperAddress = upperAddress.Substring(TLS12_HEADER.Length);
            }

            int colon = upperAddress.IndexOf(':');
            if (colon >= 0)
            {
                port_number = (UInt32.Parse(upperAddress.Substring(colon + 1))).ToString();
                upperAddress = upperAddress.Substring(0, colon);
            }

            // A path after a host with no port, e.g. HOST/PATH, is cut off here.
            int slash = upperAddress.IndexOfAny(new char[] { '/', '\\' });
            if (slash >= 0)
            {
                upperAddress = upperAddress.Substring(0, slash);
            }

            ip_address = upperAddress;

            base.setAddress(address);
        }

        /// <summary>
        /// After SLIP encoding the request is C0, 00, the low byte, C0, with the low byte escaped
        /// if it is 0xC0 or 0xDB.
        /// </summary>
        protected override void getResponse(UInt32 responseId)
        {
            // The cast keeps only the low byte of responseId, e.g. 0x1234 sends 0x34.
            tls12Device.Send(OutFilter.Convert(new byte[] { (byte)SliperBytes.GetFeatureByte, (byte)responseId }));
        }
    }
}

/*
 * Opens a TLS 1.2 client connection over TCP, presents client certificates picked by hash from the
 * current user's store, and then streams received bytes to subscribers. Open connects,
 * authenticates and starts a background reader. The reader raises OnDataReceived for each chunk
 * and OnError once when reading stops. Send writes through the same SslStream that the reader
 * uses. Close tears down the stream and then the socket.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace FENLAFEN
{
    internal class MTTLS12
    {
        /// <summary>
        /// Created by Open with leaveInnerStreamOpen set to true, so closing it leaves the TCP
        /// stream open; Close therefore closes the socket separately.
        /// </summary>
        private SslStream ssl;
        private TcpClient socket;
        private Task readingTask;

        public event EventHandler<byte[]> OnDataReceived;
        public event EventHandler OnError;

        public string TLS12ServerName
        {
            get
            {
                // If the key exists in the app settings, its value wins, even when that value is
                // empty; otherwise the Settings default is returned.
                NameValueCollection appSettings = ConfigurationManager.AppSettings;
                if ((from k in appSettings.AllKeys
                     where k == "TLS12ServerName"
                     select k).Any())
                    return appSettings["TLS12ServerName"];

                return WelbeTec.Properties.Settings.Default.TLS12ServerName;
            }
        }

        public string CertificateHashString
        {
            get
            {
                NameValueCollection appSettings = ConfigurationManager.AppSettings;
                // Same lookup order as TLS12ServerName. The value is compared with
                // GetCertHashString using exact, case-sensitive string equality.
                if ((from k in appSettings.AllKeys
                     where k == "TLS12ClientCertHashString"
                     select k).Any())
                    return appSettings["TLS12ClientCertHashString"];

                return WelbeTec.Properties.Settings.Default.TLS12ClientCertHashString;
            }
        }

        private Boolean ValidateServerCertificate(
              object sender,
              X509Certificate certificate,
              X509Chain chain,
              SslPolicyErrors sslPolicyErrors)
        {
            // Any policy error, such as a name mismatch, an untrusted chain or a missing
            // certificate, rejects the server and fails the handshake.
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        /// <summary>
        /// Returns true only after the handshake succeeds and the reader is started. A failed
        /// connect or handshake returns false.
        /// </summary>
        public async Task<bool> Open(string address, int port = 26)
        {
            socket = new TcpClient();

            var s = TLS12ServerName;

            try
            {
                await socket.ConnectAsync(address, port);

                ssl = new SslStream(socket.GetStream(), true, new RemoteCertificateValidationCallback(ValidateServerCertificate));
                try
                {
                    var store = new X509Store(StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadOnly);
                    X509CertificateCollection certs = new X509CertificateCollection();

                    // Every certificate whose hash matches is added. If none match, the handshake
                    // runs with an empty collection and no client certificate is offered.
                    foreach (var c in store.Certificates)
                    {
                        if (c.GetCertHashString() == CertificateHashString)
                            certs.Add(c);
                    }
                    // Revocation checking is off. The target host name must match the server
                    // certificate, or validation fails.
                    ssl.AuthenticateAsClient(TLS12ServerName, certs, SslProtocols.Tls12, false );
                }
                catch (IOException)
                {
                    // Nulling the field makes a later Close skip the socket.
                    socket.Close();
                    socket = null;
                    return false;
                }
                catch (AuthenticationException)
                {
                    socket.Close();
                    socket = null;
                    return false;
                }

                readingTask = new Task(new Action(() =>
                {
                    while (true)
                    {
                        try
                        {
                            // Each read gets a new 2048-byte buffer, and only the bytes read are
                            // copied out. A 300-byte read, for example, hands subscribers a
                            // 300-byte array they can keep.
                            Byte[] buffer = new byte[2048];

                            var t = ssl.ReadAsync(buffer, 0, 2048);
                            t.Wait();
                            if (!t.IsCompleted)
                                break;
                            if (t.IsFaulted || t.IsCanceled)
                                break;

                            // A zero-byte read means the peer closed the stream, which ends the
                            // loop.
                            if (t.Result == 0)
                                break;

                            if (OnDataReceived != null)
                                OnDataReceived(this, buffer.Take(t.Result).ToArray());
                        }
                        catch (Exception)
                        {
                            break;
                        }
                    }

                    // Raised once whenever the loop exits, including a normal remote close, with
                    // null event args.
                    if (OnError != null)
                        OnError(this, null);
                }));

                readingTask.Start();

                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Exceptions are swallowed and both fields are nulled, so repeated calls are no-ops. The
        /// socket is flushed and given 100 ms before it is closed.
        /// </summary>
        public void Close()
        {
            if (ssl != null)
            {
                try
                {
                    ssl.Close();
                }
                catch
                {

                }
                ssl = null;
            }

            if (socket != null)
            {
                try
                {
                    socket.GetStream().Flush();
                    Thread.Sleep(100);
                    socket.Close();

                }
                catch
                {

                }
                socket = null;
            }
        }

        public async Task<Boolean> Send(Byte[] data)
        {
            // Returns false when Open has not succeeded or Close has run, and also when the write
            // throws.
            if (ssl != null)
            {
                try
                {
                    await ssl.WriteAsync(data, 0, data.Length);
                    return true;
                }
                catch
                {

                }
            }

            return false;
        }


        public async Task<Boolean> Send(String hex)
        {
            // The hex text is converted to bytes and sent through the byte overload, with the same
            // true/false result.
            return await Send(TelsaLio.utils.HexStringToByteArray(hex));
        }

    }
}

using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace FENLAFEN
{
    /// <summary>
    /// MTTLS12 without TLS: one plain TCP client connection at a time. Open replaces the
    /// connection, Close drops it, and the same object may be opened again after a Close.
    /// </summary>
    internal class MTTCPPCL
    {
        private TcpClient m_socket;
        private NetworkStream m_stream;
        private readonly object m_lock = new object();

        public event EventHandler<byte[]> OnDataReceived;
        public event EventHandler OnError;

        /// <summary>
        /// Returns true once connected and the background reader has started, false on any
        /// failure, without raising an event.
        /// </summary>
        public async Task<bool> Open(string address, int port = 26)
        {
            TcpClient socket = new TcpClient();

            try
            {
                await socket.ConnectAsync(address, port);

                // Frames are small and answered one by one, so they go out at once.
                socket.NoDelay = true;
                NetworkStream stream = socket.GetStream();

                lock (m_lock)
                {
                    m_socket = socket;
                    m_stream = stream;
                }

                // The reader belongs to this connection. When it ends (end of stream or a fault)
                // OnError is raised once, unless Close or a later Open has already replaced the
                // connection, so a deliberate Close is not reported as a loss.
                Task readingTask = new Task(new Action(() =>
                {
                    while (true)
                    {
                        try
                        {
                            // A fresh buffer for each read, so a handler may keep the array it
                            // receives; one message can arrive split across several reads.
                            Byte[] buffer = new byte[2048];

                            int count = stream.Read(buffer, 0, buffer.Length);
                            if (count <= 0)
                                break;

                            if (OnDataReceived != null)
                                OnDataReceived(this, buffer.Take(count).ToArray());
                        }
                        catch (Exception)
                        {
                            break;
                        }
                    }

                    bool isCurrent;
                    lock (m_lock)
                    {
                        isCurrent = (m_socket == socket);
                    }

                    if (isCurrent)
                    {
                        Close();

                        if (OnError != null)
                            OnError(this, null);
                    }
                }), TaskCreationOptions.LongRunning);

                readingTask.Start();

                return true;
            }
            catch (Exception)
            {
                socket.Close();
            }

            return false;
        }

        /// <summary>
        /// Safe to call repeatedly; errors during shutdown are swallowed.
        /// </summary>
        public void Close()
        {
            TcpClient socket;

            lock (m_lock)
            {
                socket = m_socket;
                m_socket = null;
                m_stream = null;
            }

            if (socket != null)
            {
                try
                {
                    socket.Close();
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Writes the whole buffer before returning, so messages leave in the order they are sent.
        /// Returns false when no connection is open or when the write throws.
        /// </summary>
        public Task<Boolean> Send(Byte[] data)
        {
            lock (m_lock)
            {
                if (m_stream != null)
                {
                    try
                    {
                        m_stream.Write(data, 0, data.Length);
                        return Task.FromResult(true);
                    }
                    catch
                    {

                    }
                }
            }

            return Task.FromResult(false);
        }
    }
}

/*
 * Tests the serial service's framing over a pseudo-terminal. The test opens a pty pair and puts
 * the slave in raw mode. It builds a SerialPortStream around the slave descriptor by reflection,
 * and places the port inside the MTSerialPCL held by MTPPSerialServicePCL. It then checks the wire
 * in both directions from the master side: bytes sent through sendData, and a report written to
 * the master that must reach the receive callback as one decoded frame.
 */
using System;
using System.IO.Ports;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using FENLAFEN;
using Xunit;

namespace MAGNEFLEX.Tests.Transport
{
    /// <summary>
    /// The serial service on a pseudo-terminal. Mono's SerialPort.Open sets DTR, which a pty
    /// refuses, and Mono never raises DataReceived; so the port's stream is put on the pty slave by
    /// hand, and the receive handler is called once the bytes are there.
    /// </summary>
    public class SerialServiceTests
    {
        [DllImport("libc")] static extern int posix_openpt(int lpFlags);
        [DllImport("libc")] static extern int grantpt(int lpFd);
        [DllImport("libc")] static extern int unlockpt(int lpFd);
        [DllImport("libc")] static extern int ptsname_r(int lpFd, StringBuilder lpName, IntPtr lpLength);
        [DllImport("libc")] static extern int open(string lpPath, int lpFlags);
        [DllImport("libc")] static extern int close(int lpFd);
        [DllImport("libc")] static extern int tcgetattr(int lpFd, byte[] lpTermios);
        [DllImport("libc")] static extern int tcsetattr(int lpFd, int lpWhen, byte[] lpTermios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] lpTermios);
        [DllImport("libc")] static extern IntPtr read(int lpFd, byte[] lpBuffer, IntPtr lpCount);
        [DllImport("libc")] static extern IntPtr write(int lpFd, byte[] lpBuffer, IntPtr lpCount);

        /// <summary>
        /// These are open flag values as Linux defines them. O_NONBLOCK on the master makes read
        /// return at once when nothing is there, and SpinUntil relies on that.
        /// </summary>
        const int O_RDWR = 0x2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800;
        /// <summary>
        /// Instance fields of any access, used to reach the private fields of Mono's SerialPort
        /// types and of the service.
        /// </summary>
        const BindingFlags PRIVATE = BindingFlags.NonPublic | BindingFlags.Instance;

        static void Set(object lpTarget, string lpField, object lpValue)
        {
            // GetField looks on the object's runtime type, so the named field must be declared
            // there.
            lpTarget.GetType().GetField(lpField, PRIVATE).SetValue(lpTarget, lpValue);
        }

        [Fact]
        public void CommandsGoOutFramedAndBinaryFramesComeBackWhole()
        {
            int lMaster = posix_openpt(O_RDWR | O_NOCTTY | O_NONBLOCK);
            // posix_openpt, grantpt and unlockpt must all succeed before the slave can be opened.
            Assert.True(lMaster >= 0 && grantpt(lMaster) == 0 && unlockpt(lMaster) == 0);
            StringBuilder lName = new StringBuilder(128);
            // ptsname_r writes the slave's path into the builder, up to its 128-character
            // capacity.
            ptsname_r(lMaster, lName, (IntPtr)lName.Capacity);
            int lSlave = open(lName.ToString(), O_RDWR | O_NOCTTY);
            // 256 bytes leaves room for the native termios struct, which is only handled as raw
            // bytes here.
            byte[] lTermios = new byte[256];
            tcgetattr(lSlave, lTermios);
            // Raw mode turns off echo and byte translation, so bytes such as C0 and DB reach the
            // other side unchanged.
            cfmakeraw(lTermios);
            tcsetattr(lSlave, 0, lTermios);

            // The port owns the slave from here on, and closes it.
            object lStream = FormatterServices.GetUninitializedObject(typeof(SerialPort).Assembly.GetType("System.IO.Ports.SerialPortStream"));
            Set(lStream, "fd", lSlave);
            // The timeouts are in milliseconds, so reads and writes give up after one second.
            Set(lStream, "read_timeout", 1000);
            Set(lStream, "write_timeout", 1000);
            SerialPort lPort = new SerialPort();
            Set(lPort, "stream", lStream);
            // With is_open set, SerialPort treats the injected stream as open without Open being
            // called.
            Set(lPort, "is_open", true);

            try
            {
                MTPPSerialServicePCL lService = new MTPPSerialServicePCL();
                // comDevice is the MTSerialPCL that later receives the COM_DataReceived call.
                object lComDevice = typeof(MTPPSerialServicePCL).GetField("comDevice", PRIVATE).GetValue(lService);
                Set(lComDevice, "ComPort", lPort);
                byte[] lFrame = null;
                // The second callback receives each decoded frame; the test only watches that one.
                lService.initialize(null, lData => lFrame = lData, null, null);

                // The middle byte C0 must be escaped on the wire.
                lService.sendData(new byte[] { 0x01, 0xC0, 0x02 });
                byte[] lWire = new byte[64];
                int lCount = 0;
                // While the master is empty, read returns -1 and the loop tries again, for up to 2
                // seconds.
                SpinWait.SpinUntil(() => (lCount = (int)read(lMaster, lWire, (IntPtr)lWire.Length)) > 0, 2000);
                // The frame is C0 at both ends, and the inner C0 becomes DB DC. Math.Max keeps
                // ToString from getting a negative count if nothing arrived.
                Assert.Equal("C0-01-DB-DC-02-C0", BitConverter.ToString(lWire, 0, Math.Max(lCount, 0)));

                byte[] lReport = { 0xC0, 0x02, 0xA1, 0xDB, 0xDC, 0x80, 0xC0 };
                write(lMaster, lReport, (IntPtr)lReport.Length);
                // Waits until all 7 bytes are buffered, so the handler sees the whole frame in one
                // call.
                SpinWait.SpinUntil(() => lPort.BytesToRead == lReport.Length, 2000);
                // The handler is called by hand with a null sender and null arguments.
                typeof(MTSerialPCL).GetMethod("COM_DataReceived", PRIVATE).Invoke(lComDevice, new object[] { null, null });
                // The delimiters are stripped and DB DC turns back into C0, so C0 02 A1 DB DC 80
                // C0 becomes 02 A1 C0 80.
                Assert.Equal(new byte[] { 0x02, 0xA1, 0xC0, 0x80 }, lFrame);
            }
            finally
            {
                // Closing the port closes the slave descriptor; the master is closed on its own.
                lPort.Close();
                close(lMaster);
            }
        }
    }
}

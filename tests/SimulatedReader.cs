/*
 * Stands in for a reader on the far side of a UDP socket, a TCP listener or a pseudo-terminal.
 * Each factory opens the link, publishes its Port or DevicePath, and only then starts one
 * background thread. That thread polls the link, logs each received chunk through Handle and sends
 * back whatever Answer returns, until Dispose sets the stop flag. The static helpers build replies
 * and nest: AnswerUdp unwraps a UDP record, AnswerPCan unwraps the PCan frame inside it, AnswerV4
 * answers the inner frame, and each layer rewraps its reply with the endpoints swapped. The serial
 * link calls libc's pseudo-terminal functions directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using caltatra.UwpDevTools.Communication.Protocols;
using caltatra.UwpDevTools.Converter;

namespace caltatra.UwpDevTools.Tests
{
    /// <summary>
    /// A reader on the far side of a link (UDP or TCP on 127.0.0.1, or the master of a pseudo-terminal pair): every
    /// chunk that arrives goes to Answer, and what it returns is sent back.
    /// </summary>
    internal sealed class SimulatedReader : IDisposable
    {
        /// <summary>
        /// Volatile so the loop thread sees the flag set by Dispose without a lock.
        /// </summary>
        private volatile bool m_Stop;
        /// <summary>
        /// A background thread, so a test that ends without Dispose does not keep the process
        /// alive.
        /// </summary>
        private readonly Thread m_Thread;
        /// <summary>
        /// Written by the loop thread and read by tests, so every access takes its lock.
        /// </summary>
        private readonly List<byte[]> m_Received = new List<byte[]>();
        private UdpClient m_Udp;
        private TcpListener m_Tcp;
        /// <summary>
        /// -1 marks that no pseudo-terminal was opened, which Dispose checks before closing.
        /// </summary>
        private int m_Master = -1, m_Slave = -1;

        /// <summary>Gives the bytes to send back for a chunk received, or null.</summary>
        internal Func<byte[], byte[]> Answer;

        internal int Port;
        internal string DevicePath;

        internal byte[][] Received
        {
            // A copy is returned, so callers can index it without holding the lock.
            get { lock (m_Received) return m_Received.ToArray(); }
        }

        private SimulatedReader(Func<byte[], byte[]> _answer, Action _loop)
        {
            Answer = _answer;
            // Any exception from the loop ends the thread quietly instead of reaching the test.
            m_Thread = new Thread(() => { try { _loop(); } catch (Exception) { } }) { IsBackground = true };
        }

        private byte[] Handle(byte[] _chunk)
        {
            // A chunk is logged before Answer runs, so Received also holds chunks that got no
            // reply.
            lock (m_Received) m_Received.Add(_chunk);
            return Answer(_chunk);
        }

        internal static SimulatedReader Udp(Func<byte[], byte[]> _answer)
        {
            SimulatedReader reader = null;
            // The variable is declared first so the loop lambda can refer to the instance it
            // belongs to.
            reader = new SimulatedReader(_answer, () =>
            {
                while (!reader.m_Stop)
                {
                    // Polling Available with 5 ms sleeps keeps Receive from blocking, so the loop
                    // can notice m_Stop.
                    if (reader.m_Udp.Available == 0) { Thread.Sleep(5); continue; }
                    IPEndPoint from = null;
                    byte[] answer = reader.Handle(reader.m_Udp.Receive(ref from));
                    // The reply goes to the endpoint the datagram came from.
                    if (answer != null) reader.m_Udp.Send(answer, answer.Length, from);
                }
            });
            // Port 0 lets the system choose a free port, which is read back into Port.
            reader.m_Udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            reader.Port = ((IPEndPoint)reader.m_Udp.Client.LocalEndPoint).Port;
            reader.m_Thread.Start();
            return reader;
        }

        internal static SimulatedReader Tcp(Func<byte[], byte[]> _answer)
        {
            SimulatedReader reader = null;
            reader = new SimulatedReader(_answer, () =>
            {
                while (!reader.m_Stop)
                {
                    // Clients are served one at a time, each until it closes its side (a receive
                    // of 0) or the reader stops.
                    if (!reader.m_Tcp.Pending()) { Thread.Sleep(5); continue; }
                    using (Socket client = reader.m_Tcp.AcceptSocket())
                    {
                        byte[] buffer = new byte[4096];
                        while (!reader.m_Stop)
                        {
                            // The timeout is 5000 microseconds, 5 ms, so the stop flag is
                            // rechecked often.
                            if (!client.Poll(5000, SelectMode.SelectRead)) continue;
                            int count = client.Receive(buffer);
                            if (count == 0) break;
                            // Each receive is treated as one request, whatever TCP delivered in
                            // it.
                            byte[] answer = reader.Handle(buffer.Take(count).ToArray());
                            if (answer != null) client.Send(answer);
                        }
                    }
                }
            });
            reader.m_Tcp = new TcpListener(IPAddress.Loopback, 0);
            reader.m_Tcp.Start();
            reader.Port = ((IPEndPoint)reader.m_Tcp.LocalEndpoint).Port;
            reader.m_Thread.Start();
            return reader;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc")] private static extern int openpty(out int _master, out int _slave, IntPtr _name, IntPtr _termp, IntPtr _winp);
        [DllImport("libc")] private static extern int ptsname_r(int _fd, byte[] _buffer, UIntPtr _length);
        [DllImport("libc")] private static extern int poll([In, Out] PollFd[] _fds, UIntPtr _count, int _timeout);
        [DllImport("libc")] private static extern IntPtr read(int _fd, byte[] _buffer, UIntPtr _count);
        [DllImport("libc")] private static extern IntPtr write(int _fd, byte[] _buffer, UIntPtr _count);
        [DllImport("libc")] private static extern int close(int _fd);

        /// <summary>A pseudo-terminal pair; DevicePath is the serial device the library opens.</summary>
        internal static SimulatedReader Serial(Func<byte[], byte[]> _answer)
        {
            SimulatedReader reader = null;
            reader = new SimulatedReader(_answer, () =>
            {
                byte[] buffer = new byte[4096];
                while (!reader.m_Stop)
                {
                    // Events value 1 is POLLIN, readable data.
                    var fds = new[] { new PollFd { fd = reader.m_Master, events = 1 } };
                    if (poll(fds, (UIntPtr)1, 5) <= 0) continue;
                    long count = (long)read(reader.m_Master, buffer, (UIntPtr)buffer.Length);
                    // On an error or empty read the loop waits 5 ms before polling again.
                    if (count <= 0) { Thread.Sleep(5); continue; }
                    byte[] answer = reader.Handle(buffer.Take((int)count).ToArray());
                    if (answer != null) reader.Send(answer);
                }
            });
            // The slave end stays open until Dispose, while the library opens it again by
            // DevicePath.
            if (openpty(out reader.m_Master, out reader.m_Slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
                throw new InvalidOperationException("openpty failed");
            byte[] name = new byte[256];
            ptsname_r(reader.m_Master, name, (UIntPtr)name.Length);
            // The name ends at its first NUL byte.
            reader.DevicePath = Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0));
            reader.m_Thread.Start();
            return reader;
        }

        /// <summary>Sends bytes unasked (serial link only).</summary>
        internal void Send(byte[] _bytes)
        {
            // Bytes written to the master appear as input on the slave device that the port under
            // test reads.
            write(m_Master, _bytes, (UIntPtr)_bytes.Length);
        }

        public void Dispose()
        {
            m_Stop = true;
            // Waits up to two seconds for the loop to see the flag before the links are closed
            // under it.
            m_Thread.Join(2000);
            m_Udp?.Dispose();
            m_Tcp?.Stop();
            if (m_Master >= 0) { close(m_Master); close(m_Slave); }
        }

        // ---- reader answers ----

        /// <summary>A v4 answer frame: 02 44, length, status, data, CRC16.</summary>
        internal static byte[] V4Answer(byte _status, params byte[] _data)
        {
            // The length counts status, data and CRC, so the eight ReaderData bytes give 0x0B.
            var frame = new List<byte> { 0x02, 0x44, 0x00, (byte)(_data.Length + 3), _status };
            frame.AddRange(_data);
            return Checksum.GetCRC16(frame.ToArray(), true);
        }

        /// <summary>An iID3000 answer frame: 01, status, length, data, CRC16.</summary>
        internal static byte[] Std3000Answer(params byte[] _data)
        {
            // The status is always 0x00 and the length counts only data: ReaderData gives 01 00 08
            // and a 13-byte frame.
            return Checksum.GetCRC16(new byte[] { 0x01, 0x00, (byte)_data.Length }.Concat(_data).ToArray(), true);
        }

        /// <summary>Reader data of ID 12345: three ID bytes, HW, FW, and the flag for a three-byte ID.</summary>
        internal static readonly byte[] ReaderData = { 0x39, 0x30, 0x00, 0x10, 0x01, 0x20, 0x02, 0x80 };

        /// <summary>GetHWInfo data: one ASIC, frequency byte 0x04 (868 MHz).</summary>
        internal static readonly byte[] HwInfoData = { 0, 0, 0, 0, 0, 0, 0, 0, 1, 3, 0, 0x04, 0, 0 };

        /// <summary>Answers a v4 reader ID request and a GetHWInfo request.</summary>
        internal static byte[] AnswerV4(byte[] _request)
        {
            // Six bytes cover the 02 44 header, two length bytes and the two request bytes read at
            // offsets 4 and 5.
            if (_request.Length < 6 || _request[0] != 0x02 || _request[1] != 0x44) return null;
            if (_request[4] == 0x10 && _request[5] == 0x10) return V4Answer(0x00, ReaderData);
            if (_request[4] == 0x10 && _request[5] == 0x28) return V4Answer(0x00, HwInfoData);
            return null;
        }

        /// <summary>A PCan frame answered from the address it was sent to.</summary>
        internal static byte[] AnswerPCan(byte[] _frame, Func<byte[], byte[]> _inner)
        {
            byte[] answer = _inner(ProtocolCheckPCan.GetCommandBytes(_frame));
            // The reply goes out from the address the frame was sent to and back to its sender.
            return answer == null ? null : ProtocolCommands.getPCanCommand(ProtocolCheckPCan.GetSenderAddr(_frame), ProtocolCheckPCan.GetDestinationAddr(_frame), answer);
        }

        /// <summary>A UDP record answered from the endpoint it was sent to.</summary>
        internal static byte[] AnswerUdp(byte[] _record, Func<byte[], byte[]> _inner)
        {
            string[] fields = ASCII.FromByteArray(_record).Split(';');
            byte[] answer = AnswerPCan(ProtocolCheckUdp.GetPCanCommandBytes(_record), _inner);
            // Destination and source IPs and ports are swapped, and the command name is kept.
            return answer == null ? null : ProtocolCommands.getUdpCommand(fields[1], fields[0], fields[3], fields[2], fields[4], answer);
        }
    }
}

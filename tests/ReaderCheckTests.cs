/*
 * Runs ReaderChecker searches against SimulatedReader links over UDP, TCP, pseudo-terminal serial,
 * a serial PCan bridge and a Bluetooth name mapped to TCP. It also drives PortControl,
 * UwpBluetoothPort and UwpSerialPort directly. A search starts with a StartChecking call that
 * returns at once and reports later through the ResultChanged and StatusChanged events. Check
 * subscribes, starts, waits and unsubscribes, so one checker can run several searches in a row.
 * The UWP_BLUETOOTH_DEVICES and UWP_SERIAL_DEVICES environment variables supply the device lists
 * and are cleared again afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using caltatra.UwpDevTools.Communication;
using caltatra.UwpDevTools.Communication.Protocols;
using caltatra.UwpDevTools.Communication.ReaderCheck;
using caltatra.UwpDevTools.Communication.ReaderCheck.Parameters;
using caltatra.UwpDevTools.Communication.SerialPort;
using caltatra.UwpDevTools.Communication.USB;
using Xunit;

namespace caltatra.UwpDevTools.Tests
{
    public class ReaderCheckTests
    {
        /// <summary>
        /// Bus address of the simulated reader. The bridge test shows it becomes the destination of
        /// the first PCan frame sent.
        /// </summary>
        private const uint READER = 0x0110FF00;

        /// <summary>Runs a check and gives its result, with the statuses it raised.</summary>
        private static ResultInfo Check(ReaderChecker _checker, Func<ReaderChecker, bool> _start, List<StatusEventArgs> _statuses = null)
        {
            ResultInfo result = null;
            // Handlers sit in locals so the very same delegates can be removed afterwards, leaving
            // the checker clean for the next search.
            ReaderChecker.ResultChangedEventHandler onResult = r => result = r;
            // The list is locked because the handler may run on another thread while the test
            // reads the list.
            ReaderChecker.StatusEventHandler onStatus = s => { if (_statuses != null) lock (_statuses) _statuses.Add(s); };
            _checker.ResultChanged += onResult;
            _checker.StatusChanged += onStatus;
            // A true return only means the search started; its result arrives later through the
            // event.
            Assert.True(_start(_checker));
            // If the wait times out, result stays null and the caller's NotNull assertion fails.
            TestSetup.WaitFor(() => result != null);
            _checker.ResultChanged -= onResult;
            _checker.StatusChanged -= onStatus;
            return result;
        }

        private static byte[] Answer3000(byte[] _request)
        {
            // Only requests beginning 01 F6 get the iID3000 answer carrying ReaderData. Anything
            // else gets silence.
            return _request.Length >= 2 && _request[0] == 0x01 && _request[1] == 0xF6 ? SimulatedReader.Std3000Answer(SimulatedReader.ReaderData) : null;
        }

        [Fact]
        public void V4ReaderIsFoundOverUdpAndTcp()
        {
            var checker = new ReaderChecker();
            using (var reader = SimulatedReader.Udp(r => SimulatedReader.AnswerUdp(r, SimulatedReader.AnswerV4)))
            {
                // AUTO over UDP asks for 13.56 MHz but gets 868 MHz back, taken from the frequency
                // byte in HwInfoData. The TCP search below, with PROTOCOL_3_1, keeps the requested
                // frequency.
                ResultInfo result = Check(checker, c => c.StartCheckingUDP(ProtocolCheck.AUTO, Constants.wFREQU_1356, TestSetup.FreeUdpPort(), new IPEndPoint(IPAddress.Loopback, reader.Port), READER));
                Assert.NotNull(result);
                Assert.Equal(12345, result.ReaderID);
                Assert.Equal(Constants.PROT_V4, result.Protocol);
                Assert.Equal(Constants.wFREQU_868, result.Frequency);
                Assert.Equal(SimulatedReader.HwInfoData, result.GetHWInfoAnswerBytes);
            }
            using (var reader = SimulatedReader.Tcp(r => SimulatedReader.AnswerUdp(r, SimulatedReader.AnswerV4)))
            {
                // The same checker is reused, so a finished search leaves it ready to start
                // another.
                ResultInfo result = Check(checker, c => c.StartCheckingTCP(ProtocolCheck.PROTOCOL_3_1, Constants.wFREQU_1356, new IPEndPoint(IPAddress.Loopback, reader.Port), READER));
                Assert.NotNull(result);
                Assert.Equal(12345, result.ReaderID);
                Assert.Equal(Constants.PROT_V4, result.Protocol);
                Assert.Equal(Constants.wFREQU_1356, result.Frequency);
                Assert.Equal(SimulatedReader.HwInfoData, result.GetHWInfoAnswerBytes);
            }
            checker.Dispose();
        }

        [Fact]
        public void SerialReaderIsFoundInAutoModeAndOverBluetoothSerial()
        {
            var checker = new ReaderChecker();
            using (var reader = SimulatedReader.Serial(Answer3000))
            {
                var statuses = new List<StatusEventArgs>();
                // AUTO finds an iID3000 reader on the pseudo-terminal and reports 57600 baud and
                // an RS232 port type. The asked-for 125 kHz comes back as the frequency.
                ResultInfo result = Check(checker, c => c.StartCheckingSER(ProtocolCheck.AUTO, Constants.wFREQU_125k, reader.DevicePath, false), statuses);
                Assert.NotNull(result);
                Assert.Equal(12345, result.ReaderID);
                Assert.Equal(Constants.PROT_3000, result.Protocol);
                Assert.Equal(Constants.wFREQU_125k, result.Frequency);
                Assert.Equal(57600u, result.Baudrate);
                Assert.Equal(Constants.wPT_RS232, result.PortType);
                // AUTO asks in v4 first, which this reader leaves unanswered
                Assert.Equal(0x02, reader.Received[0][0]);
                Assert.Contains(statuses, s => s.Status == CheckStatus.NO_ANSWER);
                Assert.True(checker.NoAnswerCounter > 0);

                // Requests ending in 0x33 are answered with that byte placed in front of the
                // frame. With the Bluetooth flag set, the checker still reads the ID, and the
                // result is typed as Bluetooth.
                reader.Answer = r => r.Last() == 0x33 ? new byte[] { 0x33 }.Concat(Answer3000(r)).ToArray() : null;
                result = Check(checker, c => c.StartCheckingSER(ProtocolCheck.PROTOCOL_2_2, Constants.wFREQU_1356, reader.DevicePath, true));
                Assert.NotNull(result);
                Assert.Equal(12345, result.ReaderID);
                Assert.Equal(Constants.wPT_BLUETOOTH, result.PortType);

                // after a cancelled search the next one sends its request at once
                reader.Answer = r => null;
                int sent = reader.Received.Length;
                Assert.True(checker.StartCheckingSER(ProtocolCheck.AUTO, Constants.wFREQU_1356, reader.DevicePath, false));
                Assert.True(TestSetup.WaitFor(() => reader.Received.Length > sent));
                checker.Cancel();
                // The second's pause gives the cancelled search time to stop before the next one
                // opens the same device.
                System.Threading.Thread.Sleep(1000);
                reader.Answer = Answer3000;
                statuses.Clear();
                Assert.NotNull(Check(checker, c => c.StartCheckingSER(ProtocolCheck.PROTOCOL_2_2, Constants.wFREQU_1356, reader.DevicePath, false), statuses));
                Assert.DoesNotContain(statuses, s => s.Status == CheckStatus.NO_ANSWER);
                // The counter starts from zero for each search, so the earlier unanswered requests
                // do not carry over.
                Assert.Equal(0, checker.NoAnswerCounter);

                // a 2.1 answer with one more byte behind it
                reader.Answer = r => r[1] == 0x99 ? Checksum.GetMOD256(new byte[] { 0x01, 0x00, 0x09 }.Concat(SimulatedReader.ReaderData).Concat(new byte[] { 0x00 }).ToArray(), true).Concat(new byte[] { 0x0D }).ToArray() : null;
                // The 2.1 request is matched by 0x99 at byte 1. Its answer has MOD256 framing with
                // length 9, the eight ReaderData bytes plus one zero, and a trailing 0x0D that the
                // checker has to ignore.
                result = Check(checker, c => c.StartCheckingSER(ProtocolCheck.PROTOCOL_2_1, Constants.wFREQU_1356, reader.DevicePath, false));
                // result?. makes a missing result fail this assertion instead of throwing.
                Assert.Equal(12345, result?.ReaderID);
                Assert.Equal(Constants.PROT_2000, result.Protocol);
            }
            checker.Dispose();
        }

        [Fact]
        public void ReaderBehindTheCanBridgeIsFoundPastTheEcho()
        {
            var checker = new ReaderChecker();
            // The bridge echoes every frame before adding the PCan answer, so the checker must
            // skip its own echo. Frames it cannot answer get the echo alone.
            using (var bridge = SimulatedReader.Serial(f => f.Concat(SimulatedReader.AnswerPCan(f, SimulatedReader.AnswerV4) ?? new byte[0]).ToArray()))
            {
                ResultInfo result = Check(checker, c => c.StartCheckingPCan(ProtocolCheck.PROTOCOL_3_1, Constants.wFREQU_1356, bridge.DevicePath, READER));
                Assert.NotNull(result);
                Assert.Equal(12345, result.ReaderID);
                Assert.Equal(Constants.PROT_V4, result.Protocol);
                Assert.Equal(SimulatedReader.HwInfoData, result.GetHWInfoAnswerBytes);
                Assert.Equal(READER, ProtocolCheckPCan.GetDestinationAddr(bridge.Received[0]));
            }
            checker.Dispose();
        }

        [Fact]
        public void SilentReaderAndUnopenablePortAreReported()
        {
            var checker = new ReaderChecker();
            var statuses = new List<StatusEventArgs>();
            checker.StatusChanged += s => { lock (statuses) statuses.Add(s); };
            using (var reader = SimulatedReader.Udp(r => null))
            {
                // The silent reader never answers, so the search keeps going until it is
                // cancelled.
                Assert.True(checker.StartCheckingUDP(ProtocolCheck.PROTOCOL_3_1, Constants.wFREQU_1356, TestSetup.FreeUdpPort(), new IPEndPoint(IPAddress.Loopback, reader.Port), READER));
                Assert.True(TestSetup.WaitFor(() => checker.NoAnswerCounter > 0));
                checker.Cancel();
                Assert.True(TestSetup.WaitFor(() => { lock (statuses) return statuses.Any(s => s.Status == CheckStatus.NO_ANSWER); }));
                Assert.NotEmpty(reader.Received);
            }
            lock (statuses) statuses.Clear();
            // Start still returns true for a device that cannot be opened. The failure arrives
            // later as a FAILED status whose text is checked below.
            Assert.True(checker.StartCheckingSER(ProtocolCheck.AUTO, Constants.wFREQU_1356, "/dev/no-such-tty", false));
            Assert.True(TestSetup.WaitFor(() => { lock (statuses) return statuses.Any(s => s.Status == CheckStatus.FAILED); }));
            lock (statuses) Assert.Equal("Status: FAILED -> Could not open port!", statuses.Last().ToString());
            checker.Dispose();
        }

        [Fact]
        public void PortControlSendsAndReceivesOverUdpAndBluetooth()
        {
            // The reader answers each datagram with its bytes reversed.
            using (var reader = SimulatedReader.Udp(r => r.Reverse().ToArray()))
            {
                var port = new PortControl(new ReaderConnectionSettings { IsUdpReader = true, LocalPort = TestSetup.FreeUdpPort(), RemoteIpAddr = "127.0.0.1", RemotePort = reader.Port });
                Assert.True(port.OpenPort());
                Assert.True(port.SendData(new byte[] { 1, 2, 3 }));
                Assert.True(TestSetup.WaitFor(() => port.BytesToRead > 0));
                Assert.Equal(new byte[] { 3, 2, 1 }, port.ReceiveData());
                Assert.True(port.SendData(new byte[] { 4, 5 }));
                Assert.True(TestSetup.WaitFor(() => port.BytesToRead > 0));
                // Asking for three bytes when only two are waiting gives null and consumes
                // nothing, since the next call still gets both.
                Assert.Null(port.ReceiveData(3, out int read));
                Assert.Equal(new byte[] { 5, 4 }, port.ReceiveData(2, out read));
                Assert.Equal(2, read);
                port.ClosePort();
                Assert.False(port.IsOpen);
                // A closed port refuses to send instead of throwing.
                Assert.False(port.SendData(new byte[] { 1 }));
            }

            // The Bluetooth request carries one byte more than Answer3000 checks, so that last
            // byte is dropped before the check.
            using (var reader = SimulatedReader.Tcp(r => Answer3000(r.Take(r.Length - 1).ToArray())))
            {
                // Names map to host:port pairs separated by semicolons, and GetBtDeviceNamesSync
                // keeps their order.
                Environment.SetEnvironmentVariable("UWP_BLUETOOTH_DEVICES", "Other=127.0.0.1:1;BT Reader=127.0.0.1:" + reader.Port);
                Assert.Equal(new[] { "Other", "BT Reader" }, UwpBluetoothPort.GetBtDeviceNamesSync());
                var port = new PortControl(new ReaderConnectionSettings { PortType = 2, PortPrefix = "BT Reader", PortNumber = -1 });
                Assert.True(port.OpenPort());
                Assert.True(port.SendData(Communication.Protocols.iID3000Pro.CMDs.Reader_ReadReaderID(true)));
                // Thirteen bytes are the full answer: three header bytes, eight ReaderData bytes
                // and two CRC bytes.
                Assert.True(TestSetup.WaitFor(() => port.BytesToRead >= 13));
                Assert.True(port.ReceiveByte(out byte first));
                Assert.Equal(0x01, first);
                // After ReceiveByte takes the leading 0x01, ReceiveData returns the remaining
                // twelve.
                Assert.Equal(SimulatedReader.Std3000Answer(SimulatedReader.ReaderData).Skip(1), port.ReceiveData());
                port.ClosePort();
                Assert.False(port.IsOpen);

                // reopened, the port receives like a fresh one
                Assert.True(port.OpenPort());
                Assert.True(port.SendData(Communication.Protocols.iID3000Pro.CMDs.Reader_ReadReaderID(true)));
                Assert.True(TestSetup.WaitFor(() => port.BytesToRead >= 13));
                // The full thirteen bytes arrive again, so nothing from the earlier session
                // remains buffered.
                Assert.Equal(SimulatedReader.Std3000Answer(SimulatedReader.ReaderData), port.ReceiveData());
                port.ClosePort();
                // reopened under another name, the port opens that device
                Assert.False(port.OpenPort("Other", 115200));
                Environment.SetEnvironmentVariable("UWP_BLUETOOTH_DEVICES", null);
            }
        }

        [Fact]
        public void SerialPortReadsAllOrNothing()
        {
            using (var reader = SimulatedReader.Serial(r => null))
            {
                Environment.SetEnvironmentVariable("UWP_SERIAL_DEVICES", reader.DevicePath);
                // With the variable set to one device, that path is the default device ID.
                Assert.Equal(reader.DevicePath, UwpSerialPort.GetDefaultDeviceIdSync());
                Environment.SetEnvironmentVariable("UWP_SERIAL_DEVICES", null);
                var port = new UwpSerialPort { PortName = reader.DevicePath };
                port.Open();
                // a raw byte stream: line ends and control bytes pass unchanged
                reader.Send(new byte[] { 1, 0x0A, 0x0D, 0x03, 0x7F, 6, 7 });
                Assert.True(TestSetup.WaitFor(() => port.BytesToRead == 7));
                byte[] buffer = new byte[10];
                Assert.Equal(0, port.Read(buffer, 0, 10));
                Assert.Equal(7, port.BytesToRead);
                Assert.Equal(7, port.Read(buffer, 0, 7));
                Assert.Equal(new byte[] { 1, 0x0A, 0x0D, 0x03, 0x7F, 6, 7 }, buffer.Take(7));
                // Offset 1 and count 2 send only 8 and 7.
                port.Write(new byte[] { 9, 8, 7, 6 }, 1, 2);
                Assert.True(TestSetup.WaitFor(() => reader.Received.Length == 1));
                Assert.Equal(new byte[] { 8, 7 }, reader.Received[0]);
                port.Close();
                Assert.False(port.IsOpen);
            }
        }
    }
}

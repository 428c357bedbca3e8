/*
 * Integration tests that run the host code on this machine. They use loopback UDP sockets for the
 * UDP logger and listener, GPIO pins read back for the lights and I/O lines, and a simulated
 * serial reader for the port control. They also cover host, memory and manifest information, AES
 * and RSA, the text box logger, and the process logger that fans results out to screen, UDP and
 * light. Timing-dependent steps poll with TestSetup.WaitFor, and each UDP read waits at most ten
 * seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using caltatra.UwpDevTools.Communication.PCanBusControl;
using caltatra.UwpDevTools.Converter;
using caltatra.UwpDevTools.DataStructures;
using caltatra.UwpDevTools.HostControl;
using caltatra.UwpDevTools.HostControl.Settings;
using caltatra.UwpDevTools.HostControl.Visualization;
using caltatra.UwpDevTools.Logging;
using Windows.Devices.Gpio;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace caltatra.UwpDevTools.Tests
{
    public class HostTests
    {
        private static GpioPin Pin(int _number)
        {
            // Opens the pin through the default controller, so the test reads and writes the same
            // pin numbers the code under test uses.
            return GpioController.GetDefault().OpenPin(_number);
        }

        internal static MssUdpMessage Receive(UdpClient _client)
        {
            var received = _client.ReceiveAsync();
            // Fails the test if no datagram arrives within ten seconds. Otherwise the bytes are
            // read as ASCII and parsed as an MSS packet.
            Assert.True(received.Wait(TimeSpan.FromSeconds(10)), "nothing received");
            return MssUdpMessage.FromPacketString(ASCII.FromByteArray(received.Result.Buffer));
        }

        [Fact]
        public void UdpLoggerSendsMssPacketsToTheEnabledHosts()
        {
            // Port 0 lets the system pick a free port, which is read back on the next line.
            using (var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int port = ((IPEndPoint)receiver.Client.LocalEndPoint).Port;
                var settings = new UdpLoggingSettings { Enabled = true, LocalPort = TestSetup.FreeUdpPort(), ThreadIdleTime_ms = 20 };
                // The disabled host sits on port + 1, where nothing listens. Only the enabled one
                // should get packets, and Receive reads from it alone.
                settings.RemoteHostList = new List<Logging.UdpLogger.RemoteHostToSend>
                {
                    new Logging.UdpLogger.RemoteHostToSend { Enabled = false, Address = "127.0.0.1", Port = port + 1 },
                    new Logging.UdpLogger.RemoteHostToSend { Enabled = true, Address = "127.0.0.1", Port = port }
                };
                var logger = new HostControl.UdpLogger(settings, true);
                logger.AddMssString("SCAN", "00001A00,1/A~ID1");
                logger.SetGeneralInfo(0x01100100, new GeneralProgramInformation("caltatra", "tests", "1.0", DateTime.Now, "today"));

                MssUdpMessage message = Receive(receiver);
                Assert.Equal("SCAN", message.CmdStr);
                Assert.Equal("00001A00,1/A~ID1", message.UDP_DataStr);
                // Packets are expected to leave from the logger's own LocalPort on loopback.
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, settings.LocalPort), message.Sender);
                Assert.Equal(port, message.ReceiverPort);
                Assert.Equal("SYS: SW Name", Receive(receiver).CmdStr);
                // The test expects the second system message to carry the address as eight hex
                // digits, a comma, then the version.
                Assert.Equal("01100100,1.0", Receive(receiver).UDP_DataStr);
                // loggers made meanwhile leave this one's locks alone
                StorageTests.AddWhileOthersAreMade(100000, () => new Logging.UdpLogger(), () => logger.AddMssString("SCAN", "x"));
                logger.Dispose();
                var queued = new DateTime(2020, 1, 2, 10, 0, 0);
                // Builds a packet with a fixed timestamp and checks the time survives
                // ToPacketString and FromPacketString.
                Assert.Equal(queued, MssUdpMessage.FromPacketString(new MssUdpMessage("127.0.0.1", "127.0.0.1", 1, 2, "SCAN", "x", queued).ToPacketString()).Timestamp);
            }
        }

        [Fact]
        public void UdpListenerAnswersSystemCommandsAndHandsOnTheRest()
        {
            var settings = new UdpListenerSettings { Enabled = true, LocalPort = TestSetup.FreeUdpPort(), ThreadIdleTime_ms = 20 };
            // 0x01100100 is the address the listener puts in front of its own answers.
            var listener = new UdpListener(settings, 0x01100100);
            // The handler returns command and data pairs; here two answers are expected to go back
            // in order.
            listener.MssUdpMessageReceived += (_cmd, _data) => new[] { _cmd + " ANSWER", _data + "!", "SECOND", "2" };
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var listenerEndPoint = new IPEndPoint(IPAddress.Loopback, settings.LocalPort);
                var local = (IPEndPoint)client.Client.LocalEndPoint;
                Func<string, string, byte[]> packet = (_cmd, _data) => ASCII.ToByteArray(new MssUdpMessage(listenerEndPoint.Address, local.Address, local.Port, listenerEndPoint.Port, _cmd, _data, DateTime.Now).ToPacketString());
                // Waits until the system lists a UDP listener on the port. A datagram sent before
                // the socket is bound would be lost.
                Assert.True(TestSetup.WaitFor(() => System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(_e => _e.Port == settings.LocalPort)));

                // System commands are expected to be answered by the listener itself, without the
                // event handler.
                client.Send(packet("SYS OS", ""), packet("SYS OS", "").Length, listenerEndPoint);
                MssUdpMessage os = Receive(client);
                Assert.Equal("SYS: OS Version", os.CmdStr);
                Assert.Equal("01100100," + new GeneralProgramInformation().OS_Version, os.UDP_DataStr);

                client.Send(packet("SYS HOST MEMORY", ""), packet("SYS HOST MEMORY", "").Length, listenerEndPoint);
                Assert.StartsWith("01100100,Program Memory available: YES.", Receive(client).UDP_DataStr);

                byte[] busInfo = packet("GET_BUS_INFO", "ABC");
                client.Send(busInfo, busInfo.Length, listenerEndPoint);
                MssUdpMessage first = Receive(client);
                Assert.Equal("GET_BUS_INFO ANSWER", first.CmdStr);
                Assert.Equal("ABC!", first.UDP_DataStr);
                // Answers are sent from the listener's own port.
                Assert.Equal(settings.LocalPort, first.SenderPort);
                Assert.Equal("SECOND", Receive(client).CmdStr);
            }
            listener.Dispose();
            // After Dispose the port must leave the listener table.
            Assert.True(TestSetup.WaitFor(() => !System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(_e => _e.Port == settings.LocalPort)));
        }

        [Fact]
        public void LightsEndInTheStateTheirQueuedOperationsLeave()
        {
            GpioPin green = Pin(27);
            LEDControl.TurnLEDon(LEDControl.LEDs.LEDGreen);
            // LED operations complete asynchronously, so the pin is polled rather than read at
            // once.
            Assert.True(TestSetup.WaitFor(() => green.Read() == GpioPinValue.High));
            LEDControl.TurnLEDoff(LEDControl.LEDs.LEDGreen, TimeSpan.FromMilliseconds(100));
            Assert.True(TestSetup.WaitFor(() => green.Read() == GpioPinValue.Low));
            LEDControl.ToggleLED(LEDControl.LEDs.LEDGreen);
            Assert.True(TestSetup.WaitFor(() => green.Read() == GpioPinValue.High));

            var edges = new List<GpioPinEdge>();
            // The handler may run on another thread than the one polling, hence the lock around
            // the list.
            Pin(24).ValueChanged += (_pin, _args) => { lock (edges) edges.Add(_args.Edge); };
            LEDControl.BlinkLED(LEDControl.LEDs.LEDRed, TimeSpan.FromMilliseconds(50));
            Assert.True(TestSetup.WaitFor(() => { lock (edges) return edges.Count == 2; }));
            // A blink is expected to give exactly one rising and one falling edge.
            Assert.Equal(new[] { GpioPinEdge.RisingEdge, GpioPinEdge.FallingEdge }, edges.ToArray());

            // six queued operations, the last four of them toggles: the light ends as running
            // all six leaves it
            LEDControl.TurnLEDoff(LEDControl.LEDs.LEDGreen);
            Assert.True(TestSetup.WaitFor(() => green.Read() == GpioPinValue.Low));
            LEDControl.TurnLEDon(LEDControl.LEDs.LEDGreen);
            // From High, five toggles is an odd count and ends Low.
            for (int i = 0; i < 5; i++)
                LEDControl.ToggleLED(LEDControl.LEDs.LEDGreen);
            // A fixed wait rather than WaitFor, since the pin passes through the expected value
            // before the queue has drained.
            System.Threading.Thread.Sleep(500);
            Assert.Equal(GpioPinValue.Low, green.Read());
            LEDControl.BlinkLED(LEDControl.LEDs.LEDGreen, TimeSpan.FromMilliseconds(50));
            // The blink ends off, so the five toggles end High.
            for (int i = 0; i < 5; i++)
                LEDControl.ToggleLED(LEDControl.LEDs.LEDGreen);
            System.Threading.Thread.Sleep(500);
            Assert.Equal(GpioPinValue.High, green.Read());
        }

        [Fact]
        public void OutputsAreInvertedOnThePinsAndInputsRaiseEvents()
        {
            Assert.True(IOControl.Initialize());
            IOControl.SetOut1(GpioPinValue.High);
            // Outputs are inverted at the pin: a logical High reads Low on pin 6, while GetOut1
            // reports the logical value.
            Assert.Equal(GpioPinValue.Low, Pin(6).Read());
            Assert.Equal(GpioPinValue.High, IOControl.GetOut1());
            IOControl.SetOut2(GpioPinValue.Low);
            Assert.Equal(GpioPinValue.High, Pin(12).Read());
            Assert.Equal(GpioPinValue.Low, Pin(13).Read());

            GpioPinEdge? edge = null;
            IOControl.Input2Changed += (_sender, _edge) => edge = _edge;
            Pin(18).Write(GpioPinValue.High);
            // Checked with no wait, so the test expects the event to be raised during the Write
            // call.
            Assert.Equal(GpioPinEdge.RisingEdge, edge);
            Assert.Equal(GpioPinValue.High, IOControl.GetIn2());
            IOControl.Dispose();
            // After Dispose, pin 6 is back at High, the inverted level of an output that is off.
            Assert.Equal(GpioPinValue.High, Pin(6).Read());

            // re-initialised: each edge raises its event once
            Assert.True(IOControl.Initialize());
            int raised = 0;
            IOControl.Input2Changed += (_sender, _edge) => raised++;
            Pin(18).Write(GpioPinValue.Low);
            // The handler from the first round is still attached. The count of one shows that
            // Initialize does not make a second pin registration raise the event twice.
            Assert.Equal(1, raised);
            IOControl.Dispose();
        }

        [Fact]
        public void Hostv2PortsDriveTheDtrAndSupplyLines()
        {
            // The simulated reader never answers; only the port's pin handling is checked.
            using (var reader = SimulatedReader.Serial(r => null))
            {
                // Set High first so the test can see the port pull it Low.
                Pin(13).Write(GpioPinValue.High);
                var settings = new Communication.ReaderConnectionSettings { IsPCanReader = true, PortPrefix = reader.DevicePath, PortNumber = -1 };
                var pcan = new Communication.SerialPort.PortControl(settings, true);
                Assert.True(pcan.OpenPort());
                Assert.Equal(GpioPinValue.Low, Pin(13).Read());
                // For a PCAN reader, opening is expected to drive both pin 13 and pin 4 Low, and
                // closing to raise pin 4 again.
                Assert.Equal(GpioPinValue.Low, Pin(4).Read());
                pcan.ClosePort();
                Assert.Equal(GpioPinValue.High, Pin(4).Read());

                Pin(13).Write(GpioPinValue.High);
                settings.IsPCanReader = false;
                var serial = new Communication.SerialPort.PortControl(settings, true);
                Assert.True(serial.OpenPort());
                Assert.Equal(GpioPinValue.Low, Pin(4).Read());
                // For a plain serial reader only pin 4 is driven; pin 13 stays High.
                Assert.Equal(GpioPinValue.High, Pin(13).Read());
                serial.ClosePort();
                Assert.Equal(GpioPinValue.High, Pin(4).Read());
            }
        }

        [Fact]
        public void HostInformationComesFromThisMachine()
        {
            Assert.Equal(IPAddress.Loopback, IPTools.GetLocalAddress());
            Assert.Equal(IPAddress.Parse("127.0.0.2"), IPTools.GetRemoteIPAddress("127.0.0.2"));
            // A host name is not an IPv4 address, even one that resolves to loopback.
            Assert.False(IPTools.IsIPv4Address("localhost"));
            Assert.Equal(Dns.GetHostName(), HostInfo.GetHostName());
            Assert.InRange(MemoryStatus.MemoryUsedPercentaje, 0, 99);
            Assert.True(MemoryStatus.IsMemoryAvailable);
            System.Version os = Environment.OSVersion.Version;
            Assert.StartsWith(os.Major + "." + os.Minor + ".", new GeneralProgramInformation().OS_Version);

            // The manifest is written beside the test binaries, where the manifest tools are
            // expected to read it.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AppxManifest.xml"),
                "<Package xmlns='http://schemas.microsoft.com/appx/manifest/foundation/windows10' xmlns:uap='http://schemas.microsoft.com/appx/manifest/uap/windows10'>" +
                "<Applications><uap:FileTypeAssociation><uap:SupportedFileTypes><uap:FileType>.xml</uap:FileType></uap:SupportedFileTypes></uap:FileTypeAssociation></Applications>" +
                "<Capabilities><Capability Name='internetClient'/><uap:Capability Name='removableStorage'/><DeviceCapability Name='serialcommunication'/></Capabilities></Package>");
            // Capabilities from all three element kinds are expected in document order.
            // documentsLibrary is absent, so Capability_StorageDocumentsDefined is false.
            Assert.Equal(new[] { "internetClient", "removableStorage", "serialcommunication" }, UwpManifestTools.GetCapabilities());
            Assert.True(UwpManifestTools.Capability_SerialCommunicationDefined);
            Assert.False(UwpManifestTools.Capability_StorageDocumentsDefined);
            Assert.Equal(new[] { ".xml" }, UwpManifestTools.GetFileTypeAssociations());
        }

        /// <summary>DER: a tag, its length and the content.</summary>
        private static byte[] Der(byte _tag, params byte[][] _content)
        {
            byte[] content = _content.SelectMany(c => c).ToArray();
            // Short form for content below 128 bytes; otherwise 0x82 and two length bytes. A
            // 128-byte modulus with its added zero is 129 bytes, written 0x82 0x00 0x81.
            var length = content.Length < 0x80 ? new[] { (byte)content.Length } : new byte[] { 0x82, (byte)(content.Length >> 8), (byte)content.Length };
            return new[] { _tag }.Concat(length).Concat(content).ToArray();
        }

        private static byte[] DerInteger(byte[] _value)
        {
            // A leading zero keeps an integer whose top bit is set from reading as negative.
            return Der(0x02, _value[0] >= 0x80 ? new byte[] { 0 }.Concat(_value).ToArray() : _value);
        }

        [Fact]
        public void AesAndRsaEncryptAndDecrypt()
        {
            byte[] key = Enumerable.Range(0, 16).Select(i => (byte)i).ToArray();
            byte[] plain = HEXString.ToByteArray("00112233445566778899AABBCCDDEEFF");
            // ECB ignores the IV, so the zero IV has no effect on the result.
            byte[] cipher = Cryptography.AES.Encr128ECB(plain, key, new byte[16]);
            Assert.Equal("69C4E0D86A7B0430D8CDB78070B4C55A", HEXString.FromByteArray(cipher));
            Assert.Equal(plain, Cryptography.AES.Decr128ECB(cipher, key, new byte[16]));
            // Fifteen bytes is not a whole block, and the test expects null.
            Assert.Null(Cryptography.AES.Encr128ECB(new byte[15], key, new byte[16]));

            RSAParameters p;
            using (var rsa = new RSACryptoServiceProvider(1024))
                p = rsa.ExportParameters(true);
            // An X.509 public key: a sequence holding an algorithm identifier (object identifier
            // and NULL) and a bit string with zero unused bits that wraps the modulus and
            // exponent.
            byte[] publicKey = Der(0x30, Der(0x30, Der(0x06, new byte[] { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 }), new byte[] { 0x05, 0x00 }),
                Der(0x03, new byte[] { 0 }, Der(0x30, DerInteger(p.Modulus), DerInteger(p.Exponent))));
            // A PKCS#1 private key: version 0, then n, e, d, p, q, dp, dq and the CRT coefficient,
            // in that order.
            byte[] keyPair = Der(0x30, DerInteger(new byte[] { 0 }), DerInteger(p.Modulus), DerInteger(p.Exponent), DerInteger(p.D),
                DerInteger(p.P), DerInteger(p.Q), DerInteger(p.DP), DerInteger(p.DQ), DerInteger(p.InverseQ));
            byte[] message = ASCII.ToByteArray("reader key");
            byte[] encrypted = Cryptography.RSA.Encrypt_WithPublic(message, publicKey, new byte[0]);
            // A 1024-bit key always gives 128 bytes of ciphertext.
            Assert.Equal(128, encrypted.Length);
            // The key pair is passed as an IBuffer, the type this RSA API takes.
            var blob = System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.AsBuffer(keyPair);
            Assert.Equal(message, Cryptography.RSA.Decrypt_WithKeyPair(encrypted, blob, new byte[0]));
            Assert.Equal(message, Cryptography.RSA.Decrypt_WithKeyPair(Cryptography.RSA.Encrypt_WithKeyPair(message, blob, new byte[0]), blob, new byte[0]));
        }

        [Fact]
        public void TextBoxLoggerOrdersLinesAndStartsAgainPastMaxLength()
        {
            var box = new TextBox();
            var info = new GeneralProgramInformation("caltatra", "tests", "1.0", DateTime.Now, "today");
            var bottom = new WinFormsTextBoxLogger(box, true, false, 1000, info);
            bottom.AddLine("first");
            bottom.AddLine("second");
            // Each line is preceded by CRLF, and the caret ends up after the last character.
            Assert.Equal("\r\nfirst\r\nsecond", box.Text);
            Assert.Equal(box.Text.Length, box.SelectionStart);

            var topBox = new TextBox();
            var top = new WinFormsTextBoxLogger(topBox, true, true, 1000, info);
            top.AddLine("first");
            top.AddLine("second");
            // With the newest line on top, the test expects the new line first and trailing blank
            // lines left at the end.
            Assert.Equal("second\r\nfirst\r\n\r\n\r\n", topBox.Text);

            // Reuses the first box. A 300-character line passes the 250 limit, so the text is
            // expected to restart with the newest line followed by the program information block.
            var small = new WinFormsTextBoxLogger(box, true, false, 250, info);
            small.AddLine(new string('x', 300));
            small.AddLine("third");
            Assert.StartsWith("\r\nthird\r\nCompany: caltatra", box.Text);
            Assert.EndsWith("OS Version: " + info.OS_Version, box.Text);
            // A logger built with false writes nothing.
            new WinFormsTextBoxLogger(box, false, false, 1000, info).AddLine("hidden");
            Assert.DoesNotContain("hidden", box.Text);
        }

        [Fact]
        public void ProcessLoggerFansSuccessOutToTheEnabledLoggers()
        {
            using (var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // Scan success lights the red LED, on pin 24, the same pin the light test watches.
                var settings = new PCanLoggingSettings { ScanLED_OnScanOkEnabled = true, LoggingLED = LEDControl.LEDs.LEDRed };
                settings.LogScreenSettings.Enabled = true;
                settings.LogUdpSettings = new UdpLoggingSettings { Enabled = true, LocalPort = TestSetup.FreeUdpPort(), ThreadIdleTime_ms = 20 };
                settings.LogUdpSettings.RemoteHostList = new List<Logging.UdpLogger.RemoteHostToSend>
                {
                    new Logging.UdpLogger.RemoteHostToSend { Enabled = true, Address = "127.0.0.1", Port = ((IPEndPoint)receiver.Client.LocalEndPoint).Port }
                };
                var logger = new PCanProcessLogger(settings);
                var box = new TextBox();
                logger.SetScreenTextBox(box);
                // Start Low so the success can be seen raising the pin.
                Pin(24).Write(GpioPinValue.Low);

                var scan = new PCanBusScanInformationEventArgs(0x1A00, new byte[] { 0, 1, 4, 1 }.Concat(ASCII.ToByteArray("A~ID1")).ToArray());
                logger.LogSuccess("SCAN", scan);
                // Screen lines for a success are prefixed with "->".
                Assert.Contains("->\t\t HF ID1", box.Text);
                MssUdpMessage message = Receive(receiver);
                Assert.Equal("SCAN", message.CmdStr);
                Assert.Equal("00001A00,1/A~ID1", message.UDP_DataStr);
                Assert.True(TestSetup.WaitFor(() => Pin(24).Read() == GpioPinValue.High));

                logger.LogFail("SCAN", null);
                // A failure turns the same light off again.
                Assert.True(TestSetup.WaitFor(() => Pin(24).Read() == GpioPinValue.Low));
                logger.LogEvent("HOST_HEARTBEAT", "alive");
                Assert.Contains("SCANNING", box.Text);
                Assert.Equal("alive", Receive(receiver).UDP_DataStr);

                // the program information goes out by UDP only when SystemInfoLogEnable is set
                var info = new GeneralProgramInformation("caltatra", "tests", "1.0", DateTime.Now, "today");
                logger.SetGeneralInformation(0x01100100, info);
                settings.LogUdpSettings.SystemInfoLogEnable = true;
                logger.SetGeneralInformation(0x01100100, info);
                List<MssUdpMessage> system = Enumerable.Range(0, 7).Select(_i => Receive(receiver)).ToList();
                Assert.Equal("SYS: SW Name", system[0].CmdStr);
                Assert.Equal("SYS: OS Version", system[6].CmdStr);
                Assert.Equal("01100100," + info.OS_Version, system[6].UDP_DataStr);
                // Seven messages come from the second call only. Silence for 500 ms shows the
                // first call, made while the flag was off, queued nothing.
                Assert.False(receiver.ReceiveAsync().Wait(500));
                logger.Dispose();
            }
        }
    }
}

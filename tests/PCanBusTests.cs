/*
 * Drives PCanBusController over a simulated serial CAN bridge. Bridge echoes each frame and
 * answers only for the addresses it knows, so any other address looks silent. The main test runs
 * detect and scan on Initialize and checks the events raised. It then uses the controller's UDP
 * listener for GET_BUS_INFO and BUS_CMD, and covers answers that fail their check, a list replaced
 * or restarted while a scan is on the bus, and UDP heartbeat logging. Controller points the
 * UWP_SERIAL_DEVICES environment variable at the bridge only while the controller is constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using caltatra.UwpDevTools.Communication.InterfaceControl;
using caltatra.UwpDevTools.Communication.PCanBusControl;
using caltatra.UwpDevTools.Communication.Protocols;
using caltatra.UwpDevTools.Converter;
using caltatra.UwpDevTools.DataStructures;
using caltatra.UwpDevTools.HostControl.Settings;
using Xunit;

namespace caltatra.UwpDevTools.Tests
{
    public class PCanBusTests
    {
        /// <summary>
        /// Bus addresses: the reader is at 02, 03 never answers, and the PBC is at 04 with its
        /// module as 05 in the lowest byte.
        /// </summary>
        private const uint HOST = 0x01100100, READER = 0x01100200, SILENT = 0x01100300, PBC = 0x01100400, MODULE = 0x01100405;

        /// <summary>
        /// The CAN bridge: echoes each frame, then answers for the devices on the bus (a reader at 02, a PBC at 04 with
        /// one module 05, nothing at 03) with a v4 frame that carries the request's sequence number.
        /// </summary>
        private static byte[] Bridge(byte[] _frame)
        {
            uint dest = ProtocolCheckPCan.GetDestinationAddr(_frame);
            byte[] request = ProtocolCheckPCan.GetCommandBytes(_frame);
            string trigger = Trigger(_frame);
            byte[] data = null;
            if (trigger == "DETECT" && dest == READER)
                data = DataStructureTests.DetectRecord(2, 1, 0, "READER ONE      HALL 1          ");
            else if (trigger == "DETECT" && dest == PBC)
                data = DataStructureTests.DetectRecord(1, 1, 0, "").Take(14).Concat(DataStructureTests.DetectRecord(3, 1, 5, "MODULE FIVE     HALL 2          ")).ToArray();
            else if (trigger == "SCAN" && dest == READER)
                data = new byte[] { 0, 1, 4, 1 }.Concat(ASCII.ToByteArray("A~ID1|B~ID2")).ToArray();
            else if (trigger == "SCAN" && dest == MODULE)
                data = new byte[] { 0, 1, 4, 2 }.Concat(ASCII.ToByteArray("B~ID3")).ToArray();
            else if (trigger == "RESTART" && dest != SILENT)
                data = new byte[] { 0, 1, 0 };
            // No known trigger for this address, so the bridge returns only the echo and the
            // device looks silent.
            if (data == null)
                return _frame;
            // The request's byte 1 is copied into the answer so it carries the request's sequence
            // number, and GetCRC16 adds the checksum. The test later flips the answer's last byte
            // to make it fail its check.
            byte[] answer = Checksum.GetCRC16(new byte[] { 0x02, request[1], 0x00, (byte)(data.Length + 3), 0x00 }.Concat(data).ToArray(), true);
            // The answer frame goes from the addressed device back to the sender and is appended
            // right after the echo.
            return _frame.Concat(ProtocolCommands.getPCanCommand(ProtocolCheckPCan.GetSenderAddr(_frame), dest, answer)).ToArray();
        }

        /// <summary>The trigger text (DETECT, SCAN, RESTART) of a v4 SpcTrigger command in a PCan frame.</summary>
        private static string Trigger(byte[] _frame)
        {
            byte[] request = ProtocolCheckPCan.GetCommandBytes(_frame);
            // The trigger text is the command with its first 8 bytes and last 2 bytes removed.
            return ASCII.FromByteArray(request.Skip(8).Take(request.Length - 10).ToArray());
        }

        private static PCanBusController Controller(SimulatedReader _bridge, PCanSettings _pcan, UdpClient _logReceiver, UdpListenerSettings _listener)
        {
            // The variable is read while the controller is constructed and is cleared right after,
            // so it does not leak into other tests.
            Environment.SetEnvironmentVariable("UWP_SERIAL_DEVICES", _bridge.DevicePath);
            var logging = new PCanLoggingSettings();
            // The logger sends from a free port to _logReceiver's port, and that is where the
            // tests read HOST_HEARTBEAT messages.
            logging.LogUdpSettings = new UdpLoggingSettings { Enabled = true, LocalPort = TestSetup.FreeUdpPort(), ThreadIdleTime_ms = 20 };
            logging.LogUdpSettings.RemoteHostList = new List<Logging.UdpLogger.RemoteHostToSend>
            {
                new Logging.UdpLogger.RemoteHostToSend { Enabled = true, Address = "127.0.0.1", Port = ((IPEndPoint)_logReceiver.Client.LocalEndPoint).Port }
            };
            var controller = new PCanBusController(_pcan, logging, _listener);
            Environment.SetEnvironmentVariable("UWP_SERIAL_DEVICES", null);
            return controller;
        }

        private static List<MssUdpMessage> ReceiveAll(UdpClient _client, int _count)
        {
            // Reads exactly _count messages from the client, in arrival order.
            return Enumerable.Range(0, _count).Select(i => HostTests.Receive(_client)).ToList();
        }

        [Fact]
        public void BusIsDetectedScannedAndAnsweredOverUdp()
        {
            using (var bridge = SimulatedReader.Serial(Bridge))
            using (var logReceiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var pcan = new PCanSettings();
                pcan.DetectSkip.MaxNumDevices = 2;
                var listener = new UdpListenerSettings { Enabled = true, LocalPort = TestSetup.FreeUdpPort(), ThreadIdleTime_ms = 20 };
                var controller = Controller(bridge, pcan, logReceiver, listener);

                var readers = new List<PCanBusReaderInformationEventArgs>();
                var pbcs = new List<PCanBusPbcInformationEventArgs>();
                var scans = new List<PCanBusScanInformationEventArgs>();
                var results = new List<CommandResultEventArgs>();
                int detectStarted = 0, detectFinished = 0;
                controller.ReaderDetected += (s, e) => { lock (readers) readers.Add(e); };
                controller.PbcDetected += (s, e) => { lock (pbcs) pbcs.Add(e); };
                controller.ScanSuccess += (s, e) => { lock (scans) scans.Add(e); };
                controller.CommandResult += (s, e, a) => { lock (results) results.Add(e); };
                controller.DetectStarted += s => detectStarted++;
                controller.DetectFinished += s => detectFinished++;
                Assert.Equal(HOST, controller.LocalPcanAddress);

                var listenerEndPoint = new IPEndPoint(IPAddress.Loopback, listener.LocalPort);
                var local = (IPEndPoint)client.Client.LocalEndPoint;
                // Builds an MssUdpMessage packet from the client's endpoint to the controller's
                // listener with the given command and data.
                Func<string, string, byte[]> packet = (_cmd, _data) => ASCII.ToByteArray(new MssUdpMessage(listenerEndPoint.Address, local.Address, local.Port, listenerEndPoint.Port, _cmd, _data, DateTime.Now).ToPacketString());
                // bus info before any detect: the host alone
                Assert.True(TestSetup.WaitFor(() => System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(_e => _e.Port == listener.LocalPort)));
                byte[] busInfo = packet("GET_BUS_INFO", "");
                client.Send(busInfo, busInfo.Length, listenerEndPoint);
                // Before any detect, GET_BUS_INFO reports only the host's own address.
                Assert.Equal("01100100", ReceiveAll(client, 1)[0].UDP_DataStr);

                controller.Initialize();
                // Initialize runs the detect and then scans. Waiting for two scans covers both the
                // reader and the module.
                Assert.True(TestSetup.WaitFor(() => { lock (scans) return scans.Count >= 2; }));
                Assert.Equal(1, detectFinished);
                lock (readers)
                {
                    // The silent address 03 is still reported as a reader, but IsValid is false.
                    // The PBC's module is reported by its own address.
                    Assert.Equal(new[] { READER, SILENT, MODULE }, readers.Select(r => r.PCanAddress));
                    Assert.Equal(0x030201, readers[0].ReaderId);
                    // FriendlyName is the first 16 characters of the 32-character text in the
                    // detect record.
                    Assert.Equal("READER ONE      ", readers[0].FriendlyName);
                    Assert.False(readers[1].IsValid);
                    Assert.Equal("MODULE FIVE     ", readers[2].FriendlyName);
                }
                lock (results) Assert.Contains(results, r => r.OperationName == "DETECT" && r.Result == 63);
                // The PBC itself arrives only through PbcDetected.
                Assert.Equal(PBC, pbcs.Single().PCanAddress);
                lock (scans)
                {
                    Assert.Equal(new[] { "ID1", "ID2" }, scans[0].ScanInfos.Select(i => i.Id));
                    Assert.Equal(MODULE, scans[1].PCanAddress);
                }
                // The first log message can be something other than a heartbeat, so messages are
                // read until one is a heartbeat.
                Assert.True(TestSetup.WaitFor(() => ReceiveAll(logReceiver, 1)[0].CmdStr == "HOST_HEARTBEAT"));

                client.Send(busInfo, busInfo.Length, listenerEndPoint);
                List<MssUdpMessage> info = ReceiveAll(client, 4);
                // After the detect, the reply lists the host, the PBC and the two valid readers;
                // address 03 is left out.
                Assert.Equal(new[] { "GET_BUS_INFO", "PBC_DETECT", "READER_DETECT", "READER_DETECT" }, info.Select(m => m.CmdStr));
                Assert.Equal("01100100", info[0].UDP_DataStr);
                Assert.StartsWith("01100400,000101", info[1].UDP_DataStr);
                Assert.StartsWith("01100405,000103", info[3].UDP_DataStr);

                // BUS_CMD carries a PCan frame as hex. The controller forwards it and returns the
                // answer.
                byte[] scanFrame = ProtocolCommands.getPCanCommand(READER, HOST, ProtocolCommands.getv4Command(16, Communication.Protocols.iIDv4.Reader_CMDs.SpcTrigger, PcanBusDataTriggerBytes.SCAN));
                byte[] busCmd = packet("BUS_CMD", HEXString.FromByteArray(scanFrame));
                client.Send(busCmd, busCmd.Length, listenerEndPoint);
                MssUdpMessage answer = ReceiveAll(client, 1)[0];
                Assert.Equal("BUS_CMD", answer.CmdStr);
                // The reply data starts with the host and then the reader address, 16 hex
                // characters in all.
                Assert.StartsWith("0110010001100200", answer.UDP_DataStr);
                // The rest is hex of hex characters, so it is decoded twice before the v4 data is
                // read.
                byte[] raw = ASCII_Bytes.ToByteArray(HEXString.ToByteArray(answer.UDP_DataStr.Substring(16)));
                Assert.Equal("A~ID1|B~ID2", ASCII.FromByteArray(ProtocolCheck.GetDataInAnswer(raw, false).Skip(4).ToArray()));

                // an answer that fails its check gets the reply of a silent reader
                bridge.Answer = f => { byte[] a = Bridge(f); if (ProtocolCheckPCan.GetDestinationAddr(f) == READER && Trigger(f) == "RESTART") a[a.Length - 1] ^= 0xFF; return a; };
                byte[] restartFrame = ProtocolCommands.getPCanCommand(READER, HOST, ProtocolCommands.getv4Command(16, Communication.Protocols.iIDv4.Reader_CMDs.SpcTrigger, PcanBusDataTriggerBytes.RESTART));
                busCmd = packet("BUS_CMD", HEXString.FromByteArray(restartFrame));
                client.Send(busCmd, busCmd.Length, listenerEndPoint);
                answer = ReceiveAll(client, 1)[0];
                Assert.Equal("BUS_CMD", answer.CmdStr);
                // A reader answer that fails its check gets the same empty data as an address that
                // never answers.
                Assert.Equal("", answer.UDP_DataStr.Trim());

                // a scan still on the bus when the list is replaced is not reported under the new list's reader
                var onBus = new System.Threading.ManualResetEventSlim();
                // The first scan to reach the module holds the bridge for 500 ms and sets onBus,
                // so the test can act while that scan is unanswered.
                bridge.Answer = f =>
                {
                    if (Trigger(f) == "SCAN" && ProtocolCheckPCan.GetDestinationAddr(f) == MODULE && !onBus.IsSet) { onBus.Set(); System.Threading.Thread.Sleep(500); }
                    return Bridge(f);
                };
                Assert.True(onBus.Wait(10000));
                int before;
                lock (scans) before = scans.Count;
                // SkipDetect replaces the list while the module scan is still pending. The next
                // reported scan must be the reader's ID1 and ID2, not the module's late answer.
                controller.SkipDetect();
                Assert.True(TestSetup.WaitFor(() => { lock (scans) return scans.Count > before; }));
                lock (scans) Assert.Equal(new[] { "ID1", "ID2" }, scans[before].ScanInfos.Select(i => i.Id));

                // restarted while a scan is on the bus
                onBus.Reset();
                // Resetting onBus makes the bridge hold the next module scan, so the restart below
                // happens while a scan is on the bus.
                Assert.True(onBus.Wait(10000));
                controller.RestartAndInitialize();
                Assert.True(TestSetup.WaitFor(() => detectStarted == 2));
                uint[] restarted = bridge.Received.Where(f => Trigger(f) == "RESTART").Select(ProtocolCheckPCan.GetDestinationAddr).ToArray();
                // RESTART goes to the reader, the module and the PBC, in that order of first
                // appearance; the silent address does not show up here.
                Assert.Equal(new[] { READER, MODULE, PBC }, restarted.Distinct());
                // The detect that follows the restart reports the PBC a second time.
                Assert.True(TestSetup.WaitFor(() => pbcs.Count == 2));
                controller.Dispose();
            }
        }

        [Fact]
        public void EmptyBusKeepsSendingHeartbeats()
        {
            // a skip range up to FF ends the detect after 02 too
            foreach (byte lastToSkip in new byte[] { 0xFE, 0xFF })
            {
                // The bridge only echoes, so every address on the bus stays silent.
                using (var bridge = SimulatedReader.Serial(f => f))
                using (var logReceiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                {
                    var pcan = new PCanSettings();
                    // Addresses from 03 up to lastToSkip are skipped during detect.
                    pcan.DetectSkip.AddressSkipList.Add(new PCanSettings.AddressSkip(0x03, lastToSkip));
                    var controller = Controller(bridge, pcan, logReceiver, new UdpListenerSettings());
                    bool finished = false;
                    controller.DetectFinished += s => finished = true;
                    controller.Initialize();
                    Assert.True(TestSetup.WaitFor(() => finished));
                    // With FE the detect addresses 02 and then FF; with FF it addresses 02 only.
                    // Take keeps 2 or 1 of the expected addresses to match.
                    Assert.Equal(new uint[] { 0x01100200, 0x0110FF00 }.Take(0xFF - lastToSkip + 1), bridge.Received.Select(ProtocolCheckPCan.GetDestinationAddr).Distinct());
                    List<MssUdpMessage> heartbeats = ReceiveAll(logReceiver, 4).Where(m => m.CmdStr == "HOST_HEARTBEAT").ToList();
                    Assert.Equal(2, heartbeats.Count);
                    // The controller was given default listener settings, and its heartbeat
                    // reports the host address followed by NO-LISTENER.
                    Assert.Equal("01100100/NO-LISTENER", heartbeats[1].UDP_DataStr);
                    controller.Dispose();
                }
            }
        }
    }
}

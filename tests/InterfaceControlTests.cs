/*
 * Runs InterfaceControl command lists against a simulated serial reader whose Answer function
 * replies to ID requests, returns garbage for 0x17 and stays silent otherwise. The first test
 * sends a mixed list through failing steps, closes and reopens the port, and moves the command
 * pointer from inside the result event. A second part of that test checks that a pointer the
 * handler moved is not advanced again. The other test shows a list of unanswered commands stopping
 * after ten results, while SendAndReceive still reaches the reader. The handlers lock the shared
 * result lists because the test thread polls them with TestSetup.WaitFor while commands are still
 * running.
 */
using System.Collections.Generic;
using System.Linq;
using caltatra.UwpDevTools.Communication;
using caltatra.UwpDevTools.Communication.InterfaceControl;
using caltatra.UwpDevTools.Communication.InterfaceControl.CommandInfo;
using caltatra.UwpDevTools.Communication.Protocols;
using Xunit;

namespace caltatra.UwpDevTools.Tests
{
    public class InterfaceControlTests
    {
        /// <summary>An iID3000 reader on a serial line: reader ID answered, 0x17 answered with garbage, others not.</summary>
        private static byte[] Answer(byte[] _request)
        {
            // Byte 1 of the request is the command byte; 0xF6 gets a well-formed standard answer
            // wrapping ReaderData, which the ID step later compares field by field.
            if (_request[1] == 0xF6) return SimulatedReader.Std3000Answer(SimulatedReader.ReaderData);
            // These four bytes are what the test expects to come back as RESULT_INVALID_ANSWER for
            // the GARBAGE step.
            if (_request[1] == 0x17) return new byte[] { 0x01, 0x00, 0x02, 0xAA };
            // Null means the reader sends nothing, so 0x20 requests end as RESULT_NO_ANSWER after
            // their wait time.
            return null;
        }

        [Fact]
        public void CommandListRunsByItsErrorHandling()
        {
            using (var reader = SimulatedReader.Serial(Answer))
            {
                var control = new InterfaceControl(new ReaderConnectionSettings { PortPrefix = reader.DevicePath, PortNumber = -1 }, false);
                var results = new List<CommandResultEventArgs>();
                // Results arrive through this event, and the handler may also steer the list from
                // inside it.
                control.CommandResultChanged += (s, e) =>
                {
                    lock (results) results.Add(e);
                    // On the third SILENT result the handler moves the command pointer. The
                    // assertions expect exactly three SILENT results followed by AFTER, so this
                    // move is what takes the list past SILENT's repeats.
                    if (e.OperationName == "SILENT" && results.Count(r => r.OperationName == "SILENT") == 3)
                        control.SetModifyCommandPointer(1);
                };
                Assert.True(control.OpenPort());
                control.StartCommunicationThread(false, false);

                // A single ErrorHandling instance is shared by ID, GARBAGE and CLOSED. GARBAGE and
                // CLOSED fail, yet the list still reaches AFTER.
                var next = new ErrorHandling(false, true, true);
                // CLOSED is placed between PORT_CLOSE and PORT_OPEN, so its request cannot go out
                // and it reports RESULT_NOT_SENT; SILENT then runs on the reopened port.
                control.StartSendingCommands(new List<Command>
                {
                    new Command("ID", ProtocolCommands.get3000Command(0xF6, null, true), new MaxWaitTime(1000), next, new Communication.InterfaceControl.CommandInfo.Compare(new byte[] { 0x30, 0x00 }, 1)),
                    new Command("GARBAGE", ProtocolCommands.get3000Command(0x17, null, true), new MaxWaitTime(200), next),
                    new Command(TypicalCommandNames.PORT_CLOSE),
                    new Command("CLOSED", ProtocolCommands.get3000Command(0xF6, null, true), null, next),
                    new Command(TypicalCommandNames.PORT_OPEN),
                    new Command("SILENT", ProtocolCommands.get3000Command(0x20, null, true), new MaxWaitTime(20), new ErrorHandling(true, true, false)),
                    new Command("AFTER", new FixedWaitTime(10)),
                    new Command(TypicalCommandNames.DISPOSE)
                });
                // AFTER is the last step that reports before DISPOSE, so waiting for it means
                // every earlier result is already in the list.
                Assert.True(TestSetup.WaitFor(() => { lock (results) return results.Any(r => r.OperationName == "AFTER"); }));
                lock (results)
                {
                    CommandResultEventArgs id = results.First(r => r.OperationName == "ID");
                    Assert.Equal(0, id.Result);
                    Assert.Equal(SimulatedReader.ReaderData, id.Data);
                    // Data holds only the payload, while RawAnswer is the whole framed answer
                    // exactly as the reader sent it.
                    Assert.Equal(SimulatedReader.Std3000Answer(SimulatedReader.ReaderData), id.RawAnswer);
                    Assert.True(id.CompareOK);
                    Assert.Equal(InterfaceControl.RESULT_INVALID_ANSWER, results.First(r => r.OperationName == "GARBAGE").Result);
                    Assert.Equal(InterfaceControl.RESULT_NOT_SENT, results.First(r => r.OperationName == "CLOSED").Result);
                    Assert.Equal(3, results.Count(r => r.OperationName == "SILENT"));
                    Assert.All(results.Where(r => r.OperationName == "SILENT"), r => Assert.Equal(InterfaceControl.RESULT_NO_ANSWER, r.Result));
                }
                // the sequence number takes the place of the Bluetooth byte, so each request differs
                Assert.NotEqual(0x33, reader.Received[0].Last());
            }

            // a pointer the result handler moves is not advanced again
            var moved = new InterfaceControl(new ReaderConnectionSettings(), false);
            var order = new List<string>();
            moved.CommandResultChanged += (s, e) =>
            {
                lock (order) order.Add(e.OperationName);
                if (order.Count == 1) moved.SetModifyCommandPointer(1);
            };
            moved.StartCommunicationThread(false, false);
            // No port is opened here; fixed waits need none. REPEAT_ALL restarts the list, so the
            // expected order is P0, P1, P2 twice. If the pointer the handler set after P0 were
            // advanced again, P1 would be skipped.
            moved.StartSendingCommands(new List<Command> { new Command("P0", new FixedWaitTime(1)), new Command("P1", new FixedWaitTime(1)), new Command("P2", new FixedWaitTime(1)), new Command(TypicalCommandNames.REPEAT_ALL) });
            Assert.True(TestSetup.WaitFor(() => { lock (order) return order.Count >= 6; }));
            // The list repeats forever, so it is disposed before checking, and only the first six
            // entries are compared.
            moved.Dispose();
            lock (order) Assert.Equal(new[] { "P0", "P1", "P2", "P0", "P1", "P2" }, order.Take(6));
        }

        [Fact]
        public void RepeatedErrorsStopTheList()
        {
            using (var reader = SimulatedReader.Serial(Answer))
            {
                var control = new InterfaceControl(new ReaderConnectionSettings { PortPrefix = reader.DevicePath, PortNumber = -1 }, false);
                int count = 0;
                control.CommandResultChanged += (s, e) => count++;
                Assert.True(control.OpenPort());
                control.StartCommunicationThread(false, false);
                // This single SILENT command is given no ErrorHandling and is never answered, so
                // it keeps producing failed results until the controller stops the list.
                control.StartSendingCommands(new List<Command> { new Command("SILENT", ProtocolCommands.get3000Command(0x20, null, false), new MaxWaitTime(10)) });
                Assert.True(TestSetup.WaitFor(() => count >= 10));
                // The pause gives an eleventh result time to appear; the count must still be
                // exactly ten.
                System.Threading.Thread.Sleep(300);
                Assert.Equal(10, count);

                // After the list has stopped, a direct SendAndReceive on the same open port still
                // gets the reader's answer.
                CommandResultEventArgs single = control.SendAndReceive(new Command("ID", ProtocolCommands.get3000Command(0xF6, null, false)), 0);
                Assert.Equal(SimulatedReader.ReaderData, single.Data);
                control.Dispose();
            }
        }
    }
}

/*
 * Holds one command to send: a name, an optional byte payload, and optional wait, error-handling
 * and compare settings. Every shorter constructor chains to the five-argument one and passes null
 * for whatever it leaves out.
 */
using System.Collections.Generic;

namespace caltatra.UwpDevTools.Communication.InterfaceControl
{
    #region Basic Structs
    public class Command
    {
        public string Name;
        public List<byte> Bytes;

        //Wait and Error-Information
        public CommandInfo.BaseWait Wait;
        public CommandInfo.ErrorHandling Error;

        //Compare-Information
        public CommandInfo.Compare Compare;

        public Command(string _name, byte[] _toSend, CommandInfo.BaseWait _waitInfo, CommandInfo.ErrorHandling _errorInfo, CommandInfo.Compare _compareInfo)
        {
            Name = _name;
            // A null payload leaves Bytes null rather than empty, and the ProtocolCheckUdp helpers
            // that take a Command then do nothing. Otherwise the array is copied into a new list,
            // so later edits to the list leave the caller's array alone.
            if (_toSend != null)
            {
                Bytes = new List<byte>();
                Bytes.AddRange(_toSend);
            }
            Wait = _waitInfo;
            Error = _errorInfo;
            Compare = _compareInfo;
        }
        public Command(string _name, byte[] _toSend, CommandInfo.BaseWait _waitInfo, CommandInfo.ErrorHandling _errorInfo)
            : this(_name, _toSend, _waitInfo, _errorInfo, null) { }
        public Command(string _name, byte[] _toSend, CommandInfo.BaseWait _waitInfo)
            : this(_name, _toSend, _waitInfo, null, null) { }
        public Command(string _name, byte[] _toSend)
            : this(_name, _toSend, null, null, null) { }
        public Command(string _name, CommandInfo.BaseWait _waitInfo)
            : this(_name, null, _waitInfo, null, null) { }
        public Command(string _name)
            : this(_name, null, null, null, null) { }
    }
    #endregion
}

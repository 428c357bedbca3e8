using caltatra.UwpDevTools.Converter;
using System;
using System.Collections.Generic;

namespace caltatra.UwpDevTools.Communication.InterfaceControl
{
    /// <summary>
    /// Result of a single command, holding its index, the decoded data, the raw reply and the time
    /// it was received.
    /// </summary>
    public class CommandResultEventArgs : EventArgs
    {
        public CommandResultEventArgs(int _index, string _operation, int _result, string _resulttext, byte[] _data, byte[] _rawAnswer, bool _resultCompare, TimeSpan _receiveTime)
        {
            index = _index;

            this.OperationName = _operation;
            this.Result = _result;
            this.ResultText = _resulttext;

            // Data is copied into a new list and stays null when no data is given, so readers must
            // check for null.
            if (_data != null)
            {
                Data = new List<byte>();
                Data.AddRange(_data);
            }

            this.RawAnswer = _rawAnswer;
            this.CompareOK = _resultCompare;

            this.ReceiveTime = _receiveTime;
        }

        /// <summary>
        /// Chained constructors fill in an empty ResultText, and the shortest one also leaves data
        /// and raw answer null with CompareOK false.
        /// </summary>
        public CommandResultEventArgs(int _index, string _operation, int _result, byte[] _data, byte[] _rawAnswer, bool _resultCompare, TimeSpan _receiveTime) : this(_index, _operation, _result, "", _data, _rawAnswer, _resultCompare, _receiveTime) { }

        public CommandResultEventArgs(int _index, string _operation, int _result, TimeSpan _receiveTime) : this(_index, _operation, _result, "", null, null, false, _receiveTime) { }

        public int index;
        public string OperationName;
        public int Result;
        public string ResultText;
        public List<byte> Data;
        public byte[] RawAnswer;
        public bool CompareOK;
        public TimeSpan ReceiveTime;

        public override string ToString()
        {
            string text = "";
            text += string.Format("index: {0}\n", index);
            text += string.Format("OperationName: {0}\n", OperationName);
            // Result is printed as hexadecimal with at least two digits. RawAnswer is left out of
            // this dump.
            text += string.Format("Result: {0:X2}\n", Result);
            text += string.Format("ResultText: {0}\n", ResultText);

            if (Data != null) text += string.Format("Data: {0}\n", HEXString.FromByteArray(Data.ToArray(), " "));

            text += string.Format("CompareOK: {0}\n", CompareOK);
            text += string.Format("ReceiveTime: {0}\n", ReceiveTime);

            return text;
        }
    }
}

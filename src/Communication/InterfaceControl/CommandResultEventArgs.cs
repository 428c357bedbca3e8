using caltatra.UwpDevTools.Converter;
using System;
using System.Collections.Generic;

namespace caltatra.UwpDevTools.Communication.InterfaceControl
{
    /// <summary>
    /// Result of a single command, holding its index, the decoded data, the raw reply and the time
    /// it was received.
    /// </summary>
    public partial class CommandResultEventArgs : EventArgs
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
                Data = new PortListener.LinkedByteList();
                Data.AddRange(_data);
            }

            this.mRawAnswer = _rawAnswer;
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
        public string ResultText;
        public TimeSpan ReceiveTime;

        /// <summary>
        /// Result codes of a PCan bus answer that AnswerValid accepts; 0 is success, the others are distinct values
        /// chosen here.
        /// </summary>
        public const int RESULT_MSS_CAN_SUCCESS = 0;
        public const int RESULT_MSS_CAN_PROTOCOL_DESTINATION_DIFFER = 0xC1;
        public const int RESULT_MSS_CAN_PROTOCOL_SOURCE_DIFFER = 0xC2;
        public const int RESULT_MSS_CAN_PROTOCOL_VERSION_DIFFER = 0xC3;
        public const int RESULT_MSS_CAN_PROTOCOL_TYPE_INVALID = 0xC4;
        public const int RESULT_MSS_CAN_PROTOCOL_CONTROL_FALSE = 0xC5;

        /// <summary>
        /// Answer lengths (bytes) of the frames the five-argument constructor tells apart. The iID3000 one holds a
        /// serial number answer (8 bytes) and the iID2000 one a SendTest answer (6 bytes); the others are distinct
        /// values chosen here.
        /// </summary>
        public enum CommandArraySizes
        {
            iID2000_NEW_SOD_SOD_EOD = 6,
            iID2000_NEW_SOD_SOD_EOD_LRC = 7,
            iID3000_SOD_EOD = 8,
            iID3000_SOD_EOD_LRC = 9,
            v4_AP_ToRD_ToREC = 10,
            v4_TP_ToRD_ToTEC = 11
        }

        /// <summary>
        /// The array cut or padded with _fill to _length bytes.
        /// </summary>
        private static byte[] AssertLength(byte[] _array, uint _length, byte _fill)
        {
            byte[] result = new byte[_length];
            for (int i = 0; i < _length; i++)
                result[i] = i < _array.Length ? _array[i] : _fill;
            return result;
        }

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

/*
 * Holds the outcome of one sent command: its operation name, its numeric result and the reply
 * bytes in a LinkedByteList. The five-argument constructor sets CompareOK, AnswerCode and
 * AnswerCodeString by matching the reply's total length against CommandArraySizes. The
 * seven-argument constructor also stores the link layer and keeps only the answer bytes in Data.
 * RawAnswer, HasAnswer and AnswerValid judge whether a reply with an SOD marker arrived. Both
 * toArray overloads put a 4-byte link-layer header in front of Data to build a frame.
 */
using caltatra.UwpDevTools.Communication.PortListener;
using caltatra.UwpDevTools.HostControl.JobControl;
using System;

namespace caltatra.UwpDevTools.Communication.InterfaceControl
{
    public partial class CommandResultEventArgs : EventArgs, ICloneable
    {
        /// <summary>
        /// Stores the name and result, then copies _data into a new list. When _data is null, Data
        /// is an empty list rather than null, so the appending members below always have a list to
        /// work on.
        /// </summary>
        public CommandResultEventArgs(string _opName, int _result, byte[] _data)
        {
            OperationName = _opName;
            Result = _result;

            Data = new PortListener.LinkedByteList();
            if (_data != null)
            {
                Data.AddRange(_data);
            }
        }

        /// <summary>
        /// Always full command - if received command has not been answered then method is called with no data if data has been swapped already the swaped (and larger) array is returned
        /// </summary>
        /// <param name="_opName"></param>
        /// <param name="_result"></param>
        /// <param name="_completeData"></param>
        /// <param name="_compare"></param>
        /// <param name="_completeMask"></param>
        public CommandResultEventArgs(string _opName, int _result, byte[] _completeData, byte[] _compare, byte[] _completeMask)
            : this(_opName, _result, _completeData)
        {
            // The mask comparison runs only when compare bytes are given. _compare goes through
            // AssertLength with the data length and fill byte 0x00 before the loop indexes
            // _compare, _completeMask and _completeData at the same positions.
            if (_compare != null)
            {
                _compare = AssertLength(_compare, (uint)_completeData.Length, 0x00);

                CompareOK = true;
                for (int i = 0; i < _compare.Length; i++)
                {
                    // A byte matches when the bits set in the mask agree. For example, compare
                    // 0x12, data 0x1F and mask 0xF0 give 0x10 on both sides. A single mismatch
                    // keeps CompareOK false for the rest of the loop.
                    CompareOK &= ((_compare[i] & _completeMask[i]) == (_completeData[i] & _completeMask[i]));
                }
            }

            #region SP00615 replaced - v4/2000 response together with data? - copmare if first section of data can be extracted by len given by command - e.g. mesio result response 7
            // The frame type is chosen by total length. The iID3000 and iID2000 branches overwrite
            // CompareOK with true and so discard the mask result. The v4 branch and the default
            // branch keep the mask result.
            switch (_completeData.Length)
            {
                case (int)CommandArraySizes.iID3000_SOD_EOD:

                    // iID3000 frames carry the answer code at index 6.
                    AnswerCode = _completeData[6];
                    AnswerCodeString = Protocols.iID3000.iID3000Values.getAnswerCodeString(AnswerCode);

                    CompareOK = true;

                    // Byte 5 of the compare array selects a command-specific check. With no
                    // compare array the ?. operator yields null, no case matches, and only the
                    // answer-code test below applies.
                    switch (_compare?[5])
                    {
                        case (byte)Protocols.iID3000.Reader_CMDs.GetRdID:

                            if (_completeData[6] != (byte)Protocols._3000Commands.Reader_Data.GetRdIDResponseLength)
                                CompareOK = false;
                            break;

                        case (byte)Protocols.iID3000.Reader_CMDs.GetSerialNumber:

                            if (_completeData.Length != 8)
                                CompareOK = false;
                            break;
                    }
                    // Any answer code other than ANSWER_OK fails the comparison, even after a
                    // passing command check.
                    if (AnswerCode != Protocols.iID3000.iID3000Values.ANSWER_OK)
                    {
                        CompareOK = false;
                    }
                    break;

                // Same handling as the branch above, for the frame size that includes the LRC
                // byte.
                case (int)CommandArraySizes.iID3000_SOD_EOD_LRC:

                    AnswerCode = _completeData[6];
                    AnswerCodeString = Protocols.iID3000.iID3000Values.getAnswerCodeString(AnswerCode);

                    CompareOK = true;

                    switch (_compare?[5])
                    {
                        case (int)Protocols.iID3000.Reader_CMDs.GetRdID:

                            if (_completeData[6] != (byte)Protocols._3000Commands.Reader_Data.GetRdIDResponseLength)
                                CompareOK = false;
                            break;

                        case (byte)Protocols.iID3000.Reader_CMDs.GetSerialNumber:

                            if (_completeData.Length != 8)
                                CompareOK = false;

                            break;
                    }
                    if(AnswerCode != Protocols.iID3000.iID3000Values.ANSWER_OK)
                    {
                        CompareOK = false;
                    }
                    break;

                case (int)CommandArraySizes.v4_AP_ToRD_ToREC:
                case (int)CommandArraySizes.v4_TP_ToRD_ToTEC:

                    // v4 frames carry the answer code at index 2. CompareOK is not changed here.
                    AnswerCode = _completeData[2];
                    AnswerCodeString = Protocols.iIDv4.v4Values.getAnswerCodeString(AnswerCode);

                    break;
                case (int)CommandArraySizes.iID2000_NEW_SOD_SOD_EOD:

                    // iID2000 frames carry the code at index 4, shown as two hex digits, so 0x0A
                    // becomes "0A". There is no ANSWER_OK test, so only the command checks below
                    // can clear CompareOK.
                    AnswerCode = _completeData[4];
                    AnswerCodeString = AnswerCode.ToString("X2");

                    CompareOK = true;

                    // For iID2000, byte 3 of the compare array selects the check.
                    switch (_compare?[3])
                    {
                        case (int)Protocols.iID2000.Reader_CMDs.SendTest:

                            if (6 != _completeData.Length)
                                CompareOK = false;

                            break;

                        case (int)Protocols.iID3000.Reader_CMDs.GetSerialNumber:

                            if (_completeData.Length != 8)
                                CompareOK = false;
                            break;

                        case (int)Protocols.iID3000.Reader_CMDs.GetRdID:

                            if (_completeData[4] != (int)Protocols._3000Commands.Reader_Data.GetRdIDResponseLength)
                                CompareOK = false;
                            break;
                    }
                    break;

                // Mirrors the iID2000 branch above, for the size that includes the LRC byte.
                case (int)CommandArraySizes.iID2000_NEW_SOD_SOD_EOD_LRC:

                    AnswerCode = _completeData[4];
                    AnswerCodeString = AnswerCode.ToString("X2");

                    CompareOK = true;

                    switch (_compare?[3])
                    {
                        case (int)Protocols.iID2000.Reader_CMDs.SendTest:

                            if (6 != _completeData.Length)
                                CompareOK = false;

                            break;

                        case (int)Protocols.iID3000.Reader_CMDs.GetSerialNumber:

                            if (_completeData.Length != 8)
                                CompareOK = false;
                            break;

                        case (int)Protocols.iID3000.Reader_CMDs.GetRdID:

                            if (_completeData[4] != (int)Protocols._3000Commands.Reader_Data.GetRdIDResponseLength)
                                CompareOK = false;
                            break;
                    }
                    break;

                default:

                    AnswerCode = 0xFF; //No command executed (e.g. set blinking or set deactivate) so no answer code available
                    AnswerCodeString = "N/A";

                    break;
            }
            #endregion
        }

        /// <summary>
        /// Answer codes are parsed from _completeData, or from _answer when _completeData is null.
        /// Data is then replaced so that it holds only the _answer bytes. Of the constructors here,
        /// only this one sets Links, which both toArray overloads read.
        /// </summary>
        public CommandResultEventArgs(string _opName, int _result, byte[] _answer, byte[] _completeData, byte[] _compare, byte[] _completeMask, PCanLinkLayer _links)
            : this(_opName, _result, _completeData ?? _answer, _compare, _completeMask)
        {
            Links = _links;
            Data = new PortListener.LinkedByteList();
            if (_answer != null)
            {
                Data.AddRange(_answer);
            }
        }

        public string OperationName { get; set; }

        public int Result { get; set; }

        private PortListener.LinkedByteList mData;
        public LinkedByteList Data
        {
            get { return mData; }
            set
            {
                mData = value;
            }
        }

        public bool CompareOK { get; set; }
        public byte AnswerCode { get; set; }
        public string AnswerCodeString { get; set; }

        private byte[] mRawAnswer;
        public byte[] RawAnswer
        {
            get { return mRawAnswer; }
            set
            {
                // Besides storing the array, the setter fills Data in the two cases below. Any
                // other non-empty answer is stored without changing Data.
                mRawAnswer = value;

                // A reply whose second byte is the v4 SOD marker is appended only while Data holds
                // at most two bytes.
                if (value != null && value.Length > 1 && value[1] == (int)Protocols.iIDv4.v4Values.DataElementType.SOD)
                {
                    if (Data.Count <= 2)
                    {
                        Data.AddRange(value);
                    }
                }
                else if((value== null) || (value.Length == 0))
                {
                    // A null or empty answer appends the two-byte 0xFF placeholder.
                    Data.AddRange(new byte[] { 0xFF, 0xFF });
                }
            }
        }

        public PCanLinkLayer Links { get; }

        public void addData(byte[] _data)
        {
            Data.AddRange(_data);
        }

        /// <summary>
        /// Mainly used for V4 commands - has an answer?
        /// </summary>
        public bool HasAnswer
        {
            get
            {
                // Applies the same SOD test as the RawAnswer setter: the reply needs at least two
                // bytes, with SOD at index 1.
                if (mRawAnswer == null || mRawAnswer.Length < 2 || mRawAnswer[1] != (int)Protocols.iIDv4.v4Values.DataElementType.SOD)
                    return false;
                else
                    return true;
            }
        }

        /// <summary>
        /// Copy this object to a new one
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // MemberwiseClone is shallow. The clone shares the same Data list and RawAnswer array,
            // so a change made through one is seen through the other.
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Adds or remvoes the specified bytes to/from the data (start index can be optionally given) (positiv and negativ values can be given e.g. 0x04 ; 0xFA)
        /// </summary>
        /// <param name="_byteArray"></param>
        public void incremetData(byte[] _byteArray)
        {
            // Adds each byte of _byteArray to Data, starting at Data[1] and leaving Data[0]
            // unchanged. The sum wraps modulo 256, so 0xFA acts as minus 6: 0x10 + 0xFA gives
            // 0x0A. Data needs at least _byteArray.Length + 1 entries.
            for (int i = 0; i < _byteArray.Length; i++)
            {
                byte tempByte = (byte)(Data[i + 1] + _byteArray[i]);
                // Writes back only when the byte changes, which is whenever the added value is not
                // 0x00.
                if (Data[i + 1] != tempByte)
                {
                    Data[i + 1] = tempByte;
                }
            }
        }

        /// <summary>
        /// Is the received answer (v4/2000 protocol) valid? e.g. right destination address... and no communication error appeared
        /// </summary>
        public bool AnswerValid
        {
            get
            {
                // Without an SOD-framed reply nothing counts as valid, whatever Result holds.
                if (!HasAnswer)
                {
                    return false;
                }

                switch (Result)
                {
                    // Success and the listed protocol mismatches (destination, source, version,
                    // type and control) all count as a valid answer. Every other result code does
                    // not.
                    case CommandResultEventArgs.RESULT_MSS_CAN_SUCCESS:
                    case CommandResultEventArgs.RESULT_MSS_CAN_PROTOCOL_DESTINATION_DIFFER:
                    case CommandResultEventArgs.RESULT_MSS_CAN_PROTOCOL_SOURCE_DIFFER:
                    case CommandResultEventArgs.RESULT_MSS_CAN_PROTOCOL_VERSION_DIFFER:
                    case CommandResultEventArgs.RESULT_MSS_CAN_PROTOCOL_TYPE_INVALID:
                    case CommandResultEventArgs.RESULT_MSS_CAN_PROTOCOL_CONTROL_FALSE:

                        return true;

                    default:

                        return false;
                }
            }
        }

        /// <summary>
        /// Basic constructor of destination address, calling the source dependant constructor.
        /// </summary>
        /// <param name="_destAddr">The destination address, directly written at the beginning of the array.</param>
        /// <returns>PCan structured command</returns>
        public byte[] toArray(uint _destAddr)
        {
            // The frame is the 4-byte link-layer header for _destAddr followed by all Data bytes.
            // For example, 6 data bytes give a 10-byte array.
            byte[] data = new byte[this.Data.Count + 4];
            Array.Copy(Links.PCanLink.getLinkLayer(_destAddr), 0, data, 0, 4);
            this.Data.CopyTo(data, 4);
            return data;
        }

        public byte[] toArray(uint _destAddr, uint _srcAddr)
        {
            byte[] data;
            // When Data starts with 0x40, the header is built from the destination only, and an
            // extra 0xA0 byte goes at index 4, making the frame one byte longer. Otherwise both
            // addresses form the header.
            if (this.Data[0] != 0x40)
            {
                data = new byte[this.Data.Count + 4];
                Array.Copy(Links.PCanLink.getLinkLayer(_destAddr, _srcAddr), 0, data, 0, 4);
                this.Data.CopyTo(data, 4);
            }
            else
            {
                data = new byte[this.Data.Count + 4 + 1];
                Array.Copy(Links.PCanLink.getLinkLayer(_destAddr), 0, data, 0, 4);
                data[4] = 0xA0;
                this.Data.CopyTo(data, 5);
            }

            return data;
        }
    }
}

/*
 * Holds the inputs and results of a reader check. RequestInfo bundles the connection choices:
 * serial port, PCAN remote address or UDP/TCP endpoints. GetFromReaderID builds a ResultInfo from
 * a reader ID answer, picking port type, protocol, baud rate and ID layout from its first byte.
 * SetGetHWInfo can then refine Frequency and Protocol from a hardware info answer. StatusEventArgs
 * carries progress text.
 */
using caltatra.UwpDevTools.Communication.Protocols;
using caltatra.UwpDevTools.Communication.SerialPort;
using caltatra.UwpDevTools.Communication.USB;
using caltatra.UwpDevTools.Converter;
using System;
using System.Collections.Generic;

namespace caltatra.UwpDevTools.Communication.ReaderCheck.Parameters
{
	/// <summary>
	/// Necessary inputs for Reader Check
	/// </summary>
	public class RequestInfo
	{
		public BaseSerialPort SerialPort;
		public int Protocol;
		public bool IsBT;
		public short Frequency;
		public bool IsPCan;
		public uint PCanRemote;
		public bool IsUdpTcp;
		public string LocalIP;
		public int LocalPort;
		public string RemoteIP;
		public int RemotePort;
	}

	/// <summary>
	/// Results of Reader Check
	/// </summary>
	public class ResultInfo
	{
		public int ReaderID;
		public short Protocol;
		public short Frequency = 0;
		public uint Baudrate;
		public short PortType = 0;
		public byte[] ReaderIdAnswerBytes = null;
		public byte[] GetHWInfoAnswerBytes = null;

		public void SetGetHWInfo(byte[] _getHW, bool _autoDetect)
		{
			// Drops a 5-byte prefix and a 2-byte trailer, so the answer must hold at least 7
			// bytes.
			var getHw = new List<byte>(_getHW);
			getHw.RemoveRange(0, 5);
			getHw.RemoveRange(getHw.Count - 2, 2);

			GetHWInfoAnswerBytes = getHw.ToArray();

			if (Platform.IsMSSComputer)
			{
				Tracer.WriteLine($"HW Info: {HEXString.FromByteArray(getHw.ToArray(), " ")}");
			}

			// Without auto-detection only the stripped bytes are stored.
			if (!_autoDetect)
				return;
			// Answers shorter than 14 payload bytes leave Frequency and Protocol as they were.
			if (getHw.Count < 14)
				return;
			if (getHw[8] >= 1)
			{
				Tracer.WriteLine($"Num of ASICs: {getHw[8]}");
				if (getHw[9] >= 3)
				{
					Tracer.WriteLine($"Freq Byte: 0x{getHw[11]:X2}");
					// Later bits win, e.g. 0x03 ends as wFREQU_1356 and 0x05 as wFREQU_868; with
					// no bit set, or byte 9 below 3, Frequency keeps its earlier value.
					if ((getHw[11] & 0x01) != 0)
					{
						Frequency = Constants.wFREQU_125k;
					}
					if ((getHw[11] & 0x02) != 0)
					{
						Frequency = Constants.wFREQU_1356;
					}
					if ((getHw[11] & 0x04) != 0)
					{
						Frequency = Constants.wFREQU_868;
					}
				}
				//detect V4 readers
				Protocol = Constants.PROT_V4;
				switch (Frequency)
				{
					case Constants.wFREQU_125k:
						// For 125k bit 1 is tested after bit 0, so 0x03 gives PROT_3000; for 13.56
						// only bit 1 matters.
						if ((getHw[7] & 0x01) != 0)
						{
							Protocol = Constants.PROT_2000;
							Tracer.WriteLine("Protocol changed to 2000");
						}
						if ((getHw[7] & 0x02) != 0)
						{
							Protocol = Constants.PROT_3000;
							Tracer.WriteLine("Protocol changed to 3000");
						}
						break;
					case Constants.wFREQU_1356:
						if ((getHw[7] & 0x02) != 0)
						{
							Protocol = Constants.PROT_3000;
							Tracer.WriteLine("Protocol changed to 3000");
						}
						break;
				}
			}
		}

		public override string ToString()
		{
			var s = "";
			s += $"ReaderID: {ReaderID}\n";
			s += $"Protocol: {Protocol}\n";
			s += $"Frequency: {Frequency}\n";
			s += $"PortType: {PortType}\n";

			return s;
		}

		public static ResultInfo GetFromReaderID(byte[] _answer, int _protocol, short _freq, bool _isUSB, bool _isBT)
		{
			var answer = new List<byte>();
			answer.AddRange(_answer);

			if (Platform.IsMSSComputer)
			{
				Tracer.WriteLine($"ReaderID answer: {HEXString.FromByteArray(answer.ToArray(), " ")}");
			}

			var result = new ResultInfo();

			//bluetooth reader?
			if (answer[0] == '3' || answer[0] == '"')
			{
				answer.RemoveAt(0);
				result.PortType = Constants.wPT_BLUETOOTH;
				Tracer.WriteLine("Bluetooth reader! Sequence number removed");
			}
			else if (_isUSB)
			{
				result.PortType = Constants.wPT_USB;
			}
			else if (_isBT)
			{
				result.PortType = Constants.wPT_BLUETOOTH;
			}
			else
			{
				result.PortType = Constants.wPT_RS232;
			}

			Tracer.WriteLine($"PortType: {result.PortType}");

			result.Frequency = _freq;

			// The first byte selects the frame layout; each branch strips its own header and
			// trailer length before reading the ID.
			switch (answer[0])
			{
				case 0://CAEN Protocol
					answer.RemoveRange(0, 10);
					// Two ASCII digits: subtracting 48 turns '1' and '2' into 1 and 2, giving 2 +
					// 1*256 = 258. The answer needs at least 43 bytes.
					result.ReaderID = ((answer[32] - 48) + (answer[31] - 48) * 256) & 0xffff;
					result.Protocol = Constants.PROT_CAEN;
					result.Baudrate = 115200;
					Tracer.WriteLine("CAEN Reader detected");
					break;
				case 1://2000 Protocol Starts with 0xFD
					answer.RemoveRange(0, 3);
					answer.RemoveRange(answer.Count - 2, 2);
					switch (_protocol)
					{
						case Constants.PROT_2000:
							// Top two bits of byte 7 equal to 10 select a 3-byte ID, e.g. 0x34,
							// 0x12, 0x05 give 332340; otherwise two bytes give 0x1234 = 4660.
							if ((answer[7] & 0xC0) == 0x80)
							{
								result.ReaderID = answer[2] * 65536 + answer[1] * 256 + answer[0];
							}
							else
							{
								result.ReaderID = answer[1] * 256 + answer[0];
							}
							result.Protocol = Constants.PROT_2000;
							// A _freq of 255 becomes wFREQU_1356; any other value is kept.
							if (_freq == 255)
							{
								result.Frequency = Constants.wFREQU_1356;
							}
							result.Baudrate = 19200;
							Tracer.WriteLine("2000 Protocol Reader detected");
							break;
						case Constants.PROT_3000:
						// Any protocol other than PROT_2000, including unknown ones, is treated as
						// PROT_3000 at 57600 baud.
						default:
							if ((answer[7] & 0xC0) == 0x80)
							{
								result.ReaderID = answer[2] * 65536 + answer[1] * 256 + answer[0];
							}
							else
							{
								result.ReaderID = answer[1] * 256 + answer[0];
							}
							result.Protocol = Constants.PROT_3000;
							if (_freq == 255)
							{
								result.Frequency = Constants.wFREQU_1356;
							}
							result.Baudrate = 57600;
							Tracer.WriteLine("3000 Protocol Reader detected");
							break;
					}
					break;
				case 2://V4 Protocol Starts with 0xFF
					answer.RemoveRange(0, 5);
					answer.RemoveRange(answer.Count - 2, 2);
					if ((answer[7] & 0xC0) == 0x80)
					{
						result.ReaderID = answer[2] * 65536 + answer[1] * 256 + answer[0];
					}
					else
					{
						result.ReaderID = answer[1] * 256 + answer[0];
					}
					result.Protocol = Constants.PROT_V4;
					result.Baudrate = 57600;

					Tracer.WriteLine("V4 Protocol Reader detected");
					break;
				default://LEGIC Protocol Starts with STD_ACK
					answer.RemoveRange(0, 5);
					answer.RemoveRange(answer.Count - 2, 2);
					if ((answer[7] & 0xC0) == 0x80)
					{
						result.ReaderID = answer[2] * 65536 + answer[1] * 256 + answer[0];
					}
					else
					{
						result.ReaderID = answer[1] * 256 + answer[0];
					}
					result.Protocol = Constants.PROT_LEGIC;
					if (_freq == 255)
					{
						result.Frequency = Constants.wFREQU_1356;
					}
					result.Baudrate = 115200;

					Tracer.WriteLine("LEGIC Reader detected");
					break;
			}

			if (Platform.IsMSSComputer)
			{
				Tracer.WriteLine($"ReaderID: {HEXString.FromByteArray(answer.ToArray(), " ")}");
			}
			// Stores the stripped answer, not the bytes as received.
			result.ReaderIdAnswerBytes = answer.ToArray();

			return result;
		}
	}

	/// <summary>
	/// Status informations
	/// </summary>
	public class StatusEventArgs : EventArgs
	{
		public CheckStatus Status;
		public string StatusString;

		public StatusEventArgs(CheckStatus _status, string _string)
		{
			Status = _status;
			StatusString = _string;
		}

		public override string ToString()
		{
			var result = "";
			result += "Status: " + Status.ToString();
			if (StatusString != "")
			{
				result += " -> " + StatusString;
			}
			return result;
		}
	}
}

/*
 * Event data for a reader heartbeat, which decodes a 24-bit reader id and, when battery bytes are
 * given, grades a battery reading into a status.
 */
using caltatra.UwpDevTools.Communication.InterfaceControl;
using System;

namespace caltatra.UwpDevTools.Communication.SpcInterfaceControl
{
  public class ReaderHeartbeatEventArgs : EventArgs
  {
    public int ReaderId;
    public BatStatus BatStatus;

    public ReaderHeartbeatEventArgs(byte[] _readerIdBytes, byte[] _batBytes = null)
    {
      if (_readerIdBytes.Length >= 3)
      {
        // Bytes 0 to 2 form a little-endian id, so {1, 2, 0} gives 1 + 2 × 256 = 513, and any
        // extra bytes are ignored.
        ReaderId = _readerIdBytes[0] + _readerIdBytes[1] * 256 + _readerIdBytes[2] * 256 * 256;
      }
      else
      {
        throw (new ArgumentException("Not enough bytes received for ReaderID"));
      }
      if (_batBytes != null)
      {
        // Each pair is swapped so BitConverter reads it as big-endian on a little-endian machine.
        var bytes = new byte[2];
        bytes[0] = _batBytes[1];
        bytes[1] = _batBytes[0];
        double measurePart1 = BitConverter.ToInt16(bytes, 0);
        bytes[0] = _batBytes[3];
        bytes[1] = _batBytes[2];
        double measurePart2 = BitConverter.ToInt16(bytes, 0);
        double reversePolarityFact = 1.15;
        double measurePart2Corrected = measurePart2 * reversePolarityFact;
        // For example, part1 1000 and part2 900 give 900 × 1.15 = 1035, and 1000 / 1035 × 100 ≈
        // 96.6, which is PERFECT.
        double batReading = measurePart1 / measurePart2Corrected * 100;
        if (batReading > 100)
        {
          batReading = 100;
        }
        if (batReading > 95)
        {
          BatStatus = BatStatus.PERFECT;
        }
        else if (batReading > 90)
        {
          BatStatus = BatStatus.GOOD;
        }
        else if (batReading > 86)
        {
          BatStatus = BatStatus.MEDIUM;
        }
        else
        {
          BatStatus = BatStatus.LOW;
        }
      }
    }
  }
}

/*
 * Event data carrying a reader's numeric id and the received data as a string.
 */
using System;

namespace caltatra.UwpDevTools.Communication.SpcInterfaceControl
{
  public class RawDataReceivedEventArgs : EventArgs
  {
    public int ReaderId;
    public string Data;
    public RawDataReceivedEventArgs(int _readerId, string _dataReceived)
    {
      ReaderId = _readerId; Data = _dataReceived;
    }
  }
}

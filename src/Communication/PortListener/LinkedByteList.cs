using System.Collections.Generic;

namespace caltatra.UwpDevTools.Communication.PortListener
{
    /// <summary>
    /// The bytes of a command result, as CommandResultEventArgs holds them.
    /// </summary>
    public class LinkedByteList : List<byte>
    {
    }
}

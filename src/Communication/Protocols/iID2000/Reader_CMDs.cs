namespace caltatra.UwpDevTools.Communication.Protocols.iID2000
{
    /// <summary>
    /// iID2000 reader commands, by the command bytes of iID2000.CMDbytes.
    /// </summary>
    public enum Reader_CMDs : byte
    {
        SendTest = CMDbytes.Reader_SendTest
    }
}

namespace caltatra.UwpDevTools.HostControl.JobControl
{
    /// <summary>
    /// The link layer of a command sent over the PCan bus.
    /// </summary>
    public class PCanLinkLayer
    {
        public PCanLinkLayer()
        {
            PCanLink = new PCanLink();
        }

        public PCanLink PCanLink { get; }
    }

    /// <summary>
    /// Writes PCan addresses big-endian, as ProtocolCommands.getPCanCommand does.
    /// </summary>
    public class PCanLink
    {
        /// <summary>
        /// The four bytes of the destination address.
        /// </summary>
        public byte[] getLinkLayer(uint _destAddr)
        {
            return new byte[] { (byte)(_destAddr >> 24), (byte)(_destAddr >> 16), (byte)(_destAddr >> 8), (byte)_destAddr };
        }

        /// <summary>
        /// Node and module bytes (the low 16 bits) of the destination address, then those of the source address.
        /// </summary>
        public byte[] getLinkLayer(uint _destAddr, uint _srcAddr)
        {
            return new byte[] { (byte)(_destAddr >> 8), (byte)_destAddr, (byte)(_srcAddr >> 8), (byte)_srcAddr };
        }
    }
}

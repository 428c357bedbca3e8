namespace caltatra.UwpDevTools.HostControl.Visualization.Display.Parameters.Fonts
{
    /// <summary>
    /// The glyph of one character: its column bytes, HeightPxBytes bytes a column.
    /// </summary>
    internal class FontCharacterDescriptor
    {
        internal FontCharacterDescriptor(char _character, uint _heightPxBytes, byte[] _data)
        {
            Character = _character;
            HeightPxBytes = _heightPxBytes;
            Data = _data;
        }

        internal char Character { get; }

        internal uint HeightPxBytes { get; }

        internal byte[] Data { get; }
    }
}

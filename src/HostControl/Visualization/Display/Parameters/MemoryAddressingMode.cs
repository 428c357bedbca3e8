/*
 * Addressing modes implicitly numbered 0 to 3, so Horizontal is the default value.
 */
namespace caltatra.UwpDevTools.HostControl.Visualization.Display.Parameters
{
    internal enum MemoryAddressingMode
    {
        Horizontal,
        Vertical,
        Page,
        invalid
    }
}

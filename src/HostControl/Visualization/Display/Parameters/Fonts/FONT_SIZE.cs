/*
 * Two font sizes numbered from 1; a default FONT_SIZE holds 0, which names neither.
 */
namespace caltatra.UwpDevTools.HostControl.Visualization.Display.Parameters.Fonts
{
    public enum FONT_SIZE
    {
        SMALL = 1,
        BIG = 2
    }
}

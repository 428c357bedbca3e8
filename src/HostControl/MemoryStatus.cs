/*
 * Reports the app's memory pressure from the Windows MemoryManager as a flag and as a percentage
 * of its limit.
 */
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;

namespace caltatra.UwpDevTools.HostControl
{
    public static class MemoryStatus
    {
        public static bool IsMemoryAvailable
        {
            // True while the usage level ranks below High in the enum order.
            get { return MemoryManager.AppMemoryUsageLevel < AppMemoryUsageLevel.High; }
        }

        public static int MemoryUsedPercentaje
        {
            // Multiplying before dividing keeps integer precision: 300 MB used of a 1000 MB limit
            // gives 30, and any fraction is truncated.
            get { return (int)(MemoryManager.AppMemoryUsage * 100 / MemoryManager.AppMemoryUsageLimit); }
        }
    }
}

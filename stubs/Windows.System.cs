// Stand-in for the Windows Runtime's Windows.System (MemoryManager) and Windows.System.Profile (AnalyticsInfo),
// read from this process and this machine: the memory limit is the machine's memory (/proc/meminfo), the device
// family version packs the four parts of the OS version into 16 bits each, as the host does.
using System.Linq;
using SysEnv = global::System.Environment;

namespace Windows.System
{
    public enum AppMemoryUsageLevel
    {
        Low,
        Medium,
        High,
        OverLimit
    }

    public static class MemoryManager
    {
        public static ulong AppMemoryUsage
        {
            get { return (ulong)global::System.Diagnostics.Process.GetCurrentProcess().WorkingSet64; }
        }

        public static ulong AppMemoryUsageLimit
        {
            get
            {
                string total = global::System.IO.File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"));
                return ulong.Parse(total.Split(' ').Where(p => p.Length > 0).ElementAt(1)) * 1024;
            }
        }

        public static AppMemoryUsageLevel AppMemoryUsageLevel
        {
            get
            {
                double used = (double)AppMemoryUsage / AppMemoryUsageLimit;
                return used >= 1 ? AppMemoryUsageLevel.OverLimit : used >= 0.8 ? AppMemoryUsageLevel.High : used >= 0.5 ? AppMemoryUsageLevel.Medium : AppMemoryUsageLevel.Low;
            }
        }
    }
}

namespace Windows.System.Profile
{
    public static class AnalyticsInfo
    {
        public static AnalyticsVersionInfo VersionInfo { get; } = new AnalyticsVersionInfo();
    }

    public class AnalyticsVersionInfo
    {
        public string DeviceFamilyVersion
        {
            get
            {
                global::System.Version v = SysEnv.OSVersion.Version;
                ulong packed = ((ulong)(ushort)v.Major << 48) | ((ulong)(ushort)v.Minor << 32) | ((ulong)(ushort)global::System.Math.Max(v.Build, 0) << 16) | (ushort)global::System.Math.Max(v.Revision, 0);
                return packed.ToString();
            }
        }
    }
}

using System;
using System.Diagnostics;

namespace caltatra.UwpDevTools
{
    /// <summary>
    /// Provides a STATIC StopWatch manager for performance measurement.
    /// </summary>
    public class StopWatch
    {
        /// <summary>
        /// One instance is shared by all callers, so concurrent timings overwrite each other.
        /// </summary>
        private static Stopwatch m_Stopwatch;

        /// <summary>
        /// Get the static Stopwatch instance.
        /// </summary>
        public static Stopwatch Instance
        {
            get
            {
                return m_Stopwatch;
            }
        }

        /// <summary>
        /// ReStarts a new Stopwatch
        /// </summary>
        public static void Start()
        {
            if (m_Stopwatch != null)
            {
                m_Stopwatch.Reset();
            }

            // Every Start replaces the instance, so references taken earlier from Instance keep
            // their old timing.
            m_Stopwatch = new Stopwatch();

            m_Stopwatch.Start();
        }

        /// <summary>
        /// Stops the running Stopwatch
        /// </summary>
        /// <returns>Elapsed <see cref="TimeSpan"/>.</returns>
        public static TimeSpan Stop()
        {
            if (m_Stopwatch != null)
            {
                m_Stopwatch.Stop();

                return m_Stopwatch.Elapsed;
            }
            else
            {
                // MinValue signals that Start was never called.
                return TimeSpan.MinValue;
            }
        }
    }
}

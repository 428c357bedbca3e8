using System.Threading;
using System.Threading.Tasks;

namespace caltatra.UwpDevTools
{
    /// <summary>
    /// <para>Provides Methods to Handle Thread Functions, espacially in Background/NonUIThread Context</para>
    /// <para>https://stackoverflow.com/questions/14394201/how-can-i-perform-a-short-delay-async-method-without-blocking-the-ui</para>
    /// </summary>
    public class ThreadFunctions
    {
        /// <summary>
        /// Sleeps the calling Thread for given amount of time. 
        /// </summary>
        /// <param name="_milliseconds">Time Spane to Sleep (in ms)</param>
        /// <param name="_cancelToken">CancellationToken to cancel Sleep respectivly return from Sleep.</param>
        public static void Sleep(int _milliseconds, CancellationToken _cancelToken)
        {
            try
            {
                if (_milliseconds > 0)
                {
                    // A blocking wait on Task.Delay lets the token end the sleep early. Values of
                    // zero or below return at once.
                    Task.Delay(_milliseconds, _cancelToken).GetAwaiter().GetResult();
                }
            }
            catch (TaskCanceledException) { }
        }

        /// <summary>
        /// Sleeps the calling Thread for given amount of time. 
        /// </summary>
        /// <param name="_milliseconds">Time Spane to Sleep (in ms)</param>
        /// <param name="_cancelToken">CancellationToken to cancel Sleep respectivly return from Sleep.</param>
        public static void Sleep(double _milliseconds, CancellationToken _cancelToken)
        {
            // The cast truncates toward zero, so 1.9 ms sleeps 1 ms and anything below 1 does not
            // sleep.
            Sleep((int)_milliseconds, _cancelToken);
        }

        /// <summary>
        /// Sleeps the calling Thread for given amount of time. 
        /// </summary>
        /// <param name="_milliseconds">Time Spane to Sleep (in ms)</param>
        public static void Sleep(int _milliseconds)
        {
            Sleep(_milliseconds, CancellationToken.None);
        }

        /// <summary>
        /// Sleeps the calling Thread for given amount of time. 
        /// </summary>
        /// <param name="_milliseconds">Time Spane to Sleep (in ms)</param>
        public static void Sleep(double _milliseconds)
        {
            Sleep((int)_milliseconds, CancellationToken.None);
        }
    }
}

using System;
using System.Globalization;

namespace caltatra.UwpDevTools.Converter
{
    /// <summary>
    /// The time field of a record (UDP and MSS messages): no ';' and no line end inside.
    /// </summary>
    public static class Record
    {
        private const string RECORD_TIME_FORMAT = "yyyy-MM-dd HH:mm:ss.fff";

        public static string ToRecordTimeStr(DateTime _time)
        {
            return _time.ToString(RECORD_TIME_FORMAT, CultureInfo.InvariantCulture);
        }

        public static DateTime FromRecordTimeStr(string _timeStr)
        {
            return DateTime.ParseExact(_timeStr.Trim(), RECORD_TIME_FORMAT, CultureInfo.InvariantCulture);
        }
    }
}

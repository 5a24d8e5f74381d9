/*
 * Plain data record for one log entry: its message, level, type, timestamped date and calling
 * member name.
 */
using System;

namespace Calsafen.B2B.Services.CustomLog
{
    public class LogItem
    {
        public String Message { get; set; }

        public LogLevel Level { get; set; }

        public LogType Type { get; set; }

        public DateTimeOffset Date { get; set; }

        public String CallerMemberName { get; set; }
    }
}

using System;
using System.Globalization;

namespace common
{
    /// <summary>
    /// A point in time in UTC, held as a DateTime; origin is the Unix epoch that time stamps count
    /// seconds from.
    /// </summary>
    public class MyTime
    {
        public static readonly DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long localUtcTimeStamp
        {
            get { return (long)(DateTime.UtcNow - origin).TotalSeconds; }
        }

        public DateTime utc { get; private set; }

        public MyTime(DateTime utc)
        {
            this.utc = utc;
        }

        /// <summary>
        /// Parses an HTTP date such as "Sun, 06 Nov 1994 08:49:37 GMT"; null when it is not one.
        /// </summary>
        public static MyTime FromString(string date)
        {
            DateTime parsed;
            if (DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
            {
                return new MyTime(parsed);
            }
            return null;
        }
    }

    public enum Platform
    {
        Android,
    }
}

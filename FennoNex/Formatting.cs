/*
 * Formats elapsed and remaining time as hh:mm:ss against the current UTC clock, and returns
 * "--:--:--" when no time is given.
 */
using System;

namespace FennoNex
{
    public class Formatting
    {
        public static string FormatTimeSince(DateTimeOffset? time)
        {
            string elapsedTime = "--:--:--";
            if (time != null)
                elapsedTime = (DateTimeOffset.UtcNow - time.Value).ToString(@"hh\:mm\:ss");
            return elapsedTime;
        }

        public static string FormatTimeUntil(DateTime? futureTime)
        {
            string remainingTime = "--:--:--";
            if (futureTime != null)
            {
                TimeSpan timeUntil = futureTime.Value - DateTime.UtcNow;
                // Clamping makes a time already past print as 00:00:00.
                if (timeUntil.TotalMilliseconds < 0) timeUntil = TimeSpan.Zero;
                remainingTime = timeUntil.ToString(@"hh\:mm\:ss");
            }
            return remainingTime;
        }
    }
}

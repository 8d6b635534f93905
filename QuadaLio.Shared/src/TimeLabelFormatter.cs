/*
 * Turns Unix timestamps into short local-time labels: clock time, yesterday, the day before, "n
 * days ago", or a date, depending on how many calendar days back the time falls.
 */
using System;
using System.Globalization;

namespace QuadaLio.Shared;

public static class TimeLabelFormatter
{
    public static string FormatConversationTime(long unixTimestamp)
    {
        // Zero or negative means no time, which gives an empty label.
        if (unixTimestamp <= 0)
        {
            return string.Empty;
        }

        // Values above 9,999,999,999 are treated as milliseconds, so 1700000000000 becomes
        // 1700000000 seconds.
        var time = DateTimeOffset.FromUnixTimeSeconds(unixTimestamp > 9_999_999_999 ? unixTimestamp / 1000 : unixTimestamp).LocalDateTime;
        var today = DateTime.Today;
        // Counts calendar days rather than elapsed hours, so 23:59 yesterday gives 1. Future times
        // give 0 or less and show as clock time.
        var days = (today - time.Date).Days;

        if (days <= 0)
        {
            return time.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        if (days == 1)
        {
            return "昨天";
        }

        if (days == 2)
        {
            return "前天";
        }

        if (days < 7)
        {
            return $"{days}天前";
        }

        // Seven or more days back shows MM-dd within this year, otherwise yyyy-MM-dd.
        return time.Year == today.Year
            ? time.ToString("MM-dd", CultureInfo.InvariantCulture)
            : time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    public static string FormatChatTime(long? unixTimestamp)
    {
        if (unixTimestamp is null or <= 0)
        {
            // With no usable timestamp, the current time is shown instead of an empty label.
            return DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        var time = DateTimeOffset
            .FromUnixTimeSeconds(unixTimestamp.Value > 9_999_999_999 ? unixTimestamp.Value / 1000 : unixTimestamp.Value)
            .LocalDateTime;
        var today = DateTime.Today;
        var days = (today - time.Date).Days;
        // Each label below also carries this HH:mm clock time.
        var timeText = time.ToString("HH:mm", CultureInfo.InvariantCulture);

        if (days <= 0)
        {
            return timeText;
        }

        if (days == 1)
        {
            return $"昨天 {timeText}";
        }

        if (days == 2)
        {
            return $"前天 {timeText}";
        }

        if (days < 7)
        {
            return $"{days}天前 {timeText}";
        }

        return time.Year == today.Year
            ? time.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture)
            : time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
    }
}

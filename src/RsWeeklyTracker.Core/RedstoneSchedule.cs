/*
 * Keeps extractor timestamps in Japan time at whole-minute precision within fixed bounds, computes
 * when the next use opens and formats timestamps for display.
 */
namespace RsWeeklyTracker.Core;

public static class RedstoneSchedule
{
    public static readonly DateTimeOffset MinimumTimestamp = new(1753, 1, 1, 0, 0, 0, ResetSchedule.JapanOffset);
    public static readonly DateTimeOffset MaximumTimestamp = new(9998, 12, 31, 23, 59, 0, ResetSchedule.JapanOffset);

    public static DateTimeOffset Normalize(DateTimeOffset timestamp)
    {
        var value = timestamp.ToOffset(ResetSchedule.JapanOffset);
        // Subtracting the remainder truncates to the minute, so 12:34:56.7 becomes 12:34:00, which
        // Validate accepts.
        var normalized = new DateTimeOffset(value.Ticks - value.Ticks % TimeSpan.TicksPerMinute, ResetSchedule.JapanOffset);
        Validate(normalized);
        return normalized;
    }

    public static void Validate(DateTimeOffset timestamp)
    {
        if (timestamp.Offset != ResetSchedule.JapanOffset || timestamp.Ticks % TimeSpan.TicksPerMinute != 0 ||
            timestamp < MinimumTimestamp || timestamp > MaximumTimestamp)
            throw new ArgumentException("REDSTONE抽出機の日時は1753～9998年の日本時間で、秒を含めずに入力してください。");
    }

    public static DateTimeOffset NextAvailableAt(DateTimeOffset timestamp)
    {
        Validate(timestamp);
        return timestamp.AddDays(7).AddMinutes(1);
    }

    /// <summary>
    /// Weekdays is indexed by DayOfWeek, where Sunday is 0, and InvariantCulture keeps the digits
    /// and separators fixed regardless of the user's locale.
    /// </summary>
    public static string Format(DateTimeOffset timestamp) =>
        timestamp.ToString("M/d", System.Globalization.CultureInfo.InvariantCulture) +
        $"({CsvCodec.Weekdays[(int)timestamp.DayOfWeek]}) " + timestamp.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
}

/*
 * Stand-in for net48 only: DateOnly, TimeOnly and string.Replace with a StringComparison are newer
 * than .NET Framework and no served package has them. Only the members CsvCodec calls are here,
 * and they parse and build through DateTime.
 */
using System.Globalization;

namespace System;

internal readonly struct DateOnly(DateTime date)
{
    private readonly DateTime date = date.Date;

    public static bool TryParseExact(string text, string format, IFormatProvider provider, DateTimeStyles style, out DateOnly result)
    {
        var parsed = DateTime.TryParseExact(text, format, provider, style, out var value);
        result = new DateOnly(value);
        return parsed;
    }

    public DateTime ToDateTime(TimeOnly time) => date + time.Time;
}

internal readonly struct TimeOnly(TimeSpan time)
{
    public static readonly TimeOnly MinValue = new(TimeSpan.Zero);

    public TimeSpan Time { get; } = time;
    public int Hour => Time.Hours;
    public int Minute => Time.Minutes;

    public static bool TryParseExact(string text, string format, IFormatProvider provider, DateTimeStyles style, out TimeOnly result)
    {
        var parsed = DateTime.TryParseExact(text, format, provider, style, out var value);
        result = new TimeOnly(value.TimeOfDay);
        return parsed;
    }
}

internal static class StringReplaceStub
{
    public static string Replace(this string text, string oldValue, string newValue, StringComparison comparison)
    {
        var result = new Text.StringBuilder();
        var start = 0;
        for (var found = text.IndexOf(oldValue, comparison); found >= 0; found = text.IndexOf(oldValue, start, comparison))
        {
            result.Append(text, start, found - start).Append(newValue);
            start = found + oldValue.Length;
        }
        return result.Append(text, start, text.Length - start).ToString();
    }
}

/*
 * Finds when the current daily or weekly period began in Japan time, so a moment just before the
 * reset still belongs to the previous period.
 */
namespace RsWeeklyTracker.Core;

public sealed record DailyResetSchedule(int Hour = 0, int Minute = 0)
{
    public DateTimeOffset PeriodStart(DateTimeOffset now)
    {
        Validate();
        var local = now.ToOffset(ResetSchedule.JapanOffset);
        var reset = new DateTimeOffset(
            local.Date.AddHours(Hour).AddMinutes(Minute), ResetSchedule.JapanOffset);
        // If today's reset is still ahead, the period began at yesterday's reset; with Hour 5,
        // 03:00 gives yesterday 05:00.
        return reset <= local ? reset : reset.AddDays(-1);
    }

    public void Validate()
    {
        if (Hour is < 0 or > 23 || Minute is < 0 or > 59)
            throw new ArgumentException("デイリーの更新時刻が正しくありません。");
    }
}

public sealed record ResetSchedule(DayOfWeek Day = DayOfWeek.Monday, int Hour = 0, int Minute = 0)
{
    public static readonly TimeSpan JapanOffset = TimeSpan.FromHours(9);

    public DateTimeOffset PeriodStart(DateTimeOffset now)
    {
        Validate();
        var local = now.ToOffset(JapanOffset);
        // Counts the days back to the latest reset weekday: for a Monday reset on a Wednesday, (3
        // − 1 + 7) % 7 = 2. On the reset day itself, before the reset time, a further week is
        // subtracted.
        var daysSince = ((int)local.DayOfWeek - (int)Day + 7) % 7;
        var day = local.Date.AddDays(-daysSince);
        var reset = new DateTimeOffset(
            day.AddHours(Hour).AddMinutes(Minute), JapanOffset);
        return reset <= local ? reset : reset.AddDays(-7);
    }

    public void Validate()
    {
        if ((int)Day is < 0 or > 6 || Hour is < 0 or > 23 || Minute is < 0 or > 59)
            throw new ArgumentException("更新曜日・時刻が正しくありません。");
    }
}

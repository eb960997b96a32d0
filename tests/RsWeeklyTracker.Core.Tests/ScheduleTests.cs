/*
 * The schedules the periods, reservations, rewards and the REDSTONE extractor rest on, in Japan time.
 */
using RsWeeklyTracker.Core;

namespace RsWeeklyTracker.Core.Tests;

/// <summary>
/// Checks period starts, reservation reading and timing, reward tiers and REDSTONE times at fixed
/// 2026 instants in Japan time.
/// </summary>
public sealed class ScheduleTests
{
    private static DateTimeOffset Japan(int month, int day, int hour, int minute = 0) =>
        new(2026, month, day, hour, minute, 0, ResetSchedule.JapanOffset);

    [Fact]
    public void PeriodsBeginAtTheLastResetInJapanTime()
    {
        var weekly = new ResetSchedule(DayOfWeek.Wednesday, 5, 0);
        // 12/16 is a Wednesday and 04:59 comes before its 05:00 reset, so the week began 12/9
        // 05:00. The reset minute itself already starts the new week, and Monday 12/21 still
        // belongs to it.
        Assert.Equal(Japan(12, 9, 5), weekly.PeriodStart(Japan(12, 16, 4, 59)));
        Assert.Equal(Japan(12, 16, 5), weekly.PeriodStart(Japan(12, 16, 5)));
        Assert.Equal(Japan(12, 16, 5), weekly.PeriodStart(Japan(12, 21, 0)));
        // At 03:00 the 05:00 daily reset hasn't come, so the day began 12/15 05:00.
        Assert.Equal(Japan(12, 15, 5), new DailyResetSchedule(5, 0).PeriodStart(Japan(12, 16, 3)));
        // 15:30 UTC on 11/30 is already 12/1 in Japan.
        var utc = new DateTimeOffset(2026, 11, 30, 15, 30, 0, TimeSpan.Zero);
        // 15:30 UTC on 11/30 is 00:30 on 12/1 in Japan. So both the raid month and the reservation
        // date fall on 12/1 at 00:00 Japan time.
        Assert.Equal(Japan(12, 1, 0), RaidSchedule.PeriodStart(utc));
        Assert.Equal(Japan(12, 1, 0), RaidSchedule.ReservationDate(utc));
        Assert.Throws<ArgumentException>(() => new ResetSchedule((DayOfWeek)7).PeriodStart(utc));
        Assert.Throws<ArgumentException>(() => new DailyResetSchedule(0, 60).PeriodStart(utc));
    }

    /// <summary>
    /// Slot 0 is read from 00:10, 0 or 0010, and full-width digits, colon and surrounding spaces
    /// are accepted. 0:00, 24:00 and 9:30 fail.
    /// </summary>
    [Theory]
    [InlineData("00:10", 0)]
    [InlineData("0", 0)]
    [InlineData("0010", 0)]
    [InlineData(" ９：００ ", 9)]
    [InlineData("1300", 13)]
    [InlineData("23", 23)]
    [InlineData("0:00", -1)]
    [InlineData("24:00", -1)]
    [InlineData("9:30", -1)]
    public void ReservationInputIsReadLeniently(string text, int slot)
    {
        Assert.Equal(slot >= 0, RaidSchedule.TryParseReservationInput(text, out var parsed));
        // On failure the out value is -1.
        Assert.Equal(slot, parsed);
    }

    [Fact]
    public void StoredReservationsTakeOnlyTheWrittenForm()
    {
        Assert.True(RaidSchedule.TryParseReservation(RaidSchedule.FormatReservation(7), out var slot) && slot == 7);
        // The stored form is stricter than input: 7:00 and 00:00 both fail.
        Assert.False(RaidSchedule.TryParseReservation("7:00", out _));
        Assert.False(RaidSchedule.TryParseReservation("00:00", out _));
    }

    [Fact]
    public void ReservationTimingAndReminderFollowTheSlot()
    {
        var date = Japan(12, 16, 0);
        // Slot 0 falls at 00:10, not at midnight.
        Assert.Equal(Japan(12, 16, 0, 10), RaidSchedule.ReservationTimeOn(date, 0));
        // For slot 13, 12:44 is Scheduled, 12:45 is Within15Minutes, 13:00 itself is
        // Within3Minutes, and 13:01 is Passed.
        Assert.Equal(RaidReservationTiming.Scheduled, RaidSchedule.GetReservationTiming(date, 13, Japan(12, 16, 12, 44)));
        Assert.Equal(RaidReservationTiming.Within15Minutes, RaidSchedule.GetReservationTiming(date, 13, Japan(12, 16, 12, 45)));
        Assert.Equal(RaidReservationTiming.Within3Minutes, RaidSchedule.GetReservationTiming(date, 13, Japan(12, 16, 13)));
        Assert.Equal(RaidReservationTiming.Passed, RaidSchedule.GetReservationTiming(date, 13, Japan(12, 16, 13, 1)));
        Assert.Equal(RaidReservationTiming.None, RaidSchedule.GetReservationTiming(date, null, Japan(12, 16, 13)));

        // A 3-minute lead fires at 12:57 but not at 12:56, and a 6-minute lead doesn't fire at
        // 13:00.
        Assert.True(RaidSchedule.ShouldNotifyReservation(date, 13, Japan(12, 16, 12, 57), 3));
        Assert.False(RaidSchedule.ShouldNotifyReservation(date, 13, Japan(12, 16, 12, 56), 3));
        Assert.False(RaidSchedule.ShouldNotifyReservation(date, 13, Japan(12, 16, 13), 6));
        Assert.Equal(13, RaidSchedule.NextReservationSlot(Japan(12, 16, 12, 30)));
        // At 23:00 the last slot has begun, so none is left.
        Assert.Null(RaidSchedule.NextReservationSlot(Japan(12, 16, 23)));
    }

    /// <summary>
    /// In these sample counts, 4 is Bronze and 5 is already Silver.
    /// </summary>
    [Theory]
    [InlineData(0, RaidRewardTier.None)]
    [InlineData(4, RaidRewardTier.Bronze)]
    [InlineData(5, RaidRewardTier.Silver)]
    [InlineData(9, RaidRewardTier.Gold)]
    [InlineData(12, RaidRewardTier.Platinum)]
    public void RewardTiersFollowTheMonthlyClears(int clears, RaidRewardTier tier) =>
        Assert.Equal(tier, RaidSchedule.GetRewardTier(clears));

    [Fact]
    public void RedstoneTimesAreKeptToTheMinuteInJapanTime()
    {
        // 01:00:59 UTC is 10:00:59 in Japan, and the seconds are dropped.
        Assert.Equal(Japan(12, 16, 10), RedstoneSchedule.Normalize(new DateTimeOffset(2026, 12, 16, 1, 0, 59, TimeSpan.Zero)));
        Assert.Equal("12/16(水) 10:00", RedstoneSchedule.Format(Japan(12, 16, 10)));
        // NextAvailableAt refuses a time not given at the Japan offset, and Normalize refuses year
        // 9999.
        Assert.Throws<ArgumentException>(() => RedstoneSchedule.NextAvailableAt(new DateTimeOffset(2026, 12, 16, 1, 0, 0, TimeSpan.Zero)));
        Assert.Throws<ArgumentException>(() => RedstoneSchedule.Normalize(new DateTimeOffset(9999, 1, 1, 0, 0, 0, ResetSchedule.JapanOffset)));
    }
}

/*
 * Holds the raid rules as stateless static functions in Japan time: four bosses with three clears
 * each, and 24 daily reservation slots, where slot 0 means 00:10 and every other slot means its
 * hour on the hour. Parsing turns user text into a slot, and ReservationTimeOn turns a slot and a
 * reservation day into an instant. Both the timing state and the reminder decision are computed
 * from that instant. Monthly clear totals map to a reward tier.
 */
using System.Globalization;

namespace RsWeeklyTracker.Core;

public static class RaidSchedule
{
    public const int ClearsPerBoss = 3;
    /// <summary>
    /// Equals Bosses.Count times ClearsPerBoss (4 × 3), the total at which GetRewardTier first
    /// returns Platinum.
    /// </summary>
    public const int MaxMonthlyClears = 12;
    public const int MinNotificationMinutes = 1;
    public const int MaxNotificationMinutes = 5;
    public const int DefaultNotificationMinutes = 3;

    public static IReadOnlyList<string> Bosses { get; } =
        Array.AsReadOnly(new[] { "骸骨王", "ドラゴート", "ソメル・ノチェス", "ケルベロス" });

    public static IReadOnlyList<int> ReservationSlots { get; } =
        Array.AsReadOnly(Enumerable.Range(0, 24).ToArray());

    public static bool IsValidReservationSlot(int slot) => slot is >= 0 and <= 23;

    /// <summary>
    /// Slot 0 is the only slot not on the hour; FormatReservation, both parsers and
    /// ReservationTimeOn must agree on this 10-minute shift.
    /// </summary>
    public static int ReservationMinute(int slot) => slot == 0 ? 10 : 0;

    public static string FormatReservation(int slot)
    {
        if (!IsValidReservationSlot(slot))
            throw new ArgumentOutOfRangeException(nameof(slot));

        return slot == 0 ? "00:10" : $"{slot:00}:00";
    }

    /// <summary>
    /// Accepts only what FormatReservation writes: "00:10", or hours 01–23 as two digits followed
    /// by ":00". NumberStyles.None rejects signs and spaces, so "00:00" and " 9:00" fail and slot
    /// stays -1.
    /// </summary>
    public static bool TryParseReservation(string text, out int slot)
    {
        slot = -1;
        if (text == "00:10")
        {
            slot = 0;
            return true;
        }

        if (text.Length == 5 && text[2] == ':'
            && text[3] == '0' && text[4] == '0'
            && int.TryParse(text.AsSpan(0, 2), NumberStyles.None,
                CultureInfo.InvariantCulture, out var value)
            && value is >= 1 and <= 23)
        {
            slot = value;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Tries looser forms in turn after trimming and full-width conversion: canonical text, "0:10"
    /// or "0010", "H:00" or "HH:00", "HH00", then a bare hour. For example "９：００" becomes "9:00",
    /// which gives slot 9; "0" alone gives slot 0 (00:10), while "0:00" fails every branch.
    /// </summary>
    public static bool TryParseReservationInput(string text, out int slot)
    {
        slot = -1;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var normalized = NormalizeDigits(text.Trim());
        if (normalized.Length == 0)
            return false;

        if (TryParseReservation(normalized, out slot))
            return true;
        if (normalized is "0:10" or "0010")
        {
            slot = 0;
            return true;
        }

        if (normalized.EndsWith(":00", StringComparison.Ordinal)
            && normalized.Length is 4 or 5
            && int.TryParse(normalized[..^3],
                NumberStyles.None, CultureInfo.InvariantCulture,
                out var hour) && hour is >= 1 and <= 23)
        {
            slot = hour;
            return true;
        }

        if (normalized.Length == 4 && normalized.EndsWith("00", StringComparison.Ordinal)
            && int.TryParse(normalized[..2], NumberStyles.None,
                CultureInfo.InvariantCulture, out var hourOnly)
            && hourOnly is >= 1 and <= 23)
        {
            slot = hourOnly;
            return true;
        }

        if (normalized.Length <= 2
            && int.TryParse(normalized, NumberStyles.None,
                CultureInfo.InvariantCulture, out var bare) && IsValidReservationSlot(bare))
        {
            slot = bare;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Converts full-width digits and the full-width colon to ASCII one character for one, so the
    /// positions and lengths the parsers check are unchanged.
    /// </summary>
    private static string NormalizeDigits(string value)
    {
        var chars = new char[value.Length];
        for (var i = 0; i < value.Length; i++)
        {
            chars[i] = value[i] switch
            {
                >= '０' and <= '９' => (char)(value[i] - '０' + '0'),
                '：' => ':',
                _ => value[i]
            };
        }

        return new string(chars);
    }

    /// <summary>
    /// Midnight of the Japan calendar day that contains now; 15:30 UTC is already 00:30 of the next
    /// day in Japan, so that next day is returned.
    /// </summary>
    public static DateTimeOffset ReservationDate(DateTimeOffset now) =>
        new(now.ToOffset(ResetSchedule.JapanOffset).Date, ResetSchedule.JapanOffset);

    public static DateTimeOffset ReservationTimeOn(DateTimeOffset reservationDate, int slot)
    {
        if (!IsValidReservationSlot(slot))
            throw new ArgumentOutOfRangeException(nameof(slot));

        var localDate = reservationDate.ToOffset(ResetSchedule.JapanOffset).Date;
        return new DateTimeOffset(
            localDate.AddHours(slot).AddMinutes(ReservationMinute(slot)),
            ResetSchedule.JapanOffset);
    }

    /// <summary>
    /// Returns the first slot today whose time is strictly after now: 12:30 gives 13 and 00:05
    /// gives 0. From 23:00 on, no slot is left and the result is null.
    /// </summary>
    public static int? NextReservationSlot(DateTimeOffset now)
    {
        var date = ReservationDate(now);
        foreach (var slot in ReservationSlots)
        {
            if (ReservationTimeOn(date, slot) > now)
                return slot;
        }

        return null;
    }

    public static RaidReservationTiming GetReservationTiming(
        DateTimeOffset? reservationDate, int? slot, DateTimeOffset now)
    {
        if (reservationDate is null || slot is null || !IsValidReservationSlot(slot.Value))
            return RaidReservationTiming.None;

        // Both bounds are inclusive: exactly 3 minutes left is Within3Minutes, exactly 15 is
        // Within15Minutes, and zero left is still Within3Minutes rather than Passed.
        var remaining = ReservationTimeOn(reservationDate.Value, slot.Value) - now;
        if (remaining < TimeSpan.Zero)
            return RaidReservationTiming.Passed;
        if (remaining <= TimeSpan.FromMinutes(3))
            return RaidReservationTiming.Within3Minutes;
        if (remaining <= TimeSpan.FromMinutes(15))
            return RaidReservationTiming.Within15Minutes;

        return RaidReservationTiming.Scheduled;
    }

    public static bool ShouldNotifyReservation(
        DateTimeOffset? reservationDate, int? slot, DateTimeOffset now, int leadMinutes)
    {
        if (leadMinutes is < MinNotificationMinutes or > MaxNotificationMinutes
            || reservationDate is null || slot is null
            || !IsValidReservationSlot(slot.Value))
            return false;

        var remaining = ReservationTimeOn(reservationDate.Value, slot.Value) - now;
        // The window is closed at both ends; with a lead of 3, this is true from 3 minutes before
        // the start through the start itself. A lead outside 1–5 returns false instead of
        // throwing.
        return remaining >= TimeSpan.Zero && remaining <= TimeSpan.FromMinutes(leadMinutes);
    }

    public static RaidRewardTier GetRewardTier(int clears) => clears switch
    {
        <= 0 => RaidRewardTier.None,
        <= 4 => RaidRewardTier.Bronze,
        <= 8 => RaidRewardTier.Silver,
        <= 11 => RaidRewardTier.Gold,
        _ => RaidRewardTier.Platinum
    };

    public static string RewardLabel(RaidRewardTier tier) => tier switch
    {
        RaidRewardTier.Bronze => "ブロンズ（1～4回）",
        RaidRewardTier.Silver => "シルバー（5～8回）",
        RaidRewardTier.Gold => "ゴールド（9～11回）",
        RaidRewardTier.Platinum => "プラチナ（12回）",
        _ => "報酬なし（0回）"
    };

    public static DateTimeOffset PeriodStart(DateTimeOffset now)
    {
        var local = now.ToOffset(ResetSchedule.JapanOffset);
        return new DateTimeOffset(local.Year, local.Month, 1, 0, 0, 0, ResetSchedule.JapanOffset);
    }
}

/*
 * Holds one character's progress as parallel lists: for the weekly, daily and manual periods, a
 * list of done flags and a matching list of included flags. Raid progress is kept as clear counts
 * per boss, together with a reservation slot. The methods ending in For choose the lists by
 * CheckPeriod; raid progress is measured by counts against the fixed total of 12 rather than by
 * flags. VisibleTabs decides which period tabs show the character.
 */
namespace RsWeeklyTracker.Core;

public sealed class CharacterProgress
{
    public CharacterTabs VisibleTabs { get; set; } = CharacterTabs.All;

    /// <summary>
    /// Every list is copied, so later changes to the caller's sequences don't reach this object. An
    /// omitted included list defaults to all true, with the same length as its done list. Omitted
    /// daily and manual flags default to two and one unchecked tasks, and omitted raid counts to
    /// zero per boss.
    /// </summary>
    public CharacterProgress(
        string name,
        IEnumerable<bool> completed,
        IEnumerable<bool>? included = null,
        string accountId = "",
        string server = "",
        IEnumerable<bool>? dailyCompleted = null,
        IEnumerable<bool>? dailyIncluded = null,
        DateTimeOffset? redstoneTimestamp = null,
        string notes = "",
        IEnumerable<bool>? manualCompleted = null,
        IEnumerable<bool>? manualIncluded = null,
        IEnumerable<int>? raidCounts = null,
        IEnumerable<bool>? raidIncluded = null,
        int? raidReservationSlot = null)
    {
        Name = name;
        Completed = completed.ToList();
        Included = included?.ToList() ?? Enumerable.Repeat(true, Completed.Count).ToList();
        AccountId = accountId;
        Server = server;
        RedstoneTimestamp = redstoneTimestamp;
        Notes = notes;
        DailyCompleted = dailyCompleted?.ToList() ?? [false, false];
        DailyIncluded = dailyIncluded?.ToList() ?? Enumerable.Repeat(true, DailyCompleted.Count).ToList();
        ManualCompleted = manualCompleted?.ToList() ?? [false];
        ManualIncluded = manualIncluded?.ToList()
            ?? Enumerable.Repeat(true, ManualCompleted.Count).ToList();
        RaidCounts = raidCounts?.ToList()
            ?? Enumerable.Repeat(0, RaidSchedule.Bosses.Count).ToList();
        RaidIncluded = raidIncluded?.ToList() ?? Enumerable.Repeat(true, RaidSchedule.Bosses.Count).ToList();
        RaidReservationSlot = raidReservationSlot;
    }

    public string Name { get; set; }
    public string AccountId { get; set; }
    public string Server { get; set; }
    public string Notes { get; set; }
    public DateTimeOffset? RedstoneTimestamp { get; set; }

    public DateTimeOffset? RedstoneNextAvailableAt =>
        RedstoneTimestamp is { } timestamp ? RedstoneSchedule.NextAvailableAt(timestamp) : null;
    public List<bool> Completed { get; }
    public List<bool> Included { get; }
    public List<bool> DailyCompleted { get; }
    public List<bool> DailyIncluded { get; }
    public List<bool> ManualCompleted { get; }
    public List<bool> ManualIncluded { get; }
    public List<int> RaidCounts { get; }
    public List<bool> RaidIncluded { get; }
    public int? RaidReservationSlot { get; set; }
    public int TargetCount => Included.Count(flag => flag);
    /// <summary>
    /// Counts a task only when both its done flag and its included flag are set. Included is read
    /// by the same index, so it must be at least as long as Completed.
    /// </summary>
    public int CompletedCount => Completed.Where((flag, index) => flag && Included[index]).Count();
    /// <summary>
    /// Looks only at the weekly lists; HasPendingFor covers the other periods.
    /// </summary>
    public bool HasPending => CompletedCount < TargetCount;

    public bool IsVisibleOn(CheckPeriod period)
    {
        return VisibleTabs.HasFlag(period switch
        {
            CheckPeriod.Weekly => CharacterTabs.Weekly,
            CheckPeriod.Daily => CharacterTabs.Daily,
            CheckPeriod.Manual => CharacterTabs.Manual,
            CheckPeriod.Raid => CharacterTabs.Raid,
            _ => throw new ArgumentOutOfRangeException(nameof(period))
        });
    }

    /// <summary>
    /// Raid has no flag list and throws here; raid progress is read through RaidCounts instead.
    /// </summary>
    public List<bool> Checks(CheckPeriod period) => period switch
    {
        CheckPeriod.Weekly => Completed,
        CheckPeriod.Daily => DailyCompleted,
        CheckPeriod.Manual => ManualCompleted,
        _ => throw new ArgumentOutOfRangeException(nameof(period))
    };

    public List<bool> Targets(CheckPeriod period) => period switch
    {
        CheckPeriod.Weekly => Included,
        CheckPeriod.Daily => DailyIncluded,
        CheckPeriod.Manual => ManualIncluded,
        CheckPeriod.Raid => RaidIncluded,
        _ => throw new ArgumentOutOfRangeException(nameof(period))
    };

    /// <summary>
    /// The raid target is always 4 bosses × 3 clears = 12, whatever RaidIncluded holds. Counts of
    /// 3, 3, 2 and 0 give 8 done, so HasPendingFor returns true.
    /// </summary>
    public int TargetCountFor(CheckPeriod period) =>
        period == CheckPeriod.Raid ? RaidSchedule.Bosses.Count * RaidSchedule.ClearsPerBoss
        : Targets(period).Count(flag => flag);
    public int CompletedCountFor(CheckPeriod period) =>
        period == CheckPeriod.Raid ? RaidCounts.Sum()
        : Checks(period).Where((flag, index) => flag && Targets(period)[index]).Count();
    /// <summary>
    /// For raid, a boss counts as complete only when its count equals ClearsPerBoss exactly.
    /// </summary>
    public bool IsContentComplete(int content, CheckPeriod period) =>
        period == CheckPeriod.Raid
            ? RaidCounts[content] == RaidSchedule.ClearsPerBoss : Checks(period)[content];
    public bool HasPendingFor(CheckPeriod period) =>
        CompletedCountFor(period) < TargetCountFor(period);
}

public sealed record ContentEdit(string Name, int? OriginalIndex = null);

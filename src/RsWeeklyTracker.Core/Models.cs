/*
 * Defines the tracker's saved state and the enums it uses. Create builds a starting state whose
 * week, day and raid dates are already aligned, Clone copies it into new top-level lists, and
 * Validate checks every cross-field rule before the state is stored. Each character's check lists
 * must have the same length as the matching content lists. Validate relies on ResetSchedule,
 * DailyResetSchedule, RaidSchedule and RedstoneSchedule for date alignment, and it throws
 * ArgumentException at the first rule that fails.
 */
using System.Linq;

namespace RsWeeklyTracker.Core;

public enum CheckPeriod
{
    Weekly,
    Daily,
    Manual,
    Raid,
}

/// <summary>
/// Bit flags, so a character can show any mix of tabs; All is 15, and Weekly | Raid, for example,
/// is 9.
/// </summary>
[Flags]
public enum CharacterTabs
{
    None = 0,
    Weekly = 1 << 0,
    Daily = 1 << 1,
    Manual = 1 << 2,
    Raid = 1 << 3,
    All = Weekly | Daily | Manual | Raid,
}

public enum RedstoneTiming
{
    Unset,
    Waiting,
    Within48Hours,
    Within24Hours,
    Available,
}

/// <summary>
/// アプリの保存対象。
/// </summary>
public sealed class TrackerState
{
    /// <summary>
    /// Validate uses this limit for both the character list and the account ID list.
    /// </summary>
    public const int MaxCharacters = 2000;
    public const int MaxContents = 64;
    public const int MaxNameLength = 80;
    public const int MaxNotesLength = 4000;
    /// <summary>
    /// A non-empty character Server must equal one of these entries exactly.
    /// </summary>
    public static IReadOnlyList<string> Servers { get; } = Array.AsReadOnly(["S", "V", "B", "金"]);
    public ResetSchedule Schedule { get; set; } = new();
    public DateTimeOffset PeriodStart { get; set; }
    public DailyResetSchedule DailySchedule { get; set; } = new();
    public DateTimeOffset? DailyPeriodStart { get; set; }
    public DateTimeOffset? RaidPeriodStart { get; set; }
    public DateTimeOffset? RaidReservationDate { get; set; }
    public List<string> AccountIds { get; set; } = [];
    public List<string> DailyContents { get; set; } = [];
    public List<string> ManualContents { get; set; } = [];
    public List<string> Contents { get; set; } = [];
    public List<CharacterProgress> Characters { get; set; } = [];

    /// <summary>
    /// Every date field is set from now, so a new state has no null dates. When redstoneEdition is
    /// true the content lists stay empty; otherwise each list gets starter entries.
    /// </summary>
    public static TrackerState Create(DateTimeOffset now, bool redstoneEdition = true)
    {
        var state = new TrackerState
        {
            PeriodStart = new ResetSchedule(DayOfWeek.Monday, 0, 0).PeriodStart(now),
            DailyPeriodStart = new DailyResetSchedule(0, 0).PeriodStart(now),
            RaidPeriodStart = RaidSchedule.PeriodStart(now),
            RaidReservationDate = RaidSchedule.ReservationDate(now),
        };
        if (!redstoneEdition)
        {
            state.Contents = ["週間ダンジョン", "週間ボス", "週間クエスト"];
            state.DailyContents = ["デイリークエスト"];
            state.ManualContents = ["任意のタスク"];
        }
        return state;
    }

    /// <summary>
    /// Weekly, Daily and Manual return the state's own list, so editing it changes the state. Raid
    /// builds a new list from RaidSchedule.Bosses, so edits to that list are not kept.
    /// </summary>
    public List<string> ContentsFor(CheckPeriod period) => period switch
    {
        CheckPeriod.Weekly => Contents,
        CheckPeriod.Daily => DailyContents,
        CheckPeriod.Manual => ManualContents,
        CheckPeriod.Raid => RaidSchedule.Bosses.ToList(),
        _ => throw new ArgumentOutOfRangeException(nameof(period)),
    };

    /// <summary>
    /// Top-level lists are rebuilt and each character is rebuilt from its properties. A property
    /// added to CharacterProgress must also be passed here, or the copy loses it.
    /// </summary>
    public TrackerState Clone() => new()
    {
        Schedule = Schedule,
        PeriodStart = PeriodStart,
        DailySchedule = DailySchedule,
        DailyPeriodStart = DailyPeriodStart,
        RaidPeriodStart = RaidPeriodStart,
        RaidReservationDate = RaidReservationDate,
        AccountIds = [.. AccountIds],
        DailyContents = [.. DailyContents],
        ManualContents = [.. ManualContents],
        Contents = [.. Contents],
        Characters = Characters.Select(character => new CharacterProgress(
                character.Name,
                character.Completed,
                character.Included,
                character.AccountId,
                character.Server,
                character.DailyCompleted,
                character.DailyIncluded,
                character.RedstoneTimestamp,
                character.Notes,
                character.ManualCompleted,
                character.ManualIncluded,
                character.RaidCounts,
                character.RaidIncluded,
                character.RaidReservationSlot)
            { VisibleTabs = character.VisibleTabs })
            .ToList(),
    };

    public void Validate()
    {
        // The schedules are checked first because the alignment checks below call their
        // PeriodStart.
        Schedule.Validate();
        DailySchedule.Validate();
        // A start date is valid only if it carries the Japan offset and the schedule maps it to
        // itself, which means it already sits on a period boundary.
        if (PeriodStart.Offset != ResetSchedule.JapanOffset || Schedule.PeriodStart(PeriodStart) != PeriodStart)
            throw new ArgumentException("週開始日と更新曜日・時刻が一致していません。");
        // The daily start, raid start and reservation date are optional, and each is checked only
        // when it is set.
        if (DailyPeriodStart is { } dailyStart && (dailyStart.Offset != ResetSchedule.JapanOffset || DailySchedule.PeriodStart(dailyStart) != dailyStart))
            throw new ArgumentException("デイリー開始日と更新時刻が一致していません。");
        if (RaidPeriodStart is { } raidStart && (raidStart.Offset != ResetSchedule.JapanOffset || RaidSchedule.PeriodStart(raidStart) != raidStart))
            throw new ArgumentException("レイドの月開始日は日本時間の毎月1日0:00にしてください。");
        if (RaidReservationDate is { } raidDate && (raidDate.Offset != ResetSchedule.JapanOffset || RaidSchedule.ReservationDate(raidDate) != raidDate))
            throw new ArgumentException("レイドの予約日付は日本時間の0:00にしてください。");
        if (Contents.Count > MaxContents || DailyContents.Count > MaxContents || ManualContents.Count > MaxContents)
            throw new ArgumentException($"コンテンツは週間・デイリー・手動それぞれ{MaxContents}個まで登録できます。");
        ValidateNames(Contents, "コンテンツ名");
        ValidateNames(DailyContents, "デイリーコンテンツ名");
        ValidateNames(ManualContents, "手動コンテンツ名");
        if (AccountIds.Count > MaxCharacters)
            throw new ArgumentException($"IDは{MaxCharacters}個まで登録できます。");
        ValidateNames(AccountIds, "ID");
        if (Characters.Count > MaxCharacters)
            throw new ArgumentException($"キャラは{MaxCharacters}人まで登録できます。");
        ValidateNames(Characters.Select(character => character.Name), "キャラ名");
        // An empty AccountId means no account. Any other value must match a registered ID exactly,
        // case included, even though ValidateNames treats IDs that differ only in case as
        // duplicates.
        if (Characters.Any(character => character.AccountId != "" && !AccountIds.Contains(character.AccountId, StringComparer.Ordinal)))
            throw new ArgumentException("キャラに設定されたIDが登録されていません。");
        if (Characters.Any(character => character.Server != "" && !Servers.Contains(character.Server)))
            throw new ArgumentException("サーバはS・V・B・金から選んでください。");
        foreach (var character in Characters)
        {
            // Any bit outside All, such as 16, is rejected; None (0) passes.
            if ((character.VisibleTabs & ~CharacterTabs.All) != 0)
                throw new ArgumentException("キャラの表示タブ設定が正しくありません。");
            if (character.RedstoneTimestamp is { } timestamp) RedstoneSchedule.Validate(timestamp);
            // Notes may be empty but not null. Carriage return, line feed and tab are the only
            // control characters allowed.
            if (character.Notes is null || character.Notes.Length > MaxNotesLength || character.Notes.Any(value => char.IsControl(value) && value is not '\r' and not '\n' and not '\t'))
                throw new ArgumentException($"備考は{MaxNotesLength}文字以下で入力してください。改行・タブ以外の制御文字は使用できません。");
        }
        // Adding or removing a content entry must resize every character's Completed and Included
        // lists for that period in the same change, or this check fails.
        if (Characters.Any(character =>
            character.Completed.Count != Contents.Count ||
            character.Included.Count != Contents.Count ||
            character.DailyCompleted.Count != DailyContents.Count ||
            character.DailyIncluded.Count != DailyContents.Count ||
            character.ManualCompleted.Count != ManualContents.Count ||
            character.ManualIncluded.Count != ManualContents.Count))
            throw new ArgumentException("チェック数・対象設定とコンテンツ数が一致していません。");
        // Without a daily start, every daily flag must be false.
        if (DailyPeriodStart is null && Characters.Any(character => character.DailyCompleted.Any(flag => flag)))
            throw new ArgumentException("デイリーのチェックには開始日が必要です。");
        // Each character needs one count per boss, each from 0 to 3: counts [3, 0, 1, 2] pass, and
        // a 4 fails.
        if (Characters.Any(character =>
            character.RaidCounts.Count != RaidSchedule.Bosses.Count ||
            character.RaidIncluded.Count != RaidSchedule.Bosses.Count ||
            character.RaidCounts.Any(count => count is < 0 or > RaidSchedule.ClearsPerBoss)))
            throw new ArgumentException("レイドは4ボスそれぞれ0～3回で記録してください。");
        if (RaidPeriodStart is null && Characters.Any(character => character.RaidCounts.Any(count => count > 0)))
            throw new ArgumentException("レイドの記録には月開始日が必要です。");
        if (Characters.Any(character => character.RaidReservationSlot is { } slot && !RaidSchedule.IsValidReservationSlot(slot)))
            throw new ArgumentException("レイドの予約時間は00:10または01:00～23:00にしてください。");
        // A character's reservation slot is only allowed when the state has a reservation date.
        if (RaidReservationDate is null && Characters.Any(character => character.RaidReservationSlot is not null))
            throw new ArgumentException("レイドの予約時間には予約日付が必要です。");
    }

    private static void ValidateNames(IEnumerable<string> names, string label)
    {
        // The comparison ignores case, so "Boss" and "boss" count as duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            // Rejects blank names, names over 80 characters, any control character including tab
            // or newline, and leading or trailing spaces; " x " fails the Trim check.
            if (string.IsNullOrWhiteSpace(name) || name.Length > MaxNameLength || name.Any(char.IsControl) || name != name.Trim())
                throw new ArgumentException($"{label}は前後の空白・改行なしで1～{MaxNameLength}文字にしてください。");
            if (!seen.Add(name)) throw new ArgumentException($"同じ{label}が複数あります：{name}");
        }
    }
}

namespace RsWeeklyTracker.Core;

public sealed record ResetSchedule(
    DayOfWeek Day = DayOfWeek.Monday,
    int Hour = 0,
    int Minute = 0)
{
    public static readonly TimeSpan JapanOffset = TimeSpan.FromHours(9);

    public DateTimeOffset PeriodStart(DateTimeOffset now)
    {
        // Fails before any date arithmetic, so an out-of-range hour or minute never shifts the
        // computed start into another day.
        Validate();
        var localNow = now.ToOffset(JapanOffset);
        // Days since the most recent reset weekday in Japan time, 0..6; e.g. Wednesday (3) with a
        // Monday reset (1) gives 2, Sunday (0) gives (0-1+7)%7 = 6.
        var daysBack = ((int)localNow.DayOfWeek - (int)Day + 7) % 7;
        var dateTime = localNow.Date
            .AddDays(-daysBack)
            .AddHours(Hour)
            .AddMinutes(Minute);
        var value = new DateTimeOffset(dateTime, JapanOffset);
        // On the reset weekday itself the candidate can still lie ahead of now (Monday 00:00
        // reached but reset set at 05:00), so the start falls back a week; a moment exactly at the
        // reset counts as inside the new period.
        return value <= localNow ? value : value.AddDays(-7);
    }

    public void Validate()
    {
        // Also rejects DayOfWeek values cast from integers outside 0..6, which the enum type alone
        // does not prevent.
        if (Day is < DayOfWeek.Sunday or > DayOfWeek.Saturday || Hour is < 0 or > 23 || Minute is < 0 or > 59)
            throw new ArgumentException("更新曜日・時刻が正しくありません。");
    }
}

public sealed class CharacterProgress
{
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
        IEnumerable<bool>? manualIncluded = null)
    {
        Name = name;
        Completed = completed.ToList();
        // A missing target list means every content is a target, sized to match the check list.
        Included = included?.ToList()
            ?? Enumerable.Repeat(true, Completed.Count).ToList();
        AccountId = accountId;
        Server = server;
        RedstoneTimestamp = redstoneTimestamp;
        Notes = notes;
        // Without saved daily checks a character starts with two unchecked daily slots, which
        // Validate then requires to equal DailyContents.Count.
        DailyCompleted = dailyCompleted?.ToList() ?? [false, false];
        DailyIncluded = dailyIncluded?.ToList()
            ?? Enumerable.Repeat(true, DailyCompleted.Count).ToList();
        // Defaults to one unchecked manual slot, so the state is valid only when ManualContents
        // holds exactly one name.
        ManualCompleted = manualCompleted?.ToList() ?? [false];
        ManualIncluded = manualIncluded?.ToList()
            ?? Enumerable.Repeat(true, ManualCompleted.Count).ToList();
    }

    public string Name { get; set; }
    public string AccountId { get; set; }
    public string Server { get; set; }
    public string Notes { get; set; }
    public DateTimeOffset? RedstoneTimestamp { get; set; }
    public DateTimeOffset? RedstoneNextAvailableAt =>
        RedstoneTimestamp is { } value ? RedstoneSchedule.NextAvailableAt(value) : null;
    public List<bool> Completed { get; }
    public List<bool> Included { get; }
    public List<bool> DailyCompleted { get; }
    public List<bool> DailyIncluded { get; }
    public List<bool> ManualCompleted { get; }
    public List<bool> ManualIncluded { get; }
    public int TargetCount => Included.Count(flag => flag);
    /// <summary>
    /// Only checks whose matching Included flag is set count, so unticking a target drops its check
    /// from the total without clearing it; indexing assumes Included is at least as long as
    /// Completed.
    /// </summary>
    public int CompletedCount => Completed.Where((flag, index) => flag && Included[index]).Count();
    public bool HasPending => CompletedCount < TargetCount;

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
        _ => throw new ArgumentOutOfRangeException(nameof(period))
    };

    public int TargetCountFor(CheckPeriod period) =>
        Targets(period).Count(flag => flag);

    public int CompletedCountFor(CheckPeriod period) {
        var checks = Checks(period);
        var targets = Targets(period);
        // Same rule as CompletedCount for any period; a targets list shorter than checks throws
        // when indexed.
        return checks.Where((flag, index) => flag && targets[index]).Count();
    }

    public bool HasPendingFor(CheckPeriod period) =>
        CompletedCountFor(period) < TargetCountFor(period);
}

public sealed record ContentEdit(
    string Name,
    int? OriginalIndex = null);

public enum CheckPeriod
{
    Weekly,
    Daily,
    Manual
}

public sealed class TrackerState
{
    public const int MaxCharacters = 2000;
    public const int MaxContents = 64;
    public const int MaxNameLength = 80;
    public const int MaxNotesLength = 4000;
    public static IReadOnlyList<string> Servers { get; } = Array.AsReadOnly(
        ["S", "V", "B", "金"]);

    public ResetSchedule Schedule { get; set; } = new();
    public DateTimeOffset PeriodStart { get; set; }
    public DailyResetSchedule DailySchedule { get; set; } = new();
    public DateTimeOffset? DailyPeriodStart { get; set; }
    public List<string> AccountIds { get; set; } = [];
    public List<string> DailyContents { get; set; } = [];
    public List<string> ManualContents { get; set; } = [];
    public List<string> Contents { get; set; } = [];
    public List<CharacterProgress> Characters { get; set; } = [];

    /// <summary>
    /// The redstone edition starts with empty content lists; otherwise it seeds one to three sample
    /// names per period, and both period starts are aligned to the default schedules.
    /// </summary>
    public static TrackerState Create(DateTimeOffset now, bool redstoneEdition = true) => new()
    {
        PeriodStart = new ResetSchedule().PeriodStart(now),
        DailyPeriodStart = new DailyResetSchedule().PeriodStart(now),
        Contents = redstoneEdition ? [] : ["週間ダンジョン", "週間ボス", "週間クエスト"],
        DailyContents = redstoneEdition ? [] : ["デイリークエスト"],
        ManualContents = redstoneEdition ? [] : ["任意のタスク"]
    };

    public List<string> ContentsFor(CheckPeriod period) => period switch
    {
        CheckPeriod.Weekly => Contents,
        CheckPeriod.Daily => DailyContents,
        CheckPeriod.Manual => ManualContents,
        _ => throw new ArgumentOutOfRangeException(nameof(period))
    };

    /// <summary>
    /// Lists and characters are rebuilt so edits to the copy do not reach this state; the schedules
    /// are shared, which is harmless because records with init-only members cannot change.
    /// </summary>
    public TrackerState Clone()
    {
        return new TrackerState
        {
            Schedule = Schedule,
            PeriodStart = PeriodStart,
            DailySchedule = DailySchedule,
            DailyPeriodStart = DailyPeriodStart,
            AccountIds = [.. AccountIds],
            DailyContents = [.. DailyContents],
            ManualContents = [.. ManualContents],
            Contents = [.. Contents],
            Characters = [.. Characters.Select(character => new CharacterProgress(
                character.Name, character.Completed, character.Included,
                character.AccountId, character.Server, character.DailyCompleted,
                character.DailyIncluded, character.RedstoneTimestamp, character.Notes, character.ManualCompleted,
                character.ManualIncluded))]
        };
    }

    public void Validate()
    {
        Schedule.Validate();
        DailySchedule.Validate();
        // The stored start must be in Japan time and already a reset instant, i.e. mapping it
        // through the schedule returns itself.
        if (PeriodStart.Offset != ResetSchedule.JapanOffset ||
            Schedule.PeriodStart(PeriodStart) != PeriodStart)
            throw new ArgumentException("週開始日と更新曜日・時刻が一致していません。");
        // A null daily start is allowed, but then no daily check may be set (see the last rule).
        if (DailyPeriodStart is { } dailyStart &&
            (dailyStart.Offset != ResetSchedule.JapanOffset ||
            DailySchedule.PeriodStart(dailyStart) != dailyStart))
            throw new ArgumentException("デイリー開始日と更新時刻が一致していません。");
        if (Contents.Count > MaxContents || DailyContents.Count > MaxContents ||
            ManualContents.Count > MaxContents)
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
        // ID match is case-sensitive here, while ValidateNames treats IDs differing only in case
        // as duplicates.
        if (Characters.Any(character => character.AccountId != "" &&
            !AccountIds.Contains(character.AccountId, StringComparer.Ordinal)))
            throw new ArgumentException("キャラに設定されたIDが登録されていません。");
        if (Characters.Any(character => character.Server != "" &&
            !Servers.Contains(character.Server)))
            throw new ArgumentException("サーバはS・V・B・金から選んでください。");
        foreach (var character in Characters)
        {
            if (character.RedstoneTimestamp is { } redstone)
                RedstoneSchedule.Validate(redstone);
            // Notes may hold newlines and tabs but no other control characters; null notes are
            // rejected here rather than in the constructor.
            if (character.Notes is null || character.Notes.Length > MaxNotesLength ||
                character.Notes.Any(value => char.IsControl(value) && value is
                    not '\n' and not '\r' and not '\t'))
                throw new ArgumentException(
                    $"備考は{MaxNotesLength}文字以下で入力してください。改行・タブ以外の制御文字は使用できません。");
        }
        // Every per-character list must line up one-to-one with its period's content names, which
        // the count and index lookups above depend on.
        if (Characters.Any(character =>
            character.Completed.Count != Contents.Count || character.Included.Count != Contents.Count ||
            character.DailyCompleted.Count != DailyContents.Count || character.DailyIncluded.Count != DailyContents.Count ||
            character.ManualCompleted.Count != ManualContents.Count || character.ManualIncluded.Count != ManualContents.Count))
            throw new ArgumentException("チェック数・対象設定とコンテンツ数が一致していません。");
        if (DailyPeriodStart is null && Characters.Any(character =>
            character.DailyCompleted.Any(flag => flag)))
            throw new ArgumentException("デイリーのチェックには開始日が必要です。");
    }

    private static void ValidateNames(IEnumerable<string> names, string label)
    {
        // Duplicates are detected ignoring case, so "Boss" and "boss" collide; the first invalid
        // or repeated name stops validation.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            // A name must be non-blank, 1 to 80 chars, free of control characters and carry no
            // leading or trailing whitespace.
            if (string.IsNullOrWhiteSpace(name) || name.Length > MaxNameLength ||
                name.Any(char.IsControl) || name != name.Trim())
                throw new ArgumentException($"{label}は前後の空白・改行なしで1～{MaxNameLength}文字にしてください。");
            if (!set.Add(name)) throw new ArgumentException("同じ" + label + "が複数あります：" + name);
        }
    }
}

public interface ITrackerRepository
{
    TrackerState Load();
    void Save(TrackerState state);
    void Archive(TrackerState state, string reason);
}

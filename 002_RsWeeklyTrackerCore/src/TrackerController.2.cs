namespace RsWeeklyTracker.Core;

public sealed record DailyResetSchedule(int Hour = 0, int Minute = 0)
{
    public DateTimeOffset PeriodStart(DateTimeOffset now)
    {
        Validate();
        var japanTime = now.ToOffset(ResetSchedule.JapanOffset);
        var start = new DateTimeOffset(japanTime.Date.AddHours(Hour).AddMinutes(Minute), ResetSchedule.JapanOffset);
        // Before the reset time the period began yesterday; at 03:00 with a 05:00 reset, the start
        // is the previous day at 05:00.
        return start > japanTime ? start.AddDays(-1) : start;
    }

    public void Validate()
    {
        if (Hour is < 0 or > 23 || Minute is < 0 or > 59)
            throw new ArgumentException("デイリーの更新時刻が正しくありません。");
    }
}

public sealed class TrackerController
{
    private readonly ITrackerRepository repository;
    private readonly Func<DateTimeOffset> clock;
    private readonly bool redstoneEdition;
    private TrackerState state;

    public TrackerController(ITrackerRepository repository, Func<DateTimeOffset>? clock = null, bool redstoneEdition = true)
    {
        this.repository = repository;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        this.redstoneEdition = redstoneEdition;
        var loaded = repository.Load();
        // A missing file gives a fresh state that is saved at once, so the file exists before any
        // later save checks it.
        state = loaded ?? TrackerState.Create(this.clock(), redstoneEdition);
        state.Validate();
        if (loaded is null) repository.Save(state);
        EnsureCurrentPeriod();
    }

    public TrackerState State => state.Clone();

    public bool EnsureCurrentPeriod()
    {
        var now = clock();
        var period = state.Schedule.PeriodStart(now);
        var dailyPeriod = state.DailySchedule.PeriodStart(now);
        // A stored period later than the clock means the clock moved back or the CSV is wrong;
        // throwing avoids clearing or archiving on bad data.
        if (period < state.PeriodStart || dailyPeriod < state.DailyPeriodStart)
            throw new InvalidDataException("記録の週または日がパソコンの現在日時より先になっています。パソコンの日時、またはCSVの開始日を確認してください。");
        var resetWeekly = period > state.PeriodStart;
        // A null daily start is not a reset; it is only filled in below.
        var resetDaily = state.DailyPeriodStart is { } currentDailyStart && dailyPeriod > currentDailyStart;
        // The early return is skipped when the daily start is null, so that value gets written
        // once.
        if (!resetWeekly && !resetDaily && state.DailyPeriodStart is not null) return false;

        var next = state.Clone();
        next.PeriodStart = period;
        next.DailyPeriodStart = dailyPeriod;
        if (resetWeekly) ClearFlags(next, CheckPeriod.Weekly);
        if (resetDaily) ClearFlags(next, CheckPeriod.Daily);
        // The old state is archived under the weekly reason when both periods roll over, since one
        // snapshot covers both.
        Commit(next, resetWeekly ? "week-change" : resetDaily ? "day-change" : null);
        return resetWeekly || resetDaily;
    }

    public void AddAccount(string accountId)
    {
        EnsureCurrentPeriod();
        var next = state.Clone();
        next.AccountIds.Add(accountId.Trim());
        Commit(next);
    }

    public void AddCharacters(IEnumerable<string> names) => AddCharactersCore(names, "", "");
    public void AddCharacters(IEnumerable<string> names, string accountId, string server)
    {
        ValidateServer(server);
        AddCharactersCore(names, accountId.Trim(), server);
    }

    private void AddCharactersCore(IEnumerable<string> names, string accountId, string server)
    {
        EnsureCurrentPeriod();
        var next = state.Clone();
        foreach (var name in names)
            next.Characters.Add(new(
                name.Trim(), Enumerable.Repeat(false, next.Contents.Count),
                AccountId: accountId, Server: server, DailyChecks: Enumerable.Repeat(false, next.DailyContents.Count),
                ManualChecks: Enumerable.Repeat(false, next.ManualContents.Count)));
        Commit(next);
    }

    public void RenameCharacter(int index, string name)
    {
        EnsureCurrentPeriod();
        var next = state.Clone();
        next.Characters[index].Name = name.Trim();
        Commit(next);
    }

    public void EditCharacter(int index, string name, string accountId, string server, string? notes = null)
    {
        EnsureCurrentPeriod();
        ValidateServer(server);
        var next = state.Clone();
        next.Characters[index].Name = name.Trim();
        next.Characters[index].AccountId = accountId.Trim();
        next.Characters[index].Server = server;
        if (notes is not null) next.Characters[index].Notes = string.IsNullOrWhiteSpace(notes) ? "" : notes;
        Commit(next);
    }

    public void SetRedstoneTimestamp(int index, DateTimeOffset? timestamp)
    {
        // Normalizing before EnsureCurrentPeriod rejects bad input without touching the file, and
        // the equality check then compares minute-precise values.
        DateTimeOffset? normalized = timestamp is { } value ? RedstoneSchedule.Normalize(value) : null;
        EnsureCurrentPeriod();
        // An unchanged value saves nothing.
        if (state.Characters[index].RedstoneTimestamp == normalized) return;
        var next = state.Clone();
        next.Characters[index].RedstoneTimestamp = normalized;
        Commit(next);
    }

    private void ValidateServer(string server)
    {
        if (!redstoneEdition && server == "") return;
        if (!TrackerState.Servers.Contains(server)) throw new ArgumentException("サーバはS・V・B・金から選んでください。");
    }

    public void RemoveCharacter(int index)
    {
        EnsureCurrentPeriod();
        var next = state.Clone();
        next.Characters.RemoveAt(index);
        Commit(next, "before-delete");
    }

    public void MoveCharacter(int index, int offset)
    {
        EnsureCurrentPeriod();
        var target = index + offset;
        // Moves past either end are ignored and not treated as errors.
        if (target < 0 || target >= state.Characters.Count) return;
        var next = state.Clone();
        var character = next.Characters[index];
        next.Characters.RemoveAt(index);
        next.Characters.Insert(target, character);
        Commit(next);
    }

    public void Toggle(int character, int content, CheckPeriod period = CheckPeriod.Weekly)
    {
        EnsureCurrentPeriod();
        // Contents not targeted for this character cannot be toggled.
        if (!state.Characters[character].Targets(period)[content]) return;
        var next = state.Clone();
        next.Characters[character].Checks(period)[content] = !next.Characters[character].Checks(period)[content];
        Commit(next);
    }

    public void SetContents(IEnumerable<string> contents, CheckPeriod period = CheckPeriod.Weekly) =>
        UpdateContents(contents.Select(name =>
        {
            var trimmed = name.Trim();
            // Names match old entries ignoring case, so renaming only the case keeps existing
            // checks.
            var index = state.ContentsFor(period).FindIndex(old => string.Equals(old, trimmed, StringComparison.OrdinalIgnoreCase));
            return new ContentEdit(trimmed, index >= 0 ? index : null);
        }), period);

    public void UpdateContents(IEnumerable<ContentEdit> contents, CheckPeriod period = CheckPeriod.Weekly)
    {
        EnsureCurrentPeriod();
        var edits = contents.ToArray();
        var previous = state.ContentsFor(period);
        var originals = edits.Where(edit => edit.OriginalIndex is not null).Select(edit => edit.OriginalIndex!.Value).ToArray();
        // Each original index must be in range and used at most once, or checks would be copied
        // from the wrong or the same column twice.
        if (originals.Any(index => index < 0 || index >= previous.Count) || originals.Distinct().Count() != originals.Length)
            throw new ArgumentException("変更元のコンテンツが正しくありません。");
        // Same order with identical names means nothing changed, so no archive or save happens.
        if (edits.Length == previous.Count && edits.Select((edit, index) => edit.OriginalIndex == index && edit.Name.Trim() == previous[index]).All(same => same))
            return;
        var next = state.Clone();
        if (period == CheckPeriod.Daily)
            next.DailyContents = edits.Select(edit => edit.Name.Trim()).ToList();
        else if (period == CheckPeriod.Manual)
            next.ManualContents = edits.Select(edit => edit.Name.Trim()).ToList();
        else
            next.Contents = edits.Select(edit => edit.Name.Trim()).ToList();
        foreach (var character in next.Characters)
        {
            var oldChecks = character.Checks(period);
            var oldTargets = character.Targets(period);
            // New contents start unchecked, and kept ones carry over their old flag.
            var newChecks = edits.Select(edit => edit.OriginalIndex is { } index && oldChecks[index]).ToArray();
            // New contents start as targets for every character, and kept ones keep their old
            // target setting.
            var newTargets = edits.Select(edit => edit.OriginalIndex is not { } index || oldTargets[index]).ToArray();
            // The lists are refilled in place because Checks and Targets return the character's
            // own lists.
            oldChecks.Clear();
            oldChecks.AddRange(newChecks);
            oldTargets.Clear();
            oldTargets.AddRange(newTargets);
        }
        Commit(next, "before-contents");
    }

    public void SetCharacterContents(int character, IEnumerable<bool> included, CheckPeriod period = CheckPeriod.Weekly)
    {
        EnsureCurrentPeriod();
        var targets = included.ToArray();
        if (targets.SequenceEqual(state.Characters[character].Targets(period))) return;
        var next = state.Clone();
        next.Characters[character].Targets(period).Clear();
        next.Characters[character].Targets(period).AddRange(targets);
        Commit(next, "before-targets");
    }

    public void SetSchedule(ResetSchedule schedule)
    {
        EnsureCurrentPeriod();
        schedule.Validate();
        var next = state.Clone();
        next.Schedule = schedule;
        // The period is recomputed under the new schedule without clearing checks; the old state
        // is archived first.
        next.PeriodStart = schedule.PeriodStart(clock());
        Commit(next, "before-schedule");
    }

    public void SetDailySchedule(DailyResetSchedule schedule)
    {
        EnsureCurrentPeriod();
        schedule.Validate();
        var next = state.Clone();
        next.DailySchedule = schedule;
        next.DailyPeriodStart = schedule.PeriodStart(clock());
        Commit(next, "before-schedule");
    }

    public void ClearChecks(CheckPeriod period = CheckPeriod.Weekly)
    {
        EnsureCurrentPeriod();
        var next = state.Clone();
        ClearFlags(next, period);
        Commit(next, "before-clear");
    }

    public void ClearCharacterChecks(int character, CheckPeriod period = CheckPeriod.Weekly)
    {
        EnsureCurrentPeriod();
        var next = state.Clone();
        var checks = next.Characters[character].Checks(period);
        for (var content = 0; content < checks.Count; content++) checks[content] = false;
        Commit(next, "before-clear-character");
    }

    public void Import(TrackerState imported)
    {
        imported.Validate();
        var next = imported.Clone();
        var now = clock();
        var currentWeekly = next.Schedule.PeriodStart(now);
        var currentDaily = next.DailySchedule.PeriodStart(now);
        // Importing data from a future period is refused for the same reason as in
        // EnsureCurrentPeriod.
        if (next.PeriodStart > currentWeekly || next.DailyPeriodStart is { } importedDaily && importedDaily > currentDaily)
            throw new InvalidDataException("未来の週・日のCSVは読み込めません。パソコンの日時、またはCSVの開始日を確認してください。");
        var archiveWeekly = next.PeriodStart < currentWeekly;
        var archiveDaily = next.DailyPeriodStart is { } nextDailyStart && nextDailyStart < currentDaily;
        if (archiveWeekly || archiveDaily)
        {
            // The imported file is archived as it was before its stale checks are cleared.
            repository.Archive(imported, archiveWeekly ? "imported-week" : "imported-day");
            if (archiveWeekly) ClearFlags(next, CheckPeriod.Weekly);
            if (archiveDaily) ClearFlags(next, CheckPeriod.Daily);
        }
        // Afterwards the imported state always sits in the current periods.
        next.PeriodStart = currentWeekly;
        next.DailyPeriodStart = currentDaily;
        Commit(next, "before-import");
    }

    private static void ClearFlags(TrackerState target, CheckPeriod period)
    {
        foreach (var character in target.Characters)
        {
            var checks = character.Checks(period);
            for (var content = 0; content < checks.Count; content++) checks[content] = false;
        }
    }

    /// <summary>
    /// Validation runs before archiving or saving so an invalid state never reaches disk; the
    /// in-memory state changes only after the save succeeds.
    /// </summary>
    private void Commit(TrackerState next, string? archiveReason = null)
    {
        next.Validate();
        if (archiveReason is not null) repository.Archive(state, archiveReason);
        repository.Save(next);
        state = next;
    }
}

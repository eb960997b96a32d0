/*
 * Holds one tracker state and changes it only by cloning it, editing the copy and handing that
 * copy to Commit, which validates it, may archive the old state, saves the copy through the
 * repository and then swaps it in. Nearly every public change first calls EnsureCurrentPeriod, so
 * the weekly, daily, monthly raid and reservation-day resets are applied before the edit. The edit
 * then lands on a state that is already current. Archive reasons are passed with changes that lose
 * data, such as deletes, bulk edits, imports and period resets, so the prior state is kept before
 * it is replaced. Raid text import works in two steps: a preview tied to the exact state object it
 * was built from, then an apply that refuses a preview that has gone stale.
 */
namespace RsWeeklyTracker.Core;

public sealed class TrackerController
{
    private readonly ITrackerRepository repository;
    private readonly Func<DateTimeOffset> clock;
    private readonly bool redstoneEdition;
    private TrackerState state;
    /// <summary>
    /// Remembers the state already archived for a period-change reason. If Save throws after that
    /// archive, a retry with the same reason does not archive the same state a second time. Commit
    /// clears both fields once a save succeeds.
    /// </summary>
    private TrackerState? archivedState;
    private string? archivedReason;

    public string? StartupUpdateError { get; }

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
        // A failed period update (a record ahead of the clock, or a failed archive or save) is kept
        // for the program to show, so it can still open; the next change retries the update.
        try { EnsureCurrentPeriod(); }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        { StartupUpdateError = exception.Message; }
    }

    /// <summary>
    /// Hands out a clone, so callers cannot change the held state without going through Commit.
    /// </summary>
    public TrackerState State => state.Clone();

    public bool EnsureCurrentPeriod()
        => EnsureCurrentPeriod(clock());

    /// <summary>
    /// Throws if any stored period is later than the one computed for now, which happens when the
    /// clock has moved back. Returns false with no commit only when nothing has rolled over and all
    /// three nullable stamps are already set. If a stamp is still null, the stamps are filled in
    /// without clearing anything and committed with no archive reason.
    /// </summary>
    private bool EnsureCurrentPeriod(DateTimeOffset now)
    {
        var period = state.Schedule.PeriodStart(now);
        var daily = state.DailySchedule.PeriodStart(now);
        var raid = RaidSchedule.PeriodStart(now);
        var reservation = RaidSchedule.ReservationDate(now);
        if (period < state.PeriodStart || (state.DailyPeriodStart is { } storedDailyPeriod && daily < storedDailyPeriod) ||
            (state.RaidPeriodStart is { } storedRaidPeriod && raid < storedRaidPeriod) ||
            (state.RaidReservationDate is { } storedReservation && reservation < storedReservation))
            throw new InvalidDataException("記録の週・日・月がパソコンの現在日時より先になっています。パソコンの日時、またはCSVの開始日を確認してください。");
        var startedNewPeriod = period > state.PeriodStart;
        var startedNewDay = state.DailyPeriodStart is { } storedDaily && daily > storedDaily;
        var startedNewRaid = state.RaidPeriodStart is { } storedRaid && raid > storedRaid;
        var startedNewReservation = state.RaidReservationDate is { } storedReservationDate && reservation > storedReservationDate;
        // A null DailyPeriodStart, RaidPeriodStart or RaidReservationDate falls through to the
        // fill-in commit below even when no period changed.
        if (!startedNewPeriod && !startedNewDay && !startedNewRaid && !startedNewReservation &&
            state.DailyPeriodStart is not null && state.RaidPeriodStart is not null && state.RaidReservationDate is not null)
            return false;
        var next = state.Clone();
        next.PeriodStart = period;
        next.DailyPeriodStart = daily;
        next.RaidPeriodStart = raid;
        next.RaidReservationDate = reservation;
        if (startedNewPeriod) ClearFlags(next, CheckPeriod.Weekly);
        if (startedNewDay) ClearFlags(next, CheckPeriod.Daily);
        if (startedNewRaid) ClearFlags(next, CheckPeriod.Raid);
        if (startedNewReservation)
            foreach (var character in next.Characters) character.RaidReservationSlot = null;
        // Picks one archive reason by priority: month, then week, then day. Example: if a new week
        // and a new day start together, the reason is "week-change". A change of reservation day
        // alone archives only when some character held a slot. Otherwise the reason is null and
        // the commit saves without archiving.
        var reason = startedNewRaid ? "month-change" : startedNewPeriod ? "week-change" : startedNewDay ? "day-change" : startedNewReservation && state.Characters.Any(character => character.RaidReservationSlot.HasValue) ? "raid-day-change" : null;
        Commit(next, reason);
        // Returns true when any period rolled over. A commit that only filled in null stamps
        // returns false.
        return startedNewPeriod || startedNewDay || startedNewRaid || startedNewReservation;
    }

    public void AddAccount(string accountId)
    {
        EnsureCurrentPeriod();
        var next = state.Clone();
        next.AccountIds.Add(accountId.Trim());
        Commit(next);
    }

    /// <summary>
    /// This overload uses an empty account and server and skips ValidateServer.
    /// </summary>
    public void AddCharacters(IEnumerable<string> names)
        => AddCharactersCore(names, "", "", CharacterTabs.All);

    public void AddCharacters(IEnumerable<string> names, string accountId, string server, CharacterTabs visibleTabs = CharacterTabs.All)
    {
        ValidateServer(server);
        AddCharactersCore(names, accountId.Trim(), server, visibleTabs);
    }

    /// <summary>
    /// New characters get all-false weekly, daily and manual check lists sized to the current
    /// content lists, so their lengths match the ones Validate checks.
    /// </summary>
    private void AddCharactersCore(IEnumerable<string> names, string accountId, string server, CharacterTabs visibleTabs)
    {
        EnsureCurrentPeriod();
        var next = state.Clone();
        foreach (var name in names)
            next.Characters.Add(new CharacterProgress(name.Trim(), Enumerable.Repeat(false, next.Contents.Count), accountId: accountId, server: server, dailyCompleted: Enumerable.Repeat(false, next.DailyContents.Count), manualCompleted: Enumerable.Repeat(false, next.ManualContents.Count)) { VisibleTabs = visibleTabs });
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
        // A null notes argument leaves the notes unchanged. A blank or whitespace-only value
        // stores an empty string.
        if (notes is not null) next.Characters[index].Notes = string.IsNullOrWhiteSpace(notes) ? "" : notes;
        Commit(next);
    }
    public void SetVisibleTabs(IReadOnlyDictionary<int, CharacterTabs> changes)
    {
        // Indices are checked before the period check. An empty dictionary, or one that changes
        // nothing, returns without touching the period or saving.
        if (changes.Keys.Any(index => index < 0 || index >= state.Characters.Count)) throw new ArgumentException("対象のキャラが正しくありません。");
        if (changes.All(change => state.Characters[change.Key].VisibleTabs == change.Value)) return;
        EnsureCurrentPeriod();
        var next = state.Clone();
        foreach (var (index, tabs) in changes) next.Characters[index].VisibleTabs = tabs;
        Commit(next);
    }

    public void SetRedstoneTimestamp(int index, DateTimeOffset? timestamp)
    {
        // Normalizes the timestamp before the comparison below, so two inputs that normalize to
        // the same value count as no change.
        DateTimeOffset? normalized = timestamp is null ? null : RedstoneSchedule.Normalize(timestamp.Value);
        EnsureCurrentPeriod();
        // Only in the redstone edition, and only when a timestamp is set, a checked manual content
        // with this fixed name is unchecked along with the change. IndexOf returns -1 when no
        // manual content has that name, which turns this off.
        var manual = redstoneEdition && normalized is not null ? state.ManualContents.IndexOf("かけら集め") : -1;
        var manualWasDone = manual >= 0 && state.Characters[index].ManualCompleted[manual];
        // Skips the commit only when the timestamp is unchanged and there is nothing to uncheck.
        if (state.Characters[index].RedstoneTimestamp == normalized && !manualWasDone) return;
        var next = state.Clone();
        next.Characters[index].RedstoneTimestamp = normalized;
        if (manualWasDone) next.Characters[index].ManualCompleted[manual] = false;
        Commit(next);
    }

    public void SetRedstoneTimestamps(IEnumerable<int> characters, DateTimeOffset timestamp)
    {
        // Duplicate indices collapse, so each character is written once. An empty selection is
        // rejected before any work is done.
        var indices = characters.Distinct().ToArray();
        if (indices.Length == 0) throw new ArgumentException("対象のキャラを1人以上選んでください。");
        if (indices.Any(index => index < 0 || index >= state.Characters.Count))
            throw new ArgumentException("対象のキャラが正しくありません。");
        var normalized = RedstoneSchedule.Normalize(timestamp);
        EnsureCurrentPeriod();
        if (indices.All(index => state.Characters[index].RedstoneTimestamp == normalized))
            return;
        var next = state.Clone();
        foreach (var index in indices) next.Characters[index].RedstoneTimestamp = normalized;
        Commit(next, "before-redstone-bulk");
    }

    private void ValidateServer(string server)
    {
        // Outside the redstone edition an empty server is allowed. Any other value must be one of
        // TrackerState.Servers.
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
        var destination = index + offset;
        // A move past either end is ignored without saving. Example: index 0 with offset -1 gives
        // -1 and returns.
        if (destination < 0 || destination >= state.Characters.Count) return;
        var next = state.Clone();
        var character = next.Characters[index];
        next.Characters.RemoveAt(index);
        next.Characters.Insert(destination, character);
        Commit(next);
    }

    /// <summary>
    /// Raid has counts rather than flags, so a raid toggle becomes a +1 on the count. Clicks on
    /// content the character does not target are ignored.
    /// </summary>
    public void Toggle(int character, int content, CheckPeriod period = CheckPeriod.Weekly)
    {
        if (period == CheckPeriod.Raid) { ChangeRaidCount(character, content, 1); return; }
        EnsureCurrentPeriod();
        if (!state.Characters[character].Targets(period)[content]) return;
        var next = state.Clone();
        next.Characters[character].Checks(period)[content] = !next.Characters[character].Checks(period)[content];
        Commit(next);
    }

    public void ChangeRaidCount(int character, int boss, int delta)
    {
        if (character < 0 || character >= state.Characters.Count || boss < 0 || boss >= RaidSchedule.Bosses.Count || delta is not (-1 or 1))
            throw new ArgumentException("レイドのキャラ・ボス・回数の変更が正しくありません。");
        EnsureCurrentPeriod();
        var current = state.Characters[character].RaidCounts[boss];
        // Counts are kept between 0 and 3. Example: at 3, +1 clamps back to 3, equals current, and
        // nothing is saved.
        var value = Math.Clamp(current + delta, 0, RaidSchedule.ClearsPerBoss);
        if (value == current) return;
        var next = state.Clone();
        next.Characters[character].RaidCounts[boss] = value;
        Commit(next);
    }

    public void SetRaidReservation(int character, int? slot)
    {
        if (character < 0 || character >= state.Characters.Count) throw new ArgumentException("対象のキャラが正しくありません。");
        if (slot is { } hour && !RaidSchedule.IsValidReservationSlot(hour))
            throw new ArgumentException("レイドの予約時間は00:10または01:00～23:00から選んでください。");
        EnsureCurrentPeriod();
        if (state.Characters[character].RaidReservationSlot == slot) return;
        var next = state.Clone();
        next.Characters[character].RaidReservationSlot = slot;
        Commit(next);
    }

    /// <summary>
    /// Writes one "name,c0,c1,c2,c3" line per character shown on the raid tab, joined with CRLF.
    /// This does not run the period check. If the stored raid month is not the current month, zeros
    /// are written in place of the old month's counts.
    /// </summary>
    public string FormatRaidText()
    {
        var month = RaidSchedule.PeriodStart(clock());
        var sameMonth = state.RaidPeriodStart == month;
        var lines = state.Characters
            .Where(character => character.IsVisibleOn(CheckPeriod.Raid))
            .Select(character =>
            {
                IReadOnlyList<int> counts = sameMonth ? character.RaidCounts : new[] { 0, 0, 0, 0 };
                return $"{character.Name},{counts[0]},{counts[1]},{counts[2]},{counts[3]}";
            });
        return string.Join("\r\n", lines);
    }

    public RaidTextImportPreview PreviewRaidTextImport(string text)
    {
        var month = RaidSchedule.PeriodStart(clock());
        var (rows, issues) = RaidTextImportParser.Parse(text, month);
        // ToDictionary throws if two characters share a name when case is ignored. Lookups by
        // imported names also ignore case.
        var currentCharacters = state.Characters.ToDictionary(character => character.Name, StringComparer.OrdinalIgnoreCase);
        var changed = new List<RaidTextImportRow>();
        // Rows for the same name are merged into one. A group yields an issue row (null before and
        // after) for a name with the fixed unknown-name prefix, a name not registered, rows whose
        // counts conflict, or all four counts unspecified.
        foreach (var group in rows.GroupBy(row => row.Name, StringComparer.OrdinalIgnoreCase))
        {
            var first = group.First();
            if (first.Name.StartsWith("キャラ名不明（添付の番号", StringComparison.Ordinal))
                changed.Add(new RaidTextImportRow(first.Name, null, null, "キャラ名を取得できていない"));
            else if (!currentCharacters.TryGetValue(first.Name, out var current))
                changed.Add(new RaidTextImportRow(first.Name, null, null, "登録されていないキャラ"));
            else if (group.Any(row => !row.Counts.SequenceEqual(first.Counts)))
                changed.Add(new RaidTextImportRow(current.Name, null, null, "同じキャラの回数が入力内で不一致"));
            else if (first.Counts.All(count => count is null))
                changed.Add(new RaidTextImportRow(current.Name, null, null, "4ボスとも未指定"));
            else
            {
                // Before values are zeros when the stored raid month is stale, matching what the
                // monthly reset will produce.
                var before = state.RaidPeriodStart == month ? current.RaidCounts.ToArray() : new int[RaidSchedule.Bosses.Count];
                // An unspecified count keeps the before value. Example: before [1,2,0,3] and
                // counts [null,3,null,0] give after [1,3,0,0].
                var after = first.Counts.Select((count, boss) => count ?? before[boss]).ToArray();
                changed.Add(new RaidTextImportRow(current.Name, Array.AsReadOnly(before), Array.AsReadOnly(after)));
            }
        }
        changed.AddRange(issues);
        // The preview keeps a reference to the current state object. Any commit replaces that
        // object, which is how Apply detects a stale preview.
        return new RaidTextImportPreview(state, month, changed);
    }

    public void ApplyRaidTextImport(RaidTextImportPreview preview)
    {
        if (preview.ChangedCount == 0) return;
        var now = clock();
        // Rejects the preview if the raid month has rolled over or if any commit happened after
        // the preview. The check runs before EnsureCurrentPeriod, which could itself replace the
        // state.
        if (preview.Month != RaidSchedule.PeriodStart(now) || !ReferenceEquals(preview.Source, state))
            throw new InvalidDataException("プレビュー後に記録または対象月が変わりました。もう一度「更新内容を確認」を押してください。");
        EnsureCurrentPeriod(now);
        // Only rows with changes are applied. Issue rows and unchanged rows are left out.
        var rows = preview.Rows.Where(row => row.HasChanges).ToDictionary(row => row.Name, StringComparer.OrdinalIgnoreCase);
        var next = state.Clone();
        foreach (var character in next.Characters)
            if (rows.TryGetValue(character.Name, out var row))
                for (var boss = 0; boss < RaidSchedule.Bosses.Count; boss++) character.RaidCounts[boss] = row.After[boss];
        Commit(next, "before-raid-text-import");
    }

    /// <summary>
    /// Maps each trimmed name to the first old content with the same name when case is ignored. A
    /// new name maps to null. Two names that match the same old entry share one index and are
    /// rejected by the distinct check in UpdateContents.
    /// </summary>
    public void SetContents(IEnumerable<string> contents, CheckPeriod period = CheckPeriod.Weekly)
        => UpdateContents(contents.Select(name =>
        {
            var trimmed = name.Trim();
            var index = state.ContentsFor(period).FindIndex(old => string.Equals(old, trimmed, StringComparison.OrdinalIgnoreCase));
            return new ContentEdit(trimmed, index >= 0 ? index : null);
        }), period);

    public void UpdateContents(IEnumerable<ContentEdit> contents, CheckPeriod period = CheckPeriod.Weekly)
    {
        if (period == CheckPeriod.Raid) throw new ArgumentException("レイドの4ボスは固定です。");
        EnsureCurrentPeriod();
        var editedContents = contents.ToArray();
        var previous = state.ContentsFor(period);
        // Each original index must be in range and used at most once, so no old column is copied
        // into two new ones.
        var originals = editedContents.Where(edit => edit.OriginalIndex.HasValue).Select(edit => edit.OriginalIndex!.Value).ToArray();
        if (originals.Any(index => index < 0 || index >= previous.Count) || originals.Distinct().Count() != originals.Length)
            throw new ArgumentException("変更元のコンテンツが正しくありません。");
        // A no-op means the same length, with every edit keeping its own position and its trimmed
        // name equal to the old one. A reordering or a rename does get saved.
        if (editedContents.Length == previous.Count &&
            editedContents.Select((edit, index) => edit.OriginalIndex == index && edit.Name.Trim() == previous[index]).All(same => same))
            return;
        var next = state.Clone();
        if (period == CheckPeriod.Daily) next.DailyContents = editedContents.Select(edit => edit.Name.Trim()).ToList();
        else if (period == CheckPeriod.Manual) next.ManualContents = editedContents.Select(edit => edit.Name.Trim()).ToList();
        else next.Contents = editedContents.Select(edit => edit.Name.Trim()).ToList();
        foreach (var character in next.Characters)
        {
            // Check and target flags move with their original index, and new entries start
            // unchecked but targeted. Example: old [A,B,C] with checks [T,F,T] and edits [C←2, X
            // new, A←0] give checks [T,F,T] and targets [tC,true,tA].
            var checks = editedContents.Select(edit => edit.OriginalIndex is { } index && character.Checks(period)[index]).ToArray();
            var targets = editedContents.Select(edit => edit.OriginalIndex is not { } index || character.Targets(period)[index]).ToArray();
            // Both lists are rebuilt in place so their lengths match the new content list.
            character.Checks(period).Clear();
            character.Checks(period).AddRange(checks);
            character.Targets(period).Clear();
            character.Targets(period).AddRange(targets);
        }
        Commit(next, "before-contents");
    }

    public void SetCharacterContents(int character, IEnumerable<bool> included, CheckPeriod period = CheckPeriod.Weekly)
    {
        if (period == CheckPeriod.Raid) throw new ArgumentException("レイドの4ボスはすべて対象のため、個別に除外できません。");
        EnsureCurrentPeriod();
        var values = included.ToArray();
        // Replaces the character's whole target list. A list equal to the current one saves
        // nothing.
        if (values.SequenceEqual(state.Characters[character].Targets(period))) return;
        var next = state.Clone();
        next.Characters[character].Targets(period).Clear();
        next.Characters[character].Targets(period).AddRange(values);
        Commit(next, "before-targets");
    }

    public void SetContentTargets(IEnumerable<int> characters, IEnumerable<int> contents, bool included, CheckPeriod period = CheckPeriod.Weekly)
    {
        if (period == CheckPeriod.Raid) throw new ArgumentException("レイドの4ボスはすべて対象のため、一括で除外できません。");
        var characterIndices = characters.Distinct().ToArray();
        var contentIndices = contents.Distinct().ToArray();
        if (characterIndices.Length == 0) throw new ArgumentException("対象のキャラを1人以上選んでください。");
        if (contentIndices.Length == 0) throw new ArgumentException("変更するコンテンツを1つ以上選んでください。");
        if (characterIndices.Any(index => index < 0 || index >= state.Characters.Count))
            throw new ArgumentException("対象のキャラが正しくありません。");
        if (contentIndices.Any(index => index < 0 || index >= state.ContentsFor(period).Count))
            throw new ArgumentException("変更するコンテンツが正しくありません。");
        EnsureCurrentPeriod();
        // Returns without saving when every selected cell already has the requested value.
        if (characterIndices.All(character =>
            contentIndices.All(content => state.Characters[character].Targets(period)[content] == included)))
            return;
        var next = state.Clone();
        foreach (var character in characterIndices)
            foreach (var content in contentIndices)
                next.Characters[character].Targets(period)[content] = included;
        Commit(next, "before-targets-bulk");
    }

    public void SetSchedule(ResetSchedule schedule)
    {
        EnsureCurrentPeriod();
        // Validate runs after the period check, so the state may already have been reset and saved
        // before an invalid schedule is rejected.
        schedule.Validate();
        var next = state.Clone();
        next.Schedule = schedule;
        // The period start is recomputed under the new schedule without clearing any checks.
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
        // Only characters shown on that period's tab are cleared. Hidden characters keep their
        // flags.
        foreach (var character in next.Characters.Where(character => character.IsVisibleOn(period)))
            ClearCharacterFlags(character, period);
        Commit(next, "before-clear");
    }

    public void ClearCharacterChecks(int character, CheckPeriod period = CheckPeriod.Weekly)
    {
        EnsureCurrentPeriod();
        var next = state.Clone();
        ClearCharacterFlags(next.Characters[character], period);
        Commit(next, "before-clear-character");
    }

    /// <summary>
    /// The imported state must pass Validate and must not be in a future period. Older periods are
    /// reset just as EnsureCurrentPeriod would reset them.
    /// </summary>
    public void Import(TrackerState imported)
    {
        imported.Validate();
        var next = imported.Clone();
        var now = clock();
        var period = next.Schedule.PeriodStart(now);
        var daily = next.DailySchedule.PeriodStart(now);
        var raid = RaidSchedule.PeriodStart(now);
        var reservation = RaidSchedule.ReservationDate(now);
        if (next.PeriodStart > period || (next.DailyPeriodStart is { } importedDaily && importedDaily > daily) ||
            (next.RaidPeriodStart is { } importedRaid && importedRaid > raid) ||
            (next.RaidReservationDate is { } importedReservation && importedReservation > reservation))
            throw new InvalidDataException("未来の週・日・月のCSVは読み込めません。パソコンの日時、またはCSVの開始日を確認してください。");
        var newPeriod = next.PeriodStart < period;
        var newDay = next.DailyPeriodStart is { } storedDay && storedDay < daily;
        var newRaid = next.RaidPeriodStart is { } storedMonth && storedMonth < raid;
        var newReservation = next.RaidReservationDate is { } storedReservationDate && storedReservationDate < reservation;
        if (newPeriod || newDay || newRaid || (newReservation && next.Characters.Any(character => character.RaidReservationSlot is not null)))
        {
            // The imported data is archived before its stale flags are cleared, so its old values
            // are kept. The current state is archived separately by Commit under "before-import".
            repository.Archive(imported, newRaid ? "imported-month" : newPeriod ? "imported-week" : newDay ? "imported-day" : "imported-raid-day");
            if (newPeriod) ClearFlags(next, CheckPeriod.Weekly);
            if (newDay) ClearFlags(next, CheckPeriod.Daily);
            if (newRaid) ClearFlags(next, CheckPeriod.Raid);
        }
        // Reservation slots are cleared on any new reservation day, even when no slot was set and
        // so nothing was archived.
        if (newReservation) foreach (var character in next.Characters) character.RaidReservationSlot = null;
        // The stamps are set to the current periods, so the next EnsureCurrentPeriod finds nothing
        // to roll over.
        next.PeriodStart = period;
        next.DailyPeriodStart = daily;
        next.RaidPeriodStart = raid;
        next.RaidReservationDate = reservation;
        Commit(next, "before-import");
    }

    private static void ClearFlags(TrackerState target, CheckPeriod period)
    { foreach (var character in target.Characters) ClearCharacterFlags(character, period); }

    /// <summary>
    /// Clears only the check flags or raid counts. Target lists are left as they are.
    /// </summary>
    private static void ClearCharacterFlags(CharacterProgress character, CheckPeriod period)
    {
        if (period == CheckPeriod.Raid)
        {
            for (var index = 0; index < character.RaidCounts.Count; index++) character.RaidCounts[index] = 0;
            return;
        }
        var flags = character.Checks(period);
        for (var index = 0; index < flags.Count; index++) flags[index] = false;
    }

    private void Commit(TrackerState next, string? archiveReason = null)
    {
        // Validation runs before archiving or saving, so a failing state changes nothing.
        next.Validate();
        var isPeriodChange = archiveReason is "week-change" or "day-change" or "month-change" or "raid-day-change";
        // Any other reason archives every time. A period-change reason is skipped only when this
        // same state object was already archived under that same reason.
        if (archiveReason is not null && (!isPeriodChange || !ReferenceEquals(archivedState, state) || archivedReason != archiveReason))
        {
            repository.Archive(state, archiveReason);
            if (isPeriodChange)
            {
                archivedState = state;
                archivedReason = archiveReason;
            }
        }
        // The new state is swapped in only after Save succeeds, so a failed save leaves the old
        // state in place.
        repository.Save(next);
        state = next;
        archivedState = null;
        archivedReason = null;
    }
}

/*
 * Converts a TrackerState to and from comma-separated text with CRLF row endings, and also reads
 * every earlier layout. Serialize validates the state and writes a fixed sequence of settings
 * rows, each tagged in its first field. Those are followed by optional ID rows, one column header
 * row and one row per character, and the result is rejected if it exceeds MaxBytes. Parse splits
 * the text with ReadRows and picks a layout from the first row; layouts 2 to 8 go to ParseCurrent
 * with flags for the columns each one has, and anything else goes through the oldest, header-based
 * layout. Both paths end by validating the state and by moving or renaming REDSTONE collection
 * tasks into the manual list.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace RsWeeklyTracker.Core;

public static class CsvCodec
{
    /// <summary>
    /// Shared limit of 4 MiB: Serialize measures UTF-8 bytes plus three, while ReadRows measures
    /// characters of the input string.
    /// </summary>
    public const int MaxBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Weekday letters indexed by DayOfWeek value, so index 0 is Sunday; a reset day is stored as
    /// the single letter at that index and read back with IndexOf.
    /// </summary>
    public const string Weekdays = "日月火水木金土";
    /// <summary>
    /// First four column headers of the oldest layout, which has no marker row; Parse falls back to
    /// it when no marker matches.
    /// </summary>
    private static readonly string[] MetadataHeaders = ["週開始日", "更新曜日", "更新時刻", "キャラ名"];
    /// <summary>
    /// Visibility columns in written order; ParseVisibleTabs relies on this same order to map each
    /// 0 or 1 back to its tab flag.
    /// </summary>
    private static readonly (string Name, CharacterTabs Tab)[] VisibilityColumns =
    [("週間表示", CharacterTabs.Weekly), ("デイリー表示", CharacterTabs.Daily), ("手動表示", CharacterTabs.Manual), ("レイド表示", CharacterTabs.Raid)];

    public static string Serialize(TrackerState state)
    {
        // Validation runs before anything is written, so an inconsistent state throws instead of
        // producing text that Parse would reject.
        state.Validate();
        var csv = new StringBuilder();
        // Parse matches both fields of this marker row exactly, so this number decides which
        // layout branch reads the text back.
        WriteRow(csv, ["週間チェックCSV", "8"]);
        WriteRow(csv, ["週設定", state.PeriodStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Weekdays[(int)state.Schedule.Day].ToString(), $"{state.Schedule.Hour:00}:{state.Schedule.Minute:00}"]);
        // A missing daily start is written as an empty field, which ParseCurrent reads back as
        // null.
        WriteRow(csv, ["日設定", state.DailyPeriodStart?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "", $"{state.DailySchedule.Hour:00}:{state.DailySchedule.Minute:00}"]);
        WriteRow(csv, ["週間コンテンツ", .. state.Contents]);
        WriteRow(csv, ["デイリーコンテンツ", .. state.DailyContents]);
        WriteRow(csv, ["手動コンテンツ", .. state.ManualContents]);
        WriteRow(csv, ["月設定", state.RaidPeriodStart?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? ""]);
        WriteRow(csv, ["レイド予約日", state.RaidReservationDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? ""]);
        // ParseCurrent requires this row to equal RaidSchedule.Bosses exactly, so text with raid
        // columns only loads while that list is unchanged.
        WriteRow(csv, ["レイドコンテンツ", ..RaidSchedule.Bosses]);
        // Each account ID gets its own two-field row; ParseCurrent reads such rows until the first
        // row that is not exactly ID plus one value.
        foreach (var accountId in state.AccountIds)
            WriteRow(csv, ["ID", accountId]);
        // Every flag is true here, matching the header row that layout 8 expects.
        WriteRow(csv, CharacterHeaders(state, true, true, true, true, true, true));
        foreach (var character in state.Characters)
        {
            // Included bosses write the bare count, and excluded ones write 対象外 with :count added
            // only when the count is nonzero. For example, excluded with 2 gives 対象外:2, and
            // excluded with 0 gives plain 対象外, which ParseCurrent reads back as 0.
            var raidFields = character.RaidCounts.Select((count, index) => character.RaidIncluded[index]
                ? count.ToString(CultureInfo.InvariantCulture)
                : count == 0 ? "対象外" : "対象外:" + count.ToString(CultureInfo.InvariantCulture));
            WriteRow(csv, [
                character.AccountId,
                character.Name,
                character.Server,
                character.RedstoneTimestamp?.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) ?? "",
                character.Notes,
                .. VisibilityColumns.Select(column => character.VisibleTabs.HasFlag(column.Tab) ? "1" : "0"),
                .. ProgressFields(character, CheckPeriod.Weekly),
                .. ProgressFields(character, CheckPeriod.Daily),
                .. ProgressFields(character, CheckPeriod.Manual),
                character.RaidReservationSlot is { } slot ? RaidSchedule.FormatReservation(slot) : "",
                .. raidFields
            ]);
        }
        var bytes = Encoding.UTF8.GetByteCount(csv.ToString()) + 3; // UTF-8 byte order mark
        if (bytes > MaxBytes)
            throw new ArgumentException("保存データは4MB以下にしてください。備考の量やID・キャラ・コンテンツ数を減らしてください。");
        return csv.ToString();
    }

    /// <summary>
    /// Builds the header row in the column order that Serialize writes and ParseCurrent slices:
    /// three fixed columns, then optional REDSTONE and notes, visibility, weekly, daily, optional
    /// manual, reservation and raid columns. Content names carry a prefix, and ParseCurrent
    /// compares the whole row, so renaming any content changes the expected header.
    /// </summary>
    private static IEnumerable<string> CharacterHeaders(TrackerState state, bool redstone = true, bool notes = true, bool manual = true, bool raid = true, bool visibility = true, bool raidReservation = true) => new[]
    {
        "ID", "キャラ名", "サーバ"
    }
    .Concat(redstone ? new[] { "REDSTONE" } : [])
    .Concat(notes ? new[] { "備考" } : [])
    .Concat(visibility ? VisibilityColumns.Select(column => column.Name) : [])
    .Concat(state.Contents.Select(name => "週間：" + name))
    .Concat(state.DailyContents.Select(name => "デイリー：" + name))
    .Concat(manual ? state.ManualContents.Select(name => "手動：" + name) : [])
    .Concat(raidReservation ? new[] { "レイド予約" } : [])
    .Concat(raid ? RaidSchedule.Bosses.Select(name => "レイド：" + name) : []);

    /// <summary>
    /// Writes 1 or 0 for an included task that is done or not done, and 対象外:1 or 対象外 for an
    /// excluded one; Targets must be at least as long as Checks for the index lookup.
    /// </summary>
    private static IEnumerable<string> ProgressFields(CharacterProgress character, CheckPeriod period)
        => character.Checks(period).Select((flag, index) => character.Targets(period)[index]
            ? (flag ? "1" : "0")
            : (flag ? "対象外:1" : "対象外"));

    public static TrackerState Parse(string csv, bool redstoneEdition = true)
    {
        try
        {
            // Leading byte order mark characters are dropped, so text saved with one still matches
            // the marker row.
            var rows = ReadRows(csv.TrimStart('\uFEFF'));
            // Markers are tried from newest to oldest, and each step down turns off one more
            // trailing flag of ParseCurrent. Layout 7 lacks reservation, 6 also lacks visibility,
            // 5 lacks raid, 4 lacks manual, 3 lacks notes, and 2 lacks REDSTONE as well.
            if (rows.Count > 0 && rows[0].SequenceEqual(["週間チェックCSV", "8"]))
                return ParseCurrent(rows, true, true, redstoneEdition, true, true, true, true);
            if (rows.Count > 0 && rows[0].SequenceEqual(["週間チェックCSV", "7"]))
                return ParseCurrent(rows, true, true, redstoneEdition, true, true, true);
            if (rows.Count > 0 && rows[0].SequenceEqual(["週間チェックCSV", "6"]))
                return ParseCurrent(rows, true, true, redstoneEdition, true, true);
            if (rows.Count > 0 && rows[0].SequenceEqual(["週間チェックCSV", "5"]))
                return ParseCurrent(rows, true, true, redstoneEdition, true);
            if (rows.Count > 0 && rows[0].SequenceEqual(["週間チェックCSV", "4"]))
                return ParseCurrent(rows, true, true, redstoneEdition);
            if (rows.Count > 0 && rows[0].SequenceEqual(new[] { "週間チェックCSV", "3" }))
                return ParseCurrent(rows, true, false, redstoneEdition);
            if (rows.Count > 0 && rows[0].SequenceEqual(new[] { "週間チェックCSV", "2" }))
                return ParseCurrent(rows, false, false, redstoneEdition);
            // With no marker, only the oldest layout is accepted: metadata headers followed by
            // weekly content names in the first row, plus at least one data row.
            if (rows.Count < 2 || rows[0].Count < 4 || !rows[0].Take(4).SequenceEqual(MetadataHeaders))
                throw new InvalidDataException("CSVの見出しが正しくありません。このアプリから書き出したCSVを選んでください。");
            // The second row holds both the settings and the first character; every later row must
            // repeat its first three fields, that is, the same period date, weekday letter and
            // time.
            var metadata = rows[1];
            if (metadata.Count != rows[0].Count) throw new InvalidDataException("CSVの列数が一致していません（2行目）。");
            if (!DateOnly.TryParseExact(metadata[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var periodDate)
                || metadata[1].Length != 1 || !Weekdays.Contains(metadata[1], StringComparison.Ordinal)
                || !TimeOnly.TryParseExact(metadata[2], "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var resetTime))
                throw new InvalidDataException("CSVの週開始日・更新曜日・更新時刻が正しくありません。");
            // This layout stores no daily or manual data, so those lists get fixed defaults chosen
            // by redstoneEdition, and each character gets all-false values sized to the default
            // daily list.
            var state = new TrackerState
            {
                Schedule = new ResetSchedule((DayOfWeek)Weekdays.IndexOf(metadata[1], StringComparison.Ordinal), resetTime.Hour, resetTime.Minute),
                PeriodStart = new DateTimeOffset(periodDate.ToDateTime(resetTime), ResetSchedule.JapanOffset),
                Contents = [.. rows[0].Skip(4)],
                DailyContents = redstoneEdition ? ["討伐", "ディメンションハブ"] : ["デイリークエスト"],
                ManualContents = [redstoneEdition ? "かけら集め" : "任意のタスク"]
            };
            // The loop starts at 1 because the metadata row also carries the first character in
            // column 3.
            for (var rowIndex = 1; rowIndex < rows.Count; rowIndex++)
            {
                var row = rows[rowIndex];
                if (row.Count != rows[0].Count || !row.Take(3).SequenceEqual(metadata.Take(3))) throw new InvalidDataException($"CSVの列数または週設定が一致していません（{rowIndex + 1}行目）。");
                if (row[3].Length == 0)
                {
                    // An empty name is allowed only when the text has exactly these two rows and
                    // every check field is empty, which stands for a tracker with no characters.
                    if (rows.Count == 2 && row.Skip(4).All(value => value.Length == 0)) continue;
                    throw new InvalidDataException("キャラ名が空の行は、キャラ未登録のCSVにだけ使用できます。");
                }
                // Each check field counts as completed when it is 1 or 対象外:1, and as included when
                // it is 0 or 1.
                if (row.Skip(4).Any(value => value is not ("0" or "1" or "対象外" or "対象外:1"))) throw new InvalidDataException($"チェック欄は0・1・対象外・対象外:1にしてください（{rowIndex + 1}行目）。");
                state.Characters.Add(new CharacterProgress(row[3],
                    row.Skip(4).Select(value => value is "1" or "対象外:1"),
                    row.Skip(4).Select(value => value is "0" or "1"), "", "",
                    Enumerable.Repeat(false, state.DailyContents.Count), null));
            }
            state.Validate();
            // This layout may list REDSTONE collection as a weekly column; migration moves it into
            // the manual list, replacing the default set above, and renaming then applies the
            // current name.
            MigrateRedstoneCollection(state);
            RenameRedstoneCollection(state, redstoneEdition);
            return state;
        }
        catch (ArgumentException exception) { throw new InvalidDataException(exception.Message, exception); }
    }

    /// <summary>
    /// Settings rows sit at fixed indices: 週設定 at 1, 日設定 at 2, weekly and daily contents at 3 and
    /// 4, and manual at 5. After those come 月設定 at 6, レイド予約日 at 7, and raid contents at 7 or 8
    /// depending on whether the reservation row exists. The flags must be combined as Parse does,
    /// because the raid row index assumes the manual row is present.
    /// </summary>
    private static TrackerState ParseCurrent(List<List<string>> rows, bool redstone, bool notes, bool redstoneEdition, bool manual = false, bool raid = false, bool visibility = false, bool raidReservation = false)
    {
        var raidReservationRow = raidReservation ? 7 : -1;
        var raidContentsRow = raidReservation ? 8 : 7;
        var raidStartRow = raid ? 6 : -1;
        // The minimum row count is the settings rows plus the character header, for example 10 for
        // layout 8 (rows 0 to 8 plus the header). Because this test comes first and
        // short-circuits, no index below is reached on short input.
        if (rows.Count < (raidReservation ? 10 : raid ? 9 : manual ? 7 : 6) || rows[1].Count != 4 || rows[1][0] != "週設定" || rows[2].Count != 3 || rows[2][0] != "日設定" || rows[3].Count == 0 || rows[3][0] != "週間コンテンツ" || rows[4].Count == 0 || rows[4][0] != "デイリーコンテンツ"
            || (manual && (rows[5].Count == 0 || rows[5][0] != "手動コンテンツ")) || (raid && (rows[raidStartRow].Count != 2 || rows[raidStartRow][0] != "月設定")) || (raidReservation && (rows[raidReservationRow].Count != 2 || rows[raidReservationRow][0] != "レイド予約日")) || (raid && !rows[raidContentsRow].SequenceEqual(RaidSchedule.Bosses.Prepend("レイドコンテンツ"))))
            throw new InvalidDataException("CSVの設定行が正しくありません。");
        var weekly = rows[1]; var daily = rows[2];
        // The daily reset time is parsed even when the daily start is empty, because DailySchedule
        // always needs it.
        if (!DateOnly.TryParseExact(weekly[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var weeklyDate) || weekly[2].Length != 1 || !Weekdays.Contains(weekly[2], StringComparison.Ordinal)
            || !TimeOnly.TryParseExact(weekly[3], "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var weeklyTime) || !TimeOnly.TryParseExact(daily[2], "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var resetTime))
            throw new InvalidDataException("CSVの開始日・更新曜日・更新時刻が正しくありません。");
        DateTimeOffset? dailyStart = null;
        if (daily[1] != "")
        {
            if (!DateOnly.TryParseExact(daily[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dailyDate))
                throw new InvalidDataException("CSVのデイリー開始日が正しくありません。");
            // The daily start combines its date with the daily reset time at
            // ResetSchedule.JapanOffset.
            dailyStart = new DateTimeOffset(dailyDate.ToDateTime(resetTime), ResetSchedule.JapanOffset);
        }
        DateTimeOffset? raidStart = null;
        if (raid && rows[raidStartRow][1] != "")
        {
            if (!DateOnly.TryParseExact(rows[raidStartRow][1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var raidDate))
                throw new InvalidDataException("CSVのレイド月開始日が正しくありません。");
            // The raid month start is midnight of the given date at ResetSchedule.JapanOffset.
            raidStart = new DateTimeOffset(raidDate.ToDateTime(TimeOnly.MinValue), ResetSchedule.JapanOffset);
        }
        DateTimeOffset? raidReservationDate = null;
        if (raidReservation && rows[raidReservationRow][1] != "")
        {
            if (!DateOnly.TryParseExact(rows[raidReservationRow][1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var reservationDate))
                throw new InvalidDataException("CSVのレイド予約日が正しくありません。");
            raidReservationDate = new DateTimeOffset(reservationDate.ToDateTime(TimeOnly.MinValue), ResetSchedule.JapanOffset);
        }
        var state = new TrackerState
        {
            Schedule = new ResetSchedule((DayOfWeek)Weekdays.IndexOf(weekly[2], StringComparison.Ordinal), weeklyTime.Hour, weeklyTime.Minute),
            PeriodStart = new DateTimeOffset(weeklyDate.ToDateTime(weeklyTime), ResetSchedule.JapanOffset),
            DailySchedule = new DailyResetSchedule(resetTime.Hour, resetTime.Minute),
            DailyPeriodStart = dailyStart, RaidPeriodStart = raidStart, RaidReservationDate = raidReservationDate, Contents = [.. rows[3].Skip(1)], DailyContents = [.. rows[4].Skip(1)],
            ManualContents = manual ? [.. rows[5].Skip(1)] : [redstoneEdition ? "かけら集め" : "任意のタスク"]
        };

        // The first row after the settings rows is 9, 8, 6 or 5, depending on which optional
        // settings rows exist.
        var rowIndex = raidReservation ? 9 : raid ? 8 : manual ? 6 : 5;
        // Only rows of exactly two fields with ID first qualify; an ID row with extra fields ends
        // this loop and then fails the header comparison.
        while (rowIndex < rows.Count && rows[rowIndex] is ["ID", _])
            state.AccountIds.Add(rows[rowIndex++][1]);
        var expected = CharacterHeaders(state, redstone, notes, manual, raid, visibility, raidReservation).ToArray();
        // Offsets follow CharacterHeaders: with REDSTONE, notes and visibility present, visibility
        // starts at column 5 and progress at column 9.
        var visibilityStart = 3 + (redstone ? 1 : 0) + (notes ? 1 : 0);
        var progressStart = visibilityStart + (visibility ? VisibilityColumns.Length : 0);
        if (rowIndex >= rows.Count || !rows[rowIndex++].SequenceEqual(expected)) throw new InvalidDataException("CSVのキャラ一覧の見出しが正しくありません。");
        while (rowIndex < rows.Count)
        {
            var row = rows[rowIndex];
            // An exact field count keeps every index computed below within the row.
            if (row.Count != expected.Length) throw new InvalidDataException("CSVの列数が一致していません（" + (rowIndex + 1) + "行目）。");
            // Layouts without visibility columns show the character on every tab.
            var rowVisibleTabs = visibility ? ParseVisibleTabs(row, visibilityStart, rowIndex) : CharacterTabs.All;
            DateTimeOffset? rowRedstoneTimestamp = null;
            // When present, REDSTONE is always column 3, directly after the three fixed columns.
            if (redstone && row[3] != "")
            {
                if (!DateTime.TryParseExact(row[3], "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var redstoneAt))
                    throw new InvalidDataException("REDSTONE抽出機の日時が正しくありません（" + (rowIndex + 1) + "行目）。");
                rowRedstoneTimestamp = new DateTimeOffset(redstoneAt, ResetSchedule.JapanOffset);
            }
            // For example, 3 weekly, 2 daily and 1 manual task give 6 progress columns; in layout
            // 8 these are columns 9 to 14, with the reservation in 15 and raid counts from 16.
            var progressCount = state.Contents.Count + state.DailyContents.Count + (manual ? state.ManualContents.Count : 0);
            if (row.Skip(progressStart).Take(progressCount).Any(value => value is not ("0" or "1" or "対象外" or "対象外:1")))
                throw new InvalidDataException("チェック欄は0・1・対象外・対象外:1にしてください（" + (rowIndex + 1) + "行目）。");
            int? reservationSlot = null;
            if (raidReservation)
            {
                var reservation = row[progressStart + progressCount];
                if (reservation != "")
                {
                    if (!RaidSchedule.TryParseReservation(reservation, out var slot))
                        throw new InvalidDataException("レイド予約欄は00:10または01:00～23:00にしてください（" + (rowIndex + 1) + "行目）。");
                    reservationSlot = slot;
                }
            }
            // Raid fields take the rest of the row; the field count check makes their number equal
            // to the boss count.
            string[]? raidFields = raid ? row.Skip(progressStart + progressCount + (raidReservation ? 1 : 0)).ToArray() : null;
            if (raidFields is not null && raidFields.Any(value => value is not ("対象外" or "対象外:1" or "対象外:2" or "対象外:3" or "0" or "1" or "2" or "3")))
                throw new InvalidDataException("レイド欄は0～3・対象外・対象外:1～3にしてください（" + (rowIndex + 1) + "行目）。");
            var weeklyChecks = row.Skip(progressStart).Take(state.Contents.Count).ToArray();
            var dailyChecks = row.Skip(progressStart + state.Contents.Count).Take(state.DailyContents.Count).ToArray();
            var manualTasks = row.Skip(progressStart + state.Contents.Count + state.DailyContents.Count).Take(manual ? state.ManualContents.Count : 0).ToArray();
            // A raid count strips the 対象外: prefix and parses the digit, with bare 対象外 read as 0,
            // and an entry is included unless it starts with 対象外. Manual, raid and reservation
            // arguments are null when the layout lacks those columns.
            state.Characters.Add(new CharacterProgress(row[1],
                weeklyChecks.Select(IsComplete), weeklyChecks.Select(IsIncluded),
                row[0], row[2], dailyChecks.Select(IsComplete), dailyChecks.Select(IsIncluded), rowRedstoneTimestamp, notes ? row[4] : "",
                manual ? manualTasks.Select(IsComplete) : null, manual ? manualTasks.Select(IsIncluded) : null,
                raidFields is not null ? raidFields.Select(value => value == "対象外" ? 0 : int.Parse(value.Replace("対象外:", "", StringComparison.Ordinal), CultureInfo.InvariantCulture)) : null,
                raidFields is not null ? raidFields.Select(value => !value.StartsWith("対象外", StringComparison.Ordinal)) : null, reservationSlot) { VisibleTabs = rowVisibleTabs });
            rowIndex++;
        }
        state.Validate();
        // Layouts with a manual row already keep REDSTONE collection there, so migration runs only
        // for older ones, while renaming runs for all of them.
        if (!manual) MigrateRedstoneCollection(state);
        RenameRedstoneCollection(state, redstoneEdition);
        return state;
    }

    /// <summary>
    /// Reads the four visibility columns from start: 1 adds that tab's flag, 0 leaves it out, and
    /// anything else throws, so a row of all 0 gives CharacterTabs.None.
    /// </summary>
    private static CharacterTabs ParseVisibleTabs(List<string> row, int start, int rowIndex)
    {
        var tabs = CharacterTabs.None;
        for (var index = 0; index < VisibilityColumns.Length; index++)
        {
            var value = row[start + index];
            if (value == "1") tabs |= VisibilityColumns[index].Tab;
            else if (value != "0") throw new InvalidDataException($"表示タブ欄は0または1にしてください（{rowIndex + 1}行目）。");
        }
        return tabs;
    }

    private static void RenameRedstoneCollection(TrackerState state, bool redstoneEdition)
    {
        // Skips other editions and lists that already hold かけら集め, so the rename never creates a
        // second entry; only the first REDSTONE集め is renamed.
        if (!redstoneEdition || state.ManualContents.Contains("かけら集め")) return;
        var index = state.ManualContents.IndexOf("REDSTONE集め");
        if (index >= 0) state.ManualContents[index] = "かけら集め";
    }

    private static void MigrateRedstoneCollection(TrackerState state)
    {
        // For example, Contents [A, REDSTONE, B, REDSTONE集め] gives indices [1, 3], the manual list
        // becomes [REDSTONE, REDSTONE集め], and Contents becomes [A, B].
        var indices = state.Contents.Select((name, index) => (name, index)).Where(item => item.name is "REDSTONE集め" or "REDSTONE").Select(item => item.index).ToArray();
        if (indices.Length == 0) return;
        // The matched names replace the whole manual list, including any default that was set
        // before.
        state.ManualContents = indices.Select(index => state.Contents[index]).ToList();
        foreach (var character in state.Characters)
        {
            character.ManualCompleted.Clear(); character.ManualCompleted.AddRange(indices.Select(index => character.Completed[index]));
            character.ManualIncluded.Clear(); character.ManualIncluded.AddRange(indices.Select(index => character.Included[index]));
            // Removing from the highest index down keeps the lower indices valid.
            foreach (var index in indices.Reverse()) { character.Completed.RemoveAt(index); character.Included.RemoveAt(index); }
        }
        foreach (var index in indices.Reverse()) state.Contents.RemoveAt(index);
        state.Validate();
    }

    /// <summary>
    /// These are the inverse of ProgressFields: completed for 1 and 対象外:1, included for 0 and 1.
    /// </summary>
    private static bool IsComplete(string value) => value is "1" or "対象外:1";
    private static bool IsIncluded(string value) => value is "0" or "1";

    private static void WriteRow(StringBuilder csv, IEnumerable<string> fields)
    {
        // Fields containing a comma, quote, CR or LF are wrapped in quotes with inner quotes
        // doubled, which is the form ReadRows expects.
        csv.AppendJoin(',', fields.Select(field => field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + field.Replace("\"", "\"\"") + "\"" : field));
        csv.Append("\r\n");
    }

    /// <summary>
    /// Splits text with a character state machine. quoted means inside quotes, afterQuote means a
    /// closing quote was just seen so only a separator or line break may follow, and fieldStarted
    /// blocks an opening quote in mid-field. Line breaks inside quotes stay in the field.
    /// </summary>
    private static List<List<string>> ReadRows(string csv)
    {
        // Length counts UTF-16 characters, not bytes.
        if (csv.Length > MaxBytes) throw new InvalidDataException("CSVは4MB以下にしてください。");
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false; var afterQuote = false; var fieldStarted = false;
        void AddField()
        {
            // Caps fields per row, with the cap growing with the boss count and the visibility
            // columns.
            if (row.Count >= 198 + RaidSchedule.Bosses.Count + VisibilityColumns.Length) throw new InvalidDataException("CSVの列数が多すぎます。");
            row.Add(field.ToString()); field.Clear(); afterQuote = false; fieldStarted = false;
        }
        // Rows made of a single empty field, such as blank lines, are dropped; at most 4010 rows
        // are kept.
        void AddRow() { if (row.Count != 1 || row[0].Length != 0) { if (rows.Count >= 4010) throw new InvalidDataException("CSVの行数が多すぎます。"); rows.Add(row); } row = new List<string>(); }

        for (var index = 0; index < csv.Length; index++)
        {
            var current = csv[index];
            if (quoted)
            {
                // A doubled quote inside quotes stands for one literal quote; a single quote ends
                // the quoted part.
                if (current == '"') { if (index + 1 < csv.Length && csv[index + 1] == '"') { field.Append('"'); index++; } else { quoted = false; afterQuote = true; } }
                else field.Append(current);
            }
            else if (current == ',') AddField();
            else if (current is '\n' or '\r') { if (current == '\r' && index + 1 < csv.Length && csv[index + 1] == '\n') index++; AddField(); AddRow(); }
            else
            {
                // After a closing quote, any character other than a separator or line break fails.
                if (afterQuote) throw new InvalidDataException("CSVの引用符の後に不正な文字があります。");
                if (current == '"')
                {
                    // A quote is only allowed as the first character of a field.
                    if (fieldStarted) throw new InvalidDataException("CSVの引用符の位置が正しくありません。");
                    quoted = true; fieldStarted = true;
                }
                else { field.Append(current); fieldStarted = true; }
            }
            // The length limit is checked after every character, so an oversized field fails as
            // soon as it grows past the longest notes allowed.
            if (field.Length > TrackerState.MaxNotesLength) throw new InvalidDataException("CSVの項目が長すぎます。");
        }
        // Text that ends inside quotes fails instead of yielding a partial field.
        if (quoted) throw new InvalidDataException("CSVの引用符が閉じられていません。");
        // Flushes a final row that has no trailing line break; after a closing CRLF nothing is
        // pending, so no extra row is added.
        if (fieldStarted || afterQuote || row.Count > 0) { AddField(); AddRow(); }
        return rows;
    }
}

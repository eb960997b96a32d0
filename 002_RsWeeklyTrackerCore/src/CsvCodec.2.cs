using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace RsWeeklyTracker.Core;

public static class CsvCodec
{
    // データ肥大化を防ぐため、保存データと読み込みCSVの上限は4MiBとする。
    public const int MaxBytes = 4 * 1024 * 1024;

    static readonly string[] MetadataHeaders =
        ["週開始日", "更新曜日", "更新時刻", "キャラ名"];

    public const string Weekdays = "日月火水木金土";

    public static string Serialize(TrackerState state)
    {
        // Validation runs first, so an inconsistent state is never written.
        state.Validate();
        var csv = new StringBuilder();
        WriteRow(csv, ["週間チェックCSV", "5"]);
        WriteRow(csv, ["週設定",
            state.PeriodStart.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            Weekdays[(int)state.Schedule.Day].ToString(),
            $"{state.Schedule.Hour:00}:{state.Schedule.Minute:00}"]);
        WriteRow(csv, ["日設定",
            state.DailyPeriodStart?.ToString("yyyy-MM-dd",
                CultureInfo.InvariantCulture) ?? "",
            $"{state.DailySchedule.Hour:00}:{state.DailySchedule.Minute:00}"]);
        WriteRow(csv, new[] { "週間コンテンツ" }
            .Concat(state.Contents));
        WriteRow(csv, new[] { "デイリーコンテンツ" }
            .Concat(state.DailyContents));
        WriteRow(csv, new[] { "手動コンテンツ" }
            .Concat(state.ManualContents));
        foreach (var id in state.AccountIds)
            WriteRow(csv, ["ID", id]);
        WriteRow(csv, CharacterHeaders(state));
        foreach (var c in state.Characters)
            WriteRow(csv,
                new[]
                {
                    c.AccountId, c.Name, c.Server,
                    c.RedstoneTimestamp?.ToString("yyyy-MM-dd HH:mm",
                        CultureInfo.InvariantCulture) ?? "",
                    c.Notes
                }
                .Concat(ProgressFields(c, CheckPeriod.Weekly))
                .Concat(ProgressFields(c, CheckPeriod.Daily))
                .Concat(ProgressFields(c, CheckPeriod.Manual)));
        // The extra 3 bytes leave room for a UTF-8 byte order mark, so the limit also holds for a
        // file written with one. Parse strips that mark again.
        if (Encoding.UTF8.GetByteCount(csv.ToString()) + 3 > MaxBytes)
            throw new ArgumentException("保存データは4MB以下にしてください。備考の量やID・キャラ・コンテンツ数を減らしてください。");
        return csv.ToString();
    }

    static IEnumerable<string> CharacterHeaders(
        TrackerState state, bool redstone = true,
        bool notes = true, bool manual = true) =>
        new[] { "ID", "キャラ名", "サーバ" }
            .Concat(redstone ? new[] { "REDSTONE" } : [])
            .Concat(notes ? new[] { "備考" } : [])
            .Concat(state.Contents.Select(name => "週間：" + name))
            .Concat(state.DailyContents.Select(name => "デイリー：" + name))
            .Concat(manual ? state.ManualContents.Select(name => "手動：" + name) : []);

    static IEnumerable<string> ProgressFields(
        CharacterProgress character, CheckPeriod period) =>
        character.Checks(period).Select((flag, index) =>
            character.Targets(period)[index]
                ? (flag ? "1" : "0")
                : (flag ? "対象外:1" : "対象外"));

    public static TrackerState Parse(string csv, bool redstoneEdition = true)
    {
        try
        {
            // A leading byte order mark would otherwise become part of the first field and break
            // the version check.
            var rows = ReadRows(csv.TrimStart('\uFEFF'));
            // Each version tag selects a layout. Version 2 has no REDSTONE or notes columns, 3
            // adds REDSTONE, 4 adds notes, and 5 adds the manual task list and its columns.
            if (rows.Count > 0
                && rows[0].SequenceEqual(["週間チェックCSV", "5"]))
                return ParseCurrent(rows, true, true, redstoneEdition, true);
            if (rows.Count > 0
                && rows[0].SequenceEqual(["週間チェックCSV", "4"]))
                return ParseCurrent(rows, true, true, redstoneEdition, false);
            if (rows.Count > 0
                && rows[0].SequenceEqual(["週間チェックCSV", "3"]))
                return ParseCurrent(rows, true, false, redstoneEdition, false);
            if (rows.Count > 0
                && rows[0].SequenceEqual(["週間チェックCSV", "2"]))
                return ParseCurrent(rows, false, false, redstoneEdition, false);
            // With no version tag, the oldest layout is assumed. In it, every row repeats the week
            // start, reset day and reset time in its first three columns, and the task names
            // follow the character-name column in the header.
            if (rows.Count < 2 || rows[0].Count < 4
                || !rows[0].Take(4)
                    .SequenceEqual(MetadataHeaders))
                throw new InvalidDataException(
                    "CSVの見出しが正しくありません。このアプリから書き出したCSVを選んでください。");
            var metadata = rows[1];
            if (metadata.Count != rows[0].Count)
                throw new InvalidDataException(
                    "CSVの列数が一致していません（2行目）。");
            if (!DateOnly.TryParseExact(metadata[0], "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None,
                    out var startDate)
                || metadata[1].Length != 1
                || !Weekdays.Contains(metadata[1], StringComparison.Ordinal)
                || !TimeOnly.TryParseExact(metadata[2], "HH:mm",
                    CultureInfo.InvariantCulture, DateTimeStyles.None,
                    out var wallTime))
                throw new InvalidDataException(
                    "CSVの週開始日・更新曜日・更新時刻が正しくありません。");
            var state = new TrackerState
            {
                Schedule = new ResetSchedule(
                    (DayOfWeek)Weekdays.IndexOf(metadata[1],
                        StringComparison.Ordinal),
                    wallTime.Hour, wallTime.Minute),
                PeriodStart = new DateTimeOffset(
                    startDate.ToDateTime(wallTime),
                    ResetSchedule.JapanOffset),
                Contents = rows[0].Skip(4).ToList(),
                DailyContents = redstoneEdition
                    ? ["討伐", "ディメンションハブ"]
                    : ["デイリークエスト"],
                ManualContents = redstoneEdition
                    ? ["かけら集め"]
                    : ["任意のタスク"]
            };
            for (var i = 1; i < rows.Count; i++)
            {
                var row = rows[i];
                if (row.Count != rows[0].Count
                    || !row.Take(3).SequenceEqual(metadata.Take(3)))
                    throw new InvalidDataException(
                        $"CSVの列数または週設定が一致していません（{i + 1}行目）。");
                if (row[3].Length == 0)
                {
                    // A file with no characters is stored as one data row with an empty name and
                    // empty check fields. That row is allowed only when it is the only data row.
                    if (rows.Count == 2
                        && !row.Skip(4).Any(value => value.Length != 0))
                        continue;
                    throw new InvalidDataException(
                        "キャラ名が空の行は、キャラ未登録のCSVにだけ使用できます。");
                }
                if (row.Skip(4).Any(value =>
                        value is not ("0" or "1" or "対象外" or "対象外:1")))
                    throw new InvalidDataException(
                        $"チェック欄は0・1・対象外・対象外:1にしてください（{i + 1}行目）。");
                // The oldest layout has no account, server, daily or manual data. Those start
                // empty, and the daily checks start all false, sized to the default daily list.
                state.Characters.Add(
                    new CharacterProgress(row[3],
                        row.Skip(4).Select(value =>
                            value is "1" or "対象外:1"),
                        row.Skip(4).Select(value =>
                            value is "0" or "1"),
                        "", "",
                        Enumerable.Repeat(false, state.DailyContents.Count),
                        null, null, "", null, null));
            }
            state.Validate();
            // Validate runs before migration, which reads Completed and Included by content index
            // and relies on their lengths matching Contents.
            MigrateRedstoneCollection(state);
            RenameRedstoneCollection(state, redstoneEdition);
            return state;
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException(exception.Message, exception);
        }
    }

    static TrackerState ParseCurrent(
        List<List<string>> rows, bool redstone, bool notes, bool redstoneEdition,
        bool manual = false)
    {
        // The minimum row count is the version row, the two settings rows, the weekly and daily
        // list rows, the manual list row when present, and the character header. ID rows are
        // optional.
        if (rows.Count < (manual ? 7 : 6) || rows[1].Count != 4
            || rows[1][0] != "週設定" || rows[2].Count != 3
            || rows[2][0] != "日設定"
            || rows[3].Count == 0 || rows[3][0] != "週間コンテンツ"
            || rows[4].Count == 0 || rows[4][0] != "デイリーコンテンツ"
            || (manual && (rows[5].Count == 0
                || rows[5][0] != "手動コンテンツ")))
            throw new InvalidDataException("CSVの設定行が正しくありません。");
        var schedule = rows[1];
        var dailySchedule = rows[2];
        if (!DateOnly.TryParseExact(schedule[1], "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            || schedule[2].Length != 1
            || !Weekdays.Contains(schedule[2], StringComparison.Ordinal)
            || !TimeOnly.TryParseExact(schedule[3], "HH:mm",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var wallTime)
            || !TimeOnly.TryParseExact(dailySchedule[2], "HH:mm",
                CultureInfo.InvariantCulture, DateTimeStyles.None,
                out var dailyWallTime))
            throw new InvalidDataException(
                "CSVの開始日・更新曜日・更新時刻が正しくありません。");
        DateTimeOffset? dailyStart = null;
        // An empty daily start is allowed and leaves DailyPeriodStart null. Serialize writes null
        // back as an empty field.
        if (dailySchedule[1] != "")
        {
            if (!DateOnly.TryParseExact(dailySchedule[1], "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None,
                    out var dailyDate))
                throw new InvalidDataException(
                    "CSVのデイリー開始日が正しくありません。");
            dailyStart = new DateTimeOffset(
                dailyDate.ToDateTime(dailyWallTime), ResetSchedule.JapanOffset);
        }
        var state = new TrackerState
        {
            Schedule = new ResetSchedule(
                (DayOfWeek)Weekdays.IndexOf(schedule[2],
                    StringComparison.Ordinal),
                wallTime.Hour, wallTime.Minute),
            PeriodStart = new DateTimeOffset(date.ToDateTime(wallTime),
                ResetSchedule.JapanOffset),
            DailySchedule = new DailyResetSchedule(
                dailyWallTime.Hour, dailyWallTime.Minute),
            DailyPeriodStart = dailyStart,
            Contents = rows[3].Skip(1).ToList(),
            DailyContents = rows[4].Skip(1).ToList(),
            ManualContents = manual
                ? rows[5].Skip(1).ToList()
                : redstoneEdition
                    ? ["かけら集め"]
                    : ["任意のタスク"]
        };
        var identityRow = manual ? 6 : 5;
        // ID rows have exactly two fields. The character header also starts with "ID" but has more
        // fields, so this loop stops there.
        while (identityRow < rows.Count
            && rows[identityRow].Count == 2
            && rows[identityRow][0] == "ID")
            state.AccountIds.Add(rows[identityRow++][1]);
        var header = CharacterHeaders(state, redstone, notes, manual).ToArray();
        // The leading columns are ID, name and server, plus REDSTONE and notes when the version
        // has them. Every later cell is a check value.
        var fixedCount = 3 + (redstone ? 1 : 0) + (notes ? 1 : 0);
        if (identityRow >= rows.Count
            || !rows[identityRow++].SequenceEqual(header))
            throw new InvalidDataException(
                "CSVのキャラ一覧の見出しが正しくありません。");
        for (; identityRow < rows.Count; identityRow++)
        {
            var row = rows[identityRow];
            if (row.Count != header.Length)
                throw new InvalidDataException(
                    $"CSVの列数が一致していません（{identityRow + 1}行目）。");
            DateTimeOffset? timestamp = null;
            // An empty REDSTONE cell means no timestamp. Any other value must match the exact
            // minute format and is read as Japan time.
            if (redstone && row[3] != "")
            {
                if (!DateTime.TryParseExact(row[3], "yyyy-MM-dd HH:mm",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var redstoneDate))
                    throw new InvalidDataException(
                        $"REDSTONE抽出機の日時が正しくありません（{identityRow + 1}行目）。");
                timestamp = new DateTimeOffset(redstoneDate, ResetSchedule.JapanOffset);
            }
            if (row.Skip(fixedCount).Any(value => value is not
                ("0" or "1" or "対象外" or "対象外:1")))
                throw new InvalidDataException(
                    $"チェック欄は0・1・対象外・対象外:1にしてください（{identityRow + 1}行目）。");
            var values = row.Skip(fixedCount).ToArray();
            var weeklyAvailable = values.Take(state.Contents.Count).ToArray();
            var dailyAvailable = values
                .Skip(state.Contents.Count).Take(state.DailyContents.Count)
                .ToArray();
            // With no manual columns, this is empty and null is passed instead, so the manual
            // lists come from the constructor's defaults.
            var manualAvailable = values
                .Skip(state.Contents.Count + state.DailyContents.Count)
                .ToArray();
            state.Characters.Add(new CharacterProgress(row[1],
                weeklyAvailable.Select(IsComplete),
                weeklyAvailable.Select(IsIncluded),
                row[0], row[2], dailyAvailable.Select(IsComplete),
                dailyAvailable.Select(IsIncluded), timestamp,
                notes ? row[4] : "",
                manual ? manualAvailable.Select(IsComplete) : null,
                manual ? manualAvailable.Select(IsIncluded) : null));
        }
        state.Validate();
        // Version 5 already stores manual tasks. Only older files may still list REDSTONE
        // collection as a weekly task.
        if (!manual)
            MigrateRedstoneCollection(state);
        RenameRedstoneCollection(state, redstoneEdition);
        return state;
    }

    static void RenameRedstoneCollection(TrackerState state, bool redstoneEdition)
    {
        // Returning early when the new name already exists avoids a second "かけら集め" entry.
        if (!redstoneEdition
            || state.ManualContents.Contains("かけら集め"))
            return;
        var index = state.ManualContents.IndexOf("REDSTONE集め");
        if (index >= 0)
            state.ManualContents[index] = "かけら集め";
    }

    /// <summary>
    /// The indices are ascending. They are removed in reverse so that earlier positions stay valid
    /// during removal. The matched tasks replace the whole manual list, so the default manual task
    /// is dropped.
    /// </summary>
    static void MigrateRedstoneCollection(TrackerState state)
    {
        // 過去データにあるREDSTONE集めを手動列へ移し、チェック済み状態も失わない。
        var index = state.Contents
            .Select((name, i) => (name, i))
            .Where(item => item.name is "REDSTONE集め"
                           or "REDSTONE")
            .Select(item => item.i).ToArray();
        if (index.Length == 0)
            return;

        state.ManualContents =
            index.Select(i => state.Contents[i]).ToList();
        foreach (var character in state.Characters)
        {
            character.ManualCompleted.Clear();
            character.ManualCompleted.AddRange(
                index.Select(i => character.Completed[i]));
            character.ManualIncluded.Clear();
            character.ManualIncluded.AddRange(
                index.Select(i => character.Included[i]));
            foreach (var i in index.Reverse())
            {
                character.Completed.RemoveAt(i);
                character.Included.RemoveAt(i);
            }
        }
        foreach (var i in index.Reverse())
            state.Contents.RemoveAt(i);
        state.Validate();
    }

    static bool IsComplete(string value) =>
        value is "1" or "対象外:1";

    static bool IsIncluded(string value) =>
        value is "0" or "1";

    static void WriteRow(StringBuilder csv,
        IEnumerable<string> fields) =>
        // 区切り文字・引用符・改行を含むフィールドを引用符で囲み、埋め込みの引用符は二重化する
        csv.AppendJoin(',', fields.Select(field =>
            field.IndexOfAny([',', '"', '\r', '\n']) < 0
                ? field
                : "\"" + field.Replace("\"", "\"\"") + "\""))
           .Append("\r\n");

    static List<List<string>> ReadRows(string csv)
    {
        // This compares the string length in characters against the limit, before any parsing.
        if (csv.Length > MaxBytes)
            throw new InvalidDataException(
                "CSVは4MB以下にしてください。");
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        var afterQuote = false;
        var fieldStarted = false;
        void AddField()
        {
            // Every row is capped at this many fields, and longer rows are rejected while parsing.
            if (row.Count >= 197)
                throw new InvalidDataException("CSVの列数が多すぎます。");
            row.Add(field.ToString());
            field.Clear();
            afterQuote = false;
            fieldStarted = false;
        }
        void AddRow()
        {
            // A row made of one empty field comes from a blank line. It is dropped, so blank lines
            // never reach the layout checks.
            if (row.Count != 1 || row[0].Length != 0)
            {
                if (rows.Count >= 4007)
                    throw new InvalidDataException("CSVの行数が多すぎます。");
                rows.Add(row);
            }
            row = [];
        }
        for (var i = 0; i < csv.Length; i++)
        {
            var c = csv[i];
            if (quoted)
            {
                if (c == '"')
                {
                    if (i + 1 < csv.Length && csv[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else { quoted = false; afterQuote = true; }
                }
                else field.Append(c);
            }
            else if (c == ',') AddField();
            else if (c is '\n' or '\r')
            {
                // CRLF counts as a single break. A lone CR or a lone LF also ends the row.
                if (c == '\r' && i + 1 < csv.Length
                    && csv[i + 1] == '\n') i++;
                AddField(); AddRow();
            }
            else
            {
                if (afterQuote)
                    throw new InvalidDataException(
                        "CSVの引用符の後に不正な文字があります。");
                if (c == '"')
                {
                    // A quote is allowed only as the first character of a field. A quote in the
                    // middle of an unquoted field is an error rather than literal text.
                    if (fieldStarted)
                        throw new InvalidDataException(
                            "CSVの引用符の位置が正しくありません。");
                    quoted = true; fieldStarted = true;
                }
                else { field.Append(c); fieldStarted = true; }
            }
            // Field length is checked on every character, so an oversized field fails before the
            // whole input is read.
            if (field.Length > 4000)
                throw new InvalidDataException("CSVの項目が長すぎます。");
        }
        if (quoted)
            throw new InvalidDataException("CSVの引用符が閉じられていません。");
        // This flushes a last row that has no trailing line break. afterQuote covers a final field
        // written as "" that is empty but still present.
        if (fieldStarted || afterQuote || row.Count > 0)
        {
            AddField(); AddRow();
        }
        return rows;
    }
}

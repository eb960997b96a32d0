/*
 * Reads the raid text that TrackerController.FormatRaidText writes, one "name,c0,c1,c2,c3" line per
 * character with a count per boss in RaidSchedule.Bosses order, and holds the rows of an import
 * preview. An empty count means not given; a line that cannot be read becomes an issue row.
 */
using System.Globalization;

namespace RsWeeklyTracker.Core;

public static class RaidTextImportParser
{
    /// <summary>
    /// The lines carry no month of their own: month is the raid month the caller reads them for.
    /// Blank lines are skipped, and LF or CRLF ends a line.
    /// </summary>
    public static (List<(string Name, IReadOnlyList<int?> Counts)> Rows, List<RaidTextImportRow> Issues) Parse(string text, DateTimeOffset month)
    {
        var rows = new List<(string Name, IReadOnlyList<int?> Counts)>();
        var issues = new List<RaidTextImportRow>();
        var lines = text.Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            var line = lines[index].TrimEnd('\r');
            if (line.Trim().Length == 0) continue;
            var fields = line.Split(',').Select(field => field.Trim()).ToArray();
            var counts = fields.Skip(1).Select(ParseCount).ToArray();
            // A line reads only with a name and one count per boss, each empty or 0 to 3.
            if (fields.Length != RaidSchedule.Bosses.Count + 1 || fields[0].Length == 0 || counts.Any(count => count is < 0))
                issues.Add(new RaidTextImportRow(line, null, null, $"{index + 1}行目を読み取れません（キャラ名,回数×{RaidSchedule.Bosses.Count}、回数は空欄または0～3）"));
            else
                rows.Add((fields[0], Array.AsReadOnly(counts)));
        }
        return (rows, issues);
    }

    /// <summary>
    /// Empty gives null; anything but 0 to 3 gives -1, which Parse turns into an issue.
    /// </summary>
    private static int? ParseCount(string field) =>
        field.Length == 0 ? null
        : int.TryParse(field, NumberStyles.None, CultureInfo.InvariantCulture, out var count) && count <= RaidSchedule.ClearsPerBoss ? count : -1;
}

/// <summary>
/// Before and After are the four counts before and after the import; an issue row has neither.
/// </summary>
public sealed record RaidTextImportRow(string Name, IReadOnlyList<int>? Before, IReadOnlyList<int>? After, string? Issue = null)
{
    public bool HasChanges => Before is not null && After is not null && !Before.SequenceEqual(After);
}

/// <summary>
/// Source is the state object the preview was built from; ApplyRaidTextImport refuses the preview
/// once another commit has replaced it.
/// </summary>
public sealed record RaidTextImportPreview(TrackerState Source, DateTimeOffset Month, IReadOnlyList<RaidTextImportRow> Rows)
{
    public int ChangedCount => Rows.Count(row => row.HasChanges);
}

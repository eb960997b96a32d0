/*
 * A temporary data folder with a CsvRepository on it and a clock the test sets, so each test runs
 * the controller the way the program opens it.
 */
using RsWeeklyTracker.Core;

namespace RsWeeklyTracker.Core.Tests;

internal sealed class Workspace : IDisposable
{
    /// <summary>
    /// A Wednesday noon in Japan: the week began 12/14, the day 12/16, the raid month 12/1.
    /// </summary>
    public static readonly DateTimeOffset Wednesday = new(2026, 12, 16, 12, 0, 0, ResetSchedule.JapanOffset);

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "rsweekly-" + Guid.NewGuid().ToString("N"));
    public DateTimeOffset Now { get; set; } = Wednesday;
    public CsvRepository Repository { get; }
    public string DataPath => Repository.DataPath;
    public string[] History => Directory.Exists(Path.Combine(Folder, "history"))
        ? Directory.GetFiles(Path.Combine(Folder, "history")).Select(path => Path.GetFileName(path)).ToArray() : [];

    public Workspace(string? csv = null)
    {
        Directory.CreateDirectory(Folder);
        if (csv is not null) File.WriteAllText(Path.Combine(Folder, "weekly-checks.csv"), csv);
        Repository = new CsvRepository(Folder);
    }

    public TrackerController Open() => new(Repository, () => Now);

    /// <summary>
    /// A tracker with weekly A and B, daily D, manual かけら集め and characters 剣士 and 弓.
    /// </summary>
    public TrackerController OpenWithCharacters()
    {
        var controller = Open();
        controller.SetContents(["A", "B"]);
        controller.SetContents(["D"], CheckPeriod.Daily);
        controller.SetContents(["かけら集め"], CheckPeriod.Manual);
        controller.AddCharacters(["剣士", "弓"], "", "S");
        return controller;
    }

    public void Dispose()
    {
        Repository.Dispose();
        Directory.Delete(Folder, true);
    }
}

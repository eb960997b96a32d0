/*
 * One test per operation of TrackerController over a CsvRepository in a temporary folder, then the
 * rules and refusals those operations rest on.
 */
using RsWeeklyTracker.Core;

namespace RsWeeklyTracker.Core.Tests;

/// <summary>
/// Runs each TrackerController operation through a Workspace. It then reads the saved file, the
/// in-memory state and the history file names to see what was kept, cleared or archived.
/// </summary>
public sealed class TrackerControllerTests
{
    [Fact]
    public void OpeningCreatesLoadsAndKeepsAnUpdateErrorForARecordAheadOfTheClock()
    {
        using (var workspace = new Workspace())
        {
            // No data file exists yet, so opening creates one. With the clock at Wednesday 12/16,
            // the default week starts Monday 12/14 00:00.
            var controller = workspace.Open();
            Assert.True(File.Exists(workspace.DataPath));
            Assert.Null(controller.StartupUpdateError);
            Assert.Equal(new DateTimeOffset(2026, 12, 14, 0, 0, 0, ResetSchedule.JapanOffset), controller.State.PeriodStart);
            controller.AddCharacters(["剣士"], "", "S");
        }
        // Disposing the first workspace deleted its folder, so this one starts from text saved a
        // moment before.
        using (var workspace = new Workspace(ReadSample()))
        {
            Assert.Equal(["剣士"], workspace.Open().State.Characters.Select(character => character.Name));
            // With the clock a week back, the saved week start lies after now. Opening still
            // succeeds but keeps the error, and later changes throw InvalidDataException.
            workspace.Now = Workspace.Wednesday.AddDays(-7);
            var behind = workspace.Open();
            Assert.Contains("パソコンの現在日時より先", behind.StartupUpdateError);
            Assert.Throws<InvalidDataException>(() => behind.AddAccount("a1"));
        }
    }

    /// <summary>
    /// A saved tracker with one character, written by the same program a moment before.
    /// </summary>
    private static string ReadSample()
    {
        // The file is read back before disposing deletes the folder.
        using var workspace = new Workspace();
        workspace.Open().AddCharacters(["剣士"], "", "S");
        return File.ReadAllText(workspace.DataPath);
    }

    [Fact]
    public void NewPeriodsClearWhatBelongsToThemAndArchiveTheOldState()
    {
        using var workspace = new Workspace();
        var controller = workspace.OpenWithCharacters();
        // Sets one check on each of the four lists; the raid toggle raises boss 0's count to 1. A
        // 13:00 reservation is added too.
        controller.Toggle(0, 0);
        controller.Toggle(0, 0, CheckPeriod.Daily);
        controller.Toggle(0, 0, CheckPeriod.Manual);
        controller.Toggle(0, 0, CheckPeriod.Raid);
        controller.SetRaidReservation(0, 13);

        // The next day clears the daily checks and the reservation, and keeps the rest.
        workspace.Now = Workspace.Wednesday.AddDays(1);
        // true means the new day changed something. Daily checks and the reservation clear, and
        // one day-change copy lands in history.
        Assert.True(controller.EnsureCurrentPeriod());
        var character = controller.State.Characters[0];
        Assert.Equal((true, false, true, 1, (int?)null),
            (character.Completed[0], character.DailyCompleted[0], character.ManualCompleted[0], character.RaidCounts[0], character.RaidReservationSlot));
        Assert.Single(workspace.History, name => name.Contains("_day-change_"));

        // A new month that is also a new week clears the weekly checks and the raid counts.
        workspace.Now = new DateTimeOffset(2027, 1, 4, 12, 0, 0, ResetSchedule.JapanOffset);
        // 2027-01-04 is a Monday, so the weekly and monthly resets both pass, while manual checks
        // survive.
        Assert.True(controller.EnsureCurrentPeriod());
        character = controller.State.Characters[0];
        Assert.Equal((false, true, 0), (character.Completed[0], character.ManualCompleted[0], character.RaidCounts.Sum()));
        Assert.Single(workspace.History, name => name.Contains("_month-change_"));
        // A second call at the same time has nothing to do.
        Assert.False(controller.EnsureCurrentPeriod());
    }

    [Fact]
    public void AccountsAndCharactersAreAddedEditedMovedAndRemoved()
    {
        using var workspace = new Workspace();
        var controller = workspace.Open();
        // Spaces around the account and the names are trimmed, as the file read back shows.
        controller.AddAccount(" a1 ");
        controller.AddCharacters([" 剣士 ", "弓"], "a1", "V", CharacterTabs.Weekly | CharacterTabs.Raid);
        controller.AddCharacters(["テイマー"], "", "金");
        controller.EditCharacter(1, "弓2", "", "B", "メモ");
        controller.RenameCharacter(2, "テイマー2");
        // From 剣士, 弓2, テイマー2, moving index 2 by -2 puts テイマー2 first. Moving index 0 up then leaves
        // the order unchanged.
        controller.MoveCharacter(2, -2);
        controller.MoveCharacter(0, -1);
        // Index 1 is now 剣士, so only it gets All tabs. RemoveCharacter(2) then drops 弓2 after
        // archiving a copy.
        controller.SetVisibleTabs(new Dictionary<int, CharacterTabs> { [1] = CharacterTabs.All });
        controller.RemoveCharacter(2);

        // The file read back shows every step was saved, not only held in memory.
        var state = CsvRepository.ReadFile(workspace.DataPath);
        Assert.Equal(["a1"], state.AccountIds);
        Assert.Equal(["テイマー2", "剣士"], state.Characters.Select(character => character.Name));
        Assert.Equal(("a1", "V", CharacterTabs.All), (state.Characters[1].AccountId, state.Characters[1].Server, state.Characters[1].VisibleTabs));
        Assert.Single(workspace.History, name => name.Contains("_before-delete_"));
    }

    [Fact]
    public void CharacterEditsRefuseWhatValidateRefuses()
    {
        using var workspace = new Workspace();
        var controller = workspace.Open();
        controller.AddCharacters(["剣士"], "", "S");
        // An empty server is refused.
        Assert.Throws<ArgumentException>(() => controller.AddCharacters(["X"], "", ""));
        // The batch repeats the existing 剣士, so neither name is added.
        Assert.Throws<ArgumentException>(() => controller.AddCharacters(["けんし", "剣士"], "", "S"));
        // An unknown account and an index past the one character are refused.
        Assert.Throws<ArgumentException>(() => controller.EditCharacter(0, "剣士", "unknown", "S"));
        Assert.Throws<ArgumentException>(() => controller.SetVisibleTabs(new Dictionary<int, CharacterTabs> { [1] = CharacterTabs.All }));
        Assert.Single(controller.State.Characters);
    }

    [Fact]
    public void ChecksToggleOnEveryListAndClear()
    {
        using var workspace = new Workspace();
        var controller = workspace.OpenWithCharacters();
        controller.Toggle(0, 1);
        controller.Toggle(0, 0, CheckPeriod.Daily);
        controller.Toggle(1, 0, CheckPeriod.Manual);
        // Toggling the same check twice leaves it false.
        controller.Toggle(1, 1);
        controller.Toggle(1, 1);
        var state = controller.State;
        Assert.Equal([false, true], state.Characters[0].Completed);
        Assert.Equal([true], state.Characters[0].DailyCompleted);
        Assert.Equal([true], state.Characters[1].ManualCompleted);
        Assert.Equal([false, false], state.Characters[1].Completed);

        // First one character's daily list is cleared, then the manual list of every character; a
        // copy is archived before clearing.
        controller.ClearCharacterChecks(0, CheckPeriod.Daily);
        Assert.Equal([false], controller.State.Characters[0].DailyCompleted);
        controller.ClearChecks(CheckPeriod.Manual);
        Assert.Equal([false], controller.State.Characters[1].ManualCompleted);
        Assert.Contains(workspace.History, name => name.Contains("_before-clear_"));
    }

    [Fact]
    public void ChecksSkipUntargetedContentAndHiddenCharacters()
    {
        using var workspace = new Workspace();
        var controller = workspace.OpenWithCharacters();
        // Character 0 takes part only in B, so toggling A changes nothing.
        controller.SetCharacterContents(0, [false, true]);
        controller.Toggle(0, 0);
        Assert.False(controller.State.Characters[0].Completed[0]);

        controller.Toggle(1, 0);
        // With only the Daily tab shown, ClearChecks skips character 1, and its weekly A check
        // stays.
        controller.SetVisibleTabs(new Dictionary<int, CharacterTabs> { [1] = CharacterTabs.Daily });
        controller.ClearChecks();
        Assert.True(controller.State.Characters[1].Completed[0]);
    }

    [Fact]
    public void RaidCountsGoUpAndDownWithinZeroToThree()
    {
        using var workspace = new Workspace();
        var controller = workspace.OpenWithCharacters();
        // Four toggles on boss 2 stop at 3 instead of going past it.
        for (var click = 0; click < 4; click++) controller.Toggle(0, 2, CheckPeriod.Raid);
        // Boss 3 goes 0, 1, 0, and a further -1 stays at 0.
        controller.ChangeRaidCount(0, 3, 1);
        controller.ChangeRaidCount(0, 3, -1);
        controller.ChangeRaidCount(0, 3, -1);
        Assert.Equal([0, 0, 3, 0], controller.State.Characters[0].RaidCounts);
        // Boss index 4 and a step of 2 are refused.
        Assert.Throws<ArgumentException>(() => controller.ChangeRaidCount(0, 4, 1));
        Assert.Throws<ArgumentException>(() => controller.ChangeRaidCount(0, 0, 2));
        // 3 clears fall in Bronze, labelled 1～4.
        Assert.Equal("ブロンズ（1～4回）", RaidSchedule.RewardLabel(RaidSchedule.GetRewardTier(controller.State.Characters[0].RaidCounts.Sum())));
    }

    [Fact]
    public void RaidReservationsAreSetAndCleared()
    {
        using var workspace = new Workspace();
        var controller = workspace.OpenWithCharacters();
        // Full-width 13:00 parses to slot 13. Slot 24 is refused, and null clears the reservation.
        Assert.True(RaidSchedule.TryParseReservationInput("１３：００", out var slot));
        controller.SetRaidReservation(1, slot);
        Assert.Equal(13, controller.State.Characters[1].RaidReservationSlot);
        Assert.Throws<ArgumentException>(() => controller.SetRaidReservation(1, 24));
        controller.SetRaidReservation(1, null);
        Assert.Null(controller.State.Characters[1].RaidReservationSlot);
    }

    [Fact]
    public void RaidTextIsFormattedPreviewedAndApplied()
    {
        using var workspace = new Workspace();
        var controller = workspace.OpenWithCharacters();
        controller.ChangeRaidCount(0, 0, 1);
        // Prints one line per character in list order, the name and four counts joined by commas,
        // with CRLF between lines.
        Assert.Equal("剣士,1,0,0,0\r\n弓,0,0,0,0", controller.FormatRaidText());

        var preview = controller.PreviewRaidTextImport("剣士,1,2,,3\r\n弓,0,0,0,0\n\n魔法使い,1,1,1,1\n弓,4,0,0,0");
        Assert.Equal(1, preview.ChangedCount);
        var row = Assert.Single(preview.Rows, row => row.HasChanges);
        Assert.Equal("剣士", row.Name);
        Assert.Equal([1, 0, 0, 0], row.Before!);
        Assert.Equal([1, 2, 0, 3], row.After!);
        Assert.Contains(preview.Rows, row => row.Name == "魔法使い" && row.Issue == "登録されていないキャラ");
        Assert.Contains(preview.Rows, row => row.Name == "弓,4,0,0,0" && row.Issue!.Contains("5行目"));

        controller.ApplyRaidTextImport(preview);
        Assert.Equal([1, 2, 0, 3], controller.State.Characters[0].RaidCounts);
        Assert.Single(workspace.History, name => name.Contains("_before-raid-text-import_"));

        // A later Toggle makes this preview stale, so applying it throws and 弓's counts stay zero.
        var stale = controller.PreviewRaidTextImport("弓,3,3,3,3");
        controller.Toggle(0, 0);
        Assert.Throws<InvalidDataException>(() => controller.ApplyRaidTextImport(stale));
        Assert.Equal([0, 0, 0, 0], controller.State.Characters[1].RaidCounts);
    }

    [Fact]
    public void RaidTextImportFlagsConflictsAndLinesWithoutCounts()
    {
        using var workspace = new Workspace();
        var controller = workspace.OpenWithCharacters();
        var preview = controller.PreviewRaidTextImport("剣士,1,1,1,1\n剣士,2,1,1,1\n弓,,,,\nキャラ名不明（添付の番号1）,1,1,1,1\n弓,1,1\n,1,1,1,1");
        Assert.Equal(0, preview.ChangedCount);
        Assert.Equal(["同じキャラの回数が入力内で不一致", "4ボスとも未指定", "キャラ名を取得できていない"], preview.Rows.Take(3).Select(row => row.Issue));
        Assert.Equal(["5行目", "6行目"], preview.Rows.Skip(3).Select(row => row.Issue![..3]));
    }

    [Fact]
    public void ContentsAndTargetsKeepTheirFlagsThroughEdits()
    {
        using var workspace = new Workspace();
        var controller = workspace.OpenWithCharacters();
        controller.Toggle(0, 1);
        controller.SetCharacterContents(1, [true, false]);
        // Flags follow names: b takes B's flags, so the match ignores case. A keeps its own flags,
        // and New starts unchecked but included.
        controller.SetContents(["b", "New", "A"]);
        var state = controller.State;
        Assert.Equal(["b", "New", "A"], state.Contents);
        Assert.Equal([true, false, false], state.Characters[0].Completed);
        Assert.Equal([false, true, true], state.Characters[1].Included);

        // Each edit names an old index. Renamed takes A's flags and b keeps its own, while New,
        // named by no edit, is dropped.
        controller.UpdateContents([new ContentEdit("Renamed", 2), new ContentEdit("b", 0)]);
        Assert.Equal(["Renamed", "b"], controller.State.Contents);
        Assert.Equal([false, true], controller.State.Characters[0].Completed);

        // Characters 0 and 1, one listed twice, all lose content 0.
        controller.SetContentTargets([0, 1, 1], [0], false);
        Assert.All(controller.State.Characters, character => Assert.False(character.Included[0]));
        // Refused: two edits from the same old index, raid names, an out-of-range content index,
        // and per-character raid targets.
        Assert.Throws<ArgumentException>(() => controller.UpdateContents([new ContentEdit("X", 0), new ContentEdit("Y", 0)]));
        Assert.Throws<ArgumentException>(() => controller.SetContents(["骸骨王"], CheckPeriod.Raid));
        Assert.Throws<ArgumentException>(() => controller.SetContentTargets([0], [5], false));
        Assert.Throws<ArgumentException>(() => controller.SetCharacterContents(0, [true], CheckPeriod.Raid));
    }

    [Fact]
    public void SchedulesMoveThePeriodStartWithoutClearing()
    {
        using var workspace = new Workspace();
        var controller = workspace.OpenWithCharacters();
        controller.Toggle(0, 0);
        // At Wednesday noon the last Thursday 05:30 was 12/10 and the last 13:00 was 12/15. Moving
        // the schedule keeps the weekly check.
        controller.SetSchedule(new ResetSchedule(DayOfWeek.Thursday, 5, 30));
        controller.SetDailySchedule(new DailyResetSchedule(13, 0));
        var state = controller.State;
        Assert.Equal(new DateTimeOffset(2026, 12, 10, 5, 30, 0, ResetSchedule.JapanOffset), state.PeriodStart);
        Assert.Equal(new DateTimeOffset(2026, 12, 15, 13, 0, 0, ResetSchedule.JapanOffset), state.DailyPeriodStart);
        Assert.True(state.Characters[0].Completed[0]);
        Assert.Throws<ArgumentException>(() => controller.SetDailySchedule(new DailyResetSchedule(24, 0)));

        // The new weekly reset, Thursday 05:30, clears the weekly checks when it comes.
        workspace.Now = new DateTimeOffset(2026, 12, 17, 5, 30, 0, ResetSchedule.JapanOffset);
        Assert.True(controller.EnsureCurrentPeriod());
        Assert.False(controller.State.Characters[0].Completed[0]);
    }

    [Fact]
    public void RedstoneTimestampsAreSetAndUncheckTheCollectionTask()
    {
        using var workspace = new Workspace();
        var controller = workspace.OpenWithCharacters();
        controller.Toggle(0, 0, CheckPeriod.Manual);
        var taken = new DateTimeOffset(2026, 12, 16, 1, 30, 45, TimeSpan.Zero);
        // 01:30:45 UTC is 10:30:45 in Japan, and the stored time drops the seconds. Recording it
        // unchecks the manual task, and the next availability is seven days and one minute later.
        controller.SetRedstoneTimestamp(0, taken);
        var character = controller.State.Characters[0];
        Assert.Equal(new DateTimeOffset(2026, 12, 16, 10, 30, 0, ResetSchedule.JapanOffset), character.RedstoneTimestamp);
        Assert.False(character.ManualCompleted[0]);
        Assert.Equal(new DateTimeOffset(2026, 12, 23, 10, 31, 0, ResetSchedule.JapanOffset), character.RedstoneNextAvailableAt);

        // A repeated index is accepted, and both characters get 09:00.
        controller.SetRedstoneTimestamps([1, 0, 1], new DateTimeOffset(2026, 12, 1, 9, 0, 0, ResetSchedule.JapanOffset));
        Assert.All(controller.State.Characters, character => Assert.Equal(9, character.RedstoneTimestamp!.Value.Hour));
        Assert.Single(workspace.History, name => name.Contains("_before-redstone-bulk_"));
        // An empty list and year 1700 are refused.
        Assert.Throws<ArgumentException>(() => controller.SetRedstoneTimestamps([], taken));
        Assert.Throws<ArgumentException>(() => controller.SetRedstoneTimestamp(0, new DateTimeOffset(1700, 1, 1, 0, 0, 0, ResetSchedule.JapanOffset)));
    }

    [Fact]
    public void ExportedCsvIsReadBackAndImported()
    {
        using var workspace = new Workspace();
        var controller = workspace.OpenWithCharacters();
        // 弓 gets a weekly and a daily check before export and is then removed.
        controller.Toggle(1, 0);
        controller.Toggle(1, 0, CheckPeriod.Daily);
        var exported = Path.Combine(workspace.Folder, "export.csv");
        CsvRepository.Export(exported, controller.State);
        controller.RemoveCharacter(1);

        // A day later the imported file's daily checks are stale and cleared; its weekly ones stay.
        workspace.Now = Workspace.Wednesday.AddDays(1);
        // Importing restores 弓 and leaves both a before-import and an imported-day copy in
        // history.
        controller.Import(CsvRepository.ReadFile(exported));
        var character = controller.State.Characters[1];
        Assert.Equal(("弓", true, false), (character.Name, character.Completed[0], character.DailyCompleted[0]));
        Assert.Contains(workspace.History, name => name.Contains("_imported-day_"));
        Assert.Contains(workspace.History, name => name.Contains("_before-import_"));

        var future = CsvRepository.ReadFile(exported);
        // A file whose week starts two weeks ahead is refused.
        future.PeriodStart = future.PeriodStart.AddDays(14);
        Assert.Throws<InvalidDataException>(() => controller.Import(future));
    }

    [Fact]
    public void SaveRefusesAFileChangedOutsideAndKeepsABackup()
    {
        using var workspace = new Workspace();
        var controller = workspace.OpenWithCharacters();
        // After the setup saves, a .bak sits beside the data file.
        Assert.True(File.Exists(workspace.DataPath + ".bak"));
        // An outside edit makes the next save throw IOException. The file keeps the edit, and the
        // toggle isn't kept in memory.
        File.AppendAllText(workspace.DataPath, "\r\n");
        var changed = File.ReadAllText(workspace.DataPath);
        var exception = Assert.Throws<IOException>(() => controller.Toggle(0, 0));
        Assert.Contains("アプリの外で変更", exception.Message);
        Assert.Equal(changed, File.ReadAllText(workspace.DataPath));
        Assert.False(controller.State.Characters[0].Completed[0]);
        // A second CsvRepository on the same folder also throws IOException while this one is
        // open.
        Assert.Throws<IOException>(() => new CsvRepository(workspace.Folder));
    }
}

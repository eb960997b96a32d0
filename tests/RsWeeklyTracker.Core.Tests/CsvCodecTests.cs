/*
 * CsvCodec's layouts and refusals, and the TrackerState.Validate rules every load and save runs.
 */
using System.Text;
using RsWeeklyTracker.Core;

namespace RsWeeklyTracker.Core.Tests;

/// <summary>
/// Parses sample texts of several layouts and checks what each cell becomes, then breaks one piece
/// at a time to see the message CsvCodec and TrackerState.Validate give.
/// </summary>
public sealed class CsvCodecTests
{
    /// <summary>
    /// A layout 8 sample with one character. The four flags after the note are the Weekly, Daily,
    /// Manual and Raid tabs. Then come one cell per weekly, daily and manual content, the
    /// reservation hour, and one count per boss. A 対象外:n cell marks content the character is left
    /// out of while keeping n.
    /// </summary>
    private const string Current = """
        週間チェックCSV,8
        週設定,2026-12-14,月,00:00
        日設定,2026-12-16,00:00
        週間コンテンツ,A
        デイリーコンテンツ,D
        手動コンテンツ,M
        月設定,2026-12-01
        レイド予約日,2026-12-16
        レイドコンテンツ,骸骨王,ドラゴート,ソメル・ノチェス,ケルベロス
        ID,a1
        ID,キャラ名,サーバ,REDSTONE,備考,週間表示,デイリー表示,手動表示,レイド表示,週間：A,デイリー：D,手動：M,レイド予約,レイド：骸骨王,レイド：ドラゴート,レイド：ソメル・ノチェス,レイド：ケルベロス
        a1,剣士,S,2026-12-15 10:00,note,1,0,1,1,1,0,対象外,13:00,3,2,対象外:1,0
        """;

    [Fact]
    public void CurrentLayoutRoundTrips()
    {
        var state = CsvCodec.Parse(Current);
        var character = Assert.Single(state.Characters);
        Assert.Equal(CharacterTabs.Weekly | CharacterTabs.Manual | CharacterTabs.Raid, character.VisibleTabs);
        // Weekly A is 1 and daily D is 0, and manual M's 対象外 cell clears its included flag.
        Assert.Equal((true, false, false), (character.Completed[0], character.DailyCompleted[0], character.ManualIncluded[0]));
        // The 13:00 cell gives slot 13. The counts 3, 2, 1 and 0 sum to 6, so the excluded third
        // boss still keeps its 1.
        Assert.Equal((13, 6), (character.RaidReservationSlot, character.RaidCounts.Sum()));
        Assert.Equal([true, true, false, true], character.RaidIncluded);

        // A note with a comma, quotes and CRLF must be quoted when written.
        character.Notes = "a,\"b\"\r\nc";
        var csv = CsvCodec.Serialize(state);
        // Serializing parsed text gives the same text again, so repeated saves don't drift.
        Assert.Equal(csv, CsvCodec.Serialize(CsvCodec.Parse(csv)));
        Assert.Equal("a,\"b\"\r\nc", CsvCodec.Parse(csv).Characters[0].Notes);
    }

    [Fact]
    public void LayoutFiveMovesNothingAndRenamesTheCollectionTask()
    {
        // Layout 5 has no tab, raid or month rows, and its daily date is empty.
        var state = CsvCodec.Parse("""
            週間チェックCSV,5
            週設定,2026-12-14,月,00:00
            日設定,,05:00
            週間コンテンツ,A
            デイリーコンテンツ,D
            手動コンテンツ,REDSTONE集め
            ID,キャラ名,サーバ,REDSTONE,備考,週間：A,デイリー：D,手動：REDSTONE集め
            ,剣士,S,,,対象外:1,0,1
            """);
        Assert.Equal(["A"], state.Contents);
        Assert.Equal(["かけら集め"], state.ManualContents);
        var character = Assert.Single(state.Characters);
        // 対象外:1 in the weekly cell reads as checked but not included, and the manual 1 reads as
        // checked.
        Assert.Equal((true, false, true), (character.Completed[0], character.Included[0], character.ManualCompleted[0]));
        // Without tab columns every tab shows, and without raid columns every count is 0.
        Assert.Equal((CharacterTabs.All, 0), (character.VisibleTabs, character.RaidCounts.Sum()));
        // The empty date leaves the daily start null, while 05:00 still sets the schedule.
        Assert.Null(state.DailyPeriodStart);
        Assert.Equal(new DailyResetSchedule(5, 0), state.DailySchedule);
        Assert.Null(state.RaidPeriodStart);
    }

    [Fact]
    public void OldestLayoutMovesRedstoneCollectionToTheManualList()
    {
        // The oldest layout has no version line. Each row repeats the week start, reset day and
        // time, and each column after the name is a weekly content.
        var state = CsvCodec.Parse("""
            週開始日,更新曜日,更新時刻,キャラ名,A,REDSTONE集め
            2026-12-14,月,00:00,剣士,1,対象外:1
            2026-12-14,月,00:00,弓,0,0
            """);
        Assert.Equal(["A"], state.Contents);
        Assert.Equal(["討伐", "ディメンションハブ"], state.DailyContents);
        // REDSTONE集め moves from the weekly list to the manual one as かけら集め. 剣士's 対象外:1 becomes
        // checked but excluded, and 弓's 0 becomes unchecked and included.
        Assert.Equal(["かけら集め"], state.ManualContents);
        Assert.Equal([true, false], state.Characters.Select(character => character.ManualCompleted[0]));
        Assert.Equal([false, true], state.Characters.Select(character => character.ManualIncluded[0]));
        Assert.Equal([true, false], state.Characters.Select(character => character.Completed[0]));
        Assert.Equal(new ResetSchedule(DayOfWeek.Monday, 0, 0), state.Schedule);
    }

    [Fact]
    public void LayoutWithoutManualColumnsGetsTheDefaultTask()
    {
        // Layout 2 has no manual rows or columns. With redstoneEdition false, the manual list
        // becomes 任意のタスク, unchecked for the one character.
        var state = CsvCodec.Parse("""
            週間チェックCSV,2
            週設定,2026-12-14,月,00:00
            日設定,2026-12-16,00:00
            週間コンテンツ,A
            デイリーコンテンツ
            ID,キャラ名,サーバ,週間：A
            ,剣士,V,1
            """, redstoneEdition: false);
        Assert.Equal(["任意のタスク"], state.ManualContents);
        Assert.Equal([false], state.Characters[0].ManualCompleted);
    }

    /// <summary>
    /// Each case makes one edit and expects the given fragment. The edits are version 9, 月曜 for 月,
    /// a 12-15 start off the Monday reset, and an unknown boss. Then a manual header not in the
    /// list, a weekly check of 2, a tab flag of 2, 13:30, a count of 4, hour 25, an extra cell,
    /// server X, and three misplaced quotes.
    /// </summary>
    [Theory]
    [InlineData("週間チェックCSV,8", "週間チェックCSV,9", "見出し")]
    [InlineData("月,00:00", "月曜,00:00", "開始日・更新曜日・更新時刻")]
    [InlineData("週設定,2026-12-14", "週設定,2026-12-15", "週開始日と更新曜日・時刻が一致")]
    [InlineData("レイドコンテンツ,骸骨王", "レイドコンテンツ,骸骨", "設定行")]
    [InlineData("手動：M", "手動：X", "キャラ一覧の見出し")]
    [InlineData("1,0,1,1,1,0,対象外", "1,0,1,1,2,0,対象外", "チェック欄")]
    [InlineData("note,1,0", "note,1,2", "表示タブ欄")]
    [InlineData("13:00", "13:30", "レイド予約欄")]
    [InlineData("13:00,3", "13:00,4", "レイド欄")]
    [InlineData("2026-12-15 10:00", "2026-12-15 25:00", "REDSTONE抽出機")]
    [InlineData("対象外:1,0", "対象外:1,0,0", "列数")]
    [InlineData("a1,剣士,S", "a1,剣士,X", "サーバ")]
    [InlineData("note", "\"no\"te", "引用符の後")]
    [InlineData("note", "n\"ote", "引用符の位置")]
    [InlineData("note", "\"note", "閉じられていません")]
    public void ParseRefusesBrokenText(string find, string replacement, string message)
    {
        // Each find text occurs once in Current, so Replace changes only the intended cell.
        var exception = Assert.Throws<InvalidDataException>(() => CsvCodec.Parse(Current.Replace(find, replacement)));
        Assert.Contains(message, exception.Message);
    }

    [Fact]
    public void ReadFileRefusesTextThatIsNotUtf8()
    {
        var path = Path.GetTempFileName();
        try
        {
            // Valid text followed by a lone 0xFF byte is not UTF-8, and ReadFile refuses it rather
            // than reading it.
            File.WriteAllBytes(path, [.. Encoding.UTF8.GetBytes(Current), 0xFF]);
            Assert.Contains("UTF-8", Assert.Throws<InvalidDataException>(() => CsvRepository.ReadFile(path)).Message);
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// Each entry pairs a message fragment with one change. The changes are a beside A (a
    /// duplicate), a leading space, accounts without a1, an extra manual flag, a count of 4, and no
    /// reservation date while slot 13 is set. The rest are no month start, no daily start once a
    /// daily check is on, a control character, tab value 16, and a month start off the 1st.
    /// </summary>
    public static TheoryData<string, Action<TrackerState>> BrokenStates => new()
    {
        { "複数", state => state.Contents.Add("a") },
        { "前後の空白", state => state.DailyContents[0] = " D" },
        { "IDが登録されていません", state => state.AccountIds.Clear() },
        { "コンテンツ数が一致", state => state.Characters[0].ManualCompleted.Add(false) },
        { "4ボスそれぞれ0～3回", state => state.Characters[0].RaidCounts[1] = 4 },
        { "予約日付が必要", state => state.RaidReservationDate = null },
        { "月開始日が必要", state => state.RaidPeriodStart = null },
        { "開始日が必要", state => { state.DailyPeriodStart = null; state.Characters[0].DailyCompleted[0] = true; } },
        { "制御文字", state => state.Characters[0].Notes = "a\u0001" },
        { "表示タブ", state => state.Characters[0].VisibleTabs = (CharacterTabs)16 },
        { "毎月1日0:00", state => state.RaidPeriodStart = state.RaidPeriodStart!.Value.AddDays(1) },
    };

    [Theory]
    [MemberData(nameof(BrokenStates))]
    public void ValidateRefusesBrokenStates(string message, Action<TrackerState> breakState)
    {
        var state = CsvCodec.Parse(Current);
        breakState(state);
        Assert.Contains(message, Assert.Throws<ArgumentException>(state.Validate).Message);
        // Serialize runs the same checks, so a refused state never becomes text.
        Assert.Throws<ArgumentException>(() => CsvCodec.Serialize(state));
    }
}

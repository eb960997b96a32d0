/*
 * The main window: one tab per CheckPeriod, each a grid of the characters shown on that tab against
 * that period's contents. A click toggles a check or adds a raid clear, a right click on a raid
 * cell takes one away, and every change redraws the grid from TrackerController.State.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using RsWeeklyTracker.Core;

namespace RsWeeklyTracker.App;

internal sealed class MainForm : Form
{
    public const string Title = "RS週間チェック";
    private const string Done = "✔";
    private const string NotTargeted = "対象外";
    private readonly TrackerController controller;
    /// <summary>
    /// One grid per period, filled in the constructor; Redraw walks this dictionary to rebuild
    /// every tab after each change.
    /// </summary>
    private readonly Dictionary<CheckPeriod, DataGridView> grids = [];

    public MainForm(TrackerController controller)
    {
        this.controller = controller;
        Text = Title;
        Size = new Size(900, 520);
        var tabs = new TabControl { Dock = DockStyle.Fill };
        foreach (var (period, label) in new[] { (CheckPeriod.Weekly, "週間"), (CheckPeriod.Daily, "デイリー"), (CheckPeriod.Manual, "手動"), (CheckPeriod.Raid, "レイド") })
        {
            var grid = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false, RowHeadersWidth = 160, SelectionMode = DataGridViewSelectionMode.CellSelect,
            };
            // Each loop pass declares its own period and grid, so every handler reports the tab it
            // belongs to.
            grid.CellMouseClick += (_, e) => OnCellClick(period, grid, e);
            // Only the raid grid gets custom painting, because only it has the reward column.
            if (period == CheckPeriod.Raid) grid.CellPainting += PaintReward;
            grids[period] = grid;
            var page = new TabPage(label);
            page.Controls.Add(grid);
            tabs.TabPages.Add(page);
        }
        Controls.Add(tabs);
        Redraw();
        // The controller keeps a failed period update instead of throwing, so the window can open.
        if (controller.StartupUpdateError is { } error)
            Shown += (_, _) => MessageBox.Show(this, error, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void Redraw()
    {
        var state = controller.State;
        foreach (var (period, grid) in grids)
        {
            var contents = state.ContentsFor(period);
            // Rows and columns are both rebuilt from the state each time, so renamed, added or
            // removed contents show up without other bookkeeping.
            grid.Rows.Clear();
            grid.Columns.Clear();
            foreach (var content in contents)
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = content, SortMode = DataGridViewColumnSortMode.NotSortable });
            // The reward column follows the content columns, so it is never clickable: OnCellClick
            // ignores indices at or past the content count, and PaintReward finds it at
            // Bosses.Count.
            if (period == CheckPeriod.Raid)
                grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "報酬", Width = 180, SortMode = DataGridViewColumnSortMode.NotSortable });
            for (var index = 0; index < state.Characters.Count; index++)
            {
                var character = state.Characters[index];
                if (!character.IsVisibleOn(period)) continue;
                // A raid row holds one count per boss and then the tier for their total; counts 3,
                // 3, 2 and 0 pass 8 to GetRewardTier. Other periods show 対象外 for an excluded task,
                // ✔ for a done one, and an empty cell otherwise.
                var cells = period == CheckPeriod.Raid
                    ? [.. character.RaidCounts.Select(count => (object)count), RaidSchedule.GetRewardTier(character.RaidCounts.Sum())]
                    : contents.Select((_, content) => (object)(!character.Targets(period)[content] ? NotTargeted : character.Checks(period)[content] ? Done : "")).ToArray();
                var row = grid.Rows[grid.Rows.Add(cells)];
                // The tag keeps the character's index in the state, since hidden characters leave gaps.
                row.Tag = index;
                row.HeaderCell.Value = character.Name;
                // Greying excluded cells applies only outside raid, whose cells hold counts rather
                // than flags.
                if (period != CheckPeriod.Raid)
                    for (var content = 0; content < contents.Count; content++)
                        if (!character.Targets(period)[content]) row.Cells[content].Style.ForeColor = SystemColors.GrayText;
            }
        }
    }

    private void OnCellClick(CheckPeriod period, DataGridView grid, DataGridViewCellMouseEventArgs e)
    {
        // This ignores clicks on headers, negative indices and the raid reward column.
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex >= controller.State.ContentsFor(period).Count) return;
        // The tag holds the state index rather than the grid row, which differ once a hidden
        // character is skipped.
        var character = (int)grid.Rows[e.RowIndex].Tag;
        try
        {
            // A left click goes to Toggle on every tab, raid included. A right click lowers a raid
            // count by one. Any other button returns without redrawing.
            if (e.Button == MouseButtons.Left) controller.Toggle(character, e.ColumnIndex, period);
            else if (e.Button == MouseButtons.Right && period == CheckPeriod.Raid) controller.ChangeRaidCount(character, e.ColumnIndex, -1);
            else return;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or IOException)
        {
            // After an error the grid is still redrawn, so it shows the state as the controller
            // left it.
            MessageBox.Show(this, exception.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        Redraw();
    }

    /// <summary>
    /// Paints the reward column: the tier's label in its text colour, after a dot shaded from
    /// DotTop to DotBottom with a DotEdge rim where the tier has one.
    /// </summary>
    private void PaintReward(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        // Header rows, other columns and cells whose value is not a tier fall through to the
        // grid's own painting.
        if (e.RowIndex < 0 || e.ColumnIndex != RaidSchedule.Bosses.Count || e.Value is not RaidRewardTier tier) return;
        // Painting the background with selection on keeps the highlight of a selected reward cell.
        e.PaintBackground(e.CellBounds, true);
        var visual = VisualOf(tier);
        // The 12-pixel dot sits 6 pixels from the left edge and is centred vertically: a 22-pixel
        // cell puts it 5 pixels down.
        var dot = new Rectangle(e.CellBounds.X + 6, e.CellBounds.Y + (e.CellBounds.Height - 12) / 2, 12, 12);
        if (visual.HasDot)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var fill = new LinearGradientBrush(dot, visual.DotTop, visual.DotBottom, LinearGradientMode.Vertical);
            using var rim = new Pen(visual.DotEdge);
            e.Graphics.FillEllipse(fill, dot);
            e.Graphics.DrawEllipse(rim, dot);
        }
        // The label keeps the dot's space even when no dot is drawn, so labels of all tiers line
        // up.
        var text = new Rectangle(dot.Right + 6, e.CellBounds.Y, e.CellBounds.Right - dot.Right - 6, e.CellBounds.Height);
        TextRenderer.DrawText(e.Graphics, RaidSchedule.RewardLabel(tier), e.CellStyle.Font, text, visual.Text, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
        // Marking the event handled stops the grid from drawing the raw tier value over the custom
        // painting.
        e.Handled = true;
    }

    /// <summary>
    /// Bronze, Silver, Gold and Platinum get a shaded dot; any other tier draws its label with no
    /// dot.
    /// </summary>
    private static RaidRewardVisual VisualOf(RaidRewardTier tier) => tier switch
    {
        RaidRewardTier.Bronze => new(Color.FromArgb(140, 82, 36), Color.FromArgb(230, 160, 100), Color.FromArgb(150, 85, 35), Color.FromArgb(100, 55, 20), true),
        RaidRewardTier.Silver => new(Color.FromArgb(100, 105, 115), Color.FromArgb(240, 242, 245), Color.FromArgb(160, 165, 175), Color.FromArgb(110, 115, 125), true),
        RaidRewardTier.Gold => new(Color.FromArgb(160, 120, 0), Color.FromArgb(255, 230, 110), Color.FromArgb(215, 165, 20), Color.FromArgb(150, 110, 0), true),
        RaidRewardTier.Platinum => new(Color.FromArgb(70, 110, 150), Color.FromArgb(235, 250, 255), Color.FromArgb(150, 200, 225), Color.FromArgb(80, 125, 160), true),
        _ => new(SystemColors.GrayText, Color.Empty, Color.Empty, Color.Empty, false),
    };
}

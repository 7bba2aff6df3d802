/*
 * Provides the shared base window for master profile screens: a profile panel on top and an
 * owner-drawn grid below, whose columns are one label column followed by one copy of SetColumns
 * for each group title. Subclasses supply content through the abstract members; Reload rebuilds
 * the profile and grid layout and runs on load and whenever the data store reports a change with
 * OtherChanged set. Grid_DrawCell maps each painted cell back to a row, set and item and asks
 * CellText for the text. AddTab moves the grid into a tab page on its first call, and the static
 * helpers format rank counts, numbers, money and year headings for subclasses.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>
/// 馬・騎手・調教師の共通画面。
/// 上にプロフィール（名前など）、下に成績の表（左ラベル・右に「関東／関西」のセット）。
/// 関東／関西のような並びは GroupTitles の数で増やせる。
/// </summary>
public abstract class FormMasterProfile : Form
{
    public string Code { get; }
    protected readonly FormMain _main;
    private readonly FlowLayoutPanel _profile = UmaProfileLine.CreatePanel();
    /// <summary>
    /// Two fixed rows: row 0 shows the group titles and row 1 the column headers, so data rows
    /// start at index 2.
    /// </summary>
    private readonly OddsGrid _grid = new() { Dock = DockStyle.Fill, FixedRows = 2 };
    private readonly ToolStrip _tool;
    /// <summary>
    /// Built on the first Reload and kept afterwards; _setCols is the width of one set and is used
    /// to split column indexes into set and item.
    /// </summary>
    private GridColumn[]? _columns;
    private (string Title, int Span)[]? _groups;
    private int _setCols;

    /// <summary>
    /// When false the grid shows no data rows and the profile shows the code with a missing-master
    /// note.
    /// </summary>
    private bool _hasMaster;
    private PageTabControl? _tabs;
    private TabButtonStrip? _strip;

    protected FormMasterProfile(FormMain main, string code)
    {
        _tool = ToolBars.Create(this);
        _main = main;
        Code = code;
        AppIcon.Apply(this);
        ToolBars.IconSize(_tool);
        _grid.DrawCell += Grid_DrawCell;
        // Order matters for docking: the Fill grid is added first so it takes the space left by
        // the controls added after it.
        Controls.Add(_grid);
        Controls.Add(_profile);
        Controls.Add(_tool);
        // Subscribed for the form's lifetime and removed in OnFormClosed, so a closed form stops
        // reloading on store changes.
        _main.Services.DataStore.Changed += OnDataChanged;
    }

    /// <summary>表の先頭から何行を太字にするか。</summary>
    protected virtual int BoldRows => 0;
    protected int ToolIconSize => _tool.ImageScalingSize.Height;

    /// <summary>表の上に専用のタブを増やす（通算成績の画面で、セットの表を集計と分けて示す）。</summary>
    protected void AddTab(string title, Control content)
    {
        if (_tabs == null)
        {
            // First call only: the grid is taken out of the form and becomes the first tab page,
            // "基本", beside which later tabs are added.
            _tabs = new PageTabControl { Dock = DockStyle.Fill, ShowTabs = false };
            _strip = new TabButtonStrip { Dock = DockStyle.Top };
            Controls.Remove(_grid);
            var first = new TabPage("基本");
            first.Controls.Add(_grid);
            _tabs.TabPages.Add(first);
            Controls.Add(_tabs);
            Controls.Add(_strip);
            // The tab control is put at the front of the z-order and the strip behind it, so the
            // strip docks to the top first and the tabs fill the rest.
            Controls.SetChildIndex(_tabs, 0);
            Controls.SetChildIndex(_strip, 1);
            _strip.Bind(_tabs);
        }
        var page = new TabPage(title);
        content.Dock = DockStyle.Fill;
        page.Controls.Add(content);
        _tabs.TabPages.Add(page);
        // The strip is refreshed after every added page so its buttons match the pages.
        _strip!.Refresh();
    }

    /// <summary>専用の戦歴ボタンを増やす。</summary>
    protected ToolStripButton AddHistoryButton(string toolTip, Func<RaceUmaSearchCondition> condition)
        => AddToolButton("戦歴", ToolIcons.History(ToolIconSize), toolTip, () => _main.ShowRaceUmaSearch(condition()));

    /// <summary>ツールバーにボタンを増やして、クリック処理を登録する。</summary>
    protected ToolStripButton AddToolButton(string text, Image image, string toolTip, Action click)
    {
        var button = new ToolStripButton(text, image) { DisplayStyle = ToolStripItemDisplayStyle.ImageAndText, ToolTipText = toolTip };
        button.Click += (_, _) => click();
        _tool.Items.Add(button);
        return button;
    }

    /// <summary>マスタの種類名（馬・騎手・調教師）。</summary>
    protected abstract string KindName { get; }
    /// <summary>1セットぶんの表の列。</summary>
    protected abstract GridColumn[] SetColumns { get; }
    /// <summary>マスタを読み込み、窓の題名にする名前を返す（無ければ null）。</summary>
    protected abstract string? LoadMaster();
    /// <summary>プロフィールにラベルを足す。</summary>
    protected abstract void FillProfile(FlowLayoutPanel flow);
    /// <summary>1行目の区切りを返す（区切りの数だけ同じセットを並べる）。</summary>
    protected abstract IReadOnlyList<string> GroupTitles();
    /// <summary>
    /// The number of labels sets the number of data rows, so it must match the rows CellText can
    /// answer.
    /// </summary>
    protected abstract IReadOnlyList<string> RowLabels();
    /// <summary>行・セット・項目ごとのセルの文字。</summary>
    protected abstract string CellText(int row, int set, int item, ref CellStyle style);

    /// <summary>内容を読み直したあとに呼ばれる。</summary>
    protected virtual void OnReloaded() { }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Reload runs first so the grid's column and row counts are known before the window size
        // is computed.
        Reload();
        // 内容に合わせて窓の大きさを合わせる。
        int chromeW = Width - ClientSize.Width, chromeH = Height - ClientSize.Height;
        // The height reserves one row beyond RowCount, and chromeW and chromeH add the border and
        // title bar on top of the client area.
        _main.FitChild(this,
            _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth + chromeW + 8,
            _tool.Height + _profile.Height + _grid.RowHeight * (_grid.RowCount + 1)
                + SystemInformation.HorizontalScrollBarHeight + chromeH + 8);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _main.Services.DataStore.Changed -= OnDataChanged;
        base.OnFormClosed(e);
    }

    private void OnDataChanged()
    {
        // Changes that do not set OtherChanged are ignored.
        if (_main.Services.DataStore.LastChange.OtherChanged) Reload();
    }

    protected void Reload()
    {
        string? master = LoadMaster();
        _hasMaster = master != null;
        _profile.SuspendLayout();
        _profile.Controls.Clear();
        if (_hasMaster) FillProfile(_profile);
        else
        {
            InfoLabels.AddTitle(_profile, Code);
            InfoLabels.AddText(_profile, KindName + "マスタがありません（地方・海外の" + KindName + "か、マスタを取得していません）", SystemColors.GrayText, default, false);
        }
        _profile.ResumeLayout();

        // 列は初回だけ作り、上段の区切りは毎回作り直す。
        var groups = GroupTitles(); var set = SetColumns;
        if (_columns == null)
        {
            _setCols = set.Length;
            // With two group titles and six set columns this gives 1 + 2 × 6 = 13 columns; the
            // column list is not rebuilt on later reloads.
            _columns = new[] { new GridColumn("区分", ColWidth.Full(5), HorizontalAlignment.Left) }
                .Concat(Enumerable.Range(0, groups.Count).SelectMany(_ => set)).ToArray();
            GridColumns.Apply(_grid, _columns);
        }
        // The leading ("", 1) group sits over the label column, and each title spans one full set.
        _groups = new[] { ("", 1) }.Concat(groups.Select(t => (t, _setCols))).ToArray();
        GridColumns.ApplyGroups(_grid, _groups);
        // Without a master only the two header rows remain.
        _grid.RowCount = (_hasMaster ? RowLabels().Count : 0) + _grid.FixedRows;
        _grid.Invalidate();
        // The title uses the loaded name when a master exists and falls back to the code
        // otherwise.
        Text = WindowTitle.Of(KindName, _hasMaster ? master! : Code);
        OnReloaded();
    }

    private void Grid_DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0) { GridColumns.PaintGroupHeader(_grid, e, _groups!); return; }
        if (e.Row == 1) { GridColumns.PaintHeader(_grid, e, _columns!); return; }
        var style = GridColumns.CellStyleOf(_columns!, e.Col);
        int line = e.Row - _grid.FixedRows;
        string text = "";
        if (_hasMaster && line < RowLabels().Count)
        {
            if (e.Col == 0) { text = RowLabels()[line]; style.Bold = line < BoldRows; }
            else text = CellText(line, (e.Col - 1) / _setCols, (e.Col - 1) % _setCols, ref style);
        }
        _grid.PaintCell(e, text, style);
    }

    /// <summary>「1着・2着・3着・着外・計・連対率」の着順セル。</summary>
    protected static readonly GridColumn[] CountColumns =
    {
        new("1着", ColWidth.Num, HorizontalAlignment.Right) { Grow = true },
        new("2着", ColWidth.Num, HorizontalAlignment.Right) { Grow = true },
        new("3着", ColWidth.Num, HorizontalAlignment.Right) { Grow = true },
        new("着外", ColWidth.Wide, HorizontalAlignment.Right) { Grow = true },
        new("計", ColWidth.Wide, HorizontalAlignment.Right) { Grow = true },
        new("連対率", ColWidth.Wide, HorizontalAlignment.Right),
    };

    protected const HorizontalAlignment AlignLeft = HorizontalAlignment.Left, AlignRight = HorizontalAlignment.Right;

    /// <summary>着順のセル（1着／着外 の順 + 計・連対率）。連対率が無い（出走なし）なら灰色で表示する。</summary>
    protected static string CountText(ChakuKaisu count, int item, ref CellStyle style)
    {
        // 出走が無ければ灰色にして、連対率の欄は空にする。
        if (count.Total == 0)
        {
            // With no runs every count cell shows "0" and only the 連対率 cell (item 5) is left
            // empty.
            CellColors.PaintDim(ref style);
            return item == 5 ? "" : "0";
        }
        switch (item)
        {
            case 0: return Number(count.First);
            case 1: return Number(count.Second);
            case 2: return Number(count.Third);
            case 3: return Number(count.Chakugai);
            case 4: return Number(count.Total);
            default:
                // Relies on RentaiRatio having a value whenever Total is nonzero.
                double ratio = count.RentaiRatio!.Value;
                CellColors.PaintRank(ref style, Rank.OfRentaiRatio(ratio));
                return RateText.OfRatio(ratio);
        }
    }

    /// <summary>整数を文字にする。</summary>
    protected static string Number(long value) => value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>金額を円の表記にする。</summary>
    protected static string Money(long value) => JvMlKeiba.Domain.NumberText.Yen(value);

    /// <summary>年見出し。付けられた日付と順位があれば「（10/31 現在・1位）」のように添える。</summary>
    protected static string YearTitle(string? year, int? rank, string? makeDate)
    {
        // Empty or null year gives an empty heading, and the date and rank notes are dropped.
        if (string.IsNullOrEmpty(year)) return "";
        var notes = new List<string>();
        // Month and day are read from characters 4–5 and 6–7 and parsed to drop leading zeros, so
        // "0503" there gives "5/3 現在"; with rank 2 the result is the year + "年（5/3 現在・2位）".
        if (makeDate is { Length: 8 })
            notes.Add($"{int.Parse(makeDate.Substring(4, 2), System.Globalization.CultureInfo.InvariantCulture)}/{int.Parse(makeDate.Substring(6, 2), System.Globalization.CultureInfo.InvariantCulture)} 現在");
        if (rank is { } r) notes.Add(r + "位");
        return year + "年" + (notes.Count > 0 ? "（" + string.Join("・", notes) + "）" : "");
    }
}

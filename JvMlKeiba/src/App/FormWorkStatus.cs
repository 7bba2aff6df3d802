/*
 * Lists each race date as a grid row, with whether results exist and a status mark for every work
 * step, and lets the user run a date's before-race or after-race phase. The constructor builds the
 * columns from the service's step list, sets up two fixed header rows with merged phase cells, and
 * wires grid, key, toolbar and change events. Reload fills _days from the service, and DrawCell,
 * Run and RunSelected all read it by grid row minus the header rows. Change subscriptions on the
 * main form and data store are removed when the window closes.
 */
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

/// <summary>開催日ごとの作業の状況（計算したか・必要か）を一覧する画面</summary>
public sealed class FormWorkStatus : Form
{
    private const int HeaderRows = 2; // 作業名段 + 列名段
    private const int LeftCols = 2;   // 日付 + 成績

    private readonly FormMain _main;
    private readonly List<WorkStep> _steps;
    private readonly GridColumn[] _columns;
    private readonly OddsGrid _grid = new() { Dock = DockStyle.Fill, RowSelect = false };
    private readonly Label _note = new()
    {
        Dock = DockStyle.Top,
        AutoSize = false,
        Height = 40,
        Padding = new Padding(8, 4, 8, 0),
    };
    private List<DayWorkStatus> _days = [];

    public FormWorkStatus(FormMain main)
    {
        _main = main;
        Text = "作業の状況";
        AppIcon.Apply(this);

        _steps = [.. _main.Services.RaceDayWork.Steps];
        // Column 0 is the date, column 1 the results flag, and each later column is one step in
        // _steps order, so a step's index is always its column minus LeftCols.
        _columns = [new GridColumn("日付", ColWidth.Text("12/31(日)"), HorizontalAlignment.Center), new GridColumn("成績", ColWidth.Full(2), HorizontalAlignment.Center),
            .. _steps.Select(s => new GridColumn(s.Short, ColWidth.Full(Math.Max(2, s.Short.Length)), HorizontalAlignment.Center))];
        _grid.FixedRows = HeaderRows;
        _grid.FixedCols = 2;
        _grid.FixedColsAsHeader = false; // 作業名の段を日付の列に食い込ませない
        GridColumns.Apply(_grid, _columns);
        // The merged top-row cells assume every Before step comes ahead of the After steps in
        // _steps; with 3 before and 4 after steps, spans[2]=3 covers columns 2–4 and spans[5]=4
        // covers columns 5–8.
        var before = _steps.Count(s => s.Phase == WorkPhase.Before);
        var spans = new int[_columns.Length];
        spans[0] = 2;                       // 日付 + 成績
        spans[2] = before;                  // 前（レース前）の作業
        spans[2 + before] = _steps.Count - before; // 後（レース後）の作業
        _grid.SetHeaderSpans(spans, 0);

        _grid.DrawCell += DrawCell;
        _grid.CellDoubleClicked += Run;
        _grid.KeyDown += (_, e) =>
        {
            // Enter does the same as a double-click on the current cell; marking it handled keeps
            // the grid from also processing the key.
            if (e.KeyCode != Keys.Enter) return;
            Run(_grid.CurrentCol, _grid.CurrentRow);
            e.Handled = true;
        };

        _note.Text = "済＝計算してある\u3000未＝計算していない\u3000古＝計算したあとに材料の成績・出馬表が"
            + "追加された\u3000－＝まだ必要ない。セルをダブルクリックすると、その日のその段階（レース前の準備・"
            + "レース後の更新）を実行します。日曜の準備は土曜のレース後の更新のあとに（前日までの成績で作成"
            + "するため）。出走馬名表のみの日（枠順が確定する前）の準備は、出馬表を取得してから実行します。";

        var bar = ToolBars.Create(this);
        int iconSize = ToolBars.IconSize(bar);
        bar.Items.Add(ToolBars.Button("再読み込み", ToolIcons.Reread(iconSize), null, Reload));
        bar.Items.Add(new ToolStripSeparator());
        bar.Items.Add(ToolBars.Button("必要な作業をすべて実行", ToolIcons.Run(iconSize), null, () =>
        {
            // A date is included when either phase still needs work.
            var needed = _days.Where(Needed).ToList();
            if (needed.Count > 0) _main.RunNeeded(needed);
        }));
        bar.Items.Add(ToolBars.Button("選択した日のレース前の準備", ToolIcons.Run(iconSize), null, () => RunSelected(WorkPhase.Before)));
        bar.Items.Add(ToolBars.Button("選択した日のレース後の更新", ToolIcons.Run(iconSize), null, () => RunSelected(WorkPhase.After)));

        Controls.Add(_grid);
        Controls.Add(_note);
        Controls.Add(bar);

        // Any recomputation or data change redraws the statuses; these handlers are removed in
        // OnFormClosed.
        _main.ComputedChanged += Reload;
        _main.Services.DataStore.Changed += Reload;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Reload runs first so RowCount is set before the height below is computed from it.
        Reload();
        // Chrome is the border and title size outside the client area, added so the requested size
        // fits the grid's full width and every row.
        int chrome = Width - ClientSize.Width, vChrome = Height - ClientSize.Height;
        _main.FitChild(this, _grid.GetGridWidth() + SystemInformation.VerticalScrollBarWidth + chrome + 4,
            _note.Height + 30 + _grid.RowHeight * (_grid.RowCount + 1) + vChrome, true);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _main.ComputedChanged -= Reload;
        _main.Services.DataStore.Changed -= Reload;
        base.OnFormClosed(e);
    }

    /// <summary>行の開催日に、まだ必要な作業があるか</summary>
    private bool Needed(DayWorkStatus d) => d.Needs(WorkPhase.Before, _steps) || d.Needs(WorkPhase.After, _steps);

    private void Reload()
    {
        var svc = _main.Services.RaceDayWork;
        _days = [.. svc.ListRaceDates().Select(svc.GetStatus)];
        // Two header rows sit above the dates, so 10 dates give 12 grid rows.
        _grid.RowCount = _days.Count + HeaderRows;
        _grid.Invalidate();
    }

    private void DrawCell(GridCellPaintArgs e)
    {
        if (e.Row == 0) // 作業名の段（結合したセルに作業名を1回だけ）
        {
            // Each cell paints its own step's phase name; the merged span shows it once over the
            // whole phase.
            var label = e.Col < LeftCols ? "開催日" : RaceDayWorkService.PhaseName(_steps[e.Col - LeftCols].Phase);
            _grid.PaintCell(e, label, CellStyle.Aligned(HorizontalAlignment.Center));
            return;
        }
        if (e.Row == 1) // 列名の段
        {
            GridColumns.PaintHeader(_grid, e, _columns);
            return;
        }

        var style = GridColumns.CellStyleOf(_columns, e.Col);
        int i = e.Row - HeaderRows;
        // Rows beyond the loaded dates are painted blank.
        if (i >= _days.Count) { _grid.PaintCell(e, "", style); return; }

        var d = _days[i];
        string text;
        if (e.Col == 0) text = RaceDayWorkService.DisplayDate(d.Date);
        else if (e.Col == 1) text = d.HasResults ? "済" : "";
        else
        {
            var s = d.Of(_steps[e.Col - LeftCols]);
            text = WorkStatusView.Mark(s);
            // An empty colour keeps the column's default background.
            if (!WorkStatusView.BackColor(s).IsEmpty) style.Back = WorkStatusView.BackColor(s);
            // Steps not yet needed are drawn dimmed.
            CellColors.PaintDim(ref style, s == WorkStatus.NotNeeded);
        }
        _grid.PaintCell(e, text, style);
    }

    /// <summary>セルの段階（レース前・レース後）を、その行の開催日について、作業の状況画面を閉じずに実行する</summary>
    private void Run(int col, int row)
    {
        int i = row - HeaderRows;
        // Header rows and the date and results columns do nothing.
        if (i < 0 || i >= _days.Count || col < LeftCols) return;
        // The whole phase of the clicked step runs for that date, not just that one step.
        _main.RunPhase(_steps[col - LeftCols].Phase, _days[i].Date);
    }

    /// <summary>フォーカスのある日の、その段階の作業（選択日の実行ボタン用）</summary>
    private void RunSelected(WorkPhase phase)
    {
        int i = _grid.CurrentRow - HeaderRows;
        // A header row, or no date row selected, shows a warning and runs nothing.
        if (i < 0 || i >= _days.Count)
        {
            MessageBox.Show(this, "開催日の行を選択してください。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _main.RunPhase(phase, _days[i].Date);
    }
}

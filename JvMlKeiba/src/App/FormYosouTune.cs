/*
 * A dialog that tunes a prediction logic on one date range and compares it before and after on a
 * second range. Run fetches backtest races for both ranges through the shared cache, then tunes on
 * the tuning races only. ShowResult fills the score rows and the change list, and SaveAsNew stores
 * the tuned logic under an unused name. Stopping is a shared flag that the stop button and form
 * closing set and that the fetch and tune callbacks poll. Progress callbacks pump messages with
 * Application.DoEvents, so the form can close mid-run, hence the IsDisposed checks.
 */
using System.Globalization;
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Analytics;
using JvMlKeiba.Domain.Yosou;
using JvMlKeiba.Services;

namespace JvMlKeiba.App;

public sealed partial class FormYosouTune : Form
{
    public FormYosouTune(FormMain main, YosouLogic logic, YosouBacktestCache cache)
    {
        _main = main;
        _logic = logic;
        _cache = cache;
        Text = WindowTitle.Of("自動調整", logic.Name);
        AppIcon.Apply(this);
        StartPosition = FormStartPosition.CenterParent;
        Size = new System.Drawing.Size(LogicalToDeviceUnits(820), LogicalToDeviceUnits(560));
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        // 初期値は調整が前々年、検証が前年から今日まで。
        int y = DateTime.Today.Year;
        _tuneFrom.Value = new DateTime(y - 2, 1, 1);
        _tuneTo.Value = new DateTime(y - 2, 12, 31);
        _checkFrom.Value = new DateTime(y - 1, 1, 1);
        _checkTo.Value = DateTime.Today;

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
        bar.Controls.AddRange([
            Label("調整の期間"), _tuneFrom, Label("〜"), _tuneTo,
            Label("検証の期間"), _checkFrom, Label("〜"), _checkTo,
            _start, _stop, _status ]);
        var doc = new Label
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            UseMnemonic = false,
            Padding = new Padding(8, 0, 8, 6),
            Text = "ルールの点と条件のしきい値を動かして、◎の複勝率を上げます"
                + "（◎の単勝・複勝回収率、対象のレース、◎の頭数は調整前より落とさない）。"
                + "調整は「調整の期間」のみで、「検証の期間」は比べるのみ。モデルの学習に使用した年は選択しないでください（予測が良く見えるため）。",
            MaximumSize = new System.Drawing.Size(LogicalToDeviceUnits(780), 0),
        };

        _scores.Columns.Add("", LogicalToDeviceUnits(150));
        foreach (var c in new[] { "複勝率", "単回収", "複回収", "対象", "◎" })
        {
            _scores.Columns.Add(c, LogicalToDeviceUnits(80), HorizontalAlignment.Right);
        }
        _scores.Height = LogicalToDeviceUnits(110);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        var close = new Button { Text = "閉じる", AutoSize = true, DialogResult = DialogResult.Cancel };
        buttons.Controls.AddRange([close, _save]);
        CancelButton = close;
        // Add order sets docking: later-added controls claim the edges first, so buttons and bar
        // take the outer edges and _changes, added first, fills what is left.
        Controls.Add(_changes);
        Controls.Add(new Label { Text = "動かしたもの", Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6, 6, 6, 2), UseMnemonic = false });
        Controls.Add(_scores);
        Controls.Add(doc);
        Controls.Add(bar);
        Controls.Add(buttons);

        _start.Click += delegate { Run(); };
        // Stop only raises the flag; the running fetch or tune notices it at its next Cancelled
        // check.
        _stop.Click += delegate { _cancel = true; };
        _save.Click += delegate { SaveAsNew(); };
        // The form can close while Run is pumping messages, so closing also raises the flag and
        // the loops stop.
        FormClosing += delegate { _cancel = true; };
    }

    private readonly FormMain _main;
    private readonly YosouLogic _logic; // 調整前のロジック（比較の「前」）
    private readonly YosouBacktestCache _cache;
    /// <summary>
    /// Stays null until a run finishes; SaveAsNew returns early on null, while ShowResult assumes
    /// it is set.
    /// </summary>
    private TunerResult? _result;
    /// <summary>
    /// Guards against a second Run starting while DoEvents lets UI events through.
    /// </summary>
    private bool _running;
    private bool _cancel;

    private readonly DateTimePicker _tuneFrom = Date();
    private readonly DateTimePicker _tuneTo = Date();
    private readonly DateTimePicker _checkFrom = Date();
    private readonly DateTimePicker _checkTo = Date();
    private readonly Button _start = new() { Text = "調整", AutoSize = true };
    private readonly Button _stop = new() { Text = "中止", AutoSize = true, Enabled = false };
    private readonly Button _save = new() { Text = "新しいロジックとして保存", AutoSize = true, Enabled = false };
    private readonly Label _status = new() { AutoSize = true, Margin = new Padding(8, 8, 0, 0), UseMnemonic = false };
    private readonly ListView _scores = new() { Dock = DockStyle.Top, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
    private readonly ListBox _changes = new() { Dock = DockStyle.Fill, IntegralHeight = false };

    /// <summary>
    /// The tuning-period rows reuse the scores held in the result; the check-period rows are scored
    /// here for the logic before and after tuning.
    /// </summary>
    private void ShowResult(List<YosouBacktestRace> tune, List<YosouBacktestRace> check)
    {
        static string P(double v) => RateText.OfRatio(v);
        void Row(string label, TunerScore s) => _scores.Items.Add(new ListViewItem(new[]
        {
            label, P(s.FukushoRate), P(s.TanshoReturn), P(s.FukushoReturn),
            s.JudgedCount.ToString("0", CultureInfo.InvariantCulture), s.JikuCount.ToString("0", CultureInfo.InvariantCulture),
        }));
        _scores.Items.Clear();
        Row("調整の期間 前", _result!.Before);
        Row("調整の期間 後", _result.After);
        Row("検証の期間 前", TunerScore.Of(_logic, check));
        Row("検証の期間 後", TunerScore.Of(_result.Logic, check));

        _changes.Items.Clear();
        // With no changes a placeholder line is shown, and Run leaves the save button disabled.
        if (_result.Changes.Count == 0)
        {
            _changes.Items.Add("（動かすと良くなるものは見つかりませんでした）");
        }
        foreach (var c in _result.Changes)
        {
            _changes.Items.Add(c.ToS());
        }
    }

    private void SaveAsNew()
    {
        if (_result == null)
        {
            return;
        }
        var names = _main.Services.YosouLogic.GetLogics().Select(l => l.Name).ToHashSet();
        var name = _logic.Name + "（調整）";
        // Picks the first unused name, e.g. if "X（調整）" exists it tries "X（調整2）", then "X（調整3）",
        // and so on.
        for (var i = 2; names.Contains(name); i++)
        {
            name = _logic.Name + "（調整" + i + "）";
        }
        var logic = YosouLogicText.Clone(_result.Logic);
        logic.Name = name;
        // Appends the tuning range and the changes joined with "・"; Trim drops the leading space
        // when the description was empty.
        logic.Description = (logic.Description + $" 自動調整 {D(_tuneFrom)}〜{D(_tuneTo)}（{string.Join("・", _result.Changes.Select(c => c.ToS()))}）").Trim();
        _main.Services.YosouLogic.Save(logic);
        _status.Text = "「" + name + "」として保存しました";
        // Disabled after saving so the same result is not saved twice; the next run with changes
        // enables it again.
        _save.Enabled = false;
    }

    private static DateTimePicker Date()
    {
        var picker = DatePickers.Create(false, false);
        picker.Margin = new Padding(0, 4, 4, 0);
        return picker;
    }

    private static Label Label(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(8, 8, 2, 0), UseMnemonic = false };

    private static string? D(DateTimePicker d) => Date8.ToDate8(d.Value);

    // 調整の期間でロジックを調整し、調整前後を調整・検証の両方の期間で比べる
    private void Run()
    {
        if (_running) return;
        _running = true;
        _cancel = false;
        // Save stays off until a new result exists, so an earlier result cannot be saved mid-run.
        _start.Enabled = _save.Enabled = false;
        _stop.Enabled = true;
        UseWaitCursor = true;
        try
        {
            // Keys from the logic are passed to both fetches.
            var keys = YosouLogicItems.KeysOf([_logic]);
            var tune = Run(D(_tuneFrom), D(_tuneTo), "調整の期間", keys);
            // If stopped during the first fetch, the check fetch is skipped and an empty list
            // stands in.
            var check = Cancelled() ? [] : Run(D(_checkFrom), D(_checkTo), "検証の期間", keys);
            if (Cancelled())
            {
                if (!IsDisposed) _status.Text = "中止しました";
                return;
            }
            // Only tuning races reach the tuner, so the check period never shapes the result; a
            // stop mid-tune keeps the changes made so far and sets Cancelled.
            _result = YosouLogicTuner.Tune(_logic, tune, Progress, Cancelled);
            // The form may have closed during the DoEvents calls inside Tune.
            if (IsDisposed) return;
            ShowResult(tune, check);
            _save.Enabled = _result.Changes.Count > 0;
            _status.Text = (_result.Cancelled ? "中止しました（それまでの調整）" : "調整しました")
                + $" {tune.Count:0} レース・{_result.Evaluations:0} 通り";
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or LightningDB.LightningException)
        {
            if (!IsDisposed) _status.Text = "調整できませんでした: " + ex.Message;
        }
        finally
        {
            // Runs on every exit, including the early return after a stop, and touches controls
            // only while the form is alive.
            _running = false;
            if (!IsDisposed)
            {
                _start.Enabled = true;
                _stop.Enabled = false;
                UseWaitCursor = false;
            }
        }
    }

    /// <summary>
    /// Fetch wrapper: the (i, n) callback shows progress and pumps messages, the stop predicate
    /// matches Cancelled, and only the race list is returned.
    /// </summary>
    private List<YosouBacktestRace> Run(string? from, string? to, string what, HashSet<string> keys)
        => _main.Services.YosouBacktest.Run(from, to, keys, _cache, (i, n) =>
        {
            _status.Text = $"{what}のレースを取得しています… {i:0} / {n:0}";
            Application.DoEvents();
        }, () => _cancel || IsDisposed).Races;

    private void Progress(int round, int i, int n)
    {
        _status.Text = $"調整しています… {round} 周目 {i} / {n}";
        Application.DoEvents();
    }

    private bool Cancelled() => _cancel || IsDisposed;
}

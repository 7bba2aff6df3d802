/*
 * Shows a modeless progress window for a fetch run followed by a compute run. `Open` builds one
 * section of fetch rows and, when there are steps, a section of compute rows. The caller then
 * reports progress through `StartFetch`, `FileRead`, `FetchResult`, `ComputeStep` and `Report`,
 * and ends the run with `Finish`. Each row's state is kept in a `Row` in `_rows`, paired with its
 * ListViewItem, and every update finds its row by scanning `_rows` by key and state. All public
 * updates return early once the form is disposed. `_outcome` decides whether the button and
 * closing the window cancel the work or close the window.
 */
using System.Globalization;

namespace JvMlKeiba.App;

/// <summary>
/// セットアップ・差分取得の作業の窓。取得するデータ種別と、続けて行う計算の手順を 1 行ずつ並べ、
/// 待ち・実行中・完了を示す。作業は呼び出し元（親ウィンドウ）が UI スレッドで進め、この窓へ
/// 進み具合を知らせる。終わったら <see cref="Finish"/> で結果を出し、閉じるのは利用者に任せる。
/// </summary>
public sealed class FormRunProgress : Form
{
    /// <summary>作業の種類。</summary>
    public enum RunKind { Setup, Update }

    /// <summary>作業の結果。</summary>
    public enum Outcome { Completed, Failed, Cancelled }

    /// <summary>
    /// `Skipped` is used only by ComputeStep, when the result is an empty string.
    /// </summary>
    private enum RowState { Waiting, Running, Done, Skipped }

    /// <summary>1 行（取得するデータ種別か計算の手順）。</summary>
    private sealed class Row(string key, bool fetch, ListViewItem item)
    {
        public string Key { get; } = key;
        public bool IsFetch { get; } = fetch;
        public ListViewItem Item { get; } = item;
        public RowState State { get; set; }
        public DateTime StartedAt { get; set; }
        public int Files { get; set; }
        public int Records { get; set; }
    }

    private const string FetchSection = "データの取得";
    private const string ComputeSection = "計算";

    private readonly RunKind _kind;
    private readonly Action _onCancel;
    private readonly DateTime _startedAt = DateTime.Now;
    private readonly List<Row> _rows = [];
    private readonly Label _caption = new() { AutoSize = true, Margin = new Padding(0, 0, 0, 8) };
    private readonly ListView _list = new()
    {
        View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable,
        MultiSelect = false, HideSelection = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8),
    };
    private readonly Label _detail = new()
    {
        AutoEllipsis = true, Dock = DockStyle.Fill, Height = 20, ForeColor = SystemColors.GrayText,
        Margin = new Padding(0, 0, 0, 6),
    };
    private readonly ProgressBar _bar = new() { Dock = DockStyle.Fill, Height = 20, Margin = new Padding(0, 0, 0, 8) };
    private readonly Label _elapsed = new() { AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 0, 0) };
    private readonly Button _button = new() { Text = "中止", Size = new Size(92, 30), Anchor = AnchorStyles.Right, Margin = new Padding(0) };
    private readonly System.Windows.Forms.Timer _clock = new() { Interval = 1000 };
    /// <summary>
    /// This stays null while work is in progress and is set once by Finish. The button and
    /// OnFormClosing both depend on it.
    /// </summary>
    private Outcome? _outcome;
    /// <summary>
    /// Set only by CloseForShot, so that OnFormClosing lets the window close even while work is
    /// still running.
    /// </summary>
    private bool _closingForShot;

    private FormRunProgress(RunKind kind, DateTime? from, Action onCancel)
    {
        _kind = kind;
        _onCancel = onCancel;
        Text = Title;
        // When no start date is given, today's date is shown.
        _caption.Text = kind == RunKind.Setup
            ? $"JRA-VAN から {from ?? DateTime.Today:yyyy/M/d} 以降のデータを取得し、続けて計算します。"
            : "JRA-VAN から前回の取得のあとのデータを取得し、必要な計算を行います。";
        _list.Columns.Add("項目", 260);
        _list.Columns.Add("状態", 80);
        _list.Columns.Add("結果", 300);

        // The list row takes all the leftover height, and the elapsed label and the button share
        // the last row.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5, Padding = new Padding(14, 12, 14, 12) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(_caption, 0, 0);
        layout.SetColumnSpan(_caption, 2);
        layout.Controls.Add(_list, 0, 1);
        layout.SetColumnSpan(_list, 2);
        layout.Controls.Add(_detail, 0, 2);
        layout.SetColumnSpan(_detail, 2);
        layout.Controls.Add(_bar, 0, 3);
        layout.SetColumnSpan(_bar, 2);
        layout.Controls.Add(_elapsed, 0, 4);
        layout.Controls.Add(_button, 1, 4);
        Controls.Add(layout);

        ClientSize = new Size(700, 480);
        MinimumSize = new Size(480, 320);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        // The position is set by hand because Open centres the form after showing it.
        StartPosition = FormStartPosition.Manual;
        _button.Click += (s, e) => OnButton();
        _clock.Tick += (s, e) => ShowElapsed();
        AppIcon.Apply(this);
    }

    private string Title => _kind == RunKind.Setup ? "セットアップ" : "差分取得";

    /// <summary>作業の窓を開く。<paramref name="specs"/> は取得するデータ種別（種別・名前）、<paramref name="steps"/> は続けて行う計算の手順（ID・名前）。</summary>
    public static FormRunProgress Open(Form owner, RunKind kind, DateTime? from,
        IEnumerable<(string spec, string name)> specs, IEnumerable<(string id, string name)> steps, Action onCancel)
    {
        var form = new FormRunProgress(kind, from, onCancel);
        // The fetch section is always added, even with no specs. Each row's key is the spec code,
        // while its text adds the name.
        form.AddSection(FetchSection, specs.Select(s => (s.spec, $"{s.name}（{s.spec}）")), true);
        var stepList = steps.ToList();
        if (stepList.Count > 0) form.AddSection(ComputeSection, stepList, false);
        form.Show(owner);
        // A minimized owner's Bounds is no use for centring, so the primary screen's working area
        // is used instead.
        var area = owner.WindowState != FormWindowState.Minimized ? owner.Bounds : Screen.PrimaryScreen.WorkingArea;
        form.Location = new Point(area.Left + (area.Width - form.Width) / 2, area.Top + (area.Height - form.Height) / 2);
        form._clock.Start();
        form.ShowElapsed();
        // The caller does its work on the UI thread, so the form is painted straight away rather
        // than left waiting for the message loop.
        form.Refresh();
        return form;
    }

    /// <summary>経過時間の表示（1 時間未満は m:ss、それ以上は h:mm:ss）。</summary>
    public static string Clock(TimeSpan span)
    {
        // Negative spans show as 0:00. TotalHours is truncated, so 3725 seconds gives "1:02:05",
        // 125 seconds gives "2:05", and spans of a day or more keep counting hours.
        if (span < TimeSpan.Zero) span = TimeSpan.Zero;
        var hours = (int)span.TotalHours;
        return hours > 0
            ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", hours, span.Minutes, span.Seconds)
            : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", span.Minutes, span.Seconds);
    }

    /// <summary>計算の区間を足す（差分取得で、取得のあとに決まった作業）。手順は（キー・名前）。</summary>
    public void AddCompute(string name, IEnumerable<(string key, string name)> steps)
    {
        if (IsDisposed) return;
        AddSection(name, steps, false);
    }

    /// <summary>取得の区間を 1 行で足す（追加の取得など）。<paramref name="id"/> は <see cref="StartFetch"/> で知らせるキー。</summary>
    public void AddFetch(string section, string id, string name)
    {
        if (IsDisposed) return;
        AddSection(section, [(id, name)], true);
    }

    private void AddSection(string name, IEnumerable<(string key, string name)> rows, bool fetch)
    {
        _list.BeginUpdate();
        // Header items are not added to `_rows`, so no key lookup can ever match them.
        var header = new ListViewItem(name) { Font = new Font(_list.Font, FontStyle.Bold), BackColor = SystemColors.Control };
        header.SubItems.Add("");
        header.SubItems.Add("");
        _list.Items.Add(header);
        foreach (var (key, text) in rows)
        {
            // The full-width space indents item rows under their section header.
            var item = new ListViewItem("　" + text);
            item.SubItems.Add("待機");
            item.SubItems.Add("");
            item.ForeColor = SystemColors.GrayText;
            _list.Items.Add(item);
            _rows.Add(new Row(key, fetch, item));
        }
        _list.EndUpdate();
    }

    /// <summary>データ種別（または追加の取得の種別）の取得を始めた。前に取得していた行は終わりにする。</summary>
    public void StartFetch(string spec)
    {
        if (IsDisposed) return;
        // Only one fetch row runs at a time, so any row still running is closed first.
        foreach (var row in _rows.Where(r => r.IsFetch && r.State == RowState.Running)) SetDone(row, null);
        // The newest waiting row with this key is preferred, which matters when AddFetch has added
        // the same key again. If no such row is waiting, the last row with that key is reused.
        var target = _rows.LastOrDefault(r => r.IsFetch && r.Key == spec && r.State == RowState.Waiting)
            ?? _rows.LastOrDefault(r => r.IsFetch && r.Key == spec);
        if (target != null) SetRunning(target, "取得中…");
        _list.Refresh();
    }

    /// <summary>JV-Data のファイルを 1 つ読み終えた。取得中の行にファイル数と件数を足す。</summary>
    public void FileRead(string file, int records)
    {
        if (IsDisposed) return;
        // The counts go to the fetch row that is currently running. If no row is running, the call
        // is ignored.
        var row = _rows.LastOrDefault(r => r.IsFetch && r.State == RowState.Running);
        if (row == null) return;
        row.Files++;
        row.Records += records;
        row.Item.SubItems[2].Text = $"{row.Files:0} ファイル・{row.Records:0} 件（{file}）";
        _list.Refresh();
    }

    /// <summary>取得の結果（「種別: 件数」の行が並ぶ文面）。取得中の行を終わりにし、種別ごとの行に結果を書く。</summary>
    public void FetchResult(string result)
    {
        if (IsDisposed) return;
        foreach (var row in _rows.Where(r => r.IsFetch && r.State == RowState.Running)) SetDone(row, null);
        var rest = new List<string>();
        // Each non-blank line of the form "key: text" puts its text in the result column of the
        // matching fetch row. For example, "X: 12" writes "12" to the row keyed "X". A colon at
        // position 0 or a key that matches no row sends the line to `rest`.
        foreach (var line in result.Replace("\r\n", "\n").Split('\n').Where(l => l.Trim() != ""))
        {
            var colon = line.IndexOf(':');
            var row = colon > 0 ? _rows.LastOrDefault(r => r.IsFetch && r.Key == line[..colon].Trim()) : null;
            if (row != null) { row.Item.SubItems[2].Text = line[(colon + 1)..].Trim(); }
            else { rest.Add(line.Trim()); }
        }
        // Lines that match no row are joined with full-width spaces into the detail label.
        if (rest.Count > 0) Report(string.Join("　", rest));
        _list.Refresh();
    }

    /// <summary>計算の手順の進み。<paramref name="result"/> が null なら始めた、"" なら行う必要がなかった、それ以外は終わった結果。</summary>
    public void ComputeStep(string key, string? result)
    {
        if (IsDisposed) return;
        // 計算に入ったら、取得はもう終わっている
        foreach (var fetch in _rows.Where(r => r.IsFetch && r.State == RowState.Running)) SetDone(fetch, null);
        // A step row still waiting or running is preferred, taking the first one in list order. If
        // none is left, the last row with the key is reused, for example when the same step is
        // reported again.
        var row = _rows.FirstOrDefault(r => !r.IsFetch && r.Key == key && r.State is RowState.Waiting or RowState.Running)
            ?? _rows.LastOrDefault(r => !r.IsFetch && r.Key == key);
        if (row == null) return;
        if (result == null) { SetRunning(row, "計算中…"); }
        else if (result == "") { SetState(row, RowState.Skipped, "不要", SystemColors.GrayText); }
        else { SetDone(row, result); }
        _list.Refresh();
    }

    /// <summary>いまの作業の 1 行（状態バーと同じ文面）。</summary>
    public void Report(string text)
    {
        if (IsDisposed || text == null) return;
        _detail.Text = text;
        _detail.Refresh();
    }

    /// <summary>件数の進み。総数が 0 以下のあいだは流れる表示。</summary>
    public void Report(int done, int total)
    {
        if (IsDisposed) return;
        // A positive total gives a determinate bar, with done clamped to the range, so 120 of 100
        // shows as full. A total of zero or less switches the bar to marquee.
        if (total > 0)
        {
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Maximum = total;
            _bar.Value = Math.Clamp(done, 0, total);
        }
        else if (_bar.Style != ProgressBarStyle.Marquee)
        {
            _bar.Style = ProgressBarStyle.Marquee;
            _bar.MarqueeAnimationSpeed = 30;
        }
        _bar.Refresh();
    }

    /// <summary>作業が終わった。実行中の行を結果に合わせて閉じ、ボタンを［閉じる］にする。</summary>
    public void Finish(Outcome outcome)
    {
        if (IsDisposed) return;
        _outcome = outcome;
        _clock.Stop();
        var (word, color) = outcome switch
        {
            Outcome.Completed => ("完了", SystemColors.ControlText),
            Outcome.Cancelled => ("中止", Color.DarkOrange),
            _ => ("失敗", Color.Firebrick),
        };
        // On Completed, running rows get their elapsed time. Otherwise they are marked with the
        // word and colour for cancelled or failed. Waiting rows are left untouched.
        foreach (var row in _rows.Where(r => r.State == RowState.Running))
        {
            if (outcome == Outcome.Completed) SetDone(row, null);
            else SetState(row, RowState.Done, word, color);
        }
        // Setting Maximum to 1 and Value to 1 fills the bar whatever the last reported total was.
        if (outcome == Outcome.Completed)
        {
            _bar.Style = ProgressBarStyle.Continuous;
            _bar.Maximum = 1;
            _bar.Value = 1;
        }
        Text = $"{Title}（{word}）";
        _detail.Text = outcome switch
        {
            Outcome.Completed => Title + "が完了しました",
            Outcome.Cancelled => Title + "を中止しました",
            _ => Title + "できませんでした",
        };
        _detail.ForeColor = color;
        ShowElapsed();
        // From here on, `_outcome` is set, so the button closes the window instead of cancelling.
        _button.Text = "閉じる";
        _button.Enabled = true;
        Refresh();
    }

    /// <summary>画面資料用: 作業中でも問わずに閉じる。</summary>
    internal void CloseForShot()
    {
        _closingForShot = true;
        Close();
    }

    private void SetRunning(Row row, string word)
    {
        row.StartedAt = DateTime.Now;
        SetState(row, RowState.Running, word, SystemColors.HotTrack);
        row.Item.EnsureVisible();
    }

    private void SetDone(Row row, string? result)
    {
        var seconds = row.State == RowState.Running ? $"（{Clock(DateTime.Now - row.StartedAt)}）" : "";
        SetState(row, RowState.Done, "完了" + seconds, SystemColors.ControlText);
        if (result != null) row.Item.SubItems[2].Text = result;
    }

    private static void SetState(Row row, RowState state, string word, Color color)
    {
        row.State = state;
        row.Item.SubItems[1].Text = word;
        row.Item.ForeColor = color;
    }

    private void ShowElapsed()
    {
        _elapsed.Text = "経過 " + Clock(DateTime.Now - _startedAt);
    }

    private void OnButton()
    {
        if (_outcome != null) { Close(); return; }
        RequestCancel();
    }

    private void RequestCancel()
    {
        // The button is disabled on the first request, so `_onCancel` runs at most once before
        // Finish enables the button again.
        if (!_button.Enabled) return;
        _button.Enabled = false;
        _detail.Text = "中止しています…";
        _detail.Refresh();
        _onCancel();
    }

    /// <summary>作業中に閉じようとしたら、閉じずに中止を頼む（作業が止まれば Finish で閉じられるようになる）。</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a close by the user before Finish is turned into a cancel request. Other close
        // reasons and CloseForShot pass through.
        if (_outcome == null && !_closingForShot && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            RequestCancel();
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is not held in a components container, so it is disposed here by hand.
        if (disposing) _clock.Dispose();
        base.Dispose(disposing);
    }
}

/*
 * Creates MDI child windows, shows them and logs how long opening takes. It also handles the
 * history menu, child window sizing and cleanup when the main window closes. ShowChild is the
 * common path: it builds the form, lets it load its data, shows it, and then ReplaceSameKind
 * closes older windows of the same type. FitChild hooks SaveChildSize into each child's closing so
 * that the saved size is there the next time that type opens. StageTimer measurements collected
 * while opening are read and reset by WriteStageReport.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Services;
using JvMlKeiba.Store;
using LightningDB;

namespace JvMlKeiba.App;

/// <summary>
/// メインウィンドウ（MDI）。
/// </summary>
public partial class FormMain : Form
{
    // --- 子ウィンドウを開く ---
    //
    // 生成とデータの準備（PrepareBeforeShow）を計測しながら行い、その後に表示します。
    private void ShowChild(Func<Form> create, string what)
    {
        // The stopwatch exists only when timing logging is on; a null value skips WriteOpenTiming
        // at the end.
        Stopwatch? timing = TimingLog.Enabled ? Stopwatch.StartNew() : null;
        // Declared outside the try so the catch can dispose a form that was created but failed
        // while preparing or showing.
        Form? form = null;
        try
        {
            // 生成と準備の間はカーソルを待ち表示にする。
            Cursor saved = Cursor.Current;
            // The finally restores the saved cursor even when create or PrepareBeforeShow throws.
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                // These stage names become entries in StageTimer.Report, which WriteStageReport
                // prints.
                using (StageTimer.Measure("= 作る")) form = create();
                // データ読み込みを表示前に済ませる子（IPreparedChild）。
                using (StageTimer.Measure("= 読み込む")) (form as IPreparedChild)?.PrepareBeforeShow();
            }
            finally { Cursor.Current = saved; }

            // 最大化中の子があるか、最大化指定（AlwaysMaximizeChildWindows）なら、表示の間だけ再描画を止める。
            var active = ActiveMdiChild;
            // Redraw is suspended when the active child is maximized, or when children are always
            // maximized and no screenshot directory is set. This keeps the new child from visibly
            // drawing as a normal window first.
            bool keepWindowOrder = active?.WindowState == FormWindowState.Maximized
                || (AppConfig.ScreenshotDir == null && _config.AlwaysMaximizeChildWindows);

            if (keepWindowOrder)
                MdiRedraw.Suspend(this, ShowAndTile);
            else
                ShowAndTile();

            // ShowAndTile is a local function, so the same steps can run directly or as the
            // callback of MdiRedraw.Suspend. form is non-null here because create has already
            // returned.
            void ShowAndTile()
            {
                form!.MdiParent = this;
                form.Show();
                // Runs after Show, so the new window can take over the bounds of the one it
                // replaces.
                ReplaceSameKind(form);  // 同種の子はすでにあれば最新の画面に置き換える
            }

            // Only the time until shown is captured now; the time until idle is added later by the
            // Application.Idle handler.
            if (timing is not null) WriteOpenTiming(what, timing);
        }
        catch (Exception e) when (e is IOException or LightningException)
        {
            // 失敗したフォームは破棄する。
            (form as Control)?.Dispose();
            // Only IOException and LightningException are caught here; any other exception
            // propagates to the caller.
            CompactMemory();
            MessageBox.Show(this, $"{what}を開けませんでした。\n{e.Message}\n\nメモリが足りない場合は、開いている画面を閉じるか、アプリを再起動してから開いてください。",
                what, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>メニューに「履歴」を加える（「ウィンドウ」の右）。開くたびに最新の履歴で項目を作り直す。</summary>
    private void SetupHistoryMenu()
    {
        // The menu item is created once, and its entries are rebuilt on every DropDownOpening from
        // the current ScreenHistory.
        var menuHistory = new ToolStripMenuItem("履歴(&R)");
        menuHistory.DropDownItems.Add(new ToolStripMenuItem("（履歴はありません）") { Enabled = false });
        menuHistory.DropDownOpening += (_, _) =>
        {
            // The old items are disposed explicitly before being removed, so repeated openings
            // don't pile up item objects.
            foreach (var old in menuHistory.DropDownItems.Cast<ToolStripItem>().ToList()) old.Dispose();
            menuHistory.DropDownItems.Clear();
            // A snapshot is taken so that the indices used for the access-key numbers match the
            // entries captured below.
            var entries = ScreenHistory.All.ToList();
            if (entries.Count == 0)
            {
                menuHistory.DropDownItems.Add(new ToolStripMenuItem("（履歴はありません）") { Enabled = false });
                return;
            }
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                var item = new ToolStripMenuItem(HistoryMenuText(i, entry));
                // entry is a fresh local in each iteration, so every click handler opens its own
                // history entry.
                item.Click += (_, _) => OpenHistory(entry);
                menuHistory.DropDownItems.Add(item);
            }
            menuHistory.DropDownItems.Add(new ToolStripSeparator());
            var clear = new ToolStripMenuItem("履歴を消去(&C)");
            clear.Click += (_, _) => ScreenHistory.Clear();
            menuHistory.DropDownItems.Add(clear);
        };
        // Placed directly to the right of the Window menu.
        menuStrip.Items.Insert(menuStrip.Items.IndexOf(menuWindow) + 1, menuHistory);
    }

    /// <summary>履歴メニューの表示文字列。先頭 9 件はアクセスキー付きの番号にする。</summary>
    internal static string HistoryMenuText(int index, ScreenHistoryEntry entry) =>
        (index < 9 ? $"&{index + 1}" : $"{index + 1}") + StatusIndent + entry.Title.Replace("&", "&&", StringComparison.Ordinal);

    /// <summary>
    /// An index at or past the end of the history is ignored, so nothing opens.
    /// </summary>
    internal void OpenHistoryForShot(int index)
    {
        if (index < ScreenHistory.All.Count) OpenHistory(ScreenHistory.All[index]);
    }

    /// <summary>履歴の画面を開く。開けなければ履歴から削除して知らせる。</summary>
    private void OpenHistory(ScreenHistoryEntry entry)
    {
        // Args is a comma-separated string whose layout depends on Kind. For example, "uma" with
        // "A,B" gives two parts, and the second is used as the race code.
        var args = entry.Args.Split(',');
        // Each kind checks its argument count, and for entries and uma also checks that the record
        // still exists, before opening. Unknown kinds give false.
        bool opened = entry.Kind switch
        {
            "race_list" => OpenOrFalse(args.Length == 1 && args[0].Length == 8, () => ShowRaceList(args[0])),
            "entries" => OpenOrFalse(args.Length == 1 && _services.Race.GetByRaceCode(new RaceCode(args[0])) != null,
                () => ShowEntries(new RaceCode(args[0]), null)),
            "uma" => OpenOrFalse((args.Length == 1 || args.Length == 2) && _services.Uma.GetByUmaCode(args[0]) != null,
                () => ShowUma(args[0], args.Length == 2 ? new RaceCode(args[1]) : (RaceCode?)null)),
            "race_result_list" => OpenOrFalse(args.Length == 2, () => ShowRaceResultList(args[0], args[1])),
            _ => false,
        };
        // On any failure the entry is removed, so the same broken entry isn't offered again.
        if (opened) return;
        ScreenHistory.Remove(entry);
        UiPrompt.Warn(this, $"「{entry.Title}」を開けませんでした（データが無くなったか、形式が変更されました）。履歴から削除しました。", "履歴");
    }

    /// <summary>
    /// The open action runs only when ok is true, so the condition guards the call.
    /// </summary>
    private static bool OpenOrFalse(bool ok, Action open)
    {
        if (!ok) return false;
        open();
        return true;
    }

    /// <summary>
    /// 開くまでの時間と、描き終わって暇になる（Application.Idle）までの時間をログに書く。
    /// </summary>
    private static void WriteOpenTiming(string what, Stopwatch timing)
    {
        // Example log line: "馬券を開く 120.0ms → 描ける 340.5ms". The first number is fixed here; the
        // second is read when the UI first goes idle.
        double opened = timing.Elapsed.TotalMilliseconds;
        void OnIdle(object? sender, EventArgs e)
        {
            // Unsubscribing first makes the handler log exactly once per open.
            Application.Idle -= OnIdle;
            TimingLog.Write(string.Create(CultureInfo.InvariantCulture, $"{what}を開く {opened:F1}ms → 描ける {timing.Elapsed.TotalMilliseconds:F1}ms"));
        }
        Application.Idle += OnIdle;
    }

    /// <summary>
    /// 計測用: 環境変数 JVMLKEIBA_OPEN_RACE で指定したレース（カンマ区切り）を、3 秒おきに出馬表として順に開く。
    /// </summary>
    private void OpenRacesForTiming()
    {
        // Returns when timing is off, or when the variable is unset or empty.
        if (!TimingLog.Enabled || Environment.GetEnvironmentVariable("JVMLKEIBA_OPEN_RACE") is not { Length: > 0 } codes) return;
        // For example, " A, ,B" becomes the queue A, B: parts are trimmed and empty ones dropped.
        var queue = new Queue<string>(codes.Split(',').Select(c => c.Trim()).Where(c => c != "")); // net48: TrimEntries がない
        // 全部開き終えたか、メインウィンドウが破棄されたらタイマーを止める。
        var timer = new System.Windows.Forms.Timer { Interval = 3000 };
        timer.Tick += (_, _) => {
            // Checking IsDisposed stops the timer if the main window goes away while codes remain.
            if (queue.Count == 0 || IsDisposed) { timer.Stop(); timer.Dispose(); return; }
            // One race opens per tick, and the first one opens 3 seconds after start.
            ShowEntries(new JvMlKeiba.Domain.RaceCode(queue.Dequeue()), null);
        };
        timer.Start();
    }

    /// <summary>
    /// 開く時の段階ごとの内訳を書く。5 ms 以上のものだけにする。
    /// </summary>
    private static void WriteStageReport()
    {
        // Only stages totalling at least 5 ms are written. Reset then clears the totals so the
        // next report starts from zero.
        if (!TimingLog.Enabled) return;
        foreach (var (name, totalMs, count) in StageTimer.Report())
            if (totalMs >= 5)
                TimingLog.Write(string.Create(CultureInfo.InvariantCulture, $"    {name} {totalMs:F1} ms（{count} 回）"));
        StageTimer.Reset();
    }

    /// <summary>
    /// 開いた子と同じ種類の子がすでにあれば閉じる。再度開くと、重ねて増やさず、最新の画面に置き換える。
    /// </summary>
    private void ReplaceSameKind(Form opened)
    {
        // All earlier windows of exactly the same runtime type are collected; the newly opened
        // form is excluded.
        var existing = MdiChildren.Where(f => f != opened && f.GetType() == opened.GetType()).ToList();
        if (existing.Count == 0) return;
        // The last of them in MdiChildren order supplies the bounds to inherit.
        var last = existing[^1];
        // 置き換えるので、どちらも通常表示なら窓の場所・大きさを引き継ぐ。
        if (last.WindowState == FormWindowState.Normal && opened.WindowState == FormWindowState.Normal) opened.Bounds = last.Bounds;
        (opened as FormEntries)?.FitHeightToContent();
        // Every older same-type window is closed, not just the one whose bounds were taken.
        foreach (var child in existing) child.Close();
        opened.Activate();
    }

    /// <summary>子画面を閉じる時、大きさを覚える設定なら通常表示の大きさを保存する。</summary>
    private static void SaveChildSize(object? sender, FormClosingEventArgs e)
    {
        // Nothing is saved if another handler cancelled the close, if the setting is off, or if
        // the window is maximized or minimized.
        if (e.Cancel || !AppConfig.Instance.RememberChildWindowSizes || sender is not Form form || form.WindowState != FormWindowState.Normal) return;
        // Sizes are keyed by the form's type name, so all windows of one type share a size.
        AppConfig.Instance.ChildWindowSizes[form.GetType().Name] = new ChildWindowSize { Width = form.Width, Height = form.Height };
        // The config is saved on every qualifying close.
        AppConfig.Instance.Save();
    }

    /// <summary>
    /// 子画面を開く大きさを決める。覚えた大きさがあればそれを使い、MDI の領域に収める。
    /// <paramref name="remember"/> が false なら大きさを覚えない。
    /// </summary>
    public void FitChild(Form child, int width, int height = int.MaxValue, bool remember = true)
    {
        var type = child.GetType().Name;
        // A remembered size replaces the requested one. The default height of int.MaxValue means
        // "as tall as the MDI area" after clamping.
        if (remember && HasRememberedSize(child) && AppConfig.Instance.ChildWindowSizes.TryGetValue(type, out var size)) { width = size.Width; height = size.Height; }
        // Removing before adding keeps a single SaveChildSize subscription when FitChild is called
        // more than once on the same child.
        child.FormClosing -= SaveChildSize;
        if (remember) child.FormClosing += SaveChildSize;
        var area = Controls.OfType<MdiClient>().First().ClientSize;
        width = Math.Min(width, area.Width);
        height = Math.Min(height, area.Height);
        child.Size = new Size(width, height);
        // Keeps the window inside the area. For example, with area width 1000, width 600 and Left
        // 700, left becomes min(700, 400) = 400. A window at least as wide as the area goes to 0.
        var left = Math.Max(0, Math.Min(child.Left, area.Width - width));
        var top = Math.Max(0, Math.Min(child.Top, area.Height - height));
        child.Location = new Point(left, top);
        // スクリーンショット撮影時は通常の大きさのままにする。
        if (AppConfig.ScreenshotDir is null && AppConfig.Instance.AlwaysMaximizeChildWindows) child.WindowState = FormWindowState.Maximized;
    }

    /// <summary>
    /// この種類の子画面に覚えた大きさがあるか（スクリーンショット撮影時は使わない）。
    /// </summary>
    public bool HasRememberedSize(Form child) =>
        AppConfig.ScreenshotDir is null && AppConfig.Instance.RememberChildWindowSizes &&
        AppConfig.Instance.ChildWindowSizes.TryGetValue(child.GetType().Name, out var size) && size.Width > 0 && size.Height > 0;

    /// <summary>子画面の高さだけを整える — 横幅はそのまま。通常表示のときだけ。</summary>
    public void FitChildHeight(Form child, int height)
    {
        // Maximized or minimized children are left unchanged.
        if (child.WindowState != FormWindowState.Normal) return;
        var area = Controls.OfType<MdiClient>().First().ClientSize.Height;
        height = Math.Min(height, area);
        // The top is clamped the same way as in FitChild, while left and width are kept.
        child.SetBounds(child.Left, Math.Max(0, Math.Min(child.Top, area - height)), child.Width, height);
    }

    /// <summary>レースのコース統計を開く（同じレースの画面があればそれを前面にする）。</summary>
    public void ShowCourseStats(RaceCode raceCode)
    {
        // Matched by RaceCode.Value, so a window for the same race is reused instead of rebuilt.
        var existing = MdiChildren.OfType<FormCourseStats>().FirstOrDefault(f => f.RaceCode.Value == raceCode.Value);
        if (existing is not null) { existing.Activate(); return; }
        ShowChild(() => new FormCourseStats(this, raceCode), "統計");
    }

    public void ShowBaken(RaceCode raceCode)
    {
        // A window for a different race still goes through ShowChild, where ReplaceSameKind closes
        // the existing FormBaken. Only one remains.
        var existing = MdiChildren.OfType<FormBaken>().FirstOrDefault(f => f.RaceCode.Value == raceCode.Value);
        if (existing is not null) { existing.Activate(); return; }
        ShowChild(() => new FormBaken(this, raceCode), "馬券");
    }

    /// <summary>特別登録を開く（開いていればそれを前面にする）。</summary>
    public void ShowTokubetsu()
    {
        // Any existing instance is reused, because this screen has no race key.
        var existing = MdiChildren.OfType<FormTokubetsu>().FirstOrDefault();
        if (existing is not null) { existing.Activate(); return; }
        ShowChild(() => new FormTokubetsu(this), "特別登録");
    }

    /// <summary>チェック馬一覧を開く。</summary>
    public void ShowCheckUmaList() => ShowChild(() => new FormCheckUmaList(this), "チェック馬一覧");

    /// <summary>
    /// Null dates are passed through unchanged to FormBakenSummary.
    /// </summary>
    public void ShowBakenSummary(DateTime? from = null, DateTime? to = null) => ShowChild(() => new FormBakenSummary(this, from, to), "馬券の収支");

    private void MenuBakenSummary_Click(object? sender, EventArgs e) => ShowBakenSummary();

    /// <summary>
    /// レースのオッズを開く（同じレースの画面があればそれを前面にする）。
    /// </summary>
    public void ShowOdds(RaceCode raceCode)
    {
        var existing = MdiChildren.OfType<FormOdds>().FirstOrDefault(f => f.RaceCode.Value == raceCode.Value);
        if (existing is not null) { existing.Activate(); return; }
        ShowChild(() => new FormOdds(this, raceCode), "オッズ");
    }

    private void MenuCascade_Click(object? sender, EventArgs e) => LayoutMdi(MdiLayout.Cascade);

    private void MenuTileVertical_Click(object? sender, EventArgs e) => LayoutMdi(MdiLayout.TileVertical);

    private void MenuTileHorizontal_Click(object? sender, EventArgs e) => LayoutMdi(MdiLayout.TileHorizontal);

    private void MenuExit_Click(object? sender, EventArgs e) => Close();

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // While _busy is set, closing is cancelled and the user is told to stop the fetch first.
        if (_busy)
        {
            MessageBox.Show(this, "取得中です。[データ] - [取得の中止] で中止してから閉じてください。",
                "終了", MessageBoxButtons.OK, MessageBoxIcon.Information);
            e.Cancel = true;
            return;
        }
        // Odds auto-fetch is stopped before the base closing logic runs.
        StopOddsAutoFetch(null);
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Plugins are disposed first, then the client, store and computed data; the null checks
        // cover fields that were never created.
        PluginManager.DisposeAll();
        _client?.Dispose();
        _store?.Dispose();
        _computed?.Dispose();
        base.OnFormClosed(e);
    }

    protected override void Dispose(bool disposing)
    {
        // components holds designer-created components and is disposed only on explicit disposal.
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }
}

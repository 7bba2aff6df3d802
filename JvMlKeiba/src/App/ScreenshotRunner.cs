/*
 * Captures screens one step at a time from a WinForms timer. Start queues named steps, and each
 * Tick stops the timer, runs one step and restarts it, so every capture waits SettleMs after the
 * step before it. Each menu item becomes a click step followed by a capture step, which saves and
 * closes the MDI children the click added. While a click is blocked in a modal dialog, a second
 * timer in Open saves and cancels that dialog. Step errors are gathered and written out when the
 * queue runs dry, and then the main form is closed.
 */
using System.Drawing.Imaging;
using System.Globalization;

namespace JvMlKeiba.App;

/// <summary>
/// 画面資料を撮る（起動引数 <c>--shot フォルダ</c>）。親の窓を撮ったあと、[表示]・[設定] メニューの画面を
/// 1 つずつ開いて画面から写し取って PNG に保存して閉じ、作業の窓の姿も撮って、最後にアプリを終える。
/// 開いた画面が問い合わせ（モーダルの画面）を出したら、それも撮ってから閉じる。
/// </summary>
internal sealed class ScreenshotRunner
{
    /// <summary>撮る前に画面が描き終わるのを待つ時間（ミリ秒）。</summary>
    private const int SettleMs = 800;

    private readonly FormMain _main;
    private readonly string _dir;
    /// <summary>
    /// Capture steps rely on the step before them having opened the window, so the queue order
    /// matters.
    /// </summary>
    private readonly Queue<(string name, Action run)> _steps = new();
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = SettleMs };
    private readonly List<string> _errors = [];
    /// <summary>
    /// Holds the MDI children that existed before the last click; SaveOpened treats only the others
    /// as opened by that click.
    /// </summary>
    private Form[] _before = [];
    private int _number;

    public ScreenshotRunner(FormMain main, string dir)
    {
        _main = main;
        _dir = dir;
    }

    /// <summary>撮り始める（手順はタイマーで 1 つずつ進め、その間もメッセージは回る）。</summary>
    public void Start()
    {
        Directory.CreateDirectory(_dir);
        _steps.Enqueue(("親の窓", () => Save(_main, "親の窓")));
        foreach (var item in MenuItems())
        {
            var name = MenuText(item);
            _steps.Enqueue((name, () => Open(item)));
            _steps.Enqueue((name, () => SaveOpened(name)));
        }
        _steps.Enqueue(("セットアップ（途中）", () => _main.ShowSetupProgressForShot(false)));
        _steps.Enqueue(("セットアップ（途中）", () => SaveProgress("セットアップ（途中）")));
        _steps.Enqueue(("セットアップ（完了）", () => _main.ShowSetupProgressForShot(true)));
        _steps.Enqueue(("セットアップ（完了）", () => SaveProgress("セットアップ（完了）")));
        _steps.Enqueue(("差分取得（中止）", () => _main.ShowUpdateProgressForShot(true)));
        _steps.Enqueue(("差分取得（中止）", () => SaveProgress("差分取得（中止）")));
        _steps.Enqueue(("データの変換", () => _main.ShowUpgradeProgressForShot()));
        _steps.Enqueue(("データの変換", () => SaveProgress("データの変換")));
        _timer.Tick += (s, e) => Next();
        _timer.Start();
    }

    /// <summary>[表示] と [設定] メニューの、画面を開く項目（JV-Link の設定は JV-Link の画面なので除く）。</summary>
    private IEnumerable<ToolStripMenuItem> MenuItems()
    {
        var strip = _main.MainMenuStrip ?? _main.Controls.OfType<MenuStrip>().First();
        return strip.Items.OfType<ToolStripMenuItem>()
            .Where(top => top.Text.StartsWith("表示", StringComparison.Ordinal) || top.Text.StartsWith("設定", StringComparison.Ordinal))
            .SelectMany(top => top.DropDownItems.OfType<ToolStripMenuItem>())
            .Where(item => item.Enabled && !item.HasDropDownItems && !item.Text.Contains("JV-Link"))
            .ToList();
    }

    private void Next()
    {
        // Stopping first keeps a Tick raised inside a blocking step, such as a modal loop, from
        // starting the next step on top of it.
        _timer.Stop();
        if (_steps.Count == 0) { Finish(); return; }
        var (name, run) = _steps.Dequeue();
        // A failing step is recorded under its name, and the run goes on.
        try { run(); }
        catch (Exception ex) { _errors.Add($"{name}: {ex.GetType().Name} {ex.Message}"); }
        // Once the main form is disposed, no further step runs.
        if (!_main.IsDisposed) _timer.Start();
    }

    /// <summary>メニューの項目を押す。押したあとにモーダルの画面が出たら、撮って閉じる（押した呼び出しはそれまで戻らない）。</summary>
    private void Open(ToolStripMenuItem item)
    {
        _before = _main.MdiChildren;
        var name = MenuText(item);
        // This timer still fires while PerformClick sits in a dialog's modal message loop, which
        // is how the dialog is reached from outside.
        var watch = new System.Windows.Forms.Timer { Interval = SettleMs };
        watch.Tick += (s, e) =>
        {
            // 窓の管理が無い画面（Xvfb など）では ActiveForm が決まらないので、開いている窓から探す
            if (Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible) is not { } dialog) return;
            Save(dialog, name);
            // Setting Cancel and then calling Close ends the dialog, so PerformClick can return.
            dialog.DialogResult = DialogResult.Cancel;
            dialog.Close();
        };
        watch.Start();
        // The watcher is stopped and disposed even if the click throws; the exception then goes on
        // to Next.
        try { item.PerformClick(); }
        finally { watch.Stop(); watch.Dispose(); }
    }

    /// <summary>メニューで開いた子ウィンドウを撮って閉じる。</summary>
    private void SaveOpened(string name)
    {
        // ToList takes a snapshot of the new children, since closing one changes MdiChildren
        // during the loop.
        foreach (var child in _main.MdiChildren.Except(_before).ToList())
        {
            Save(child, name);
            child.Close();
        }
    }

    /// <summary>作業の窓（開いていれば）と親の窓を撮り、作業の窓を閉じる。</summary>
    private void SaveProgress(string name)
    {
        foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f != _main && f.Owner == _main && f.Visible).ToList())
            Save(form, name);
        Save(_main, name + "（親の窓）");
        _main.CloseProgressForShot();
    }

    /// <summary>
    /// 窓を PNG に保存する（番号_名前.png）。画面に映っている姿を写し取る: Mono の Control.DrawToBitmap は
    /// 窓の地しか描かず、子のコントロールを描かない（確かめた）ので使わない。
    /// </summary>
    private void Save(Form form, string name)
    {
        if (form.IsDisposed || form.Width <= 0 || form.Height <= 0) return;
        form.Refresh();
        Application.DoEvents();
        var bounds = form.Parent?.RectangleToScreen(form.Bounds) ?? form.Bounds;     // MDI の子は親の中の位置
        // 画面からはみ出た部分は写せない（X11 の XGetImage は失敗する）ので、画面に映っている部分だけにする
        bounds.Intersect(SystemInformation.VirtualScreen);
        // A form lying wholly off screen leaves an empty rectangle, and creating a zero-size
        // Bitmap throws; Next then records the error.
        using var bitmap = new Bitmap(bounds.Width, bounds.Height);
        using (var g = Graphics.FromImage(bitmap)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
        // The number rises with each saved image, so the first file starts with 001_ and the names
        // sort in capture order.
        _number++;
        var file = string.Format(CultureInfo.InvariantCulture, "{0:000}_{1}.png", _number, FileNames.Safe(name));
        bitmap.Save(Path.Combine(_dir, file), ImageFormat.Png);
    }

    /// <summary>撮り終えた。撮れなかった画面があれば一覧を書いて、アプリを終える。</summary>
    private void Finish()
    {
        _timer.Dispose();
        // errors.txt is written only when some step failed.
        if (_errors.Count > 0) File.WriteAllLines(Path.Combine(_dir, "errors.txt"), _errors);
        _main.Close();
    }

    private static string MenuText(ToolStripMenuItem item)
    {
        // Drops the & markers, cuts at the last ( unless it is the first character, and trims
        // trailing dots and spaces; for example, 設定(&S)... becomes 設定.
        var text = item.Text.Replace("&", "");
        var paren = text.LastIndexOf('(');
        return (paren > 0 ? text[..paren] : text).TrimEnd('.', ' ');
    }
}

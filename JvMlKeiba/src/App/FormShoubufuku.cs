/*
 * Shows the racing-silk images of a race's runners, loading them one at a time from a timer so the
 * window appears before all images are ready. The constructor sorts the runners, passes them to
 * the view and queues only those with a silk code. OnLoad sizes the window and starts the timer.
 * Each tick takes the front runner's image from the main form's cache, or fetches it. While JV is
 * busy and nothing is cached, the tick waits and retries the same runner. On a fetch error, the
 * remaining runners are dropped and marked as failed.
 */
using System.Runtime.InteropServices;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;
using JvMlKeiba.Jv;

namespace JvMlKeiba.App;

public sealed class FormShoubufuku : Form
{
    /// <summary>
    /// Interval in milliseconds between fetches when more runners are waiting; ticks still pass
    /// through the message loop, so the UI stays responsive between fetches.
    /// </summary>
    private const int NextInterval = 1;
    /// <summary>
    /// Retry delay used while JV is busy and the image is not cached.
    /// </summary>
    private const int BusyInterval = 500;
    private readonly FormMain _main;
    private readonly JvMlKeiba.Controls.ShoubufukuView _view = new();
    private readonly Panel _scroll = new() { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly Label _info = new()
    {
        Dock = DockStyle.Top, AutoSize = true, UseMnemonic = false,
        Padding = new(8, 6, 8, 4),
        Font = new(SystemFonts.MessageBoxFont.FontFamily, 11f, FontStyle.Bold)
    };
    /// <summary>
    /// Runners still waiting for an image. Peek is used before Dequeue, so a busy retry keeps the
    /// same runner at the front.
    /// </summary>
    private readonly Queue<RaceUma> _rest;
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = NextInterval };
    public RaceCode RaceCode { get; }

    public FormShoubufuku(FormMain main, Denma denma)
    {
        _main = main;
        RaceCode = denma.RaceCode;

        AppIcon.Apply(this);
        var race = denma.Race;
        Text = WindowTitle.Race("勝負服", denma.RaceCode, race);
        if (race != null)
        {
            _info.Text = $"{race.RaceDateText}  {race.RaceCode.Place.ToS()}{race.RaceCode.RaceNumber}R  " +
                (race.RaceNameFull != "" ? race.RaceNameFull : race.RaceName);
        }

        // Runners without a horse number sort last via int.MaxValue, and OrderBy keeps their
        // relative order; numbers 3, none, 1 become 1, 3, none.
        var list = denma.RaceUmaList.OrderBy(h => h.Umaban.HasValue ? h.Umaban.ToI : int.MaxValue).ToList();
        _view.SetData(list);
        _rest = new(list.Where(h => h.Fukushoku != ""));   // 空の馬は取得対象に入れない

        _scroll.Controls.Add(_view);
        Controls.Add(_scroll);
        Controls.Add(_info);
        _timer.Tick += (_, _) => FetchNext();
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var natural = _view.PreferredViewSize();
        _view.Size = natural;

        // Non-client width (borders), plus the info label and caption height, are added to the
        // view's natural size to get the window size.
        var frame = Width - ClientSize.Width;
        var height = _info.Height + Height - ClientSize.Height;
        _main.FitChild(this, natural.Width + frame, natural.Height + height);
        // If the window is still narrower than the view, the auto-scroll panel shows a horizontal
        // scroll bar, so the height grows by that bar.
        if (Width < natural.Width + frame)
        {
            _main.FitChildHeight(this, natural.Height + height + SystemInformation.HorizontalScrollBarHeight);
        }
        // FetchNext peeks at the queue, which throws when it is empty, so the timer is started
        // only when there is work.
        if (_rest.Count > 0) { _timer.Start(); }
    }

    /// <summary>キャッシュを見て、今すぐ取れるものと JV が使用中で後回しにするものに分ける。</summary>
    private void FetchNext()
    {
        // Stopped first so no further tick fires while this one is working; each exit path either
        // restarts the timer or leaves it stopped.
        _timer.Stop();
        var data = _main.FindFukuImage(_rest.Peek().Fukushoku);
        if (data == null && _main.IsJvBusy)
        {
            _timer.Interval = BusyInterval;
            _timer.Start();
            return;
        }

        var h = _rest.Dequeue();
        try
        {
            data ??= _main.FetchFukuImage(h.Fukushoku);
        }
        catch (Exception ex) when (ex is JvLinkException or COMException or InvalidOperationException or IOException)
        {
            // 閉じたあとに失敗していたら何もしない
            if (IsDisposed) { return; }
            // Clearing the queue and returning without a restart ends the loop for good.
            _rest.Clear();
            _view.SetRestFailed();
            _main.SetStatus("勝負服を取得できませんでした: " + ex.Message);
            return;
        }
        if (IsDisposed) { return; }            // ダイアログを閉じたあと
        _view.SetImage(h, data);
        // The timer stays stopped once the last image is set.
        if (_rest.Count == 0) { return; }
        _timer.Interval = NextInterval;
        _timer.Start();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _timer.Dispose(); }
        base.Dispose(disposing);
    }
}

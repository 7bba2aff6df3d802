/*
 * Drives the JVLink ActiveX control. It lazily creates a hidden host form with the control, or a
 * JvLinkStandIn when COM is not registered, and calls JVInit once. Accumulated fetches run JVOpen,
 * wait on JVStatus, run a JVRead loop and then JVClose. Realtime fetches run JVRTOpen, read
 * everything and then JVClose. Each string from JVRead is re-encoded to code page 932 bytes before
 * being passed to a callback or returned. Busy allows one open at a time and is cleared in finally
 * blocks, while Cancelled is reset at each accumulated open and polled in the download and read
 * loops.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using JvMlKeiba.Domain;
using System.Text;
using JvMlKeiba.Store;

namespace JvMlKeiba.Jv;

/// <summary>
/// Carries the negative or non-zero return code of the failing JVLink call.
/// </summary>
public class JvLinkException(string operation, int code) : Exception($"{operation} に失敗しました (code={code})")
{
    public int Code { get; } = code;
}

/// <summary>
/// JVLink（ActiveXコントロール）のC#ラッパ。
/// 非表示のホスト窓にコントロールを載せ、JVReadで読んだ文字列をcp932(Shift_JIS)のバイト列に戻して呼び出し側へ渡す。
/// JVLinkは同時に1本しか開けないため、取得中は<see cref="Busy"/>が立つ。
/// </summary>
public sealed class JvLinkClient : IDisposable
{
    /// <summary>JVRead のバッファサイズ。</summary>
    public const int ReadBufferSize = 110000;

    // JVLink データ区分定数
    public const string SpecRaceDay = "0B15";
    /// <summary>
    /// Data spec codes passed to JVRTOpen and JVOpen.
    /// </summary>
    public const string SpecOddsAll = "0B30";
    public const string SpecEventInfo = "0B14";
    public const string SpecSeriesO1 = "0B41";
    public const string SpecSeriesO2 = "0B42";
    public const string SpecAccRace = "RACE";

    // JVOpen オプション
    public const int OptNormal = 1;       // 差分取得
    /// <summary>
    /// Option values passed to JVOpen: SetupAccumulated uses 4 and FetchAccumulated uses 1.
    /// </summary>
    public const int OptSetupNoDlg = 4;   // セットアップ（ダイアログ非表示）- 初回ダウンロード
    private readonly string _softwareId;
    private readonly Encoding _sjis;

    // JVLinkのActiveXコントロールを載せる非表示のホスト窓。
    private Form? _host;
    private AxJVLink? _ax;
    private IJVLink? _link;
    /// <summary>
    /// Set only after JVInit returns 0, so a failed JVInit is retried on the next call.
    /// </summary>
    private bool _initialized;
    private bool _disposed;

    /// <summary>JVInit が初めて成功した直後に一度だけ呼ぶ。引数は JVLink バージョン文字列。</summary>
    public Action<string>? OnInitialized;

    /// <summary>
    /// Used only by PinConsoleCodePage; failures there are swallowed.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern bool SetConsoleOutputCP(uint cp);
    [DllImport("kernel32.dll")] private static extern bool SetConsoleCP(uint cp);

    /// <summary>JVLinkバージョン。初期化するまでは空。</summary>
    public string LinkVersion { get; private set; } = "";

    /// <summary>直近の<c>ReadRecords</c>の所要時間の内訳。</summary>
    public ReadTimings LastTimings { get; private set; } = new ReadTimings();

    public JvLinkClient(string softwareId)
    {
        _softwareId = softwareId;
        _sjis = Encoding.GetEncoding(932);
    }

    /// <summary>進捗メッセージ。</summary>
    public Action<string>? OnProgress { get; set; }

    /// <summary>ダウンロード/読み込みの件数進捗 (done, total)。</summary>
    public Action<int, int>? OnProgressCount { get; set; }

    /// <summary>1ファイルを読み終えたときの通知。引数は (ファイル名, 件数)。</summary>
    public Action<string, int>? OnFileRead { get; set; }

    /// <summary>キャンセルフラグ。読み込み・ダウンロード待ちのループで確認する。</summary>
    public bool Cancelled { get; set; }

    private void Report(string msg) => OnProgress?.Invoke(msg);
    private void ReportCount(int done, int total) => OnProgressCount?.Invoke(done, total);

    /// <summary>JVLinkバージョンを取得する（JVInit不要）。失敗時は null。</summary>
    public string? ReadVersion()
    {
        // Once initialized, the cached version is returned. Otherwise the host is created without
        // JVInit and the version property is read.
        if (_initialized)
            return LinkVersion;
        try
        {
            EnsureHost();
            return _link!.m_JVLinkVersion ?? "";
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or FileNotFoundException)
        {
            // Only the three listed exception types are logged and turned into null; any other
            // exception propagates.
            JvLog.Write("ReadVersion  " + ex.GetType().Name + " " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 4桁の数字のバージョン文字列を「n.n.n」の表示に直す。形式が違う戻りは原文のまま返す。
    /// </summary>
    public static string FormatVersion(string raw)
    {
        // A value of another length, or one with non-digits, is returned unchanged.
        if (raw == null || raw.Length != 4 || !raw.All(char.IsAsciiDigit))
            return raw!;
        // Example: "4901" gives int 49 from the first two digits, so the result is "49.0.1";
        // "0412" gives "4.1.2", because the leading zero is dropped.
        return $"{int.Parse(raw[..2], CultureInfo.InvariantCulture)}.{raw[2]}.{raw[3]}";
    }

    /// <summary>JVInit を1回だけ呼ぶ（失敗で例外）。</summary>
    private void EnsureInit()
    {
        if (_initialized)
            return;
        EnsureHost();
        // A non-zero code throws before _initialized is set, so the next call runs JVInit again.
        int rc = _link!.JVInit(_softwareId);
        if (rc != 0)
            throw new JvLinkException("JVInit", rc);
        _initialized = true;
        LinkVersion = _link.m_JVLinkVersion ?? "";
        Report("JVLink初期化完了 (version=" + LinkVersion + ")");
        // This runs only on the first successful JVInit, because later calls return early.
        OnInitialized?.Invoke(LinkVersion);
        JvLog.Write($"JVInit      {_softwareId}  rc=0  version={LinkVersion}");
    }

    /// <summary>非表示のホスト窓とActiveXコントロールを生成する。</summary>
    private void EnsureHost()
    {
        if (_link != null)
            return;
        // JV-Link の ActiveX が登録されていない（Mono など）ときは、フォルダのファイルを配る代わり（stubs/JvLink）。
        if (!JvLinkStandIn.IsComRegistered()) { _link = new JvLinkStandIn(AppConfig.Instance.JvLinkDataDir); return; }
        // The form is borderless, fully transparent, placed off-screen and kept out of the
        // taskbar, so it only gives the control a window.
        _host = new Form
        {
            Text = "JVLink host",
            ShowInTaskbar = false,
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Location = new Point(-32000, -32000),
            Size = new Size(10, 10),
            Opacity = 0,
        };
        // The control is added between BeginInit and EndInit, then the form is shown and messages
        // are pumped, so the OCX exists before Link is read.
        _ax = new AxJVLink { Dock = DockStyle.Fill };
        ((System.ComponentModel.ISupportInitialize)_ax).BeginInit();
        _host.Controls.Add(_ax);
        ((System.ComponentModel.ISupportInitialize)_ax).EndInit();
        _host.Show();
        Application.DoEvents();
        // A null OCX throws InvalidOperationException, which ReadVersion catches and turns into
        // null.
        _link = _ax.Link ?? throw new InvalidOperationException("JVLinkのActiveXコントロールを生成できませんでした");
        // A failure to set the parent window is ignored.
        try { _link.ParentHWnd = (int)_host.Handle; } catch { }
    }

    /// <summary>コンソールのコードページを932に固定する。</summary>
    private static void PinConsoleCodePage()
    {
        try { SetConsoleOutputCP(932); SetConsoleCP(932); } catch { }
    }

    /// <summary>JVRead で全件を読み、Shift_JISのバイト列として連結して返す。</summary>
    private byte[] ReadAllBytes()
    {
        PinConsoleCodePage();
        using var buffer = new MemoryStream();
        while (true)
        {
            Application.DoEvents();
            int size = ReadBufferSize;
            // Return code 0 ends the loop, -1 continues, -3 waits 200 ms and retries, and any
            // other negative code throws. A positive code means data holds a record.
            int rc = _link!.JVRead(out string data, ref size, out _);
            if (rc == 0)
                break;
            if (rc == -1)
                continue;
            if (rc == -3)
            {
                Thread.Sleep(200);
                continue;
            }
            if (rc < 0)
                throw new JvLinkException("JVRead", rc);
            // JVRead returns a .NET string, so it is encoded back to cp932 bytes and records are
            // appended one after another.
            var bytes = _sjis.GetBytes(data);
            if (bytes.Length != 0)
                buffer.Write(bytes, 0, bytes.Length);
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// JVRead で読み、先頭2バイトの種別が<paramref name="wantKinds"/>にあるレコードだけを<paramref name="onRecord"/>へ渡す
    /// （それ以外は JVSkip）。<paramref name="wantKinds"/>が空ならすべて渡す。戻り値は渡した件数。
    /// </summary>
    private int ReadRecords(string[]? wantKinds, Action<byte[]>? onRecord, int readCount)
    {
        PinConsoleCodePage();
        // Each call starts new timings and publishes them through LastTimings. The log line in
        // OpenAccumulatedCore prints them.
        var timings = LastTimings = new ReadTimings();

        int recordCount = 0;
        int filesRead = 0;
        int fileRecords = 0;
        string? fileName = null;
        // readCount is the file count from JVOpen, so progress here is counted in files.
        ReportCount(0, readCount);

        while (true)
        {
            Application.DoEvents();
            // Cancellation is checked before every read; records already passed to onRecord stay
            // delivered.
            if (Cancelled)
                break;
            int size = ReadBufferSize;
            long started = Stopwatch.GetTimestamp();
            int rc = _link!.JVRead(out string data, ref size, out string readFile);
            timings.Read += Stopwatch.GetElapsedTime(started);
            timings.Reads++;
            if (rc == 0)
                break;
            // -1 is handled as a file boundary. The finished file is reported only if it produced
            // wanted records, then the file counter advances.
            if (rc == -1)
            {
                if (fileRecords > 0)
                    OnFileRead?.Invoke(fileName!, fileRecords);
                fileRecords = 0;
                filesRead++;
                Report($"読み込み中 {filesRead:0} / {readCount:0} ファイル（{recordCount:0} 件）");
                ReportCount(filesRead, readCount);
                continue;
            }
            if (rc == -3)
            {
                Thread.Sleep(200);
                continue;
            }
            if (rc < 0)
                throw new JvLinkException("JVRead", rc);

            var raw = _sjis.GetBytes(data);
            // Data shorter than two bytes is neither delivered nor counted.
            if (raw.Length >= 2)
            {
                string kind = Encoding.ASCII.GetString(raw, 0, 2);
                // A null or empty list accepts every kind.
                bool want = wantKinds == null || wantKinds.Length == 0 || Array.IndexOf(wantKinds, kind) >= 0;
                if (!want)
                {
                    started = Stopwatch.GetTimestamp();
                    // Unwanted records are skipped with JVSkip, and their time is counted
                    // separately from reads.
                    _link.JVSkip();
                    timings.Skip += Stopwatch.GetElapsedTime(started);
                    timings.Skips++;
                    continue;
                }
                started = Stopwatch.GetTimestamp();
                onRecord?.Invoke(raw);
                timings.Callback += Stopwatch.GetElapsedTime(started);
                timings.Records++;
                // fileName is updated only by wanted records, so OnFileRead gets the last name
                // seen on a delivered record.
                fileName = readFile;
                fileRecords++;
                recordCount++;
                // A progress line is also reported every 5000 delivered records between file
                // boundaries.
                if (recordCount % 5000 == 0)
                    Report($"読み込み中 {filesRead:0} / {readCount:0} ファイル（{recordCount:0} 件）");
            }
        }
        Report($"読み込み完了 {recordCount} 件");
        return recordCount;
    }

    /// <summary>JVStatus がダウンロード対象数に達するまで待つ。キャンセルされたらそこで戻る。</summary>
    private void WaitForDownload(int downloadCount)
    {
        // Zero or a negative count means there is nothing to wait for.
        if (downloadCount <= 0)
            return;
        Report($"ダウンロード待機中 ({downloadCount} ファイル)");
        ReportCount(0, downloadCount);
        while (true)
        {
            Application.DoEvents();
            // On cancellation the method returns without reporting completion; OpenAccumulatedCore
            // then skips reading.
            if (Cancelled)
                return;
            // JVStatus returns the number of files downloaded so far, and a negative value throws.
            int done = _link!.JVStatus();
            if (done < 0)
                throw new JvLinkException("JVStatus", done);
            if (done >= downloadCount)
                break;
            Report($"ダウンロード中 {done:0} / {downloadCount:0} ファイル");
            ReportCount(done, downloadCount);
            // The loop polls every 500 ms, with DoEvents at the top of each pass so window
            // messages keep flowing.
            Thread.Sleep(500);
        }
        Report("ダウンロード完了");
        ReportCount(downloadCount, downloadCount);
    }

    /// <summary>JVLinkの設定ダイアログを<paramref name="owner"/>を親にして表示する。</summary>
    public int ShowSettings(IntPtr owner)
    {
        EnsureInit();
        SetParent(owner);
        try
        {
            return _link!.JVSetUIProperties();
        }
        finally
        {
            SetParent(_host?.Handle ?? IntPtr.Zero);
        }
    }

    private void SetParent(IntPtr hwnd)
    {
        // A zero handle leaves ParentHWnd unchanged.
        if (hwnd == IntPtr.Zero)
            return;
        try { _link!.ParentHWnd = hwnd.ToInt32(); } catch { }
    }

    /// <summary>JVLinkで取得中か。</summary>
    public bool Busy { get; private set; }

    /// <summary>速報系データを JVRTOpen で取得する。該当データが無ければ空配列。</summary>
    public byte[] FetchRealtime(string dataSpec, string key)
    {
        EnsureInit();
        // An open is refused while another fetch holds Busy, because only one JVLink open can
        // exist at a time.
        if (Busy)
            throw new InvalidOperationException("ほかの取得が走っています（JVLinkは1本しか開けません）");
        Busy = true;
        var sw = Stopwatch.StartNew();
        try
        {
            int rc = _link!.JVRTOpen(dataSpec, key);
            // -1 means no matching data: it is logged and an empty array is returned, and
            // PutRealtime then reports no data.
            if (rc == -1)
            {
                JvLog.Write("JVRTOpen", dataSpec + " " + key, rc, sw.Elapsed, "該当データなし");
                return [];
            }
            if (rc != 0)
            {
                JvLog.Write("JVRTOpen", dataSpec + " " + key, rc, sw.Elapsed, "失敗");
                throw new JvLinkException($"JVRTOpen({dataSpec}, {key})", rc);
            }
            // JVClose runs only after a successful open, and Busy is cleared by the outer finally
            // even if reading throws.
            try
            {
                var data = ReadAllBytes();
                JvLog.Write("JVRTOpen", dataSpec + " " + key, rc, sw.Elapsed, $"{data.Length:0} バイト");
                return data;
            }
            finally
            {
                _link.JVClose();
            }
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>勝負服画像を一時ファイル経由で取得する。<paramref name="found"/>は画像があったか。</summary>
    public byte[] FetchFukuImage(string pattern, out bool found)
    {
        EnsureInit();
        if (Busy)
            throw new InvalidOperationException("ほかの取得が走っています（JVLinkは1本しか開けません）");
        Busy = true;
        var sw = Stopwatch.StartNew();
        // A new GUID per call gives each image its own temporary file name.
        string path = Path.Combine(Path.GetTempPath(), $"JvMlKeiba_fuku_{Guid.NewGuid():N}.bmp");
        try
        {
            int rc = _link!.JVFukuFile(pattern, path);
            JvLog.Write("JVFukuFile", pattern, rc, sw.Elapsed, rc == -1 ? "No Image" : "");
            // -1 is accepted as "no image"; any other non-zero code throws.
            if (rc != 0 && rc != -1)
                throw new JvLinkException("JVFukuFile(" + pattern + ")", rc);
            found = rc == 0;
            return File.ReadAllBytes(path);
        }
        finally
        {
            Busy = false;
            // The temporary file is deleted in finally, and an IOException from the delete is
            // ignored.
            try { File.Delete(path); } catch (IOException) { }
        }
    }

    private string OpenAccumulated(string dataSpec, string fromTime, int option, string[]? wantKinds, Action<byte[]>? onRecord)
    {
        EnsureInit();
        if (Busy)
            throw new InvalidOperationException("ほかの取得が走っています（JVLinkは1本しか開けません）");
        Busy = true;
        try
        {
            // Busy is cleared in finally even when the open or read throws.
            return OpenAccumulatedCore(dataSpec, fromTime, option, wantKinds, onRecord);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>JVOpen → ダウンロード待ち → 読み込み → JVClose。中止・該当なしなら空、それ以外は取得位置の時刻を返す。</summary>
    private string OpenAccumulatedCore(string dataSpec, string fromTime, int option, string[]? wantKinds, Action<byte[]>? onRecord)
    {
        // Cleared at every accumulated open, so a cancellation affects only the open that was
        // running.
        Cancelled = false;
        var sw = Stopwatch.StartNew();
        string arg = $"{dataSpec} from={fromTime} option={option}";
        int readCount = 0;
        int downloadCount = 0;
        // JVOpen fills in the file counts to read and download and the timestamp that becomes the
        // next difference start.
        int rc = _link!.JVOpen(dataSpec, fromTime, option, ref readCount, ref downloadCount, out string lastFileTimestamp);
        if (rc == -1)
        {
            Report("該当データなし");
            JvLog.Write("JVOpen", arg, rc, sw.Elapsed, "該当データなし");
            return "";
        }
        if (rc == -2)
        {
            // -2 sets Cancelled, so SetupByYear and Run stop after this call.
            Cancelled = true;
            Report("キャンセルされました");
            JvLog.Write("JVOpen", arg, rc, sw.Elapsed, "キャンセル");
            return "";
        }
        if (rc != 0)
        {
            JvLog.Write("JVOpen", arg, rc, sw.Elapsed, "失敗");
            throw new JvLinkException($"JVOpen({dataSpec}, {fromTime}, {option})", rc);
        }
        var position = string.IsNullOrEmpty(lastFileTimestamp) ? "(空)" : lastFileTimestamp;
        Report($"対象 {readCount} ファイル / ダウンロード {downloadCount} ファイル");
        JvLog.Write("JVOpen", arg, rc, sw.Elapsed, $"対象 {readCount} / DL {downloadCount} / 取得位置 " + position);
        Report("取得位置 " + position);
        int records = 0;
        try
        {
            // The download wait comes first, and reading starts only if it was not cancelled.
            // JVClose and the log line run in finally even when an error is thrown.
            WaitForDownload(downloadCount);
            if (!Cancelled)
                records = ReadRecords(wantKinds, onRecord, readCount);
        }
        finally
        {
            _link.JVClose();
            JvLog.Write("JVRead", arg, 0, sw.Elapsed, $"{records:0} 件" + (Cancelled ? " / 中止" : "") + $"（{LastTimings}）");
        }
        // An empty result on cancellation makes JvImporter's year loop stop, and Refetch keeps its
        // stored start.
        return Cancelled ? "" : lastFileTimestamp ?? "";
    }

    /// <summary>セットアップ取得（初回ダウンロード）。</summary>
    public string SetupAccumulated(string dataSpec, string fromDate, string[]? wantKinds, Action<byte[]>? onRecord)
    {
        Report("セットアップ取得 " + dataSpec + " from " + fromDate);
        // Uses the setup option without a dialog.
        return OpenAccumulated(dataSpec, fromDate, OptSetupNoDlg, wantKinds, onRecord);
    }

    /// <summary>差分取得。</summary>
    public string FetchAccumulated(string dataSpec, string lastTimeStamp, string[]? wantKinds, Action<byte[]>? onRecord)
    {
        Report("差分取得 " + dataSpec + " from " + lastTimeStamp);
        // Uses the normal option, resuming from the given timestamp.
        return OpenAccumulated(dataSpec, lastTimeStamp, OptNormal, wantKinds, onRecord);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // Marked first, so repeated Dispose calls do nothing; a JVClose failure is swallowed.
        _disposed = true;
        try { _link?.JVClose(); } catch { }
        _ax?.Dispose();
        _host?.Dispose();
    }

    /// <summary>読み込みの所要時間の内訳。</summary>
    public sealed class ReadTimings
    {
        /// <summary>
        /// Read, Skip and Callback add up Stopwatch time around JVRead, JVSkip and onRecord. The
        /// counters count those calls and the delivered records.
        /// </summary>
        public TimeSpan Read;
        public TimeSpan Skip;
        public TimeSpan Callback;
        public int Reads;
        public int Skips;
        public int Records;

        /// <summary>
        /// Times are shown in seconds to one decimal place and counts with thousands separators.
        /// </summary>
        public override string ToString() =>
            $"JVRead {Read.TotalSeconds:0.0}秒（{Reads:N0} 回）/ JVSkip {Skip.TotalSeconds:0.0}秒（{Skips:N0} 回）/ 保存 {Callback.TotalSeconds:0.0}秒（{Records:N0} 件）";
    }
}

/// <summary>JVLinkのActiveXコントロール。</summary>
public sealed class AxJVLink() : AxHost(ClsId)
{
    private const string ClsId = "2AB1774D-0C41-11D7-916F-0003479BEB3F";

    /// <summary>
    /// The OCX is cast to IJVLink; EnsureHost treats null as a failure.
    /// </summary>
    public IJVLink? Link => (IJVLink?)GetOcx();
}

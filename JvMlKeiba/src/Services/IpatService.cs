/*
 * Sends bets to the external ipatgo.exe and records what was bought through BakenService.
 * PurchaseAsync writes the unpurchased bets to a timestamped ASCII CSV and runs the executable in
 * "file" mode. Exit code 0 marks every target as purchased. Any other exit code triggers a
 * "history" run, and only the bets found in the receipt.csv and result.csv beside the executable
 * are recorded; a timeout records nothing. DepositAsync runs "deposit" mode for a given account.
 * All runs share _lastEnd to keep launches at least Interval apart, and IsPurchasing blocks
 * overlapping purchases, deposits and account switches.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Baken;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;

namespace JvMlKeiba.Services;

/// <summary>
/// 買い目を IPAT に送る（オプションの IPAT 連携）。ipatgo.exe を呼ぶ。
///
/// 操作対象の口座は SelectAccount() で指定した口座とし、
/// 未指定のときは AppConfig.IpatAccountId にフォールバックする。
/// </summary>
public sealed class IpatService
{
    public IpatService(BakenService baken, string voteDir,
        Func<IpatCredential>? readCredential = null,
        Func<string>? goPath = null,
        Func<string, IpatCredential>? readAccountCredential = null,
        Func<bool>? enabled = null)
    {
        _baken = baken;
        _voteDir = voteDir;
        _readCredential = readCredential ?? (() => ReadCurrentCredential());
        _readAccountCredential = readAccountCredential ?? (id => IpatCredentialStore.Read(id));
        // _enabled and _goPath are called on each use rather than read once here, so changes to
        // the config take effect without rebuilding the service.
        _enabled = enabled ?? (() => Config.IpatEnabled);
        _goPath = goPath ?? (() => Config.IpatGoPath);
    }

    private readonly BakenService _baken;
    private readonly string _voteDir;
    private readonly Func<IpatCredential> _readCredential;
    private readonly Func<string, IpatCredential> _readAccountCredential;
    private readonly Func<bool> _enabled;
    /// <summary>選んだ IPAT 口座の Id。null なら AppConfig.IpatAccountId に従う。</summary>
    private string? _selectedAccountId;
    private readonly Func<string> _goPath;
    /// <summary>
    /// Cached credential. Null means it is read again on the next access; SelectAccount and
    /// ReloadSettings clear it.
    /// </summary>
    private IpatCredential? _credential;
    /// <summary>
    /// End time of the last ipatgo.exe run. MinValue makes the first wait negative, so the first
    /// run starts at once.
    /// </summary>
    private DateTime _lastEnd = DateTime.MinValue;

    /// <summary>IPAT 連携の設定（口座の選択）が変わった。</summary>
    public event Action? SettingsChanged;
    /// <summary>購入・入金の最中。</summary>
    public bool IsPurchasing { get; private set; }

    private static AppConfig Config => AppConfig.Instance;

    private IpatCredential ReadCurrentCredential()
    {
        // アプリの起動時に移行させれば済むことだが、どこから呼ばれても動かせるように読むたびに行う（一度済んでいたら何もしない）。
        IpatCredentialStore.MigrateLegacy(Config);
        // When no account resolves, the store is not read and IpatCredential.Empty is returned.
        return CurrentAccount is { } account ? IpatCredentialStore.Read(account.Id) : IpatCredential.Empty;
    }

    private IpatCredential Credential
    {
        get
        {
            if (_credential == null)
            {
                try
                {
                    _credential = _readCredential();
                }
                catch (Win32Exception)
                {
                    _credential = IpatCredential.Empty;
                }
            }
            return _credential;
        }
    }

    /// <summary>管理画面などで扱う口座。</summary>
    public IReadOnlyList<IpatAccount> Accounts => Config.IpatAccounts;

    /// <summary>管理画面などで扱う口座を変えたら呼ぶ。</summary>
    public void SelectAccount(string accountId)
    {
        // Ignored during a purchase or deposit. Also ignored when the account is already current,
        // so a no-op raises no SettingsChanged.
        if (IsPurchasing || CurrentAccount?.Id == accountId) return;
        _selectedAccountId = accountId;
        _credential = null;
        SettingsChanged?.Invoke();
    }

    /// <summary>口座の選択を解いて認証情報を読み直す。</summary>
    public void ReloadSettings()
    {
        _selectedAccountId = null;
        _credential = null;
        SettingsChanged?.Invoke();
    }

    /// <summary>
    /// An explicit selection takes precedence over the configured IpatAccountId.
    /// </summary>
    public IpatAccount? CurrentAccount => IpatAccount.Current(Config.IpatAccounts, _selectedAccountId ?? Config.IpatAccountId);

    public bool IsShown => AppConfig.ScreenshotDir == null;

    /// <summary>この PC で IPAT に送れないときの理由（画面に出す）。送れるなら null。</summary>
    public string? UnavailableReason
    {
        get
        {
            // The checks run in order and the first failing one is returned, so the credential is
            // only read once the feature is enabled and the executable exists.
            if (!_enabled()) return "IPAT 連携が無効です（オプションの IPAT 連携で有効にできます）";
            if (!File.Exists(_goPath())) return "ipatgo.exe が見つかりません（オプションの IPAT 連携で指定してください）";
            if (!Credential.IsComplete) return "IPAT の口座が登録されていません（オプションの IPAT 連携で登録してください）";
            return null;
        }
    }

    public bool IsAvailable => IsShown && UnavailableReason == null;

    /// <summary>購入上限（円）。</summary>
    public int LimitAmount => Config.IpatLimitAmount;

    /// <summary>いま IPAT に送れない事情。null でなければボタンを押させない。</summary>
    public string? BlockReason(Race race, RaceCode raceCode, IReadOnlyList<Domain.Baken.Baken> bakens)
    {
        // Service-level reasons take precedence over the per-race checks in IpatVote.BlockReason.
        return UnavailableReason ?? IpatVote.BlockReason(race, raceCode, bakens, DateTime.Now, LimitAmount, IsPurchasing);
    }

    /// <summary>いま入金できない事情（IPAT が使えない・購入中。それ以外は null）。</summary>
    public string? DepositBlockReason()
    {
        return UnavailableReason ?? (IsPurchasing ? "購入の最中です" : null);
    }

    public async Task<IpatPurchaseResult> PurchaseAsync(RaceCode raceCode, IReadOnlyList<Domain.Baken.Baken> bakens)
    {
        if (IsPurchasing)
            throw new InvalidOperationException("購入の最中です");
        // Each bet is paired with its Unpurchased count as of this moment, and that same count is
        // written, sent and recorded. For example, bets with 2, 0 and 1 unpurchased give two
        // targets.
        var targets = bakens.Where(b => b.Unpurchased > 0).Select(b => (b, b.Unpurchased)).ToList();
        var result = new IpatPurchaseResult();
        if (targets.Count == 0)
        {
            result.Message = "購入していない買い目がありません";
            return result;
        }
        // Both values are captured before IsPurchasing is set, so the purchase run and any history
        // query use the same credential and executable.
        var credential = Credential;
        var exe = _goPath();

        IsPurchasing = true;
        try
        {
            Directory.CreateDirectory(_voteDir);
            result.VoteFile = Path.Combine(_voteDir, $"{DateTime.Now:yyyyMMddHHmmss}_{raceCode.Value}.csv");
            File.WriteAllText(result.VoteFile,
                string.Concat(targets.Select(t => IpatVote.Line(t.b, t.Unpurchased) + "\r\n")), Encoding.ASCII);

            // Enforces the gap after the previous run. If the last run ended at 10:00:00.4 and it
            // is now 10:00:00.9, this waits 0.5 s.
            var wait = _lastEnd + Interval - DateTime.Now;
            if (wait > TimeSpan.Zero)
                await Task.Delay(wait);
            // Taken just before launch and handed to IpatHistory.FindAccepted, so history is
            // matched against this run.
            var startedAt = DateTime.Now;
            var exit = await RunAsync(exe, "file", credential, result.VoteFile);
            // Updated whatever the outcome, including a timeout, so the next launch also waits.
            _lastEnd = DateTime.Now;
            if (exit == 0)
            {
                result.Ok = true;
                result.Purchased = targets;
                _baken.AddPurchased(raceCode, targets);
                return result;
            }

            // A null exit code means RunAsync hit Timeout and killed the process.
            result.Message = exit == null
                ? $"ipatgo.exe が {Timeout.TotalMinutes:0} 分たっても終わりませんでした。"
                : $"ipatgo.exe が異常を返しました（終了コード {exit}）。";
            result.LogTail = ReadLogTail(exe, credential);

            // 終了コードが返ったときは投票履歴を照会し、受け付けられていた組だけ購入したことにする。
            var accepted = exit == null ? null : await QueryAcceptedAsync(exe, credential, targets, startedAt);
            if (accepted == null)
            {
                result.Message += "\n途中まで購入できている場合があります。IPAT のサイトで購入状況を確かめてください（この画面では購入したことにしていません）。";
                return result;
            }
            result.Purchased = accepted;
            _baken.AddPurchased(raceCode, accepted);
            // Accepted bets are recorded even on a partial result, but Ok is true only when every
            // target was accepted.
            result.Ok = accepted.Count == targets.Count;
            // Contains compares tuples by value, so this depends on FindAccepted returning the
            // same Baken instances and counts that were in targets.
            var missing = string.Join("、", targets.Where(t => !accepted.Contains(t)).Select(t => $"{t.b.Type.Name} {t.b.ComboText}"));
            result.Message += accepted.Count == 0
                ? "\n照会の結果、どの組も受け付けられていませんでした。"
                : $"\n照会の結果、{accepted.Count} 組を受け付けていたので購入したことにしました。\n受け付けられていない組: {missing}";
            result.Message += "\n念のため IPAT のサイトでも購入状況を確かめてください。";
            return result;
        }
        finally
        {
            IsPurchasing = false;
        }
    }

    /// <summary>
    /// 指定した口座で IPAT に入金する（ipatgo.exe の deposit）。
    /// </summary>
    public async Task<IpatDepositResult> DepositAsync(IpatAccount account, int amount)
    {
        if (IsPurchasing)
            throw new InvalidOperationException("購入・入金の最中です");
        var result = new IpatDepositResult();
        // The amount is validated before any credential is read or any process is started.
        var error = IpatDeposit.Validate(amount);
        if (error != null) { result.Message = error; return result; }
        // Uses the given account's credentials, not the selected account or the cached Credential.
        var credential = _readAccountCredential(account.Id);
        if (!credential.IsComplete)
        {
            result.Message = $"口座「{account.Name}」の認証情報がそろっていません（オプションの IPAT 連携で入力してください）";
            return result;
        }
        var exe = _goPath();

        IsPurchasing = true;
        try
        {
            var wait = _lastEnd + Interval - DateTime.Now;
            if (wait > TimeSpan.Zero)
                await Task.Delay(wait);
            // The invariant culture keeps the amount as plain digits, with no group separators.
            var exit = await RunAsync(exe, "deposit", credential, amount.ToString(CultureInfo.InvariantCulture));
            _lastEnd = DateTime.Now;
            if (exit == 0)
            {
                result.Ok = true;
                return result;
            }

            result.Message = exit == null
                ? $"ipatgo.exe が {Timeout.TotalMinutes:0} 分たっても終わりませんでした。"
                : $"ipatgo.exe が異常を返しました（終了コード {exit}）。";
            result.Message += "\nIPAT のサイトで入金の状況を確かめてください。";
            result.LogTail = ReadLogTail(exe, credential);
            return result;
        }
        finally
        {
            IsPurchasing = false;
        }
    }

    /// <summary>
    /// ipatgo.exe で投票履歴を照会し、受け付けられていた買い目を返す。
    /// 照会が通らなかったときは null を返す。
    /// </summary>
    private async Task<List<(Domain.Baken.Baken Baken, int Purchased)>?> QueryAcceptedAsync(string exe,
        IpatCredential credential, List<(Domain.Baken.Baken Baken, int Purchased)> targets, DateTime startedAt)
    {
        // Keeps the Interval gap after the purchase run, which set _lastEnd just before this call.
        await Task.Delay(Interval);
        // 照会の起動より少し前を基準にして、それ以降に書かれたファイルだけ使う。
        var queriedAt = DateTime.Now - Interval;
        var exit = await RunAsync(exe, "history", credential);
        _lastEnd = DateTime.Now;
        if (exit != 0)
            return null;

        // The history files are read from the executable's directory, which RunAsync also uses as
        // the working directory.
        var dir = Path.GetDirectoryName(exe) ?? "";
        var receipt = Path.Combine(dir, "receipt.csv");
        var result = Path.Combine(dir, "result.csv");
        // 照会のあとに書かれたものだけ使う（古いファイルで照合しない）。
        if (!File.Exists(receipt) || !File.Exists(result) || File.GetLastWriteTime(receipt) < queriedAt
            || File.GetLastWriteTime(result) < queriedAt)
            return null;
        try
        {
            // Only IOException maps to null; any other exception from reading or matching
            // propagates to PurchaseAsync.
            return IpatHistory.FindAccepted(targets, Decode(File.ReadAllBytes(receipt)), Decode(File.ReadAllBytes(result)), startedAt);
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static async Task<int?> RunAsync(string exe, string mode, IpatCredential credential, params string[] rest)
    {
        var psi = new ProcessStartInfo(exe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
        };
        // The argument order is the mode, the four credential fields, then the extra values.
        // ArgumentList passes each one as a separate argument, so spaces need no quoting.
        foreach (var a in new[] { mode, credential.InetId, credential.KanyushaNo, credential.Pin, credential.Pars }.Concat(rest))
            psi.ArgumentList.Add(a);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("ipatgo.exe を起動できませんでした");
        var exited = process.WaitForExitAsync();
        // If the process ends within Timeout, its exit code is returned. Otherwise the whole
        // process tree is killed and null is returned.
        if (await Task.WhenAny(exited, Task.Delay(Timeout)) == exited)
            return process.ExitCode;
        try
        {
            // Kill can throw when the process has just exited or cannot be ended; both cases are
            // ignored and the run still counts as a timeout.
            process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
        }
        catch (Win32Exception)
        {
        }
        return null;
    }

    /// <summary>ログの末尾。認証情報は伏せる。</summary>
    private static string ReadLogTail(string exe, IpatCredential credential)
    {
        // The log is read from the executable's directory, with its name built from today's date
        // through ToDate8.
        var path = Path.Combine(Path.GetDirectoryName(exe) ?? "", $"{DateTime.Now.ToDate8()}.log");
        if (!File.Exists(path)) return "";
        byte[] bytes;
        try
        {
            // ipatgo.exe が書いているあいだも読む。
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            bytes = new byte[file.Length];
            file.ReadExactly(bytes);
        }
        catch (IOException)
        {
            return "";
        }
        // Keeps the last ten non-blank lines with CR removed. Masking runs before BreakLines, on
        // the text as written.
        var text = string.Join("\n", Decode(bytes).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim() != "").TakeLast(10));
        return BreakLines(Mask(text, credential));
    }

    // 出力の <br> を改行に戻す。
    internal static string BreakLines(string text)
    {
        // Matches <br>, <br/> and <BR /> alike.
        return Regex.Replace(text, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
    }

    // UTF-8 で読めなければ Shift_JIS（932）として読む。
    private static string Decode(byte[] bytes)
    {
        try
        {
            // The decoder is strict, so invalid UTF-8 throws instead of producing replacement
            // characters, and that triggers the code page 932 fallback.
            return new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return Encoding.GetEncoding(932).GetString(bytes);
        }
    }

    // ログに出た認証情報を伏せる。
    internal static string Mask(string text, IpatCredential credential)
    {
        // Empty values are skipped because string.Replace throws on an empty old value. The
        // longest value goes first: with a Pin of "1234" and another value of "12345", masking
        // "1234" first would leave "****5" and the longer value exposed.
        foreach (var secret in new[] { credential.InetId, credential.KanyushaNo, credential.Pin, credential.Pars }
            .Where(s => s != "").OrderByDescending(s => s.Length)) // どれかが別の値の部分になることがあるので、長い値から
            text = text.Replace(secret, new string('*', secret.Length), StringComparison.Ordinal);
        return text;
    }

    /// <summary>
    /// Timeout caps each ipatgo.exe run; Interval is the minimum gap between runs.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);
}

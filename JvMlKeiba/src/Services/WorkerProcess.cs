using System.Diagnostics;
using System.Text;

namespace JvMlKeiba.Services;

/// <summary>
/// 自分の2つ目のコピーをコマンドの語付きで起動したワーカー1つ。
/// 標準出力の行は受け取るたびに渡し、標準エラーは失敗の説明のために溜める。
/// </summary>
internal sealed class WorkerProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _error = new();

    public WorkerProcess(string program, IEnumerable<string> args, Action<string> onLine)
    {
        var utf8 = new UTF8Encoding(false);
        _process = new Process
        {
            StartInfo = new ProcessStartInfo(program, string.Join(" ", args.Select(Quote)))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = utf8,
                StandardErrorEncoding = utf8,
            },
        };
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) onLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_error) _error.AppendLine(e.Data); };
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public bool HasExited => _process.HasExited;

    /// <summary>終わるのを待ち（出力も読み切る）、終了コードを返す。</summary>
    public int Wait()
    {
        _process.WaitForExit();
        return _process.ExitCode;
    }

    /// <summary>標準エラーに出た文。</summary>
    public string Error
    {
        get { lock (_error) return _error.ToString().Trim(); }
    }

    public void Kill()
    {
        try
        {
            if (!_process.HasExited) _process.Kill();
        }
        catch (InvalidOperationException) { }
    }

    public void Dispose() => _process.Dispose();

    private static string Quote(string arg) =>
        arg.Length > 0 && arg.IndexOfAny([' ', '\t', '"']) < 0 ? arg : "\"" + arg.Replace("\"", "\\\"") + "\"";
}

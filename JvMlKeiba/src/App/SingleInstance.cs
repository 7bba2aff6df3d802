/*
 * Limits the app to one running instance per data folder with a session-local named mutex derived
 * from the folder path, plus a named auto-reset event. The first process keeps the mutex and,
 * after ActivateOnRequest, waits on the event on the thread pool. A later process for the same
 * folder signals the event and exits, and the first one restores and activates its form. Dispose
 * releases the mutex, so it must run on the thread that called Acquire, because a mutex is owned
 * by a thread.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace JvMlKeiba.App;

/// <summary>
/// データフォルダごとに本アプリの起動を 1 つに限る.
/// 2 つ目の起動は既存のウィンドウを前面に出すよう通知して終わる.
/// </summary>
internal sealed class SingleInstance : IDisposable
{
    private const int AsfwAny = -1;
    private const int SwRestore = 9;

    private readonly Mutex _mutex;
    // 2 つ目の起動から前面表示を求める通知
    private readonly EventWaitHandle _activate;
    private RegisteredWaitHandle? _wait;

    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int processId);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    private SingleInstance(Mutex mutex, EventWaitHandle activate)
    {
        _mutex = mutex;
        _activate = activate;
	}

    /// <summary>
    /// データフォルダの所有権を得る. すでに起動していれば既存のインスタンスへ通知して null.
    /// </summary>
    public static SingleInstance? Acquire(string dataRoot)
    {
        var name = NameOf(dataRoot);
        // Created before the mutex check, so both processes open the same named event.
        var activate = new EventWaitHandle(false, EventResetMode.AutoReset, $"{name}.Activate");
        // owned is true only when this call created the mutex and took ownership of it.
        var mutex = new Mutex(true, name, out var owned);
        if (owned) return new SingleInstance(mutex, activate);

        mutex.Dispose();
        // 既存のインスタンスが前面に出られるよう許可してから通知する
        AllowSetForegroundWindow(AsfwAny);
        activate.Set();
        activate.Dispose();
        return null;
	}

    /// <summary>2 つ目の起動からの通知を受けてフォームを前面に出す.</summary>
    public void ActivateOnRequest(Form form)
    {
        // executeOnlyOnce is false, so each later launch signals again and brings the form forward
        // again.
        _wait = ThreadPool.RegisterWaitForSingleObject(_activate,
            (_, _) =>
            {
                if (form.IsDisposed || !form.IsHandleCreated) return;
                // The callback runs on a pool thread, so the UI work is marshalled to the form's
                // thread.
                form.BeginInvoke(() =>
                {
                    if (form.WindowState == FormWindowState.Minimized) ShowWindow(form.Handle, SwRestore);
                    form.Activate();
                });
            }, null, Timeout.Infinite, false);
	}

    public void Dispose()
	{
        // The wait is unregistered before the event is disposed, so the wait never outlives its
        // handle.
        _wait?.Unregister(null);
        _activate.Dispose();
        _mutex.ReleaseMutex();
        _mutex.Dispose();
	}

    /// <summary>データフォルダのフルパスから名前付きミューテックスの名前を作る.</summary>
    private static string NameOf(string dataRoot)
    {
        // Uses the full path with no trailing separator, in upper case, so "c:\data\" and
        // "C:\Data" give the same name.
        var path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dataRoot)).ToUpperInvariant();
        // Takes the first 32 hex digits of the SHA-256, that is 128 bits, which keeps the name
        // short and free of path characters.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)))[..32];
        return $@"Local\JvMlKeiba.{hash}";
    }
}

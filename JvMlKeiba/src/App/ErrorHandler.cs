/*
 * Sends unhandled exceptions to the error log and, where possible, shows them to the user. Install
 * has to run before any window is created, because SetUnhandledExceptionMode is only accepted at
 * that point. Exceptions on the UI thread go to OnUiException, which logs them and shows one
 * dialog at a time where the user can copy a report, continue or exit. Exceptions from other
 * threads go to OnFatal, which logs them and shows a message box. Unobserved task exceptions are
 * only logged.
 */
using System.Runtime.InteropServices;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>
/// 予期しない例外を画面で知らせてログへ残す安全網。
/// 想定外の例外でアプリが黙って止まるのを防ぐ。
/// </summary>
public static class ErrorHandler
{
    /// <summary>
    /// Set to 1 while the error dialog is open and 0 otherwise, and swapped atomically so only one
    /// caller can claim it.
    /// </summary>
    private static int _showing;

    /// <summary>未処理の例外（UI スレッド・それ以外・待たれなかった Task）を捕まえてログへ残す。</summary>
    public static void Install()
    {
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => OnUiException(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => OnFatal(e.ExceptionObject as Exception);
        // Marking the exception as observed means it is only logged here and goes no further.
        TaskScheduler.UnobservedTaskException += (_, e) => { ErrorLog.Write("待たれなかった Task", e.Exception); e.SetObserved(); };
    }

    private static void OnUiException(Exception ex)
    {
        ErrorLog.Write("画面の処理", ex);
        // UI スレッドを同期でブロックする TaskDialog を、同時に出さない（ブロック中の再入でアプリが固まるのを防ぐ）
        if (Interlocked.Exchange(ref _showing, 1) == 1) return;
        try
        {
            // An exception raised while the dialog is already open is logged but shows nothing;
            // Application.Exit runs only when the user picks Exit.
            if (ShowDialog(ex)) Application.Exit();
        }
        catch
        {
            // ダイアログ自体の失敗は無視（アプリは続行）。
        }
        finally
        {
            Interlocked.Exchange(ref _showing, 0);
        }
    }

    /// <summary>
    /// 1 つの TaskDialog で「情報をコピー」「続行」「終了」と、詳細ビュー（Expander）を出す。
    /// 「情報をコピー」は受け取っている例外から文面を組み立てる。戻り値は「終了」を選んだか。
    /// </summary>
    private static bool ShowDialog(Exception ex)
    {
        // AllowCloseDialog is false so the dialog stays open after copying, and the user can still
        // choose to continue or exit.
        var copy = new TaskDialogButton("情報をコピー") { AllowCloseDialog = false };
        var exit = new TaskDialogButton("終了");
        var @continue = new TaskDialogButton("続行");

        copy.Click += (_, _) =>
        {
            try { Clipboard.SetText(BuildReport(ex)); } catch (ExternalException) { /* クリップボードが使えない状況は黙って無視する */ }
        };

        var detail = ex.ToString(); // 全ネストを出す
        if (detail.Length > 4000) detail = detail[..4000] + "…"; // 長すぎてビューを押し広げるのを防ぐ

        var page = new TaskDialogPage
        {
            Caption = "エラー",
            Heading = "予期しないエラーが発生しました",
            Text = $"{ex.Message}\n\n内容はログに記録しました。\n{ErrorLog.LogPath}\n\n続行できますが、動きがおかしいときはアプリを終了してください。\n問い合わせの際は「情報をコピー」でコピーした内容を添えてください。",
            Icon = TaskDialogIcon.Error,
            Buttons = { copy, @continue, exit },
            DefaultButton = @continue,
            Expander = new TaskDialogExpander(detail) { CollapsedButtonText = "詳細を表示", ExpandedButtonText = "詳細を非表示" },
            AllowCancel = true,
        };
        // The active form is used as owner only if it is alive and belongs to the current thread;
        // otherwise the dialog is shown without an owner.
        if (Form.ActiveForm is { IsDisposed: false, InvokeRequired: false } owner)
            return TaskDialog.ShowDialog(owner, page, TaskDialogStartupLocation.CenterOwner) == exit;
        return TaskDialog.ShowDialog(page, TaskDialogStartupLocation.CenterOwner) == exit;
    }
    /// <summary>貼り付け用の文面（環境情報 + 例外の最後まで）。</summary>
    public static string BuildReport(Exception ex) =>
        FormAbout.BuildEnvironmentText("") + "\r\n\r\n" + ex.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");

    private static void OnFatal(Exception? ex)
    {
        // ExceptionObject gives null when something other than an Exception was thrown; such
        // objects are neither logged nor shown.
        if (ex is null) return;
        ErrorLog.Write("画面の外の処理（続行できない）", ex);
        try
        {
            MessageBox.Show($"予期しないエラーが発生したため、アプリを終了します。\n\n{ex.Message}\n\n内容はログに記録しました。\n{ErrorLog.LogPath}",
                "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch
        {
            // ここまで来たらこれ以上できることはない（ログは書いてある）。
        }
    }
}

/*
 * Shows small notice, confirmation and one-line input dialogs. Warn and Inform go through Show,
 * and Confirm checks its own hook, so whenever MessageForTest or ConfirmForTest is set, no message
 * box appears. The hooks are static, so once set they affect every caller in the process until
 * they are reset to null. AskText has no hook and always goes to TextPrompt.
 */
namespace JvMlKeiba.App;

/// <summary>
/// 知らせ・確認・1 行入力の小さなダイアログをまとめて出す。
/// 自己テスト中は <see cref="MessageForTest"/>・<see cref="ConfirmForTest"/> が受け、画面を出さない。
/// </summary>
public static class UiPrompt
{
    /// <summary>(本文, 見出し) を受ける。null でなければ Warn・Inform は画面を出さずにここへ渡す。</summary>
    public static Action<string, string>? MessageForTest { get; set; }

    /// <summary>(本文, 見出し) に答える。null でなければ Confirm は画面を出さずにこの答えを返す。</summary>
    public static Func<string, string, bool>? ConfirmForTest { get; set; }

    public static void Warn(IWin32Window? owner, string text, string caption) =>
        Show(owner, text, caption, MessageBoxIcon.Warning);

    public static void Inform(IWin32Window? owner, string text, string caption) =>
        Show(owner, text, caption, MessageBoxIcon.Information);

    /// <summary>はい/いいえで尋ねる。既定は「いいえ」。</summary>
    public static bool Confirm(IWin32Window? owner, string text, string caption)
    {
        // When the hook is set, its answer is returned as-is without showing anything.
        if (ConfirmForTest is { } answer) return answer(text, caption);
        // Button2 is "No", so pressing Enter at once answers no. Only an explicit Yes returns
        // true.
        return MessageBox.Show(owner, text, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    /// <summary>1 行の文字を尋ねる。空欄でも閉じる (呼び手が確かめる)。キャンセルなら null。</summary>
    public static string? AskText(IWin32Window? owner, string text, string caption, string initial = "") =>
        TextPrompt.Show(owner, caption, text, initial, allowEmpty: true);

    private static void Show(IWin32Window? owner, string text, string caption, MessageBoxIcon icon)
    {
        // The hook gets the text and caption in place of the box, and the icon is dropped.
        if (MessageForTest is { } sink) { sink(text, caption); return; }
        MessageBox.Show(owner, text, caption, MessageBoxButtons.OK, icon);
    }
}

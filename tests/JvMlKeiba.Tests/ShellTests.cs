using JvMlKeiba.App;

namespace JvMlKeiba.Tests;

public class ShellTests
{
    [Fact]
    public void UiPrompt_hands_messages_and_questions_to_the_test_hooks_without_a_window()
    {
        var seen = new List<string>();
        UiPrompt.MessageForTest = (text, caption) => seen.Add(caption + ":" + text);
        UiPrompt.ConfirmForTest = (text, _) => text.Contains("削除");
        try
        {
            UiPrompt.Warn(null, "名前を入力してください。", "保存");
            UiPrompt.Inform(null, "済みました。", "取得");
            Assert.Equal(["保存:名前を入力してください。", "取得:済みました。"], seen);
            Assert.True(UiPrompt.Confirm(null, "条件を削除しますか？", "削除"));
            Assert.False(UiPrompt.Confirm(null, "置き換えますか？", "読み込み"));
        }
        finally
        {
            UiPrompt.MessageForTest = null;
            UiPrompt.ConfirmForTest = null;
        }
    }
}

using JvMlKeiba.App;
using ScottPlot.WinForms;

namespace JvMlKeiba.Tests;

public class ShellTests
{
    [Fact]
    public void FormsPlot_draws_its_plot_into_a_bitmap_off_screen()
    {
        // Control を作るには X の画面が要るので、FormsPlot が OnPaint で使う描き方を直接呼ぶ
        using var plot = new ScottPlot.Plot();
        plot.Add.Scatter(new double[] { 1, 2, 3, 4 }, new double[] { 1, 4, 9, 16 });
        plot.FigureBackground.Color = ScottPlot.Colors.White;

        using var bitmap = FormsPlot.RenderBitmap(plot, 200, 120);

        Assert.Equal(new Size(200, 120), bitmap.Size);
        var colors = new HashSet<int>();
        for (var x = 0; x < bitmap.Width; x += 3)
            for (var y = 0; y < bitmap.Height; y += 3)
                colors.Add(bitmap.GetPixel(x, y).ToArgb());
        Assert.Contains(Color.White.ToArgb(), colors);   // 背景
        Assert.True(colors.Count > 3, "軸・線・目盛りが描かれていない");
    }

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

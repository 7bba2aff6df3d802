using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Controls;

/// <summary>
/// 払戻の帯。式別ごとに式別名のチップと「組 金額 / 組 金額」を横に並べ、幅が足りなければ折り返す。
/// </summary>
public sealed class HaraimodoshiBar : FlowLayoutPanel
{
    private const int LabelGap = 4, ItemGap = 12;

    public HaraimodoshiBar()
    {
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        WrapContents = true;
        Padding = new Padding(6, 2, 6, 2);
    }

    /// <summary>払戻を1つ以上出しているか。</summary>
    public bool HasValue => Controls.Count > 0;

    /// <summary>払戻を出し直す（null・払戻なしは空）。</summary>
    public void SetData(HaraimodoshiData? data)
    {
        SuspendLayout();
        foreach (var c in Controls.Cast<Control>().ToList())
            c.Dispose();
        Controls.Clear();
        foreach (var (type, text) in data?.PayTexts() ?? [])
        {
            Controls.Add(new Chip { Text = type.Name, Fill = type.BackColor, ForeColor = type.TextColor, Margin = new Padding(0, 3, LabelGap, 3) });
            Controls.Add(new Label { Text = text, AutoSize = true, UseMnemonic = false, Margin = new Padding(0, 6, ItemGap, 3) });
        }
        ResumeLayout(true);
    }
}

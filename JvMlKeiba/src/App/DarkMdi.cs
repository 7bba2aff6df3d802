using JvMlKeiba.Domain;

namespace JvMlKeiba.App;

/// <summary>ダーク時に MDI の子領域 (MdiClient) の地を暗くする。Windows のスクロールバーの配色 (uxtheme) は扱わない。</summary>
public static class DarkMdiClient
{
    public static readonly Color Back = Color.FromArgb(32, 32, 32);

    public static void Apply(Form mdiParent)
    {
        if (!Theme.IsDark) return;
        // The MDI client area is a separate control inside the parent's Controls, so the form's
        // own BackColor does not reach it.
        foreach (var client in mdiParent.Controls.OfType<MdiClient>()) client.BackColor = Back;
    }
}

/// <summary>
/// ダーク時、子を最大化するとメニューに加わる子のアイコン・最小化・元に戻す・閉じる (MDI の控え) を
/// メニューの配色に揃える。
/// </summary>
public static class DarkMdiChildFrame
{
    public static void AttachMenu(MenuStrip menu)
    {
        if (!Theme.IsDark) return;
        // Only items added after this call are recoloured. In the light theme no handler is
        // attached at all.
        menu.ItemAdded += (_, e) =>
        {
            // 控えの項目は WinForms 内部の型 (公開されていない) で加わる
            if (!e.Item.GetType().IsVisible)
            {
                e.Item.BackColor = menu.BackColor;
                e.Item.ForeColor = menu.ForeColor;
            }
        };
    }
}

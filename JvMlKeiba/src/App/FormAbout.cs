/*
 * Shows a fixed-size About dialog built from AppInfo values and a read-only, copyable environment
 * summary whose text comes from BuildEnvironmentText.
 */
using System.Runtime.InteropServices;

namespace JvMlKeiba.App;

/// <summary>バージョン情報。製品名・版・作者と、問い合わせに添える環境の一覧 (コピーできる) を出す。</summary>
public sealed class FormAbout : Form
{
    public FormAbout(string linkVersion)
    {
        Text = "バージョン情報";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        // Auto-sizing with GrowAndShrink fits the dialog to the flow layout, so no explicit size
        // is needed.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);
        AppIcon.Apply(this);

        // Built once and shared by the text box and the copy button, so the copied text matches
        // what is shown.
        var env = BuildEnvironmentText(linkVersion);
        var root = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
        root.Controls.Add(new Label { Text = AppInfo.Product, AutoSize = true, Font = new Font(Font.FontFamily, Font.Size * 1.4f, FontStyle.Bold) });
        // A maximum width of 480 logical pixels with height 0 lets a long description wrap instead
        // of widening the dialog.
        root.Controls.Add(new Label { Text = AppInfo.Description, AutoSize = true, MaximumSize = new Size(LogicalToDeviceUnits(480), 0) });
        // The author and website lines are left out when their value is empty.
        if (AppInfo.Author != "") root.Controls.Add(new Label { Text = AppInfo.Author, AutoSize = true });
        if (AppInfo.Website != "")
        {
            var link = new LinkLabel { Text = AppInfo.Website, AutoSize = true };
            link.LinkClicked += (_, _) => AppInfo.OpenWebsite(this);
            root.Controls.Add(link);
        }
        root.Controls.Add(new TextBox
        {
            Text = env, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Size = new Size(LogicalToDeviceUnits(480), LogicalToDeviceUnits(140)), Margin = new Padding(3, 10, 3, 6),
        });
        var copy = new Button { Text = "情報をコピー", AutoSize = true };
        copy.Click += (_, _) =>
        {
            // Clipboard.SetText throws ExternalException when the clipboard cannot be opened, for
            // example while another process holds it.
            try { Clipboard.SetText(env); } catch (ExternalException) { /* クリップボードが使えないときは何もしない */ }
        };
        var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
        // Right-to-left flow puts the first added button, OK, at the right edge, with the copy
        // button to its left.
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Anchor = AnchorStyles.Right };
        buttons.Controls.Add(ok);
        buttons.Controls.Add(copy);
        root.Controls.Add(buttons);
        Controls.Add(root);
        // OK is both the accept and the cancel button, so Enter and Esc each close the dialog.
        AcceptButton = CancelButton = ok;
    }

    /// <summary>問い合わせに添える環境の一覧 (製品・版・ビルド・JV-Link・OS・ランタイム)。改行は CRLF。</summary>
    public static string BuildEnvironmentText(string linkVersion)
    {
        // A Mono.Runtime type exists only under Mono, and its presence selects the runtime label.
        var mono = Type.GetType("Mono.Runtime") is not null;
        var lines = new List<string>
        {
            $"{AppInfo.Product} {AppInfo.VersionWithCommit}",
            $"ビルド: {AppInfo.BuildTime}",
            $"JV-Link: {(linkVersion == "" ? "不明" : linkVersion)}",
            $"OS: {Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "64" : "32")}bit)",
            $"ランタイム: {(mono ? "Mono " : ".NET Framework ")}{Environment.Version}",
        };
        return string.Join("\r\n", lines);
    }
}

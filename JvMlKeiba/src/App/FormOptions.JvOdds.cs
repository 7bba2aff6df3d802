/*
 * Adds a settings page for the path of an external odds viewer executable, which the entries
 * screen can open a race in. The text box starts from the config value and can be filled with the
 * browse button; the link opens the viewer's home page through AppInfo. During OK, ApplyJvoOptions
 * accepts either an empty path, which turns the feature off, or the path of an existing file, and
 * only then stores it in the config.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace JvMlKeiba.App;

/// <summary>Jv Odds Visualizer のオプション（オッズ画面から開くための実行ファイルの場所）。</summary>
public partial class FormOptions
{
    /// <summary>「Jv Odds Visualizer」ページ。</summary>
    public const string PageJvo = "Jv Odds Visualizer";

    private TextBox _jvoPath = null!;

    private void AddJvoOptions()
    {
        _jvoPath = new TextBox { Text = _config.JvOddsVisualizerPath, Width = LogicalToDeviceUnits(360) };
        var browse = new Button { Text = "参照...", AutoSize = true };
        browse.Click += (_, _) => BrowseJvo();

        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        row.Controls.Add(new Label
        {
            Text = "JvOddsVisualizer.exe",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 7, 3, 3),
        });      
        row.Controls.Add(_jvoPath);
        row.Controls.Add(browse);

        var content = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
        };
        content.Controls.Add(row);
        content.Controls.Add(new Label
        {
            AutoSize = true,
            MaximumSize = new Size(LogicalToDeviceUnits(600), 0),
            ForeColor = SystemColors.GrayText,
            Text = "指定すると、出馬表の「オッズ」の▼から、そのレースを Jv Odds Visualizer で開けます。Jv Odds Visualizer はオッズを取得してから開きます（起動していなければ起動します）。空にすると使用しません。",
        });
        var jvoSiteLine = new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 4, 0, 0),
        };
        jvoSiteLine.Controls.Add(new Label
        {
            Text = "Jv Odds Visualizer のホームページ:",
            AutoSize = true,
            Margin = new Padding(3, 3, 0, 3),
            ForeColor = SystemColors.GrayText,
        });
        var jvoSiteLink = new LinkLabel
        {
            Text = "https://odds-viewer.example/jv-odds-visualizer/index.html",
            AutoSize = true,
            Margin = new Padding(0, 3, 3, 3),
        };
        // The click is handed to AppInfo, which opens the page and reports any failure against
        // this form.
        jvoSiteLink.LinkClicked += (_, _) => AppInfo.OpenOddsVisualizer(this);
        jvoSiteLine.Controls.Add(jvoSiteLink);
        content.Controls.Add(jvoSiteLine);
        AddPage(PageJvo, content);
    }

    private void BrowseJvo()
    {
        using var dialog = new OpenFileDialog
        {
            Title = "JvOddsVisualizer.exe を選択してください",
            Filter = "JvOddsVisualizer.exe|JvOddsVisualizer.exe|実行ファイル (*.exe)|*.exe",
        };
        // The dialog opens in the folder of the current path only when that folder exists.
        // Cancelling keeps the text.
        var current = _jvoPath.Text.Trim();
        if (current != "" && Directory.Exists(Path.GetDirectoryName(current)))
        {
            dialog.InitialDirectory = Path.GetDirectoryName(current);
        }
        if (dialog.ShowDialog(this) == DialogResult.OK) _jvoPath.Text = dialog.FileName;
    }

    /// <summary>
    /// Called from ButtonOk_Click before ApplyIpatOptions. The trimmed path is stored only if it is
    /// empty or names an existing file; otherwise a warning is shown and false keeps the dialog
    /// open.
    /// </summary>
    private bool ApplyJvoOptions()
    {
        var path = _jvoPath.Text.Trim();
        if (path != "" && !File.Exists(path))
        {
            MessageBox.Show(this, "JvOddsVisualizer.exe が見つかりません。場所を指定するか、空にしてください", Text,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
        _config.JvOddsVisualizerPath = path;
        return true;
    }
}

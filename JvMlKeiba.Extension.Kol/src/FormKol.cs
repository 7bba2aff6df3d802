/*
 * Builds a window where the user picks comment files. Each file is read through KolArchive and
 * passed to one shared KolImporter, and each result is written as one summary line in a read-only
 * log. The tool bar, icons, sizing and change notification come from the host interface. The
 * dry-run check box decides whether the importer saves or only counts.
 */
using System.Windows.Forms;

namespace JvMlKeiba.Extension.Kol;

/// <summary>
/// 競馬道のコメントの取り込みの画面。
/// </summary>
/// <remarks>
/// 本体の画面をそのまま参照せず、<see cref="JvMlKeiba.Plugin.IPluginHost"/>
/// だけを通して見た目と作業を作ります。
/// </remarks>
public sealed class FormKol : Form {
    private readonly JvMlKeiba.Plugin.IPluginHost _host;
    private readonly CheckBox _dryRun = new() { Text = "保存しない（確認のみ）", AutoSize = true };
    private readonly TextBox _log = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, WordWrap = false };

    /// <summary>
    /// 競馬道のコメントの取り込みの画面を作ります。
    /// </summary>
    /// <param name="host">確認・タイトル同期・通知・色などを担う画面の窓口。</param>
    public FormKol(JvMlKeiba.Plugin.IPluginHost host) {
        _host = host;
        Text = "競馬道のコメントの取り込み";
        Font = new Font("Yu Gothic UI", 9F);

        // The host builds the tool bar, and its image scaling width sizes the run icon so the icon
        // matches the bar.
        var toolStrip = _host.CreateToolBar(this);
        var iconSize = toolStrip.ImageScalingSize.Width;
        var importButton = new ToolStripButton("取り込み", _host.Icon("Run", iconSize)) {
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
            ToolTipText = "競馬道の騎手厩舎コメント（kol_com1.kd3 を固めた lzh・zip）を選択して取り込みます",
        };
        importButton.Click += (_, _) => ChooseAndImport();
        toolStrip.Items.AddRange(new ToolStripItem[] {
            importButton,
            new ToolStripSeparator(),
            new ToolStripControlHost(_dryRun),
        });

        // The log is added before the tool bar because Windows Forms docks controls in reverse
        // z-order, so the fill-docked log gets the space left by the other docked control.
        Controls.Add(_log);
        Controls.Add(toolStrip);

        Log("出馬表のファイルのコメントはその馬の前走に、成績のファイルのコメントはそのレースに保存します（既に値のある欄は飛ばします）");
    }

    /// <inheritdoc />
    protected override void OnLoad(EventArgs e) {
        base.OnLoad(e);
        _host.FitChild(this, 1100, 600);
    }

    private void Log(string line) => _log.AppendText($"{DateTime.Now:HH:mm:ss} {line}{Environment.NewLine}");

    private void ChooseAndImport() {
        using var dialog = new OpenFileDialog {
            Title = "競馬道のコメントのファイル",
            Filter = "競馬道のコメント (*.lzh;*.zip;*.kd3)|*.lzh;*.lha;*.zip;*.kd3|すべてのファイル (*.*)|*.*",
            Multiselect = true,
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        // The check box is read once, so toggling it during a run does not change how the
        // remaining files are handled.
        var dryRun = _dryRun.Checked;
        var saved = 0;
        var importer = new KolImporter(_host);
        UseWaitCursor = true;
        try {
            foreach (var path in dialog.FileNames) {
                try {
                    var records = KolArchive.Read(path);
                    var result = importer.Import(records, dryRun);
                    saved += result.SavedRows;
                    Log($"{Path.GetFileName(path)}: {result.Summary()}{(dryRun ? "（保存しない）" : "")}");
                } catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) {
                    // Only invalid data, I/O and access errors are logged per file so the loop can
                    // go on to the next file; any other exception leaves the loop, and the finally
                    // block still resets the wait cursor.
                    Log($"{Path.GetFileName(path)}: 読み込めません（{ex.Message}）");
                }
            }
        } finally {
            UseWaitCursor = false;
        }

        // Row counts are summed over all files; in a dry run they count rows that would have been
        // saved, so nothing is announced.
        if (!dryRun && saved > 0) {
            _host.NotifyDataChanged();
            _host.SetStatus($"競馬道のコメントを {saved} 行取り込みました");
        }
    }
}

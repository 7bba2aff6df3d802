/*
 * Shows a dialog that lists the accumulated record kinds in data-spec order, with a start date.
 * The caller reads `SelectedKinds` and `FromDate` after OK. Which items start checked depends on
 * the mode and on which specs already have a last timestamp. OK is enabled only while at least one
 * item is checked, and it is kept up to date after every check change.
 */
using JvMlKeiba.Jv;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>
/// セットアップ（再取得）の画面。取得するレコード種別と、いつからのデータを取得するかを選ぶ。
/// 選んだものは <see cref="JvImporter.Setup"/>・<see cref="JvImporter.Refetch"/> に渡す。
/// </summary>
public sealed class FormSetup : Form
{
    private readonly List<RecordKind> _kinds;
    private readonly CheckedListBox _list = new() { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
    private readonly DateTimePicker _from = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy/MM/dd", Width = 130 };
    private readonly Button _ok = new() { Text = "開始", DialogResult = DialogResult.OK, Size = new Size(92, 30) };

    /// <param name="state">取り込みの記録（取得済みのデータ種別を示すのに使う）。</param>
    /// <param name="version">JV-Link のバージョン。JV-Link を使えないときは null。</param>
    /// <param name="refetchMode">取得済みの種別を取り直す（再取得）なら true。</param>
    public FormSetup(DataState state, string? version, bool refetchMode = false)
    {
        Text = refetchMode ? "再取得" : "セットアップ";
        // データ種別の順に並べる（同じデータ種別で届く種別はまとめて取得される）
        _kinds = RecordKinds.DataSpecs
            .SelectMany(spec => RecordKinds.Accumulated.Where(k => k.DataSpec == spec))
            .ToList();
        // A spec counts as fetched when its last timestamp is non-empty, and such items get the
        // "取得済み" suffix.
        bool anySetUp = _kinds.Any(k => state.LastTimestamp(k.DataSpec) != "");
        foreach (var kind in _kinds)
        {
            bool setUp = state.LastTimestamp(kind.DataSpec) != "";
            // In setup mode, every item starts checked if no spec has been fetched yet; otherwise
            // only the unfetched ones are checked. In refetch mode nothing starts checked.
            _list.Items.Add($"{RecordKinds.SpecName(kind.DataSpec)}: {kind.Label}" + (setUp ? "（取得済み）" : ""),
                // セットアップは未取得の種別（何も無ければ全部）を、再取得は何も選ばずに始める
                !refetchMode && (!anySetUp || !setUp));
        }
        // ItemCheck fires before the check state changes, so UpdateOk is deferred with BeginInvoke
        // to read CheckedIndices after the change.
        _list.ItemCheck += (s, e) => BeginInvoke(new Action(UpdateOk));

        var note = new Label
        {
            AutoSize = true, MaximumSize = new Size(460, 0), Margin = new Padding(0, 0, 0, 8),
            Text = (refetchMode
                    ? "選んだ種別を、開始日から取得し直します（取得済みのレコードは上書きします）。"
                    : "JRA-VAN から、選んだ種別を開始日から今日まで取得します。取得のあと、レースの日付に合わせて計算を一通り行います。")
                + "特別登録は開始日によらず直近 2 週間分を取得します。",
        };
        var link = new Label
        {
            AutoSize = true, Margin = new Padding(0, 0, 0, 8),
            Text = version == null ? "JV-Link が見つかりません（JV-Link をインストールしてください）" : "JV-Link " + JvLinkClient.FormatVersion(version),
            ForeColor = version == null ? Color.Firebrick : SystemColors.GrayText,
        };
        _from.MinDate = new DateTime(1986, 1, 1);
        _from.MaxDate = DateTime.Today;
        // The default start date is January 1 of the year six years before the current year, kept
        // within the range from MinDate up to today.
        _from.Value = new DateTime(DateTime.Today.Year - 6, 1, 1);

        var all = new Button { Text = "すべて選択", AutoSize = true };
        all.Click += (s, e) => CheckAll(true);
        var none = new Button { Text = "すべて解除", AutoSize = true };
        none.Click += (s, e) => CheckAll(false);
        var picks = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 8) };
        picks.Controls.AddRange([all, none]);

        var dateRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8) };
        dateRow.Controls.Add(new Label { Text = "開始日", AutoSize = true, Margin = new Padding(0, 6, 8, 0) });
        dateRow.Controls.Add(_from);

        var cancel = new Button { Text = "キャンセル", DialogResult = DialogResult.Cancel, Size = new Size(92, 30) };
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0) };
        buttons.Controls.AddRange([cancel, _ok]);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(14, 12, 14, 12) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        foreach (Control c in new Control[] { note, link, _list, picks, dateRow, buttons })
        {
            // The list row takes the remaining height, and every other row sizes to its content.
            layout.RowStyles.Add(c == _list ? new RowStyle(SizeType.Percent, 100F) : new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(c);
        }
        Controls.Add(layout);

        ClientSize = new Size(500, 520);
        MinimumSize = new Size(420, 400);
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AcceptButton = _ok;
        CancelButton = cancel;
        AppIcon.Apply(this);
        // This sets the OK state to match the initial checks, since no ItemCheck has fired yet.
        UpdateOk();
    }

    /// <summary>選んだレコード種別。</summary>
    public IReadOnlyList<RecordKind> SelectedKinds =>
        _list.CheckedIndices.Cast<int>().Select(i => _kinds[i]).ToList();

    /// <summary>取得の開始日。</summary>
    public DateTime FromDate => _from.Value.Date;

    private void CheckAll(bool check)
    {
        // Each SetItemChecked also raises ItemCheck and queues UpdateOk. The direct call
        // afterwards brings the button up to date straight away.
        for (int i = 0; i < _list.Items.Count; i++) _list.SetItemChecked(i, check);
        UpdateOk();
    }

    /// <summary>何も選んでいなければ開始できない。</summary>
    private void UpdateOk()
    {
        // This guards the call queued by BeginInvoke in case the dialog has been disposed by the
        // time it runs.
        if (!IsDisposed) _ok.Enabled = _list.CheckedIndices.Count > 0;
    }
}

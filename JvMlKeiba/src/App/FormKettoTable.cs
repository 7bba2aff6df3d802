/*
 * Shows a five-generation pedigree grid, either for a horse found by its horse code or for a
 * breeding horse found by its breeding number, with a profile line above a scrollable KettoView.
 * Reload builds the KettoTable from the Ketto service and fills the profile. It adds a note when
 * generation four onward has no names, then Repaint turns every node into a colored cell and
 * UpdateRaceNav syncs the race navigation. When opened with a Denma, previous/next buttons and a
 * combo box step through that race's horse list, swapping UmaCode and reloading in place.
 * Data-store and lineage-color events are subscribed in the constructor and removed in
 * OnFormClosed.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Dto;

namespace JvMlKeiba.App;

public sealed class FormKettoTable : Form
{
    private readonly FormMain _main;
    private readonly ToolStrip _nav;

    /// <summary>
    /// Settable only so NavigateTo can switch horses in place; in breeding-horse mode it holds null
    /// despite its type, because the constructor stores umaCode with the null-forgiving operator.
    /// </summary>
    public string UmaCode { get; private set; }

    /// <summary>血統表の主役が繁殖馬（マスタ検索からの起動）。</summary>
    public string? HanshokuNum { get; }

    /// <summary>繁殖馬の血統表を開く。</summary>
    public static FormKettoTable OfHanshoku(FormMain main, string hanshokuNum)
        => new(main, null, null, hanshokuNum);

    /// <summary>開いたレースの着順表で表示中のレース（前走など別レースの馬から開いた場合は null）。</summary>
    public RaceCode? RaceCode => _denma?.RaceCode;
    /// <summary>
    /// Null when the service finds nothing; Repaint then passes null cells to the view.
    /// </summary>
    private KettoTable? _table;
    private readonly FlowLayoutPanel _profile = UmaProfileLine.CreatePanel();
    private readonly Panel _scroll = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = SystemColors.Window };
    private readonly KettoView _view = new() { Location = new Point(0, 0) };
    private readonly Label _note = new() { AutoSize = true, ForeColor = SystemColors.GrayText,
                                           Margin = new Padding(0, 3, 10, 3) };

    /// <summary>前の馬へ・次の馬へ・ジャンプ一覧（開いたレースから開いた場合のみ表示する）</summary>
    private ToolStripButton? _prevUma, _nextUma;
    private ToolStripComboBox? _umaCombo;
    /// <summary>
    /// Null when the profile fill returned the horse code itself, meaning no display name was
    /// found.
    /// </summary>
    private string? _umaName;
    /// <summary>
    /// Set while UpdateRaceNav refills the combo so the SelectedIndexChanged it raises does not
    /// call NavigateTo.
    /// </summary>
    private bool _navUpdating;
    private readonly Denma? _denma;

    public FormKettoTable(FormMain main, string umaCode, Denma? denma = null)
        : this(main, umaCode, denma, null)
    {
    }

    /// <summary>
    /// A non-null hanshokuNum selects breeding-horse mode, which uses a plain, hidden tool bar
    /// instead of the horse tool bar.
    /// </summary>
    private FormKettoTable(FormMain main, string? umaCode, Denma? denma, string? hanshokuNum)
    {
        _main = main;
        UmaCode = umaCode!;
        HanshokuNum = hanshokuNum;
        _denma = denma;

        AppIcon.Apply(this);
        Text = "血統表";

        // Each column is wide enough for 20 full-width characters plus 8 pixels of padding.
        _view.ColumnWidth = TextRenderer.MeasureText(new string('あ', 20), Font).Width + 8;
        _view.RowHeight = Font.Height + 8;
        // Only cells whose node has a non-empty breeding number are clickable; the length check
        // covers indexes beyond the table or calls made before the first Reload.
        _view.IsLink = i => _table != null && i < _table.Nodes.Length && _table.Nodes[i].HanshokuNum != "";
        _view.NameClicked += OpenProgeny;

        _scroll.Controls.Add(_view);
        _nav = hanshokuNum != null
            ? ToolBars.Create(this)
            : UmaToolBar.Create(this, main, UmaPage.Ketto, () => UmaCode, () => _umaName);
        // The hidden tool bar still exists so _nav is never null, and OnLoad leaves its height out
        // of the window size.
        _nav.Visible = hanshokuNum == null;

        if (_denma != null)
            AddRaceNav();

        // The Fill-docked scroll panel is added first so it is laid out last and takes the space
        // the profile and tool bar leave.
        base.Controls.Add(_scroll);
        base.Controls.Add(_profile);
        base.Controls.Add(_nav);

        _main.Services.DataStore.Changed += OnDataChanged;
        _main.Services.Ketto.KeitoColorsChanged += Repaint;
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Reload runs before measuring so the view and profile already have their final sizes.
        Reload();
        // Frame widths, added so the requested outer size shows the whole grid plus a scroll bar.
        int insetX = Width - ClientSize.Width;
        int insetY = Height - ClientSize.Height;
        _main.FitChild(this,
            _view.Width + SystemInformation.VerticalScrollBarWidth + insetX + 4,
            (_nav.Visible ? _nav.Height : 0) + _profile.Height + _view.Height
                + SystemInformation.HorizontalScrollBarHeight + insetY);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _main.Services.DataStore.Changed -= OnDataChanged;
        _main.Services.Ketto.KeitoColorsChanged -= Repaint;
        base.OnFormClosed(e);
    }

    private void OnDataChanged()
    {
        // Other kinds of data-store change leave the table as it is.
        if (_main.Services.DataStore.LastChange.OtherChanged)
            Reload();
    }

    private void Reload()
    {
        string? name;
        if (HanshokuNum != null)
        {
            _table = _main.Services.Ketto.BuildKettoTableOfHanshoku(HanshokuNum, 5, withMareRecords: true);
            name = FillHanshokuProfile(_table?.Root);
        }
        else
        {
            _table = _main.Services.Ketto.BuildKettoTable(UmaCode, 5, withMareRecords: true);
            name = UmaProfileLine.Fill(_profile, _main, _table?.Uma, UmaCode);
        }
        _umaName = name != UmaCode ? name : null;
        if (_table != null)
        {
            // Checks every node from the first generation-4 slot onward; when all are nameless,
            // the deeper ancestors need the HN master data.
            bool level4Empty = _table.Nodes.Skip(KettoTable.FirstOf(4)).All(n => n.Name == "");
            if (level4Empty)
            {
                _note.Text = "4代目から先は、繁殖馬マスタ（HN）を取得すると表示します";
                _profile.Controls.Add(_note);
            }
        }
        Text = WindowTitle.Of("", name);
        Repaint();
        UpdateRaceNav();
    }

    /// <summary>
    /// 繁殖馬の血統表は、プロフィール行を繁殖馬の情報に置き換える。
    /// </summary>
    private string FillHanshokuProfile(Hanshoku? h)
    {
        _profile.SuspendLayout();
        _profile.Controls.Clear();
        // Falls back to the breeding number when there is no master record or its name is empty.
        string name = h?.Name is { Length: > 0 } n ? n : HanshokuNum!;
        InfoLabels.AddTitle(_profile, name);
        if (h != null)
        {
            if (h.NameEng != "")
                InfoLabels.AddText(_profile, h.NameEng, SystemColors.GrayText);
            if (h.BirthYear != "")
                InfoLabels.AddPair(_profile, "生年", h.BirthYear + "年");
            if (h.SanchiName != "")
                InfoLabels.AddPair(_profile, "産地", h.SanchiName);
        }
        else
        {
            InfoLabels.AddText(_profile, "繁殖馬マスタ（HN）にありません", SystemColors.GrayText);
        }
        InfoLabels.AddText(_profile, "繁殖登録番号 " + HanshokuNum, SystemColors.GrayText);
        _profile.ResumeLayout();
        return name;
    }

    // ---- 前の馬へ・次の馬へ ----

    /// <summary>
    /// ツールバーの末尾に、前の馬・同じレースの出走馬一覧・次の馬を足す。
    /// </summary>
    private void AddRaceNav()
    {
        int icon = _nav.ImageScalingSize.Height;
        _prevUma = new ToolStripButton("前の馬", ToolIcons.Prev(icon)) { ToolTipText = "同じレースの1つ前の馬番の馬" };
        _prevUma.Click += (_, _) => StepUma(-1);
        _umaCombo = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, ToolTipText = "同じレースの出走馬" };
        _umaCombo.ComboBox!.Width = LogicalToDeviceUnits(180);
        _umaCombo.SelectedIndexChanged += (_, _) =>
        {
            // Combo indexes match RaceUmaList indexes because UpdateRaceNav builds the items in
            // list order.
            if (!_navUpdating && _umaCombo.SelectedIndex >= 0)
                NavigateTo(_denma!.RaceUmaList[_umaCombo.SelectedIndex].UmaCode);
        };
        _nextUma = new ToolStripButton("次の馬", ToolIcons.Next(icon))
        {
            TextImageRelation = TextImageRelation.ImageBeforeText,
            ToolTipText = "同じレースの1つ後の馬番の馬",
        };
        _nextUma.Click += (_, _) => StepUma(1);

        _nav.Items.AddRange([new ToolStripSeparator(), _prevUma, _umaCombo, _nextUma]);
    }

    private void UpdateRaceNav()
    {
        if (_denma == null)
            return;
        var list = _denma.RaceUmaList;
        // i is -1 when the current horse is not in the race list; the combo then shows no
        // selection and both step buttons are disabled.
        int i = list.FindIndex(h => h.UmaCode == UmaCode);

        _navUpdating = true;
        _umaCombo!.Items.Clear();
        _umaCombo.Items.AddRange(list.Select(h => h.Umaban.ToS() + "番 " + h.UmaName).ToArray<object>());
        _umaCombo.SelectedIndex = i;
        _navUpdating = false;

        _prevUma!.Enabled = i > 0;
        // With 10 horses and i = 9, previous stays enabled and next is disabled.
        _nextUma!.Enabled = i >= 0 && i < list.Count - 1;
    }

    private void StepUma(int step)
    {
        var list = _denma!.RaceUmaList;
        // If the current horse is missing, FindIndex gives -1, so step +1 lands on index 0 and
        // step -1 gives -2, which the range check rejects.
        int target = list.FindIndex(h => h.UmaCode == UmaCode) + step;
        if (target >= 0 && target < list.Count)
            NavigateTo(list[target].UmaCode);
    }

    /// <summary>
    /// 同じレースの別の馬へ移る。
    /// </summary>
    private void NavigateTo(string umaCode)
    {
        // Choosing the horse already shown does nothing, so no reload or scroll reset happens.
        if (umaCode == UmaCode)
            return;
        UmaCode = umaCode;
        // プロフィール欄に足した注記は次の馬に持ち越さないので先に外す
        _profile.Controls.Remove(_note);
        Reload();
        // Scrolls back to the top-left so the new horse's pedigree starts from its root.
        _scroll.AutoScrollPosition = new Point(0, 0);
    }

    private void Repaint()
    {
        var colors = _main.Services.Ketto.GetKeitoColors();
        // The depth 5 matches the depth passed to both table builders in Reload.
        _view.SetCells(_table?.Nodes.Select(n => KeitoPaint.Cell(n, colors)).ToArray(), 5);
    }

    private void OpenProgeny(int i)
    {
        var node = _table!.Nodes[i];
        // A sire opens its breeding-horse window; a mare opens a horse search filtered by her
        // breeding number as MCode.
        if (node.IsSire)
            _main.ShowHanshoku(node.HanshokuNum, node.Name);
        else
            _main.ShowUmaSearch(new UmaSearchCondition { MCode = node.HanshokuNum });
    }
}

/// <summary>系統色を当てたマスにする。</summary>
internal static class KeitoPaint
{
    /// <summary>
    /// With withName false, Sub stays empty; otherwise sires show their lineage name and mares
    /// their record. Cells keep the view's default colors when the lineage has no assigned color,
    /// and text color is derived from the background.
    /// </summary>
    public static KettoCell Cell(KettoNode node, KeitoColors colors, bool withName = true)
    {
        var cell = new KettoCell
        {
            Name = node.Name,
            // 種牡馬は系統名、繁殖牝馬は繁殖記録
            Sub = withName
                ? node.IsSire
                    ? node.Keito?.DisplayName ?? ""
                    : node.MareRecord ?? ""
                : "",
        };
        if (colors.Of(node.Keito) is { } back)
        {
            cell.Back = back;
            cell.Text = KeitoColors.TextColorOn(back);
        }
        return cell;
    }
}

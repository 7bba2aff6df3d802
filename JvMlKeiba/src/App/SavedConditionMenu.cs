/*
 * Builds a drop-down toolstrip button for saved search conditions of one kind and rebuilds its
 * menu each time it opens. The caller supplies delegates that capture, apply, describe and show
 * the period of a condition. The caller also places the button. Conditions of every kind share
 * AppConfig.Instance.SavedSearchConditions, and this menu only reads and replaces the entries
 * whose Kind matches its own. LoadedName is held in memory only: it is set on load or save,
 * cleared after management when that name is gone, and decides whether the overwrite item appears.
 */
using System.Globalization;
using System.Windows.Forms;
using JvMlKeiba.Domain;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>
/// ツールストリップの「条件」ボタン（保存した条件・条件の管理）。
///
/// 条件の取り出し・反映・説明・期間の表示は、配線から渡された関数に任せる。
/// ボタンをどこに置くかも配線が決める。
///
/// 最後の呼び出し先（LoadedName）は、配線から指示できるように公開している。
/// 呼び出し先はメモリに持つだけ（ファイルに残さない）。
/// </summary>
internal sealed class SavedConditionMenu
{
    private readonly Form _owner;
    private readonly string _kind;
    private readonly Func<SavedSearchCondition?> _capture;
    private readonly Action<SavedSearchCondition> _load;
    private readonly Func<SavedSearchCondition, string> _describe;
    private readonly Func<SavedSearchCondition, string> _period;
    private readonly Action<string> _status;

    /// <summary>配線が置く「条件」ボタン。</summary>
    public ToolStripDropDownButton Button { get; }

    /// <summary>最後に呼び出した条件の名前（上書き保存の呼び出し先）。条件を組み立て直したら、配線が外す。</summary>
    public string LoadedName { get; set; } = "";

    public SavedConditionMenu(
        Form owner,
        ToolStrip strip,
        string kind,
        Func<SavedSearchCondition?> capture,
        Action<SavedSearchCondition> load,
        Func<SavedSearchCondition, string> describe,
        Func<SavedSearchCondition, string> period,
        Action<string> status)
    {
        _owner = owner;
        _kind = kind;
        _capture = capture;
        _load = load;
        _describe = describe;
        _period = period;
        _status = status;

        var bar = ToolBars.IconSize(strip);
        Button = new ToolStripDropDownButton("条件", ToolIcons.SavedConditions(bar))
        {
            ToolTipText = "検索の条件を保存します・保存した条件を読み込みます",
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText
        };
        // This placeholder is cleared by Rebuild, which runs on every DropDownOpening, so the
        // shown items reflect the config at the moment of opening.
        Button.DropDown.Items.Add(new ToolStripMenuItem("（なし）"));
        Button.DropDownOpening += (_, _) => Rebuild();
    }

    private static List<SavedSearchCondition> All
    {
        get
        {
            var config = AppConfig.Instance;
            // The list is created on first use and stored back into the config, so later additions
            // through it are written by AppConfig.Instance.Save.
            return config.SavedSearchConditions ??= new List<SavedSearchCondition>();
        }
    }

    /// <summary>
    /// ToList takes a snapshot, so replacing or adding entries in All afterwards does not change a
    /// list already returned.
    /// </summary>
    private List<SavedSearchCondition> Mine => SavedSearchCondition.OfKind(All, _kind).ToList();

    private void Rebuild()
    {
        var items = Button.DropDown.Items;
        items.Clear();

        var mine = Mine;

        items.Add(new ToolStripMenuItem("保存した条件") { Enabled = false });
        if (mine.Count == 0) items.Add(new ToolStripMenuItem("（ありません）") { Enabled = false });
        // Names double their ampersands so WinForms shows them literally instead of as mnemonics;
        // each click handler captures its own saved entry.
        foreach (var saved in mine)
        {
            // 名前の右に期間を出す。
            var item = new ToolStripMenuItem(saved.Name.Replace("&", "&&"))
            {
                ShortcutKeyDisplayString = _period(saved)
            };
            item.Click += (_, _) => Load(saved);
            items.Add(item);
        }

        items.Add(new ToolStripSeparator());
        // The overwrite item appears only if the remembered name still exists for this kind; after
        // name "A" is deleted, only save-as remains.
        if (LoadedName != "" && mine.Any(m => m.Name == LoadedName))
        {
            var replace = new ToolStripMenuItem($"上書き保存（{LoadedName.Replace("&", "&&")}）");
            replace.Click += (_, _) => Save(LoadedName);
            items.Add(replace);
        }

        var saveAs = new ToolStripMenuItem("名前を付けて保存...");
        saveAs.Click += (_, _) => SaveAs();
        items.Add(saveAs);

        // Management is disabled when this kind has no saved conditions.
        var manage = new ToolStripMenuItem("保存した条件の管理...") { Enabled = mine.Count > 0 };
        manage.Click += (_, _) => Manage();
        items.Add(manage);
    }

    private void Load(SavedSearchCondition saved)
    {
        LoadedName = saved.Name;
        _load(saved);
        _status($"条件「{saved.Name}」を読み込みました");
    }

    /// <summary>今の条件に名前を付けて保存します。</summary>
    private void SaveAs()
    {
        // Capturing first means the name prompt is not shown when there is nothing to save; Save
        // captures again itself.
        if (_capture() == null)
        {
            _status("保存する条件がありません（条件を入力してください）");
            return;
        }

        // The last loaded name is offered as the default, and a null result skips saving.
        var name = TextPrompt.Show(_owner, "名前を付けて保存", "名前（同じ名前があれば上書きします）", LoadedName);
        if (name != null) Save(name);
    }

    /// <summary>今の条件を名前で保存します（同じ名前があれば上書き）。</summary>
    private void Save(string name)
    {
        var condition = _capture();
        if (condition == null)
        {
            _status("保存する条件がありません（条件を入力してください）");
            return;
        }
        // The captured object is stamped with this menu's kind and the chosen name before it is
        // stored.
        condition.Kind = _kind;
        condition.Name = name;

        var all = All;
        // Matching needs both kind and exact name, so one name can exist once per kind; a match is
        // replaced in place and keeps its menu position.
        var sameIndex = all.FindIndex(s => s.Kind == _kind && s.Name == name);
        if (sameIndex >= 0) all[sameIndex] = condition;
        else all.Add(condition);

        // Every save writes the config at once.
        AppConfig.Instance.Save();

        LoadedName = name;
        _status($"条件「{name}」を保存しました");
    }

    /// <summary>保存した条件の管理を開きます。</summary>
    private void Manage()
    {
        // ShowDialog blocks until the dialog closes, so the name check below runs against the list
        // as it stands afterwards.
        using var form = new FormSavedConditions(_kind, _describe);
        form.ShowDialog(_owner);

        // 開いていた条件の名前が消えたときは、もう無い名前で上書きしないよう外す。
        if (!Mine.Any(m => m.Name == LoadedName)) LoadedName = "";
    }

    /// <summary>
    /// 期間の書き方。既知の期間ならそのまま、そうでなければ指定の範囲（例「2025/01/01〜2025/06/30」）。
    /// </summary>
    public static string PeriodText(string period, string from, string to)
    {
        // A known period name is returned unchanged.
        if (SearchPeriod.IsKnown(period)) return period;
        // Either end may be blank: when only the start parses, the result is "2025/01/01〜".
        if (from != "" || to != "") return D(from) + "〜" + D(to);

        string D(string d)
        {
            // 日付が壊れているときは、その端を空けて出す（例外で落とさない）。
            return Date8.TryParse(d, out var date) ? date.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture) : "";
        }
        // An unknown period with both ends empty gives an empty string.
        return "";
    }
}

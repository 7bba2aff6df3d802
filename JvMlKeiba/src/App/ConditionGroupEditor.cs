/*
 * Edits a ConditionGroup tree in place. A TreeView on the left mirrors the group, and the right
 * side shows either the group's kind and count inputs or a condition form with item, mode,
 * operator and value inputs above a description box. Selecting a node copies the model into the
 * inputs while _filling is set; input events then write back into the selected model object,
 * retitle only that node and raise Changed. SetGroup must be called before anything else works,
 * because it sets the root, picks the item list and builds the tree. Adding or removing a node
 * rebuilds the whole tree and reselects.
 */
using System.Drawing;
using System.Globalization;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Yosou;
using WinForms = System.Windows.Forms;

namespace JvMlKeiba.App;

/// <summary>条件グループを編集する部品(フォームの階層式エディタと、予測ロジック実行の絞り込みで共通に使う)。
/// 条件ウィザードと同じく 項目→見方→値 の順で1つの条件を編みあげる。
/// グループは「全て/どれか/n個」で、条件とグループを自由に入れ子にできる。単勝期待値は
/// その条件をどのレースでも自レースへ当てる(全競走馬なら各出走馬へも当てる)。
/// 左に木(2段。アイコンなし)、右にグループ本体か条件の入力欄を出す。下段にはその行は
/// 何を指すのか「説明」枠を常に出し、計算ならどんな計算・集計か、選択肢はここで説明する。
/// 項目の選択肢は「受付済みレース情報」と「全競走馬(予想資料)」で分ける。
/// 左の木の窓はドラッグで大きさを変えられ、その代わりにウィザードと同じ 見方の説明(フォームを縮めたときに
/// 欠けていた)を右の下に出す。前に開いていた式を編集では、予測ロジックのエディタが持ち主の本体パネルを
/// もってきて置きに行く(式ごとに正しい側の項目区分を指すように、編集ごとに部品を作り直す)。編集を認めない場面では
/// そのパネルを渡す前に必ず元へ戻し、編集画面が消えた後で手放さずに済むようにする。</summary>
public sealed class ConditionGroupEditor : WinForms.UserControl
{
    /// <summary>
    /// HideSelection is off so the chosen node stays highlighted while focus is in the right-hand
    /// inputs.
    /// </summary>
    readonly WinForms.TreeView _tree = new() { Dock = WinForms.DockStyle.Fill, HideSelection = false };
    /// <summary>
    /// Only one of this panel and _condPanel is visible at a time, depending on whether the
    /// selected node's Tag is a group or a condition.
    /// </summary>
    readonly WinForms.Panel _groupPanel = new() { Dock = WinForms.DockStyle.Fill, Visible = false };
    readonly WinForms.Panel _condPanel = new() { Dock = WinForms.DockStyle.Fill, Visible = false };

    readonly WinForms.ComboBox _kind = Combo(YosouLogicText.Kinds.Select(k => k.Text));
    /// <summary>
    /// NumericUpDown rejects values outside Minimum and Maximum, which is why ShowSelected clamps
    /// the group's AtLeast into 1–20 before assigning it.
    /// </summary>
    readonly WinForms.NumericUpDown _atLeast = new() { Minimum = 1, Maximum = 20, Width = 60 };

    /// <summary>
    /// Unlike the other combos this one is editable (DropDown), so its text can differ from any
    /// list entry; EditCondition and FilterItems both rely on that.
    /// </summary>
    readonly WinForms.ComboBox _item = new() { DropDownStyle = WinForms.ComboBoxStyle.DropDown, Width = 360, MaxDropDownItems = 20 };
    readonly WinForms.ComboBox _mode = Combo(YosouLogicText.Modes.Select(m => m.Text));
    readonly WinForms.ComboBox _op = Combo(YosouLogicText.Ops.Select(o => o.Text));
    /// <summary>表示している比較方法の一覧(区分の選択肢に合わせて変わる)。</summary>
    IReadOnlyList<(CompareOp Op, string Text)> _opList = YosouLogicText.Ops;
    /// <summary>
    /// Used only when the item has no choices; EditCondition parses it with Parse, so unreadable
    /// text becomes 0.
    /// </summary>
    readonly WinForms.TextBox _value = new() { Width = 80 };
    readonly WinForms.TextBox _value2 = new() { Width = 80 };
    /// <summary>
    /// Free-form list for the In operator; EditCondition splits it on ',', '、' and space.
    /// </summary>
    readonly WinForms.TextBox _values = new() { Width = 200 };
    const string ValuesText = "どれか（, で区切る）";
    /// <summary>選択肢つきの項目(馬場状態・性別・人気・セリ回か)を 月火水木金土日 のような名前で選ばせるのに出すもの。
    /// 値は下の値欄でそのまま指定する。</summary>
    readonly WinForms.ComboBox _valueChoice = Combo(Array.Empty<string>());
    /// <summary>「どれか」(IN)で選択肢つきの項目を選ぶところ。値欄へ数字を並べ直し、リストを選ぶと並び方まで変わるので、
    /// 選択肢の番号をカンマで続けて書かせるのは分かりにくい。チェックしたものを並び順に 値へ入れる。</summary>
    readonly WinForms.CheckedListBox _valueChecks = new() { CheckOnClick = true, Width = 200, IntegralHeight = true };
    /// <summary>いまの比較方法が該当するかを判定する値の選択肢(画面の選択肢と 単勝の指標の範囲)。
    /// ウィザードの「値の入力欄」と同じ扱いにする。選択肢を作り直して元に戻すのを避けるため、
    /// 分からないままにしておく(null)。</summary>
    ValueChoices? _choices;
    readonly WinForms.Label _modeLabel = Label("見方");
    readonly WinForms.Label _valueLabel = Label("値");
    readonly WinForms.Label _value2Label = Label("〜");
    readonly WinForms.Label _valuesLabel = Label(ValuesText);
    readonly WinForms.Label _descriptionTitle = new()
    {
        AutoSize = true,
        Dock = WinForms.DockStyle.Top,
        UseMnemonic = false,
        Padding = new WinForms.Padding(0, 0, 0, 4),
    };
    readonly WinForms.Label _descriptionKey = new()
    {
        AutoSize = true,
        Dock = WinForms.DockStyle.Top,
        UseMnemonic = false,
        ForeColor = SystemColors.GrayText,
        Padding = new WinForms.Padding(0, 0, 0, 6),
    };
    readonly WinForms.Label _description = new() { AutoSize = false, Dock = WinForms.DockStyle.Fill, UseMnemonic = false };
    readonly WinForms.Panel _right = new() { Dock = WinForms.DockStyle.Fill };
    readonly WinForms.SplitContainer _split = new() { Dock = WinForms.DockStyle.Fill, Orientation = WinForms.Orientation.Vertical };
    /// <summary>
    /// True when the current key has a real description, so DescriptionForTest can tell it apart
    /// from the placeholder text.
    /// </summary>
    bool _hasDescription;
    /// <summary>予測ロジック実行の絞り込みでは、選べる項目は その 項目区分ひとつだけ(レース情報なら全競走馬へ
    /// 広げず、その出走馬のときはレース情報へ切り替えさせない 一頭専用にする)。直前のレースデータおよび単勝の
    /// 計算は自レースの自馬を指すので出さない。スプレッド条件式はレース情報だけを取るので、単勝期待値の区分なら
    /// 出さない(null なら区分を問わず出す)。いずれもウィザードと同じ。</summary>
    LogicItemKind? _itemsKind;
    /// <summary>
    /// Full item list for the current kind. ShowSelected maps a condition's key to an index here,
    /// so the combo must be showing this whole list at that moment.
    /// </summary>
    List<LogicItem> _items = new();
    /// <summary>いま項目の入力欄に並んでいる分。入力文字で絞り込む(ウィザードと同じ)。
    /// 絞り込むと先頭の項目が選ばれた形の文字が入るので、無くなっても戻せるよう もとの一覧も持つ。</summary>
    List<LogicItem> _shown = new();
    /// <summary>ルート以外のグループ(入れ子の行)ともつ形。編集のたびに木を作り直さず、行の文字だけ作り直す
    /// (それ以外だと並びが変わらないのに再作成し、見出しが上へ飛ぶことがあった)。</summary>
    ConditionGroup? _root;
    /// <summary>
    /// Set while code fills controls itself, so that TextChanged, SelectedIndexChanged and
    /// ItemCheck handlers do not write half-filled values back into the model.
    /// </summary>
    bool _filling;
    /// <summary>この式は受付済みレース情報を取る(単勝期待値)。グループが自分の式を選んだときだけ見出しを出す。
    /// ウィザードの単勝とおなじで、値はその式の各頭をそのまま指すことが約束(単勝期待値はひとつの式の中の頭を比べない)。</summary>
    bool _raceOnly;
    public event Action? Changed;

    /// <summary>
    /// Builds the layout and wires every input event to EditGroup or EditCondition; nothing is
    /// shown until SetGroup supplies a root.
    /// </summary>
    public ConditionGroupEditor()
    {
        // グループ/条件の追加と削除は、右の見出しではなく、左の木の上に並べたボタンにする。
        // 以前は右隅に寄せており、見出し(開閉ボタン+項目名)の幅を取り、長い名前で上の項目欄を押し出していた。
        var addCond = new WinForms.Button { Text = "条件を追加", AutoSize = true };
        var addGroup = new WinForms.Button { Text = "グループを追加", AutoSize = true };
        var del = new WinForms.Button { Text = "削除", AutoSize = true };
        // A new condition starts on the first item of the current kind, or an empty key when the
        // kind has no items.
        addCond.Click += (_, _) => AddNode(new LogicCondition { Item = _items.FirstOrDefault()?.Key ?? "" });
        addGroup.Click += (_, _) => AddNode(new ConditionGroup());
        del.Click += (_, _) => RemoveNode();
        var treeButtons = new WinForms.FlowLayoutPanel
        {
            Dock = WinForms.DockStyle.Top,
            AutoSize = true,
        };
        // treeButtons is added after _tree so, in WinForms dock order, the Top-docked bar is laid
        // out first and the Fill tree takes the remaining space below it.
        treeButtons.Controls.AddRange([addCond, addGroup, del]);

        var groupRow = Flow();
        groupRow.Controls.AddRange([Label("満たし方"), _kind, Label("n"), _atLeast]);
        _groupPanel.Controls.Add(groupRow);

        // 行の見出しと値欄を2列に並べそろえる(見方は出ないこともあるので表示を揃える)。
        var condTable = new WinForms.TableLayoutPanel
        {
            Dock = WinForms.DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Padding = new WinForms.Padding(4),
        };
        // Row counter shared with the local Row helper; each call places a label in column 0 and a
        // non-wrapping flow of inputs in column 1, then moves to the next row.
        int row = 0;
        void Row(WinForms.Control label, params WinForms.Control[] c)
        {
            condTable.Controls.Add(label, 0, row);
            var p = new WinForms.FlowLayoutPanel { AutoSize = true, Margin = WinForms.Padding.Empty, WrapContents = false };
            p.Controls.AddRange(c);
            condTable.Controls.Add(p, 1, row);
            row++;
        }
        Row(Label("項目"), _item);
        Row(_modeLabel, _mode);
        Row(Label("比較方法"), _op);
        // _value and _valueChoice share one row; ShowValueBoxes shows only one of them, depending
        // on whether the item has choices.
        Row(_valueLabel, _value, _value2Label, _value2, _valueChoice);
        Row(_valuesLabel, _values, _valueChecks);

        // 項目・見方・比較方法の選択で変わる意味を、この枠に出す(ウィザードの見方の説明と同じ区分)
        _descriptionTitle.Font = FontCache.Of(Font, FontStyle.Bold);
        var descriptionBox = new WinForms.Panel
        {
            Dock = WinForms.DockStyle.Fill,
            BorderStyle = WinForms.BorderStyle.FixedSingle,
            BackColor = SystemColors.Window,
            Padding = new WinForms.Padding(8),
            Margin = new WinForms.Padding(0, 6, 0, 0),
        };
        // Added Fill first, then the Top-docked key and title, so the title ends up on top, the
        // key beneath it, and the description fills the rest.
        descriptionBox.Controls.Add(_description);
        descriptionBox.Controls.Add(_descriptionKey);
        descriptionBox.Controls.Add(_descriptionTitle);
        var descriptionPanel = new WinForms.Panel { Dock = WinForms.DockStyle.Fill, Padding = new WinForms.Padding(4, 8, 4, 4) };
        descriptionPanel.Controls.Add(descriptionBox);
        // Same docking order: descriptionPanel fills whatever the Top-docked condTable leaves.
        _condPanel.Controls.Add(descriptionPanel);
        _condPanel.Controls.Add(condTable);

        _right.Controls.Add(_condPanel);
        _right.Controls.Add(_groupPanel);
        _right.Resize += (_, _) =>
        {
            // 項目の欄を右の幅に合わせる(左の木へ食い込まないように)
            var widths = condTable.GetColumnWidths();
            var labelWidth = widths is { Length: > 0 } ? widths[0] : 80;
            // For example, a 500 px wide right side with an 80 px label column gives 396, clamped
            // to 360; 250 px gives 146, raised to the 160 minimum.
            _item.Width = Math.Clamp(_right.ClientSize.Width - labelWidth - 24, 160, 360);
        };

        _split.Panel1.Controls.Add(_tree);
        _split.Panel1.Controls.Add(treeButtons);
        _split.Panel2.Controls.Add(_right);
        Controls.Add(_split);
        // 木の窓をドラッグして広げる(手順書の木の使い方。開いた後に Panel2 の幅が追いついたのち
        // 木を広げる — 追いつく前に置くと右の幅が負になる)
        Load += (_, _) => { if (!_split.Panel2Collapsed) _split.SplitterDistance = Math.Max(100, Width / 2); };

        // Starts the description box on its placeholder text.
        ShowDescription("");
        _tree.AfterSelect += (_, _) => ShowSelected();
        _kind.SelectedIndexChanged += (_, _) => EditGroup();
        _atLeast.ValueChanged += (_, _) => EditGroup();
        foreach (var box in new WinForms.Control[] { _item, _mode, _op, _value, _value2, _values })
            box.TextChanged += (_, _) => EditCondition();
        // TextUpdate fires only for user typing, so filling the text from code does not trigger
        // filtering.
        _item.TextUpdate += (_, _) => FilterItems();
        _item.Leave += (_, _) => ShowAllItems(); // 絞り込み中に抜けたら一覧を戻す
        // 見方も比較方法も、入れ替わるたびに項目を選び直させない(区分で選べる先が変わる)
        _mode.SelectedIndexChanged += (_, _) => EditCondition();
        _op.SelectedIndexChanged += (_, _) => EditCondition();
        _valueChoice.SelectedIndexChanged += (_, _) => EditCondition();
        // 「どれか」を選び直したら、区切りの欄へ数字を並べ直す(閉じた後にリストを触ると 選び方で上書きされる)
        _valueChecks.ItemCheck += (_, _) =>
        {
            // ItemCheck fires before the check state changes, so EditCondition is deferred with
            // BeginInvoke to read the new state; it is skipped while filling or before a handle
            // exists.
            if (!_filling && IsHandleCreated) BeginInvoke(EditCondition);
        };
    }

    /// <summary>この部品を親の表示から元へ戻す。編集画面が見えている間だけ、予測ロジック実行が持ち主のラベル
    /// 群の段にまとめて置く。Parent を変えるのは、その段に置かれる前に生まれた親のパネルでは値を書けない
    /// ため。渡した後は、編集を認めない場面になる前に必ずこちらには置きに来ないので、編集画面が消えた後で
    /// 右の本体が生き残っていることはない。</summary>
    public WinForms.Control DetachProperties()
    {
        // Moves the right-hand inputs out to the caller and collapses the now-empty Panel2,
        // leaving only the tree and its buttons here.
        _split.Panel2.Controls.Remove(_right);
        _split.Panel2Collapsed = true;
        return _right;
    }

    /// <summary>
    /// A kind equal to default(LogicItemKind) counts as not race-only; any other kind hides the
    /// mode row and later makes ShowValueControls keep it hidden.
    /// </summary>
    public void SetGroup(ConditionGroup root, LogicItemKind kind)
    {
        _root = root;
        var raceOnly = kind != default(LogicItemKind);
        _raceOnly = raceOnly;
        // _itemsKind starts null, so the first call always builds the list; later calls rebuild
        // only when the kind changes.
        if (_itemsKind != kind)
        {
            _itemsKind = kind;
            _items = YosouLogicItems.All.Where(i => i.Kind == kind).ToList();
            SetShown(_items);
        }
        _mode.Visible = _modeLabel.Visible = !raceOnly; // 一頭専用では見方を選ばせない(項目と同じ扱い)
        // Passing null makes Rebuild select the root node.
        Rebuild(null);
    }

    /// <summary>
    /// Filtering and exact text lookup both use this label-plus-[key] form, so typing part of a key
    /// also matches.
    /// </summary>
    static string ItemText(LogicItem i) => $"{i.Label}　[{i.Key}]";

    /// <summary>いま出しているのはどの一覧か(絞り込んだ分)。</summary>
    void SetShown(List<LogicItem> items)
    {
        _shown = items;
        _item.BeginUpdate();
        _item.Items.Clear();
        _item.Items.AddRange(items.Select(ItemText).ToArray());
        _item.EndUpdate();
    }

    /// <summary>入力欄の文字で絞り込む。</summary>
    void FilterItems()
    {
        // Rebuilding the combo items replaces its text, so the typed text and caret are saved here
        // and restored after SetShown.
        var text = _item.Text;
        // 一覧を作り直すと入力欄の文字が選んでいた項目に置き換わるので、
        // 文字と入力位置のとおりに戻して読む(一覧から選んだときなどは足さない)。
        var caret = _item.SelectionStart;
        // Always filters the full _items, not the previous result, so deleting characters widens
        // the list again.
        var filtered = Filter(_items, text);
        _filling = true;
        try
        {
            if (_item.DroppedDown) _item.DroppedDown = false; // 開いたままでは一覧を作り直せない
            SetShown(filtered);
            if (filtered.Count > 0) _item.DroppedDown = true;
            _item.Text = text;
            _item.SelectionStart = caret;
            _item.SelectionLength = 0;
            // 一覧を開けた矢印がそのまま居座らないように
            WinForms.Cursor.Current = WinForms.Cursors.Default;
        }
        finally { _filling = false; }
        // Called once after _filling is cleared, so the model sees only the restored text and not
        // the intermediate states.
        EditCondition();
    }

    /// <summary>文章で絞る。空白で区切った単語を全部含んでいれば残す(順は問わない)。</summary>
    internal static List<LogicItem> Filter(List<LogicItem> items, string text)
    {
        // An empty separator array splits on whitespace. For example, "a b" keeps only items whose
        // text contains both "a" and "b", in any order and ignoring case; blank text returns the
        // list unchanged.
        var words = (text ?? "").Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
        return words.Length == 0
            ? items
            : items.Where(i => words.All(w => ItemText(i).Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    /// <summary>絞り込み中に文字を消して抜けたら一覧を戻す。</summary>
    void ShowAllItems()
    {
        // Equal counts are taken to mean the full list is already shown.
        if (_shown.Count == _items.Count) return;
        var text = _item.Text;
        // The combo index points into the filtered list, so the item is looked up there and then
        // re-found by position in the full list.
        var selected = _item.SelectedIndex >= 0 ? _shown[_item.SelectedIndex] : null;
        _filling = true;
        try
        {
            SetShown(_items);
            if (selected != null)
                _item.SelectedIndex = _items.IndexOf(selected);
            else
                _item.Text = text;
        }
        finally { _filling = false; }
    }

    /// <summary>
    /// Recreates every node from _root, then selects the node whose Tag is the same object as
    /// select, or the root when select is null.
    /// </summary>
    void Rebuild(object? select)
    {
        _tree.BeginUpdate();
        _tree.Nodes.Clear();
        if (_root != null) _tree.Nodes.Add(NodeOf(_root));
        _tree.ExpandAll();
        _tree.EndUpdate();
        _tree.SelectedNode = Find(_tree.Nodes, select ?? _root);
        // Called directly as well, so the right side is refreshed even when no node matches and no
        // AfterSelect event fires.
        ShowSelected();
    }

    static WinForms.TreeNode? Find(WinForms.TreeNodeCollection nodes, object? tag)
    {
        foreach (WinForms.TreeNode n in nodes)
        {
            // Matches by object reference, since == on object operands compares references.
            if (n.Tag == tag) return n;
            if (Find(n.Nodes, tag) is { } f) return f;
        }
        return null;
    }

    /// <summary>見出しは式本体(項目・値・それから見方は変わらない)。選んだときだけ説明・比較方法を入れ替える。</summary>
    static WinForms.TreeNode NodeOf(ConditionGroup g)
    {
        // Each node's Tag holds the model object itself; conditions are listed before subgroups,
        // whatever order they were added in.
        var node = new WinForms.TreeNode(YosouLogicText.DescribeKind(g)) { Tag = g };
        foreach (var c in g.Conditions)
            node.Nodes.Add(new WinForms.TreeNode(YosouLogicText.Describe(c)) { Tag = c });
        foreach (var c in g.Groups)
            node.Nodes.Add(NodeOf(c));
        return node;
    }

    void AddNode(object item)
    {
        if (_root == null) return;
        // 選択中が条件なら、その親グループに、グループなら、その中に足す
        var selected = _tree.SelectedNode;
        // A selected group receives the new node, a selected condition passes it to its parent
        // group, and no selection falls back to the root.
        var parent = selected?.Tag as ConditionGroup
                     ?? (selected?.Parent?.Tag as ConditionGroup ?? _root);
        if (item is LogicCondition c) parent.Conditions.Add(c); else parent.Groups.Add((ConditionGroup)item);
        // Rebuild selects the new object, so its inputs appear immediately for editing.
        Rebuild(item);
        Changed?.Invoke();
    }

    void RemoveNode()
    {
        var selected = _tree.SelectedNode;
        // Only the root node has no parent, so the pattern fails there and nothing is removed.
        if (selected?.Parent?.Tag is not ConditionGroup parent) return; // ルートは消さない
        if (selected.Tag is LogicCondition c) parent.Conditions.Remove(c);
        else parent.Groups.Remove((ConditionGroup)selected.Tag);
        // Selects the former parent so the tree keeps a valid selection after the removal.
        Rebuild(parent);
        Changed?.Invoke();
    }

    void ShowSelected()
    {
        _filling = true;
        try
        {
            var tag = _tree.SelectedNode?.Tag;
            _groupPanel.Visible = tag is ConditionGroup;
            _condPanel.Visible = tag is LogicCondition;
            if (tag is ConditionGroup g)
            {
                _kind.SelectedIndex = YosouLogicText.Kinds.Select(k => k.Kind).ToList().IndexOf(g.Kind);
                // Only the displayed value is clamped; for example, an AtLeast of 0 shows as 1,
                // and the model keeps 0 until EditGroup writes the control back.
                _atLeast.Value = Math.Clamp(g.AtLeast, 1, 20);
                _atLeast.Enabled = g.Kind == GroupKind.AtLeast;
            }
            else if (tag is LogicCondition c)
            {
                // The combo may still hold a filtered list, which would make idx below point at
                // the wrong entry.
                if (_shown.Count != _items.Count) SetShown(_items); // 前の式で絞っていた分を戻す
                var idx = _items.FindIndex(x => x.Key == c.Item);
                _item.SelectedIndex = idx;
                // A key that is not in the current list still shows as raw text, and the combo
                // index stays -1.
                if (idx < 0) _item.Text = c.Item;
                _mode.SelectedIndex = YosouLogicText.Modes.Select(m => m.Mode).ToList().IndexOf(c.Mode);
                _value.Text = N(c.Value);
                _value2.Text = N(c.Value2);
                _values.Text = string.Join(",", c.Values.Select(N));
                ShowValueControls(c);
                ShowDescription(c.Item);
            }
        }
        finally { _filling = false; }
    }

    /// <summary>見ている項目・見方について、何をどのように計算・集計した値かを枠に出す。
    /// 枠の大きさは Dock で固定(見出しが短くて下の説明が移動するのを避ける)。</summary>
    void ShowDescription(string key)
    {
        // An empty string from DescriptionOf means no description is available, and the
        // placeholder is shown instead.
        var description = YosouLogicItems.DescriptionOf(key);
        _hasDescription = description != "";
        if (!_hasDescription)
        {
            _descriptionTitle.Text = "説明";
            _descriptionKey.Visible = false;
            _description.Text = "特徴量を選択すると、何をどのように計算・集計した値かを表示します。";
            _description.ForeColor = SystemColors.GrayText;
            return;
        }
        _descriptionTitle.Text = YosouLogicItems.LabelOf(key);
        // For example, the key "f:abc" is shown as "abc"; keys without that prefix are shown
        // unchanged.
        _descriptionKey.Text = key.StartsWith("f:", StringComparison.Ordinal) ? key[2..] : key;
        _descriptionKey.Visible = true;
        _description.Text = description;
        _description.ForeColor = SystemColors.ControlText;
    }

    /// <summary>説明のラベル(テストで内容を確かめるため)。</summary>
    internal string DescriptionForTest => _hasDescription ? _description.Text : "";

    /// <summary>この条件はどの選択肢で値を選ぶか。見方を選んでいる式では選択肢を使わない。</summary>
    static ValueChoices? ChoicesOf(LogicCondition c)
    {
        // Any mode other than None means the value is compared as a number, so choice lists are
        // not used.
        if (c.Mode != ValueMode.None) return null;
        return YosouLogicItems.ChoicesOf(c.Item);
    }

    /// <summary>比較方法の一覧と値の入力欄を、区分(項目)とそろえてつくる。
    /// 比較方法を変えても値は消さない(戻しても元のまま)。</summary>
    void ShowValueControls(LogicCondition c)
    {
        var choices = ChoicesOf(c);
        // The operator list depends on the choices and on the current operator, so the combo is
        // refilled and c.Op is selected by its position in _opList.
        _opList = YosouLogicText.OpsFor(choices, c.Op);
        _op.BeginUpdate();
        _op.Items.Clear();
        _op.Items.AddRange(_opList.Select(o => o.Text).ToArray());
        _op.EndUpdate();
        _op.SelectedIndex = _opList.Select(o => o.Op).ToList().IndexOf(c.Op);

        // 選択肢が変わったときだけ一覧を作り直す
        if (!ReferenceEquals(choices, _choices))
        {
            _choices = choices;
            var items = choices?.Items.Select(i => (object)i.Name).ToArray() ?? Array.Empty<object>();
            _valueChoice.Items.Clear();
            _valueChoice.Items.AddRange(items);
            _valueChecks.Items.Clear();
            _valueChecks.Items.AddRange(items);
            // 項目数に合わせるが、画面を占めすぎない範囲
            _valueChecks.Height = _valueChecks.ItemHeight * Math.Clamp(items.Length, 1, 12) + 4;
        }
        if (choices != null)
        {
            _valueChoice.SelectedIndex = choices.IndexOf(c.Value);
            for (int i = 0; i < choices.Items.Count; i++)
                _valueChecks.SetItemChecked(i, c.Values.Contains(choices.Items[i].Value));
        }
        // 選択肢つきの項目を選択肢で比べるときに見方はない
        _mode.Visible = !_raceOnly && (YosouLogicItems.ChoicesOf(c.Item) == null || c.Mode != ValueMode.None);
        _modeLabel.Visible = _mode.Visible;
        ShowValueBoxes(c.Op, choices != null);
    }

    void ShowValueBoxes(CompareOp op, bool choices)
    {
        // IsNaN and IsNotNaN take no value; In uses the list row, and every other operator uses
        // the single-value row.
        var noBox = op is CompareOp.IsNaN or CompareOp.IsNotNaN;
        var single = !noBox && op != CompareOp.In;
        // 選択肢つき項目は番号で書かせないで、選択肢の名前で選ぶ
        _value.Visible = single && !choices;
        _valueChoice.Visible = single && choices;
        // For example, Between on an item without choices shows value, 〜 and value2; Between on an
        // item with choices shows only the choice combo.
        _value2.Visible = _value2Label.Visible = op == CompareOp.Between && !choices;
        _values.Visible = op == CompareOp.In && !choices;
        _valueChecks.Visible = op == CompareOp.In && choices;
        _valueLabel.Visible = !noBox && op != CompareOp.In;
        _valuesLabel.Visible = op == CompareOp.In;
        _valuesLabel.Text = choices ? "どれか" : ValuesText;
        // With choices the label sits beside a tall checked list, so it is anchored to the top
        // instead of centred vertically.
        _valuesLabel.Anchor = choices
            ? WinForms.AnchorStyles.Top | WinForms.AnchorStyles.Left
            : WinForms.AnchorStyles.Left;
    }

    static string N(double v) => NumberText.Setting(v);

    /// <summary>値欄の文字から数値へ(読めない文字は 0)。</summary>
    static double Parse(string s) => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    void EditGroup()
    {
        // Ignored while filling, when the selection is not a group, or when the kind combo has no
        // selection.
        if (_filling || _tree.SelectedNode?.Tag is not ConditionGroup g || _kind.SelectedIndex < 0) return;
        g.Kind = YosouLogicText.Kinds[_kind.SelectedIndex].Kind;
        // AtLeast is written even when the kind is not AtLeast; the input is only disabled in that
        // case.
        g.AtLeast = (int)_atLeast.Value;
        _atLeast.Enabled = g.Kind == GroupKind.AtLeast;
        // Only this node's text changes, so the tree is not rebuilt and the selection stays put.
        _tree.SelectedNode.Text = YosouLogicText.DescribeKind(g);
        Changed?.Invoke();
    }

    void EditCondition()
    {
        // Every input event ends up here; it writes the form back into the selected condition,
        // then refreshes the inputs from the updated model.
        if (_filling || _tree.SelectedNode?.Tag is not LogicCondition c) return;
        // 以前の選択肢の記録(値の入力方法をすり替えない自動選択にも使う)
        var before = ChoicesOf(c);
        // 項目の入力欄は自由入力もあるので文字でも引けるようにしてある
        var itemIndex = _item.SelectedIndex >= 0 ? _item.SelectedIndex : _item.Items.IndexOf(_item.Text);
        // Combo positions follow the filtered list, so the key is taken from _shown and not from
        // _items.
        if (itemIndex >= 0) c.Item = _shown[itemIndex].Key; // 絞り込んだ一覧の位置
        if (_mode.SelectedIndex >= 0) c.Mode = YosouLogicText.Modes[_mode.SelectedIndex].Mode;
        // _opList depends on the choices, so its positions differ from YosouLogicText.Ops.
        if (_op.SelectedIndex >= 0) c.Op = _opList[_op.SelectedIndex].Op; // 並びが違うので表示している一覧から

        var choices = ChoicesOf(c);
        if (!ReferenceEquals(choices, before))
        {
            // 選ぶ先の選択肢が変わったとき:
            // その選択肢で使えない比較方法だったときだけ既定の比較方法にする。
            // 以前の値を選択肢の番号として読み替えないよう、値はここでは取り込まない。
            if (choices != null && !YosouLogicText.AllowedOps(choices).Contains(c.Op))
                c.Op = choices == ValueChoices.Flag ? CompareOp.IsTrue : CompareOp.EqualOrAfter;
        }
        else if (choices == null)
        {
            c.Value = Parse(_value.Text);
            c.Value2 = Parse(_value2.Text);
            // For example, "1, 3 5" yields [1, 3, 5]; an empty box yields an empty array.
            c.Values = _values.Text.Split(new[] { ',', '、', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Parse).ToArray();
        }
        else
        {
            if (_valueChoice.SelectedIndex >= 0) c.Value = choices.Items[_valueChoice.SelectedIndex].Value;
            // どれか(IN)は、チェックしたものを並び順に並べて 値へ入れる(ウィザードと同じ符号化)。
            c.Values = choices.Items
                .Where((_, i) => _valueChecks.GetItemChecked(i))
                .Select(x => x.Value)
                .ToArray();
        }
        // ShowValueControls resets combo indices and check states, and those events would
        // otherwise call back into this method.
        _filling = true; // 見え方を合わせる作業で、値の入力方法に触れた扱いにしない(ウィザードも同じ)
        try { ShowValueControls(c); }
        finally { _filling = false; }
        // ウィザードと同じく、選んでいる項目・見方の説明を直す
        ShowDescription(c.Item);
        // Like EditGroup, only the node text is updated, not the whole tree.
        _tree.SelectedNode.Text = YosouLogicText.Describe(c);
        Changed?.Invoke();
    }

    internal System.Windows.Forms.ComboBox ItemBoxForTest => _item;
    internal System.Windows.Forms.ComboBox OpBoxForTest => _op;
    internal System.Windows.Forms.ComboBox ValueChoiceForTest => _valueChoice;
    internal System.Windows.Forms.CheckedListBox ValueChecksForTest => _valueChecks;
    internal System.Windows.Forms.TextBox ValueBoxForTest => _value;

    /// <summary>条件を選ぶ。項目の入力欄の値が変わった場合の動きを確かめるため(この入力欄はドロップダウンを
    /// 出して選ぶので、文字を入れ替えるだけでは動きが変わらない。特微を選ぶと値の入力方法が置き換わる)。</summary>
    internal void SelectConditionForTest(LogicCondition c)
    {
        // Clearing first makes the next assignment a real selection change, so ShowSelected runs
        // even if c's node was already selected.
        _tree.SelectedNode = null;
        _tree.SelectedNode = Find(_tree.Nodes, c);
    }

    static WinForms.ComboBox Combo(IEnumerable<string> items)
    {
        // DropDownList permits no typing, so these combos hold only list entries and their
        // SelectedIndex is either a valid position or -1.
        var box = new WinForms.ComboBox { DropDownStyle = WinForms.ComboBoxStyle.DropDownList, Width = 200 };
        foreach (var i in items) box.Items.Add(i);
        return box;
    }

    /// <summary>見出しの文字。テーブルの右の列と同じくテキスト行の真ん中に置く。</summary>
    static WinForms.Label Label(string text) =>
        new()
        {
            Text = text,
            AutoSize = true,
            Anchor = WinForms.AnchorStyles.Left, // 左の列の見出しの箱をコンボボックスの高さで縦の真ん中にする
            Margin = new WinForms.Padding(3, 6, 6, 3),
            UseMnemonic = false,
        };

    /// <summary>
    /// Top-docked, auto-sized flow row used for the group panel's inputs.
    /// </summary>
    static WinForms.FlowLayoutPanel Flow() => new() { Dock = WinForms.DockStyle.Top, AutoSize = true, Padding = new WinForms.Padding(4) };
}

/*
 * Shows modal dialogs that let the user pick which columns of a list view are shown, and stores
 * the hidden column names per storage key in AppConfig. Choose handles a flat list for one key.
 * ChooseTree handles a tree of sections with one key per section, and keeps header check marks in
 * step with the columns under them through SetAll and AdjustAncestors. Both save only after OK,
 * then raise Changed once per key that was written. Hidden reads the stored set, falling back to
 * the caller's defaults.
 */
using System.Windows.Forms;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>
/// 一覧画面で「表示対象の列」を画面単位に切り替えるための共通窓。
/// 選んだ列の集合は <see cref="AppConfig"/> に保管するので永続化され、次回起動時にも前回の切り替えが引き継がれる。
/// 窓で使う置き場：
/// <list type="bullet">
///   <item><description><see cref="Choose"/> — 列が 1 段のまま並んでいる窓</description></item>
///   <item><description><see cref="ChooseTree"/> — 列を見出しで区切って入れ子にした窓</description></item>
/// </list>
/// どちらも呼び手が返り値に応じて一覧を組み直すだけで、見せ方のどの部分を直すかはここへ持ち込まない。
/// </summary>
public static class ColumnVisibility {
    /// <summary>
    /// 表示対象を切り替えて保管した直後に起こる。画面は引数の保管名と自身の保管名を突き合わせて、自分の列だけを作り直す。
    /// </summary>
    public static event Action<string>? Changed;

    /// <summary>
    /// 保管名 <paramref name="key"/> で隠す列として保管している列名の集合。
    /// 保管がないときは <paramref name="defaultHidden"/> を、それも渡されなければ空を返す。
    /// 保管した内容があればそちらが優先される。
    /// </summary>
    public static IReadOnlyCollection<string> Hidden(string key, IReadOnlyCollection<string>? defaultHidden = null)
        => AppConfig.Instance.HiddenColumns.TryGetValue(key, out var hidden) && hidden != null ? hidden : (defaultHidden ?? []);

    /// <summary>
    /// 列が 1 段のまま並んでいる一覧の列を切り替える窓を出す。
    /// </summary>
    /// <returns>OK を押して保管したとき True。組み直し・再描画の要否に使う。</returns>
    public static bool Choose(IWin32Window? owner, string key, IReadOnlyList<(string Name, string Label)> items, string? note = null, string? tabTitle = null, IReadOnlyCollection<string>? defaultHidden = null) {
        // Ordinal comparison makes names match case-sensitively; duplicate names in the stored set
        // collapse into one entry.
        var hidden = new HashSet<string>(Hidden(key, defaultHidden), StringComparer.Ordinal);

        // The form is built fresh on each call and disposed when the method returns, so the check
        // states must be read before leaving this scope.
        using var form = new Form {
            Text = tabTitle == null ? "表示する列" : $"表示する列（{tabTitle}）",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(10),
        };

        AppIcon.Apply(form);

        var list = new CheckedListBox {
            CheckOnClick = true,
            IntegralHeight = false,
            BorderStyle = BorderStyle.FixedSingle,
            Width = form.LogicalToDeviceUnits(300),
            Height = form.LogicalToDeviceUnits(420),
        };
        // Rows are added in the same order as items, so row i always stands for items[i]; the save
        // step below relies on this index match.
        foreach (var (name, label) in items) {
            list.Items.Add(label, !hidden.Contains(name));
        }
        // Sets every row in turn; a CheckedListBox has no hierarchy, so nothing else needs
        // updating.
        void setAll(bool value) {
            for (int i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, value);
        }

        var all = new Button { Text = "すべて選択", AutoSize = true };
        all.Click += (_, _) => setAll(true);
        var none = new Button { Text = "選択解除", AutoSize = true };
        none.Click += (_, _) => setAll(false);
        var toolbar = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0) };
        toolbar.Controls.AddRange(new Control[] { all, none });

        // 列の操作盤と説明の下に、主要ボタンを画面の横幅いっぱいで並べて窓を締める。
        var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "キャンセル", AutoSize = true, DialogResult = DialogResult.Cancel };
        // Right-to-left flow with cancel added first puts Cancel at the far right and OK to its
        // left.
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);

        var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
        layout.Controls.Add(new Label { Text = "チェックした列を表に表示します", AutoSize = true, UseMnemonic = false });
        layout.Controls.Add(list);
        layout.Controls.Add(toolbar);
        if (note != null) {
            // A maximum height of 0 leaves height unbounded while capping width at the list's
            // width, so a long note wraps instead of widening the dialog.
            layout.Controls.Add(new Label { Text = note, AutoSize = true, UseMnemonic = false, ForeColor = SystemColors.GrayText, MaximumSize = new System.Drawing.Size(form.LogicalToDeviceUnits(300), 0) });
        }
        layout.Controls.Add(buttons);
        form.Controls.Add(layout);
        // Enter triggers OK and Esc triggers Cancel.
        form.AcceptButton = ok;
        form.CancelButton = cancel;

        // Cancel, Esc or closing the window leaves the stored configuration untouched and returns
        // false.
        if (form.ShowDialog(owner) != DialogResult.OK) return false;

        // Collects the names of unchecked rows by position; with items (A,a),(B,b),(C,c) and only
        // b unchecked, the stored array is ["B"].
        AppConfig.Instance.HiddenColumns[key] = items.Where((_, i) => !list.GetItemChecked(i)).Select(item => item.Name).ToArray();
        AppConfig.Instance.Save();
        // Raised only after Save, so handlers that re-read Hidden see the new set.
        Changed?.Invoke(key);
        return true;
    }

    /// <summary>
    /// 列を見出しで区切って入れ子にした一覧の列を切り替える窓を出す。見出しは丸ごと付け外しでき、下の一部だけに印がある見出しは外れた状態で示す。
    /// </summary>
    /// <returns>OK を押して保管したとき True。組み直し・再描画の要否に使う。</returns>
    public static bool ChooseTree(IWin32Window? owner, string tabTitle, IReadOnlyList<Section> sections, string? note = null) {
        using var form = new Form {
            Text = tabTitle == null ? "表示する列" : $"表示する列（{tabTitle}）",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(10),
        };
        AppIcon.Apply(form);

        var tree = new TreeView {
            CheckBoxes = true,
            BorderStyle = BorderStyle.FixedSingle,
            HideSelection = false,
            Width = form.LogicalToDeviceUnits(360),
            Height = form.LogicalToDeviceUnits(480),
        };
        // Pairs each section with its top node so each section's leaves can be read back under the
        // right key after OK.
        var closedSections = new List<(Section Section, TreeNode Page)>();
        foreach (var section in sections) {
            // Each section reads its own stored set, with no default, so a section with nothing
            // stored starts fully checked.
            var hidden = new HashSet<string>(Hidden(section.Key), StringComparer.Ordinal);
            // The section becomes a root node whose children are its items; the root starts
            // checked only if every item under it is checked.
            var page = NewNode(tree.Nodes, new Choice(null!, section.Title, section.Items), hidden);
            page.NodeFont = new System.Drawing.Font(tree.Font, System.Drawing.FontStyle.Bold);
            page.Text = section.Title;
            page.Expand();
            closedSections.Add((section, page));
        }

        // 印を付け外しするたびに、その下にある列へまとめて印を写し、見出しの状態も直す。
        bool updating = false;
        // Setting Checked inside SetAll and AdjustAncestors raises AfterCheck again; the updating
        // flag makes those nested events return at once, so each user click is handled once.
        tree.AfterCheck += (_, e) => {
            if (updating) return;
            updating = true;
            try {
                SetAll(e.Node, e.Node.Checked);
                AdjustAncestors(e.Node);
            } finally {
                updating = false;
            }
        };
        // Sets the roots directly with the handler muted and pushes the value down with SetAll; no
        // ancestor pass is needed because every node ends up with the same value.
        void setAll(bool value) {
            updating = true;
            try {
                foreach (TreeNode node in tree.Nodes) {
                    node.Checked = value;
                    SetAll(node, value);
                }
            } finally {
                updating = false;
            }
        }

        var all = new Button { Text = "すべて選択", AutoSize = true };
        all.Click += (_, _) => setAll(true);
        var none = new Button { Text = "選択解除", AutoSize = true };
        none.Click += (_, _) => setAll(false);
        var toolbar = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0) };
        toolbar.Controls.AddRange(new Control[] { all, none });

        // 列の操作盤と説明の下に、主要ボタンを画面の横幅いっぱいで並べて窓を締める。
        var ok = new Button { Text = "OK", AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "キャンセル", AutoSize = true, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);

        var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
        layout.Controls.Add(new Label { Text = "チェックした列を表に表示します", AutoSize = true, UseMnemonic = false });
        layout.Controls.Add(tree);
        layout.Controls.Add(toolbar);
        if (note != null) {
            layout.Controls.Add(new Label { Text = note, AutoSize = true, UseMnemonic = false, ForeColor = SystemColors.GrayText, MaximumSize = new System.Drawing.Size(form.LogicalToDeviceUnits(360), 0) });
        }
        layout.Controls.Add(buttons);

        form.Controls.Add(layout);
        form.AcceptButton = ok;
        form.CancelButton = cancel;

        if (form.ShowDialog(owner) != DialogResult.OK) return false;

        // 範囲ごとに、結果と今の取り決めが違うときだけ改める。同じならそのままにして再描画させない。
        var changedKeys = new List<string>();
        // Example: a section whose items are columns X and Y under a header, with Y unchecked,
        // yields ["Y"] for that section's key.
        foreach (var (section, page) in closedSections) {
            // Only leaves whose Tag is a string count as columns; Distinct stores a name once even
            // if it appears under several headers.
            var hidden = Leaves(page).Where(n => n.Tag is string && !n.Checked).Select(n => (string)n.Tag!).Distinct().ToArray();
            // The comparison is order-sensitive, so a stored set holding the same names in a
            // different order counts as changed and is rewritten.
            if (!hidden.SequenceEqual(Hidden(section.Key))) {
                AppConfig.Instance.HiddenColumns[section.Key] = hidden;
                changedKeys.Add(section.Key);
            }
        }
        // OK with no difference still returns true, but skips Save and raises no Changed event.
        if (changedKeys.Count == 0) return true;

        AppConfig.Instance.Save();
        foreach (var key in changedKeys) Changed?.Invoke(key);
        return true;

        // Recurses depth-first in display order; a node with no children is returned as its own
        // leaf.
        static IEnumerable<TreeNode> Leaves(TreeNode node)
            => node.Nodes.Count == 0 ? new[] { node } : node.Nodes.Cast<TreeNode>().SelectMany(Leaves);
    }

    /// <summary>一覧の列を組み立てるときに並べ順と印を伝える単位。<c>Children</c> を持つ単位は列の見出しとなり、その下に子の単位を並べる。</summary>
    public sealed record Choice(string Name, string Label, IReadOnlyList<Choice>? Children = null);

    /// <summary>入れ子にした一覧の列を切り替える窓で区切る見出しの束。保管名ごとに隠す列を保管する。</summary>
    public sealed record Section(string Key, string Title, IReadOnlyList<Choice> Items);

    /// <summary>窓にある一覧の列を組み立てて親に積む。子を持つ単位は子をすべて積んだうえで、子がすべて印付きのときだけ印を付ける。</summary>
    internal static TreeNode NewNode(TreeNodeCollection parent, Choice c, HashSet<string> hidden) {
        // The label is what the user sees, while the name in Tag is what gets stored.
        var node = parent.Add(c.Label);
        node.Tag = c.Name;
        // A leaf is checked unless its name is in the hidden set.
        if (c.Children == null) {
            node.Checked = !hidden.Contains(c.Name);
            return node;
        }
        // Children are built first so the header's state can be derived from them.
        foreach (var child in c.Children) NewNode(node.Nodes, child, hidden);
        // Example: children X checked and Y hidden leave the header unchecked; an empty Children
        // list leaves it checked, since All over nothing is true.
        node.Checked = node.Nodes.Cast<TreeNode>().All(n => n.Checked);
        return node;
    }

    /// <summary>下にある列の印をすべて <paramref name="value"/> に揃える。</summary>
    internal static void SetAll(TreeNode node, bool value) {
        // Recurses to every depth; the node itself is not changed here.
        foreach (TreeNode child in node.Nodes) {
            child.Checked = value;
            SetAll(child, value);
        }
    }

    /// <summary>印を付け外しした位置から上へ順に、下がすべて印付きなら見出しに印を付け、そうでなければ外す。</summary>
    internal static void AdjustAncestors(TreeNode node) {
        // Walks to the root. Each header is checked only when all its direct children are, so one
        // unchecked leaf clears every header above it.
        for (var p = node.Parent; p != null; p = p.Parent) {
            p.Checked = p.Nodes.Cast<TreeNode>().All(n => n.Checked);
        }
    }
}

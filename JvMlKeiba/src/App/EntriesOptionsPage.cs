/*
 * Builds the 出馬表 options panel: two check boxes and two list boxes that split tab keys into tabs
 * not shown and tabs shown. Tabs move between the lists by buttons or double-click, and the shown
 * list is reordered by buttons or by dragging. The hidden list is kept in default order by
 * InsertHidden, while the shown order is the user's own. Fixed tabs never leave the shown list.
 * After editing, the caller reads the result back through Hidden, Order and the two check-box
 * properties.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JvMlKeiba.App;

/// <summary>出馬表オプションの「出馬表」タブ。表示するタブ・しないタブをドラッグ・ダブルクリックで移動できる。</summary>
internal sealed class EntriesOptionsPage
{
    /// <summary>
    /// Root panel that the caller hosts; it holds every control built in the constructor.
    /// </summary>
    public Control View { get; }

    readonly CheckBox _currentRowLine, _umarenJiku;
    readonly ListBox _hiddenList, _shownList;
    /// <summary>
    /// Uses Item.ToString, so tests see the text the list displays, including the suffixes.
    /// </summary>
    internal IEnumerable<string> ShownLabelsForTest => ItemsOf(_shownList).Select(i => i.ToString());

    public bool CurrentRowLine => _currentRowLine.Checked;
    public bool UmarenJiku => _umarenJiku.Checked;

    static IEnumerable<Item> ItemsOf(ListBox list) => list.Items.Cast<Item>();
    /// <summary>
    /// Index of the row under a left-button press, or -1 when no drag is pending; _dragFrom keeps
    /// the press point for the drag threshold.
    /// </summary>
    int _dragIndex = -1;
    Point _dragFrom;

    public string[] Hidden => ItemsOf(_hiddenList).Select(i => i.Name).ToArray();
    /// <summary>
    /// Shown tabs come first in their list order, then hidden tabs; for example shown [A, C] and
    /// hidden [B] give [A, C, B].
    /// </summary>
    public string[] Order => ItemsOf(_shownList).Concat(ItemsOf(_hiddenList)).Select(i => i.Name).ToArray();

    /// <summary>
    /// Snapshot of the default tab order, used for the initial hidden list, the InsertHidden
    /// ranking, Reset and the list height.
    /// </summary>
    readonly string[] _defaults;

    public EntriesOptionsPage(Control owner, IReadOnlyCollection<string> hidden,
        IReadOnlyList<string> order, bool currentRowLine, bool umarenJiku)
    {
        _currentRowLine = new CheckBox { Text = "選択した馬の行をわかりやすくする", AutoSize = true, Checked = currentRowLine };
        _umarenJiku = new CheckBox { Text = "選択した馬からの馬連のオッズを表示する", AutoSize = true, Checked = umarenJiku, Margin = new Padding(3, owner.LogicalToDeviceUnits(10), 3, 3) };
        _defaults = FormEntries.AllTabKeys.ToArray();
        ListBox List() => new() { IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle, Width = owner.LogicalToDeviceUnits(200) };
        _hiddenList = List();
        _shownList = List();
        _shownList.AllowDrop = true;

        // Fixed names stay in the shown list even when the saved hidden set contains them.
        foreach (var name in EntriesTabOrder.Arrange(_defaults, order).Where(n => IsFixed(n) || !hidden.Contains(n)))
            _shownList.Items.Add(new Item { Name = name, Fixed = IsFixed(name) });
        // The hidden list starts in default order, which InsertHidden relies on later.
        foreach (var name in _defaults.Where(name => !IsFixed(name) && hidden.Contains(name)))
            _hiddenList.Items.Add(new Item { Name = name });

        // Both lists are tall enough for all tabs, so neither needs to scroll however the tabs are
        // split; for example ItemHeight 15 and 10 tabs gives 150 plus 4 scaled pixels.
        var height = _shownList.ItemHeight * _defaults.Length + owner.LogicalToDeviceUnits(4);
        _hiddenList.Height = _shownList.Height = height;
        if (_shownList.Items.Count > 0) _shownList.SelectedIndex = 0;
        if (_hiddenList.Items.Count > 0) _hiddenList.SelectedIndex = 0;

        _hiddenList.DoubleClick += (_, _) => AddSelected();
        _shownList.DoubleClick += (_, _) => RemoveSelected();
        _shownList.MouseDown += (_, e) =>
        {
            // ドラッグは左ボタンが押されている移動でだけ始める
            _dragIndex = e.Button == MouseButtons.Left ? _shownList.IndexFromPoint(e.Location) : -1;
            _dragFrom = e.Location;
        };
        // Releasing the button before moving past the drag threshold cancels the pending drag.
        _shownList.MouseUp += (_, _) => _dragIndex = -1;
        _shownList.MouseMove += OnMouseMove;
        // ドラッグで並べ替える
        _shownList.DragOver += (s, e) =>
            e.Effect = e.Data!.GetDataPresent(typeof(int)) ? DragDropEffects.Move : DragDropEffects.None;
        _shownList.DragDrop += OnDragDrop;

        FlowLayoutPanel Captioned(string caption, ListBox list) => new()
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Margin = Padding.Empty,
            Controls = { new Label { Text = caption, AutoSize = true, UseMnemonic = false }, list },
        };

        // Local factory: every button gets the same bottom gap and runs the given action on click.
        Button Button(string text, Action click)
        {
            Button button = new()
            {
                Text = text, AutoSize = true, Margin = new Padding(0, 0, 0, owner.LogicalToDeviceUnits(4)),
            };
            button.Click += (_, _) => click();
            return button;
        }

        var arrows = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Margin = new Padding(owner.LogicalToDeviceUnits(6), owner.LogicalToDeviceUnits(22), owner.LogicalToDeviceUnits(6), 0),
            Controls =
            {
                Button("追加 >", AddSelected), Button("< 削除", RemoveSelected),
                Button("すべて追加 >>", AddAll), Button("<< すべて削除", RemoveAll),
            },
        };

        // These buttons pass raw target indexes and Move clamps them, so 上へ on the first row
        // (target -1) leaves the item where it is.
        var upDown = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Margin = new Padding(owner.LogicalToDeviceUnits(6), owner.LogicalToDeviceUnits(22), owner.LogicalToDeviceUnits(6), 0),
            Controls =
            {
                Button("先頭へ", () => MoveSelected(0)),
                Button("上へ", () => MoveSelected(_shownList.SelectedIndex - 1)),
                Button("下へ", () => MoveSelected(_shownList.SelectedIndex + 1)),
                Button("末尾へ", () => MoveSelected(_shownList.Items.Count - 1)),
            },
        };

        var lists = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false, Margin = new Padding(3, owner.LogicalToDeviceUnits(14), 3, 3), Controls =
            {
                Captioned("表示しないタブ", _hiddenList), arrows,
                Captioned("表示するタブ（上から順に左へ並べます）", _shownList), upDown,
            },
        };

        View = new FlowLayoutPanel
        {
            AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Controls =
            {
                _currentRowLine,
                new Label { Text = "オンのときは、セルを選択するとその馬の行の下に線を引きます", AutoSize = true, UseMnemonic = false, ForeColor = SystemColors.GrayText },
                _umarenJiku,
                new Label { Text = "オンのときは、出馬表の下に選択した馬と各馬の馬連のオッズを馬番の順に並べます", AutoSize = true, UseMnemonic = false, ForeColor = SystemColors.GrayText },
                lists,
                Button("デフォルトに戻す", Reset),
                new Label { Text = "サマリーと結果は削除できません（位置は変更できます）。ダブルクリックでも移動できます。右の一覧はドラッグでも並べ替えられます", AutoSize = true, UseMnemonic = false, ForeColor = SystemColors.GrayText },
            },
        };
    }

    internal static bool IsFixed(string name) => FormEntries.FixedTabs.Contains(name);

    /// <summary>
    /// A list entry; ListBox displays ToString, so the suffixes appear in the UI.
    /// </summary>
    sealed class Item
    {
        public string Name = "";
        public bool Fixed;
        public override string ToString()
        {
            // User keys are displayed by their label, not by the raw key.
            var text = EntriesUserTabs.IsUserKey(Name)
                ? EntriesUserTabs.LabelOf(Name) + "（ユーザー定義）" : Name;
            return Fixed ? text + "（常に表示）" : text;
        }
    }

    void AddSelected()
    {
        if (_hiddenList.SelectedItem is not Item item) return;
        var index = _hiddenList.SelectedIndex;
        _hiddenList.Items.RemoveAt(index);
        // The item goes just below the selected shown row, or at the end when no row is selected;
        // with row 2 selected it lands at 3.
        var at = _shownList.SelectedIndex < 0 ? _shownList.Items.Count : _shownList.SelectedIndex + 1;
        _shownList.Items.Insert(at, item);
        _shownList.SelectedIndex = at;
        // Selection stays at the same position, or moves to the new last row when the removed item
        // was last.
        if (_hiddenList.Items.Count > 0) _hiddenList.SelectedIndex = Math.Min(index, _hiddenList.Items.Count - 1);
    }

    void RemoveSelected()
    {
        // Fixed tabs cannot be removed, so this returns early for them.
        if (_shownList.SelectedItem is not Item item || item.Fixed) return;
        var index = _shownList.SelectedIndex;
        _shownList.Items.RemoveAt(index);
        InsertHidden(item);
        _hiddenList.SelectedItem = item;
        if (_shownList.Items.Count > 0) _shownList.SelectedIndex = Math.Min(index, _shownList.Items.Count - 1);
    }

    /// <summary>もとの既定順の位置に差し込む</summary>
    void InsertHidden(Item item)
    {
        // A name missing from _defaults gets rank -1 and is inserted at the top.
        var rank = Array.IndexOf(_defaults, item.Name);
        // 自分より既定順が手前で、まだ非表示に残っている項目の数だけ先に進む
        var index = ItemsOf(_hiddenList).TakeWhile(i => Array.IndexOf(_defaults, i.Name) < rank).Count();
        _hiddenList.Items.Insert(index, item);
    }

    /// <summary>非表示のタブをすべて表示する側の末尾へ移す</summary>
    void AddAll()
    {
        // Copied before Clear because ItemsOf reads Items lazily.
        var items = ItemsOf(_hiddenList).ToList();
        _hiddenList.Items.Clear();
        foreach (var item in items) _shownList.Items.Add(item);
    }

    void RemoveAll()
    {
        // ToList takes a snapshot because the loop removes from the list it reads.
        foreach (var item in ItemsOf(_shownList).Where(i => !i.Fixed).ToList())
        {
            _shownList.Items.Remove(item);
            InsertHidden(item);
        }
        if (_shownList.Items.Count > 0) _shownList.SelectedIndex = 0;
        if (_hiddenList.Items.Count > 0) _hiddenList.SelectedIndex = 0;
    }

    void Reset()
    {
        // Reuses the existing Item objects by name, so Fixed flags survive; every tab is then
        // shown in default order.
        var byName = ItemsOf(_shownList).Concat(ItemsOf(_hiddenList)).ToDictionary(i => i.Name);
        _hiddenList.Items.Clear();
        // Suppresses redraw while the list is rebuilt item by item.
        _shownList.BeginUpdate();
        _shownList.Items.Clear();
        foreach (var name in _defaults) _shownList.Items.Add(byName[name]);
        _shownList.EndUpdate();
        _shownList.SelectedIndex = 0;
    }

    void MoveSelected(int to)
    {
        var from = _shownList.SelectedIndex;
        // Does nothing when no row is selected.
        if (from >= 0) Move(from, to);
    }

    void Move(int from, int to)
    {
        // Out-of-range targets are pulled to the first or last row.
        to = Math.Clamp(to, 0, _shownList.Items.Count - 1);
        if (from != to)
        {
            var item = _shownList.Items[from];
            _shownList.Items.RemoveAt(from);
            _shownList.Items.Insert(to, item);
        }
        // Selection follows the moved item, even when it stays in place.
        _shownList.SelectedIndex = to;
    }

    void OnMouseMove(object? sender, MouseEventArgs e)
    {
        if (_dragIndex < 0 || e.Button != MouseButtons.Left) return;
        // ほんの少しマウスを動かしただけではドラッグにしない
        var size = SystemInformation.DragSize;
        // The drag starts only once the pointer leaves the system drag rectangle on either axis.
        if (Math.Abs(e.X - _dragFrom.X) < size.Width && Math.Abs(e.Y - _dragFrom.Y) < size.Height) return;
        var from = _dragIndex;
        // Cleared before DoDragDrop, which blocks until the drop, so the same press cannot start a
        // second drag.
        _dragIndex = -1;
        _shownList.DoDragDrop(from, DragDropEffects.Move);
    }

    void OnDragDrop(object? sender, DragEventArgs e)
    {
        if (e.Data?.GetData(typeof(int)) is not int from) return;
        // Drop coordinates are in screen space and must be converted before hit-testing.
        var to = _shownList.IndexFromPoint(_shownList.PointToClient(new Point(e.X, e.Y)));
        // 一覧の外（空き領域）へ落としたときは末尾へ送る
        Move(from, to < 0 ? _shownList.Items.Count - 1 : to);
    }
}

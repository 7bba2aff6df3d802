/*
 * Plain settable classes that describe a user-defined entries tab as a tree: a tab holds column
 * groups, each group holds items, and each item may hold display rules checked top to bottom.
 * Collection properties start as empty lists, so a newly created definition has no null lists.
 */
using JvMlKeiba.Domain.Yosou;
using JvMlKeiba.Store;

namespace JvMlKeiba.App;

/// <summary>出馬表のユーザー定義タブ 1 つの定義。設定と JSON ファイル（<see cref="EntriesUserTabFile"/>）に書く。</summary>
public sealed class EntriesUserTab
{
    /// <summary>安定した識別名（「user:n」）。タブの並び・非表示の設定はこれで引く。</summary>
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    /// <summary>左から順に並べる列のまとまり。</summary>
    public List<EntriesUserGroup> Groups { get; set; } = [];
}

/// <summary>ユーザー定義タブの列のまとまり（見出しの 1 段目の単位）。</summary>
public sealed class EntriesUserGroup
{
    public string Name { get; set; } = "";

    /// <summary>このまとまりから右を横スクロールに乗せる（左は固定）。</summary>
    public bool ScrollFrom { get; set; }

    /// <summary>まとまりの左に仕切り線を引く。</summary>
    public bool LeftLine { get; set; }

    /// <summary>過去走のまとまりなら、出す走（1 = 前走）。null なら走を持たない。</summary>
    public int[]? PastRuns { get; set; }

    public List<EntriesUserItem> Items { get; set; } = [];
}

/// <summary>
/// まとまりの 1 項目。他のタブの列（<see cref="TabId"/>/<see cref="GroupId"/>/<see cref="ColumnId"/>）、
/// 特徴量（<see cref="Feature"/>）、ルールだけの列（<see cref="RuleColumn"/>）のどれか。
/// </summary>
public sealed class EntriesUserItem
{
    /// <summary>見出し。空なら元の見出し。</summary>
    public string Label { get; set; } = "";

    /// <summary>
    /// Together with GroupId and ColumnId, locates the source column when the item reuses another
    /// tab's column.
    /// </summary>
    public string? TabId { get; set; }

    public string? GroupId { get; set; }

    public string? ColumnId { get; set; }

    /// <summary>
    /// Name of the feature shown; Digits, Color and Threshold below apply to this kind of item.
    /// </summary>
    public string? Feature { get; set; }

    /// <summary>特徴量の小数の桁数。null なら既定。</summary>
    public int? Digits { get; set; }

    /// <summary>特徴量の色の付け方。</summary>
    public EntriesFeatureColor Color { get; set; }

    /// <summary>色を付けるしきい値（しきい値を使う色のとき）。</summary>
    public double? Threshold { get; set; }

    public bool RuleColumn { get; set; }

    /// <summary>表示のルール。上から順に判定する。</summary>
    public List<EntriesDisplayRule> Rules { get; set; } = [];

    /// <summary>どのルールにも一致しない馬は空にする。</summary>
    public bool HideUnmatched { get; set; }
}

/// <summary>
/// 表示のルール 1 つ。条件（<see cref="When"/>）に一致した馬のセルを <see cref="Text"/> と <see cref="Color"/> で出す。
/// </summary>
public sealed class EntriesDisplayRule
{
    /// <summary>
    /// Starts true, so a rule created without setting this takes part in matching.
    /// </summary>
    public bool Enabled { get; set; } = true;

    public ConditionGroup? When { get; set; }

    /// <summary>出す文字。空なら元の値。</summary>
    public string? Text { get; set; }

    /// <summary>
    /// Colour applied to the cell when When matches; it defaults to the enum's zero value.
    /// </summary>
    public EntriesRuleColor Color { get; set; }

    /// <summary>一致したときのヒント。</summary>
    public string? ToolTip { get; set; }

    /// <summary>一致したとき、右クリック・ダブルクリックで開く先の列（騎手・調教師など）。</summary>
    public string? Column { get; set; }
}

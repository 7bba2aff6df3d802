/*
 * GridSortKey pairs a nullable numeric key with a starting direction, and GridSortState keeps one
 * screen's current column, key, reversal flag and default. Click cycles a column through its
 * starting direction, the reverse and back to the default. Apply sorts rows that have a value and
 * appends rows whose key is null. PaintHeader colors only the current column through
 * GridSortColors.
 */
using JvMlKeiba.Controls;
using JvMlKeiba.Domain.Analytics;

namespace JvMlKeiba.App;

/// <summary>グリッド（表）の並べ替え。画面ごとの方法は <see cref="IGridSortKey{T}"/> に書き、並び替え操作（状態・既定への復帰・比較・見出しの色）はここ１つに置く。</summary>
/// <remarks>
/// ソート方針（見出しをクリック）：
/// <list type="bullet">
///   <item><description>クリック1回目：その列の既定の向き</description></item>
///   <item><description>クリック2回目（同じ列）：逆の向き</description></item>
///   <item><description>クリック3回目（同じ列）：既定に戻す</description></item>
/// </list>
/// 並べている列の見出しは太字で色を付ける。<br/>
/// 方針を変えるときはここだけ直せば、各画面の＜列が選ばれたら並べる＞にコードを足さなくて済む。
/// </remarks>
internal sealed record GridSortKey<T>(Func<T, double?> Key, bool Ascending = false) : IGridSortKey<T>
{
    /// <summary>降順（大きい順）から始まる列。</summary>
    public static GridSortKey<T> Desc(Func<T, double?> key) => new(key, false);

    /// <summary>昇順（小さい順）から始まる列。</summary>
    public static GridSortKey<T> Asc(Func<T, double?> key) => new(key, true);

    /// <summary>文字の列を文字の順（現在のカルチャ）に並べる。空の文字の行は値なしとして一番後ろに置く。</summary>
    public static GridSortKey<T> ByText(IEnumerable<T> rows, Func<T, string> textOf)
    {
        // Ranks distinct non-empty texts in current-culture order, e.g. rows "b", "a", "", "b"
        // give a→0 and b→1.
        var order = rows.Select(textOf).Where(t => !string.IsNullOrEmpty(t)).Distinct().OrderBy(t => t, StringComparer.CurrentCulture)
            .Select((t, i) => (t, i)).ToDictionary(x => x.t, x => (double)x.i);
        return Asc(r =>
        {
            var t = textOf(r);
            // Empty text or text missing from the ranking gets null, so Apply puts that row last.
            return !string.IsNullOrEmpty(t) && order.TryGetValue(t, out var i) ? i : null;
        });
    }
}

/// <summary>表ごとの並べ替え状態（どの列で・既定の向きか逆か）。画面ごとに１つ持つ。</summary>
internal class GridSortState<T>
{
    /// <summary>今どの列で並べているか（-1＝ひとつも指定されていない）。</summary>
    public int Col { get; private set; } = -1;

    private bool _reversed;      // 既定の向きから外したか
    private IGridSortKey<T>? _key;
    private IGridSortKey<T>? _defaultKey;  // 既定に戻すときに使う

    /// <summary>既定の並びを設定し、既定に戻す。</summary>
    public void SetDefault(int col, IGridSortKey<T> key)
    {
        _defaultCol = col;
        _defaultKey = key;
        Reset();
    }

    /// <summary>見出しをクリックしたとき。同じ列なら向きを逆にし、さらにもう一度で既定に戻す。</summary>
    public void Click(int col, IGridSortKey<T> key)
    {
        // A new column always starts in its key's own direction.
        if (col != Col)
        {
            Col = col;
            _key = key;
            _reversed = false;
            return;
        }
        if (!_reversed)
        {
            _reversed = true;
            return;
        }
        // Third click on the same column returns to the default column and key.
        Reset();
    }

    /// <summary>並び替えを解除する（既定に戻す）。</summary>
    public void Reset()
    {
        Col = _defaultCol;
        _key = _defaultKey;
        _reversed = false;
    }

    /// <summary>既定の向きから外しているか。</summary>
    public bool Reversed => _reversed;

    /// <summary>列と向きをそのまま指定する。</summary>
    public void Set(int col, IGridSortKey<T> key, bool reversed)
    {
        Col = col;
        _key = key;
        _reversed = reversed;
    }

    /// <summary>今の表示が昇順か（見出しの色に使う）。</summary>
    public bool Ascending => _key != null && _key.Ascending != _reversed;

    /// <summary>指定したリストを並べて返す（元のリストは変えない）。指定がないときはそのまま。値のない行は一番後ろ。</summary>
    public List<T> Apply(List<T> list)
    {
        if (_key == null)
        {
            // With no key the same list instance comes back, not a copy.
            return list;
        }
        // Key is evaluated again in each pass; OrderBy is stable, so equal values and null rows
        // keep their input order.
        var vals = list.Where(h => _key.Key(h).HasValue);
        var res = Ascending ? vals.OrderBy(h => _key.Key(h)!.Value)
                            : vals.OrderByDescending(h => _key.Key(h)!.Value);
        return [.. res, .. list.Where(h => !_key.Key(h).HasValue)];
    }

    /// <summary>列見出しの見た目：この列で並べているときは方針どおりに色を付ける（文字は太字）。</summary>
    public void PaintHeader(int col, ref CellStyle style)
    {
        if (col == Col)
        {
            GridSortColors.Paint(ref style, Ascending);
        }
    }

    /// <summary>列見出しを並び替えの見た目で描く標準の作り。
    /// 表示している列の定義（見出しの文字・左寄せ／右寄せ）は呼び出し側から渡す。</summary>
    public void PaintHeaderCell(OddsGrid grid, GridCellPaintArgs e, IReadOnlyList<GridColumn> columns)
    {
        // columns is indexed by e.Col, so it must cover every column drawn.
        var s = CellStyle.Aligned(columns[e.Col].HeaderAlign);
        PaintHeader(e.Col, ref s);
        grid.PaintCell(e, columns[e.Col].Caption, s);
    }

    /// <summary>
    /// Stays -1 until SetDefault, so Reset before that clears sorting and Apply returns its input.
    /// </summary>
    private int _defaultCol = -1;
}

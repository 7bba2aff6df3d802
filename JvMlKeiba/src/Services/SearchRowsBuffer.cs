using System.Diagnostics;

namespace JvMlKeiba.Services;

/// <summary>
/// 検索で見つけた行を溜めて、一定の間隔（ミリ秒）ごとにまとめて渡す。
/// 走査のたびに <see cref="Tick"/> を呼び、最後に <see cref="Flush"/> で残りを渡す。渡すリストは毎回新しいもの。
/// </summary>
public sealed class SearchRowsBuffer<T>(Action<List<T>> flush, int intervalMs)
{
    private readonly Stopwatch _watch = Stopwatch.StartNew();
    private List<T> _rows = [];

    public void Add(T row) => _rows.Add(row);

    /// <summary>前に渡してから間隔が過ぎていれば、溜まった分を渡す。</summary>
    public void Tick()
    {
        if (_rows.Count > 0 && _watch.ElapsedMilliseconds >= intervalMs) Flush();
    }

    /// <summary>溜まった分を渡す（無ければ何もしない）。</summary>
    public void Flush()
    {
        _watch.Restart();
        if (_rows.Count == 0) return;
        var rows = _rows;
        _rows = [];
        flush(rows);
    }
}

/*
 * Builds the seed path from the given directory, or from seeds/graph_pagerank under the app base,
 * and opens that file lazily on the first FindSeed call.
 */
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

public sealed class GraphPagerankSeedRepository
{
    public const string SeedFileName = "graph_pagerank_seed.bin";

    private readonly string _path;
    private readonly int _lookbackDays;
    private GraphPagerankSeedFile? _seed;
    /// <summary>
    /// Set after the first attempt even when opening failed or the day count differed, so later
    /// calls return the cached null without touching the file again.
    /// </summary>
    private bool _opened;

    public GraphPagerankSeedRepository(string? dir, int lookbackDays)
    {
        _path = Path.Combine(dir ?? DefaultDir, SeedFileName);
        _lookbackDays = lookbackDays;
    }

    public static string DefaultDir => Path.Combine(AppContext.BaseDirectory, "seeds", "graph_pagerank");

    // null = シード無し/取得日数不一致/破損。1回だけ開く（失敗もキャッシュ）。
    public GraphPagerankSeedFile? FindSeed()
    {
        if (!_opened)
        {
            var s = GraphPagerankSeedFile.Open(_path);
            _seed = s is not null && s.LookbackDays == _lookbackDays ? s : null;
            _opened = true;
        }

        return _seed;
    }
}

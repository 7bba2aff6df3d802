/*
 * Exposes data state from DataStateRepository: whether any data is stored, change notifications,
 * the last import change, which record kind still needs a backfill and from when, and index
 * maintenance. It also estimates and formats how long a backfill takes. Each state query reads the
 * repository again instead of keeping a copy.
 */
using JvMlKeiba.Repository;
using JvMlKeiba.Store;

namespace JvMlKeiba.Services;

public sealed class DataStoreService
{
    private readonly DataStateRepository _repository;

    public DataStoreService(DataStateRepository repository)
    {
        _repository = repository;
    }

    public DataState GetState()
        => _repository.Get();

    public bool HasData => _repository.Get().HasAny;

    /// <summary>
    /// Handlers are added to and removed from the repository's own event, so this service holds no
    /// subscriptions itself.
    /// </summary>
    public event Action? Changed
    {
        add => _repository.Changed += value;
        remove => _repository.Changed -= value;
    }

    /// <summary>最後に入った中身の変わり方</summary>
    public ImportChange LastChange => _repository.LastChange;

    public System.Nullable<(RecordKind Kind, System.DateTime Oldest)> FindPendingBackfill()
    {
        var state = _repository.Get();
        // Kinds are checked in RecordKinds.Backfill order. The first kind that has been imported
        // but not yet backfilled is returned, and null means none remain.
        foreach (var kind in RecordKinds.Backfill)
        {
            if (state.LastTimestamp(kind.DataSpec) == "") continue;
            if (state.BackfilledKinds.Contains(kind.Id)) continue;
            // 始める日が最も古いレースの年より古いときは、その年の初めにそろえる
            var oldest = kind.BackfillFrom!.Value;
            var first = _repository.FindOldestRaceDate();
            // For a BackfillFrom of 2000-01-01 and an oldest race date of 20150510, the start
            // becomes 2015-01-01. When no race date exists or its first four characters are not a
            // plain number, BackfillFrom is kept, and a start is never moved earlier.
            if (first is not null && int.TryParse(first[..4], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var firstYear))
            {
                var from = new System.DateTime(firstYear, 1, 1);
                if (from > oldest) oldest = from;
            }
            return (kind, oldest);
        }
        return null;
    }

    // ===== バックフィルの所要時間の推定 =====

    public static int EstimateBackfillMinutes(System.DateTime from, System.DateTime today)
    {
        // Negative spans count as zero years. The formula allows 5 seconds per year with a minimum
        // of 1 minute: 30 years gives 150/60 = 2.5, which is rounded up to 3.
        var years = System.Math.Max(0d, (today - from).TotalDays / 365.25);
        return System.Math.Max(1, (int)System.Math.Ceiling(years * 5 / 60));
    }

    /// <summary>表示名（～分 → ～時間～分）</summary>
    public static string FormatMinutes(int minutes)
    {
        // 125 gives 約2時間5分, 120 gives 約2時間, and 45 gives 約45分.
        if (minutes >= 60)
            return minutes % 60 == 0 ? $"約{minutes / 60}時間" : $"約{minutes / 60}時間{minutes % 60}分";
        return $"約{minutes}分";
    }

    /// <summary>索引を作り直す</summary>
    public void RebuildIndex(System.Action<string> progress) => _repository.RebuildIndex(progress);

    /// <summary>索引のぬけがある</summary>
    public bool HasMissingIndexes() => _repository.HasMissingIndexes();

    /// <summary>足りない索引を作る（作った件数）</summary>
    public int BuildMissingIndexes(System.Action<string> progress) => _repository.BuildMissingIndexes(progress);
}

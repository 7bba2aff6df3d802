/*
 * Stores UmaRating entities as fixed-layout UmaRatingRecord structs in the ComputedStore's
 * UmaRating store. It reads them back by race code, by race code prefix, or through the "ByUma"
 * index. Every field maps one to one in both directions, and KeepOpen lets a batch of calls share
 * a single store opening.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Store;
using JvMlKeiba.Store.Computed;

namespace JvMlKeiba.Repository;

/// <summary>
/// UmaRating（馬基礎能力）の計算済みストアの I/O（全走破結果から再算出できる値）。
/// </summary>
public sealed class UmaRatingRepository {
    private readonly ComputedStore _computed;

    public UmaRatingRepository(ComputedStore computed) => _computed = computed;

    public int Save(IEnumerable<UmaRating> list) => _computed.UmaRating.Put(list.Select(ToRecord));
    /// <summary>
    /// Both race lookups go through the same Scan: one passes the full race code value and the
    /// other a prefix given by the caller.
    /// </summary>
    public List<UmaRating> FindByRaceCode(RaceCode raceCode) => _computed.UmaRating.Scan(raceCode.Value).Select(ToEntity).ToList();
    public List<UmaRating> FindByRaceCodePrefix(string prefix) => _computed.UmaRating.Scan(prefix).Select(ToEntity).ToList();
    /// <summary>
    /// Results are sorted ordinally by race code, whatever order the index yields.
    /// </summary>
    public List<UmaRating> FindByUmaCode(string umaCode) => _computed.UmaRating.ScanBy("ByUma", umaCode).Select(ToEntity).OrderBy(e => e.RaceCode.Value, StringComparer.Ordinal).ToList();
    public long Count() => _computed.UmaRating.Count();

    /// <summary>まとめて読み書きする区間の前後に置いて、ストアのオープンを一度きりにする。</summary>
    public IDisposable KeepOpen() => _computed.UmaRating.KeepOpen();

    private static UmaRatingRecord ToRecord(UmaRating e) {
        var r = new UmaRatingRecord {
            UmaRateBefore = e.UmaRateBefore,
            RaceUmaRate = e.RaceUmaRate,
            UmaRateAfter = e.UmaRateAfter,
            CurrentMu = e.CurrentMu,
            CurrentSigma = e.CurrentSigma,
            MaxMu = e.MaxMu,
            MaxSigma = e.MaxSigma,
            TotalRaces = e.TotalRaces
        };
        // Both codes go into fixed-width ASCII fields, and ToEntity reads them back through
        // RaceCodeS and UmaCodeS.
        FixedAscii.Write(r.RaceCode.AsSpan(), e.RaceCode.Value);
        FixedAscii.Write(r.UmaCode.AsSpan(), e.UmaCode);
        return r;
    }

    private static UmaRating ToEntity(UmaRatingRecord r) => new() {
        RaceCode = new RaceCode(r.RaceCodeS),
        UmaCode = r.UmaCodeS,
        UmaRateBefore = r.UmaRateBefore,
        RaceUmaRate = r.RaceUmaRate,
        UmaRateAfter = r.UmaRateAfter,
        CurrentMu = r.CurrentMu,
        CurrentSigma = r.CurrentSigma,
        MaxMu = r.MaxMu,
        MaxSigma = r.MaxSigma,
        TotalRaces = r.TotalRaces
    };
}

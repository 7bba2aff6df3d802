/*
 * Training records of the HC and WC kinds are read from the store's Chokyo section and turned into
 * Hanro and Wood entities. Every query follows the same path: it takes the raw records from a
 * scan, drops those whose data division is "0", parses the rest, and discards any parse that
 * yields null. The lookups are by horse code, by a date range, and by many horse codes at once.
 * The batch lookup scans whole years first and then trims to the exact dates. The metric methods
 * stream tuples for distribution statistics instead of entities, and the count helpers read slot
 * counts from the store.
 */
using System.Collections.Generic;
using System.Linq;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Jv;
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository
{
    /// <summary>HC（坂路）・WC（ウッド）に対するクエリメソッド群。</summary>
    public sealed class ChokyoRepository
    {
        /// <summary>
        /// Shared store that every query reads from; the repository itself holds no other state, so
        /// instances can be built freely over the same store.
        /// </summary>
        private readonly JvDataStore _store;
        public ChokyoRepository(JvDataStore store) { _store = store; }

        // ---------------------------------------------------------------
        // 馬コード指定
        // ---------------------------------------------------------------
        public List<Hanro> FindHanroByUmaCode(string umaCode)
        {
            // A null, empty or whitespace horse code returns a new empty list without touching the
            // store.
            if (string.IsNullOrWhiteSpace(umaCode)) return new List<Hanro>();
            // The trailing "!" only silences the nullable warning; the null parses have already
            // been removed by the Where before ToList.
            return _store.Chokyo.ScanByUma(RecordKinds.HC, umaCode)
                .Where(r => ChokyoParser.DataKubunOf(r) != "0")
                .Select(ChokyoParser.ParseHC)
                .Where(h => h != null).ToList()!;
        }

        public List<Wood> FindWoodByUmaCode(string umaCode)
        {
            // Same guard and same division filter as the HC lookup above, applied to WC records
            // parsed by ParseWC.
            if (string.IsNullOrWhiteSpace(umaCode)) return new List<Wood>();
            return _store.Chokyo.ScanByUma(RecordKinds.WC, umaCode)
                .Where(r => ChokyoParser.DataKubunOf(r) != "0")
                .Select(ChokyoParser.ParseWC)
                .Where(w => w != null).ToList()!;
        }

        // ---------------------------------------------------------------
        // 日付指定
        // ---------------------------------------------------------------
        /// <summary>
        /// 調教日の範囲で HC を取得。toDate 未指定時は chokyoDate と同日。
        /// </summary>
        public List<Hanro> FindHanroByDate(string chokyoDate, string? toDate = null)
        {
            // With toDate omitted the range collapses to one day, so FindHanroByDate("20240105")
            // scans from "20240105" to "20240105". No blank check is made here, unlike the
            // horse-code lookups.
            var to = toDate ?? chokyoDate;
            return _store.Chokyo.ScanByDate(RecordKinds.HC, chokyoDate, to)
                .Where(r => ChokyoParser.DataKubunOf(r) != "0")
                .Select(ChokyoParser.ParseHC)
                .Where(h => h != null).ToList()!;
        }

        public List<Wood> FindWoodByDate(string chokyoDate, string? toDate = null)
        {
            // Same single-day default as the HC date query; only the record kind and the parser
            // differ.
            var to = toDate ?? chokyoDate;
            return _store.Chokyo.ScanByDate(RecordKinds.WC, chokyoDate, to)
                .Where(r => ChokyoParser.DataKubunOf(r) != "0")
                .Select(ChokyoParser.ParseWC)
                .Where(w => w != null).ToList()!;
        }

        /// <summary>
        /// 複数の馬コードに対する HC 取得。各馬で [fromDate, toDate] の期間を絞る。
        /// </summary>
        public Dictionary<string, List<Hanro>> FindHanroByUmaCodes(IEnumerable<string> umaCodes, string fromDate, string toDate)
        {
            // The store is scanned by year only, using the first four characters of each date, so
            // whole years come back. The date filter below then trims to the exact inclusive
            // range. Example: "20230615" to "20240110" scans years "2023" to "2024" and keeps only
            // dates from 20230615 to 20240110. A date shorter than four characters makes the slice
            // throw.
            var raw = _store.Chokyo.ScanByUmas(RecordKinds.HC, umaCodes, fromDate[..4], toDate[..4]);
            // Keys come from whatever the scan returned. A horse whose records all fall outside
            // the range stays in the result with an empty list. Ordinal comparison orders the
            // dates correctly only when they are digit strings of equal width.
            return raw.ToDictionary(
                kv => kv.Key,
                kv => kv.Value.Where(r => ChokyoParser.DataKubunOf(r) != "0")
                              .Select(ChokyoParser.ParseHC)
                              .Where(h => h != null && string.CompareOrdinal(h.ChokyoDate, fromDate) >= 0
                                                    && string.CompareOrdinal(h.ChokyoDate, toDate) <= 0)
                              .ToList()!);
        }

        public Dictionary<string, List<Wood>> FindWoodByUmaCodes(IEnumerable<string> umaCodes, string fromDate, string toDate)
        {
            // WC counterpart of the batch HC lookup: same year-level scan, same division filter
            // and same inclusive ordinal trim on ChokyoDate.
            var raw = _store.Chokyo.ScanByUmas(RecordKinds.WC, umaCodes, fromDate[..4], toDate[..4]);
            return raw.ToDictionary(
                kv => kv.Key,
                kv => kv.Value.Where(r => ChokyoParser.DataKubunOf(r) != "0")
                              .Select(ChokyoParser.ParseWC)
                              .Where(w => w != null && string.CompareOrdinal(w.ChokyoDate, fromDate) >= 0
                                                    && string.CompareOrdinal(w.ChokyoDate, toDate) <= 0)
                              .ToList()!);
        }

        // ---------------------------------------------------------------
        // 総走破時間分布・全履歴統計
        // ---------------------------------------------------------------

        /// <summary>
        /// 全 HC をメトリクス付きで列挙する。総走破時間分布の「すべて」用。
        /// </summary>
        public IEnumerable<(string UmaCode, string ChokyoDate, string[] Metrics)> ReadAllHanroMetrics()
            => _store.Chokyo.ReadAll(RecordKinds.HC)
                .Where(r => ChokyoParser.DataKubunOf(r) != "0")
                .Select(ChokyoParser.HanroMetricValues);

        /// <summary>
        /// 調教日の範囲で HC を列挙する。総走破時間分布の期間指定用。
        /// ScanByDate 同様 [fromDate, toDate] 両端含む。
        /// </summary>
        public IEnumerable<(string UmaCode, string ChokyoDate, string[] Metrics)> FindHanroMetricsByDate(string fromDate, string toDate)
            => _store.Chokyo.ScanByDate(RecordKinds.HC, fromDate, toDate)
                .Where(r => ChokyoParser.DataKubunOf(r) != "0")
                .Select(ChokyoParser.HanroMetricValues);

        /// <summary>全 WC をメトリクス付きで列挙する（総走破時間分布）。</summary>
        public IEnumerable<(string UmaCode, string ChokyoDate, string Course, string[] Metrics)> ReadAllWoodMetrics()
            => _store.Chokyo.ReadAll(RecordKinds.WC)
                .Where(r => ChokyoParser.DataKubunOf(r) != "0")
                .Select(ChokyoParser.WoodMetricValues);

        /// <summary>調教日の範囲で WC を列挙する（期間指定用）。ScanByDate 同様両端含む。</summary>
        public IEnumerable<(string UmaCode, string ChokyoDate, string Course, string[] Metrics)> FindWoodMetricsByDate(string fromDate, string toDate)
            => _store.Chokyo.ScanByDate(RecordKinds.WC, fromDate, toDate)
                .Where(r => ChokyoParser.DataKubunOf(r) != "0")
                .Select(ChokyoParser.WoodMetricValues);

        /// <summary>
        /// This checks the raw slot count for WC, not the division-filtered records, so it reflects
        /// storage rather than what the queries would return.
        /// </summary>
        public bool HasWood() => _store.Chokyo.SlotCount(RecordKinds.WC) > 0;
        public bool HasHanro() => _store.Chokyo.SlotCount(RecordKinds.HC) > 0;

        /// <summary>
        /// Works for any record kind, not only HC and WC.
        /// </summary>
        public long Count(RecordKind kind) => _store.Chokyo.SlotCount(kind);
    }
}

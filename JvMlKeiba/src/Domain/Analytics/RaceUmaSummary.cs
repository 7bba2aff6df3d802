/*
 * Accumulates race entries into summary rows per label for every RaceUmaSummaryKey, plus an
 * overall Total. For each counted run, Add also stores one label index per key and the finish,
 * popularity and odds in fixed-size chunks. This lets Cross tabulate any two keys later without
 * the original entries. That stored data is dropped once MaxCrossRuns is exceeded. Keys whose runs
 * cannot be recorded as one index are flagged, and Cross refuses them. RowsOf filters rows by a
 * minimum total and orders them.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Analytics;

public sealed class RaceUmaSummary
{
    public const int MaxCrossRuns = 600_000;
    /// <summary>
    /// Runs are stored in chunks of 4096, so storage grows by adding arrays and never copies one
    /// large array.
    /// </summary>
    private const int ChunkRuns = 4096;
    /// <summary>
    /// Marks a run that has no usable label for a key.
    /// </summary>
    private const ushort NoLabel = ushort.MaxValue;

    private static readonly int KeyCount = RaceUmaSummaryKey.All.Count;
    private readonly Dictionary<string, RaceUmaSummaryRow>[] _rows = RaceUmaSummaryKey.All.Select(_ => new Dictionary<string, RaceUmaSummaryRow>(StringComparer.Ordinal)).ToArray();

    public int Count { get; private set; }

    public bool CrossAvailable => _labelChunks != null;

    public RaceUmaSummaryRow Total { get; } = new() { Label = "合計" };

    /// <summary>
    /// Holds KeyCount label indexes per run, laid out as chunk[inChunk * KeyCount + keyIndex]; it
    /// becomes null when cross data is dropped.
    /// </summary>
    private List<ushort[]> _labelChunks = new();

    private List<(byte Chaku, byte Ninki, float Odds)[]> _resultChunks = new();

    /// <summary>
    /// Set for a key when some run's label could not be stored as a single index, which makes Cross
    /// return null for that key.
    /// </summary>
    private readonly bool[] _tooManyLabels = new bool[KeyCount];

    public void Add(RaceUma h, RaceUmaSummaryKetto ketto, RaceUma? prev = null)
    {
        // Entries that do not count toward finishing tallies change nothing, not even Total or
        // Count.
        if (!h.Chakujun.CountsInChakudosu)
        {
            return;
        }
        var run = Count++;
        Total.Add(h);
        // When the zero-based run reaches 600,000, both stores are released, and CrossAvailable
        // stays false after that.
        if (_labelChunks != null && run >= MaxCrossRuns)
        {
            _labelChunks = null!;
        }
        if (_labelChunks == null)
        {
            _resultChunks = null!;
        }
        ushort[]? chunk = null;
        // E.g. run 4097 goes into chunk 1 at slot 1.
        var inChunk = run % ChunkRuns;
        if (_labelChunks != null)
        {
            if (inChunk == 0)
            {
                _labelChunks.Add(new ushort[ChunkRuns * KeyCount]);
                _resultChunks.Add(new (byte, byte, float)[ChunkRuns]);
            }
            chunk = _labelChunks[^1];
            // The finish is clamped to 255, a missing popularity is stored as 0 and missing odds
            // as NaN; Cross turns 0 and NaN back into null.
            _resultChunks[^1][inChunk] = ((byte)Math.Min(h.Chakujun.ToI, 255), h.Ninki.HasValue ? (byte)Math.Min(h.Ninki.ToI, 255) : (byte)0,
                h.Odds.HasValue ? (float)h.Odds.ToF : float.NaN);
        }
        for (var ki = 0; ki < _rows.Length; ki++)
        {
            var key = RaceUmaSummaryKey.All[ki];
            if (key.IsMulti)
            {
                foreach (var (label, order) in key.Labels(h, ketto, prev))
                {
                    if (!_rows[ki].TryGetValue(label, out var r))
                    {
                        r = _rows[ki][label] = new RaceUmaSummaryRow { Label = label, Order = order, Index = _rows[ki].Count };
                    }
                    r.Add(h);
                }
                // A multi key can give several labels per run, so no single index can be stored
                // and the key is flagged.
                _tooManyLabels[ki] = true;
                if (chunk != null)
                {
                    chunk[inChunk * KeyCount + ki] = NoLabel;
                }
                continue;
            }
            (string Label, IComparable Order)? l = key.Of(h, ketto, prev);
            string label2;
            IComparable order2;
            if (l is { } value)
            {
                (label2, order2) = value;
            }
            else
            {
                if (chunk != null)
                {
                    chunk[inChunk * KeyCount + ki] = NoLabel;
                }
                continue;
            }
            if (!_rows[ki].TryGetValue(label2, out var row))
            {
                row = _rows[ki][label2] = new RaceUmaSummaryRow { Label = label2, Order = order2, Index = _rows[ki].Count };
            }
            row.Add(h);
            if (chunk != null)
            {
                // An index of 65535 or more would collide with NoLabel, so the run gets no label
                // and the key is flagged.
                if (row.Index >= NoLabel)
                {
                    _tooManyLabels[ki] = true;
                    chunk[inChunk * KeyCount + ki] = NoLabel;
                }
                else
                {
                    chunk[inChunk * KeyCount + ki] = (ushort)row.Index;
                }
            }
        }
    }

    public RaceUmaCross? Cross(RaceUmaSummaryKey rowKey, RaceUmaSummaryKey columnKey, int minTotal = 1, int maxColumns = 40)
    {
        // Maps each label's Index to its position in the shown list, or -1 if it was filtered out.
        // Indexes are assigned 0 to Count-1 in insertion order, so an array of label count covers
        // them all.
        int[] Positions(Dictionary<string, RaceUmaSummaryRow> labels, List<RaceUmaSummaryRow> shown)
        {
            var pos = Enumerable.Repeat(-1, labels.Count).ToArray();
            for (var i = 0; i < shown.Count; i++)
            {
                pos[shown[i].Index] = i;
            }
            return pos;
        }
        if (!CrossAvailable)
        {
            return null;
        }
        var keys = RaceUmaSummaryKey.All.ToList();
        var ri = keys.IndexOf(rowKey);
        var ci = keys.IndexOf(columnKey);
        if (_tooManyLabels[ri] || _tooManyLabels[ci])
        {
            return null;
        }
        var rowRows = RowsOf(rowKey, minTotal);
        var colRows = RowsOf(columnKey, minTotal);
        // Columns beyond maxColumns are dropped from the table, and their number is kept in
        // HiddenColumns.
        var cols = colRows.Take(maxColumns).ToList();
        var result = new RaceUmaCross
        {
            Rows = rowRows,
            Columns = cols,
            HiddenColumns = colRows.Count - cols.Count,
            Cells = rowRows.Select(_ => cols.Select(_ => new RaceUmaSummaryRow()).ToArray()).ToArray()
        };
        var rowPos = Positions(_rows[ri], rowRows);
        var colPos = Positions(_rows[ci], cols);
        // Every stored run is replayed. Runs with no label in either key, or with a label outside
        // the shown rows or columns, are skipped.
        for (var run = 0; run < Count; run++)
        {
            var chunk = _labelChunks[run / ChunkRuns];
            var at = run % ChunkRuns * KeyCount;
            var rl = chunk[at + ri];
            var cl = chunk[at + ci];
            if (rl == NoLabel || cl == NoLabel)
            {
                continue;
            }
            var rp = rowPos[rl];
            var cp = colPos[cl];
            if (rp < 0 || cp < 0)
            {
                continue;
            }
            var (chaku, ninki, odds) = _resultChunks[run / ChunkRuns][run % ChunkRuns];
            result.Cells[rp][cp].Add(chaku, float.IsNaN(odds) ? null : odds, ninki == 0 ? null : ninki);
        }
        return result;
    }

    public List<RaceUmaSummaryRow> RowsOf(RaceUmaSummaryKey key, int minTotal = 1)
    {
        var index = RaceUmaSummaryKey.All.ToList().IndexOf(key);
        var order = _rows[index].Values.Where(r => r.Total >= minTotal);
        // Keys sorted by total put larger totals first, then more wins, then the label in ordinal
        // order. Other keys use their Order value, then the label.
        return (key.SortByTotal ? order.OrderByDescending(r => r.Total).ThenByDescending(r => r.Chaku1).ThenBy(r => r.Label, StringComparer.Ordinal)
            : order.OrderBy(r => r.Order).ThenBy(r => r.Label, StringComparer.Ordinal)).ToList();
    }
}

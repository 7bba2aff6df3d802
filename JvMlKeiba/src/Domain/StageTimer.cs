/*
 * Accumulates elapsed ticks and call counts per stage name in one shared dictionary. Measure
 * returns a Scope that takes its start timestamp when constructed and adds its elapsed time when
 * disposed. When Enabled is false it returns a single shared object that does nothing, so disabled
 * timing allocates nothing. Report turns ticks into milliseconds with Stopwatch.Frequency.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace JvMlKeiba.Domain;

/// <summary>
/// メソッド粒度のストップウォッチ。既存メソッドの先頭に
/// <c>using var _ = StageTimer.Measure("名前");</c> を足すだけで、素の実行
/// （<see cref="Enabled"/> が偽）では何も計測しない。ステージはネストしてよい。
/// </summary>
public static class StageTimer
{
    private sealed class Scope : IDisposable
    {
        private readonly string _name;
        private readonly long _start = Stopwatch.GetTimestamp();

        public Scope(string name) => _name = name;

        public void Dispose()
        {
            var elapsed = Stopwatch.GetTimestamp() - _start;
            // Scopes can be disposed on different threads, and the read-then-write of the tuple
            // must not interleave.
            lock (Totals)
            {
                // An unseen name yields (0, 0), so its first call stores (elapsed, 1).
                var prev = Totals.GetValueOrDefault(_name);
                Totals[_name] = (prev.Ticks + elapsed, prev.Calls + 1);
            }
        }
    }

    private sealed class Nothing : IDisposable
    {
        public static readonly Nothing Instance = new();

        public void Dispose() { }
    }

    private static readonly Dictionary<string, (long Ticks, int Calls)> Totals = new();

    public static bool Enabled;

    /// <summary>
    /// Enabled is read only here, so a scope opened while it was true still records after it turns
    /// false.
    /// </summary>
    public static IDisposable Measure(string name) =>
        Enabled ? new Scope(name) : Nothing.Instance;

    public static void Reset()
    {
        lock (Totals) Totals.Clear();
    }

    /// <summary>
    /// 合計ミリ秒の大きい順。呼び出し回数も添える。
    /// </summary>
    public static IEnumerable<(string Name, double TotalMs, int Calls)> Report() =>
            Totals
            .Select(kv => (kv.Key, kv.Value.Ticks * 1000.0 / Stopwatch.Frequency, kv.Value.Calls))
            .OrderByDescending(t => t.Item2);
}

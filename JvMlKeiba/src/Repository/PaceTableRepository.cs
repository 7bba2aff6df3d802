/*
 * Keeps the pace standard table as a JSON file in the computed store's directory. The path is
 * rebuilt from _computed.Dir on each access, and PaceTable itself does the loading and saving.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Ri;
using JvMlKeiba.Store;
using System.Runtime.CompilerServices;

namespace JvMlKeiba.Repository;

/// <summary>
/// ペース標準表 (<c>computed/pace_table.json</c>) への読み書き。
/// </summary>
public sealed class PaceTableRepository
{
    private readonly ComputedStore _computed;

    public PaceTableRepository(ComputedStore computed) => _computed = computed;

    /// <summary>computed/pace_table.json のパス (存在するか否かは問わない)。</summary>
    public string TablePath => Path.Combine(_computed.Dir, "pace_table.json");

    /// <summary>標準表を読む。</summary>
    public PaceTable? FindTable() => PaceTable.Load(TablePath);

    /// <summary>標準表を computed/pace_table.json へ書く。</summary>
    public void SaveTable(PaceTable table) => table.Save(TablePath);
}

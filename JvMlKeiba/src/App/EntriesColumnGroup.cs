/*
 * Describes one tab's column group, with a title, grid columns and an optional short title, id and
 * per-column ids; Ids returns its arguments unchanged as an array.
 */
using JvMlKeiba.Controls;

namespace JvMlKeiba.App;

// タブの列グループ定義
internal sealed record EntriesColumnGroup(string Title, GridColumn[] Columns,
    string? ShortTitle = null, string? Id = null, string[]? ColumnIds = null)
{
    // 列IDをそのまま配列として返す
    public static string[] Ids(params string[] ids) => ids;

    /// <summary>
    /// Ten column ids used for the past-run columns.
    /// </summary>
    public static readonly string[] PastRunColumnIds = Ids(
        "a5a1sba9", "viae7u6z", "vcaw7p9m", "qby788s9", "hl2arna8",
        "rsrn9fuy", "nhur8uuw", "o0h54fxp", "u8mgg3k4", "t5ixrq27");
}

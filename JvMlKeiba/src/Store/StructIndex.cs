/*
 * Pairs a name with a function that turns an unmanaged struct into its string key; it holds
 * nothing else.
 */
namespace JvMlKeiba.Store;

/// <summary>
/// 構造体1行の検索索引。2ファイル式(RaceTableFile/EntryFile)と1ファイル式
/// (TargetFile)の両方に付く。キーは9桁の主キーに前方方向の文字列比較で効くよう
/// 整形済みの文字列で返す
/// </summary>
public sealed class StructIndex<T> where T : unmanaged
{
    public string Name { get; }
    public Func<T, string> Key { get; }
    public StructIndex(string name, Func<T, string> key) { Name = name; Key = key; }
}

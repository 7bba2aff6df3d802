/*
 * Reads a text file of row numbers into a training list and a test list. A header line starting
 * with "train " or "test " picks the list, and each following non-empty line is parsed as an
 * invariant-culture integer and appended to it.
 */
namespace JvMlKeiba.Training.Data;

/// <summary>
/// 学習用と評価用の行番号。
/// </summary>
public sealed record DataSplit(IReadOnlyList<int> Train, IReadOnlyList<int> Test)
{
    /// <summary>分割ファイルを読む。「train 」「test 」で始まる行の後に、行番号が1行ずつ並ぶ。</summary>
    public static DataSplit Read(string path)
    {
        var train = new List<int>();
        var test = new List<int>();
        List<int>? current = null;
        foreach (var line in File.ReadLines(path))
        {
            if (line.StartsWith("train "))
            {
                current = train;
            }
            else if (line.StartsWith("test "))
            {
                current = test;
            }
            else if (line.Length > 0)
            {
                // A number line before any header leaves current null and throws here. A repeated
                // header appends to the same list again.
                current!.Add(int.Parse(line, System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        return new DataSplit(train, test);
    }
}

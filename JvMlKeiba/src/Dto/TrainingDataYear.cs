/*
 * Summary of one year of training data: rows, bytes and write time.
 */
namespace JvMlKeiba.Dto;

/// <summary>管理の訓練データ一覧で、年を選ぶコンボに並べる年</summary>
public sealed class TrainingDataYear
{
    public int Year;
    public long RowCount;
    public long Bytes;
    public DateTime Written;
}

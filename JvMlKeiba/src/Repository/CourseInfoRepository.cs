/*
 * Reads CS course records from the JV data store by a key prefix of place code plus distance. It
 * skips records that are shorter than the CS length or whose byte 2 is '0'. Fixed ASCII fields and
 * a Shift_JIS description are sliced from each record into CourseInfo entities.
 */
using System.Text;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Jv;
using JvMlKeiba.Store;

namespace JvMlKeiba.Repository;

/// <summary>
/// JV‑Data のコース情報（CS）リポジトリ。
/// データ区分が "0" のレコードは読み飛ばす。
/// </summary>
public sealed class CourseInfoRepository
{
    private static readonly Encoding Sjis = Encoding.GetEncoding(932);
    private readonly JvDataStore _store;

    public CourseInfoRepository(JvDataStore store) => _store = store;

    /// <summary>全コース情報を返す。</summary>
    public List<CourseInfo> FindAll() => FindByPlaceAndKyori("", "");

    /// <summary>
    /// The prefix is jyoCD followed by kyori, so distance narrows the scan only when a place code
    /// is given. FindAll passes two empty strings to scan everything.
    /// </summary>
    public List<CourseInfo> FindByPlaceAndKyori(string jyoCD, string kyori)
    {
        return _store.Scan(RecordKinds.CS, jyoCD + kyori)
            .Where(raw => raw is not null && raw.Length >= RecordKinds.CS.Length && raw[2] != (byte)'0')
            .Select(raw => new CourseInfo
            {
                JyoCD = Encoding.ASCII.GetString(raw, 11, 2),
                Kyori = Encoding.ASCII.GetString(raw, 13, 4),
                TrackCD = Encoding.ASCII.GetString(raw, 17, 2),
                KaishuDate = Encoding.ASCII.GetString(raw, 19, 8),
                Description = NameText.Normalize(JvRecords.TrimJa(Sjis.GetString(raw, 27, 6800))),
            })
            .ToList();
    }
}

/*
 * Stores externally fetched odds as one indented JSON file per race, at external_odds/<first four
 * characters of race code>/<race code>.json. Save maps the entity to the private Row and EntryRow
 * classes and writes through a temporary file that is then moved into place. FindByRaceCode reads
 * a file back and returns null when it is missing, unreadable or unparsable. It rebuilds Odds and
 * Ninki from plain numbers and takes RaceCode from its argument rather than from the file.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Repository;

/// <summary>
/// 外部取得オッズのリポジトリ。
///
/// ★ 自動更新では触らない。
///
/// 1 レース 1 ファイルの JSON に置くので、読むファイルをレースコードから組み立てられる。
/// </summary>
public sealed class ExternalOddsRepository
{
    private readonly string _dir;

    /// <param name="dataRoot">ユーザーデータフォルダ（AppData\Roaming\JvMlKeiba）</param>
    public ExternalOddsRepository(string dataRoot) => _dir = System.IO.Path.Combine(dataRoot, "external_odds");

    // 年はレースコード先頭の 4 桁から取る。
    private string PathOf(RaceCode raceCode) =>
        System.IO.Path.Combine(_dir, raceCode.Value[..4], raceCode.Value + ".json");

    /// <summary>レースのオッズ。ファイルが無いか読めなければ null。</summary>
    public ExternalOdds? FindByRaceCode(RaceCode raceCode)
    {
        string path = PathOf(raceCode);
        if (!System.IO.File.Exists(path))
        {
            return null;
        }
        Row? row;
        try
        {
            // A file holding the JSON literal null gives a null row, which is handled below.
            row = JsonSerializer.Deserialize<Row>(System.IO.File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is JsonException or System.IO.IOException)
        {
            // 壊れたファイルは無いものとして扱う。同じ RaceCode で保存し直せば復旧する。
            return null;
        }
        if (row is null)
        {
            return null;
        }
        // The null fallbacks are needed because explicit nulls in the JSON override the Row
        // initializers.
        return new ExternalOdds
        {
            RaceCode = raceCode,
            Source = row.Source ?? "",
            Kind = row.Kind ?? "",
            FetchedAt = row.FetchedAt,
            AnnouncedAt = row.AnnouncedAt,
            Entries = (row.Entries ?? [])
                .Select(e => new ExternalOddsEntry
                {
                    Umaban = e.Umaban,
                    Odds = Odds.FromDouble(e.Odds),
                    Ninki = new Ninki(e.Ninki.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                }).ToList(),
        };
    }

    /// <summary>同じレースのファイルは上書きする。</summary>
    public void Save(ExternalOdds odds)
    {
        string path = PathOf(odds.RaceCode);
        // Creates the year folder on the first save for that year.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);

        // The file stores RaceCode, but reading uses the argument instead.
        var row = new Row
        {
            RaceCode = odds.RaceCode.Value,
            Source = odds.Source,
            Kind = odds.Kind,
            FetchedAt = odds.FetchedAt,
            AnnouncedAt = odds.AnnouncedAt,
            Entries = odds.Entries.Select(e => new EntryRow
            {
                Umaban = e.Umaban,
                Odds = e.Odds.ToF,
                Ninki = e.Ninki.ToI,
            }).ToList(),
        };

        // 一時ファイルから move で置く: 読み手が書き込み途中のファイルを見ない。
        string tmp = path + ".tmp";
        System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(row, Json));
        System.IO.File.Move(tmp, path, overwrite: true);
    }

    /// <summary>
    /// Allowing all Unicode ranges keeps non-ASCII text unescaped in the output.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };

    private sealed class Row
    {
        public string RaceCode { get; set; } = "";
        public string Source { get; set; } = "";
        public string Kind { get; set; } = "";
        public DateTime FetchedAt { get; set; }
        /// <summary>
        /// This timestamp may be absent, in which case it is null.
        /// </summary>
        public DateTime? AnnouncedAt { get; set; }
        public List<EntryRow> Entries { get; set; } = [];
    }

    private sealed class EntryRow
    {
        public int Umaban { get; set; }
        public double Odds { get; set; }
        public int Ninki { get; set; }
    }
}

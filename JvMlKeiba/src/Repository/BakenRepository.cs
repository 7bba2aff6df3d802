/*
 * Keeps bets (Baken) in one JSON file per race year under dir, such as 2024.json, where the year
 * is the first four characters of the race date. Every operation loads a whole year file, works on
 * the list in memory and writes the whole file back through a temporary file. Queries and Delete
 * treat an unreadable year as empty. Save and SaveMany use the strict reader, so an unreadable
 * file throws instead of being overwritten. Bets are matched by Id, and saving an existing Id
 * replaces that bet in place.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Baken;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace JvMlKeiba.Repository;

/// <summary>
/// 馬券を年ごとのjsonファイルに保存する。
/// </summary>
public sealed class BakenRepository(string dir)
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };

    private string PathOf(int year) => Path.Combine(dir, year.ToString(CultureInfo.InvariantCulture) + ".json");

    public List<Baken> FindByRaceCode(RaceCode raceCode) =>
        ReadYear(YearOf(raceCode)).Where(b => b.RaceCode.Value == raceCode.Value).ToList();

    /// <summary>
    /// Bounds are race-date strings compared ordinally, and either may be empty for no bound. Only
    /// year files inside the bounds' first four digits are opened: from 20231215 to 20240110 reads
    /// 2023 and 2024, and each bet is then filtered by its full date.
    /// </summary>
    public List<Baken> FindByRaceDateRange(string from, string to)
    {
        var years = Years();
        var fromYear = from.Length >= 4 ? int.Parse(from[..4], CultureInfo.InvariantCulture) : int.MinValue;
        var toYear = to.Length >= 4 ? int.Parse(to[..4], CultureInfo.InvariantCulture) : int.MaxValue;
        return years
            .Where(y => y >= fromYear && y <= toYear)
            .SelectMany(ReadYear)
            .Where(b => (from == "" || string.CompareOrdinal(b.RaceCode.RaceDate, from) >= 0)
                     && (to   == "" || string.CompareOrdinal(b.RaceCode.RaceDate, to)   <= 0))
            .ToList();
    }

    public void Save(Baken baken)
    {
        var year = YearOf(baken.RaceCode);
        var list = ReadYearStrict(year);
        // An existing Id keeps its position in the list; a new one goes at the end.
        var i = list.FindIndex(b => b.Id == baken.Id);
        if (i >= 0) list[i] = baken; else list.Add(baken);
        WriteYear(year, list);
    }

    /// <summary>年ごとにまとめて読み書きする。</summary>
    public void SaveMany(IEnumerable<Baken> bakens)
    {
        foreach (var group in bakens.GroupBy(b => YearOf(b.RaceCode)))
        {
            var list = ReadYearStrict(group.Key);
            // Maps each Id to its position in the list. New bets are added to it too, so a
            // repeated Id within one call replaces the earlier bet instead of appending twice.
            var index = list.Select((b, i) => (b.Id, i)).ToDictionary(x => x.Id, x => x.i);
            foreach (var baken in group)
            {
                if (index.TryGetValue(baken.Id, out var i)) list[i] = baken;
                else { index[baken.Id] = list.Count; list.Add(baken); }
            }
            WriteYear(group.Key, list);
        }
    }

    public void Delete(Baken baken)
    {
        var year = YearOf(baken.RaceCode);
        var list = ReadYear(year);
        // A missing or unreadable year reads as empty, removes nothing and so leaves the file
        // untouched.
        if (list.RemoveAll(b => b.Id == baken.Id) > 0) WriteYear(year, list);
    }

    private static int YearOf(RaceCode raceCode) => int.Parse(raceCode.RaceDate[..4], CultureInfo.InvariantCulture);

    private List<int> Years()
    {
        if (!Directory.Exists(dir)) return [];
        // NumberStyles.None rejects signs and spaces. File names that are not a positive number
        // map to 0 and are dropped.
        return Directory.GetFiles(dir, "*.json")
            .Select(f => int.TryParse(Path.GetFileNameWithoutExtension(f), System.Globalization.NumberStyles.None,
                CultureInfo.InvariantCulture, out var y) ? y : 0)
            .Where(y => y > 0)
            .OrderBy(y => y)
            .ToList();
    }

    private List<Baken> ReadYear(int year)
    {
        try
        {
            return ReadYearStrict(year);
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            // 壊れたら空として扱う。アプリは落とさない
            return [];
        }
    }

    private List<Baken> ReadYearStrict(int year)
    {
        var file = PathOf(year);
        if (!File.Exists(file)) return [];
        var rows = JsonSerializer.Deserialize<List<Row>>(File.ReadAllText(file), Json) ?? [];
        // Rows with an empty Id or Code, or a RaceCode not exactly 16 characters long, are
        // skipped.
        return rows.Where(r => r.Id != "" && r.RaceCode.Length == 16 && r.Code != "")
                   .Select(ToEntity).ToList();
    }

    private void WriteYear(int year, List<Baken> list)
    {
        Directory.CreateDirectory(dir);
        var file = PathOf(year);
        var tmp = file + ".tmp";
        // Writing the temporary file first and then moving it over the old one means a failed
        // write can't leave a half-written year file.
        File.WriteAllText(tmp, JsonSerializer.Serialize(list.Select(ToRow).ToList(), Json));
        File.Move(tmp, file, overwrite: true);
    }

    private static Baken ToEntity(Row r) => new()
    {
        Id = r.Id,
        RaceCode = new RaceCode(r.RaceCode),
        Type = BetType.FromName(r.Type),
        Code = r.Code ?? "",
        Amount = r.Amount,
        CreatedAt = r.CreatedAt ?? "",
        UpdatedAt = r.UpdatedAt ?? "",
        PurchasedAmount = r.PurchasedAmount,
        PurchasedAt = r.PurchasedAt ?? "",
    };

    private static Row ToRow(Baken b) => new()
    {
        Id = b.Id, RaceCode = b.RaceCode.Value, Type = b.Type.Name, Code = b.Code,
        Amount = b.Amount, CreatedAt = b.CreatedAt, UpdatedAt = b.UpdatedAt,
        PurchasedAmount = b.PurchasedAmount, PurchasedAt = b.PurchasedAt,
    };

    /// <summary>
    /// Shape of one JSON entry; the "" defaults make absent fields read as empty strings.
    /// </summary>
    private sealed class Row
    {
        public string Id { get; set; } = "";
        public string RaceCode { get; set; } = "";
        public string Type { get; set; } = "";
        public string Code { get; set; } = "";
        public int Amount { get; set; }
        public string CreatedAt { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
        public int PurchasedAmount { get; set; }
        public string PurchasedAt { get; set; } = "";
    }
}

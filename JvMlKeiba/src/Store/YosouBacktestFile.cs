/*
 * Serializes backtest races to a tab-separated text file and reads them back as a lazy sequence.
 * Write emits one R line per race, followed by one U line per horse with each extra value as
 * key=value. Read rebuilds each race by collecting the U lines that follow the most recent R line.
 */
using System.Globalization;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Yosou;

namespace JvMlKeiba.Store;

/// <summary>
/// 予想ロジックのバックテストのワーカーが書くレースのファイル（UTF-8、タブ区切り）。
/// レースの行「R コード トラック 条件 グレード 種別 重量 記号 距離 登録頭数」に続けて、
/// 出走馬ごとに「U 馬番 馬名 入線 確定 異常 オッズ 人気 単勝払戻 複勝払戻 項目=値…」（値が無ければ空）。
/// </summary>
public static class YosouBacktestFile
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Write(TextWriter writer, YosouBacktestRace race)
    {
        writer.WriteLine(string.Join("\t", "R", race.RaceCode.Value, race.TrackCode, race.JokenCode, race.GradeCode,
            race.ShubetsuCode, race.JuryoCode, race.KigoCode, race.Kyori.ToString(Inv), race.TorokuTosu.ToString(Inv)));
        foreach (var u in race.Umas)
        {
            // Tabs in the horse name become spaces, so the name cannot split into extra fields.
            var fields = new List<string>
            {
                "U", u.Umaban.ToString(Inv), u.UmaName.Replace('\t', ' '),
                u.Chakujun.NyusenCode, u.Chakujun.KakuteiCode, u.Chakujun.IjoCode,
                u.Odds.Code, u.Ninki.Code, u.TanshoPay.ToString(Inv), u.FukushoPay.ToString(Inv),
            };
            // The "R" format round-trips the double; a null value is written as "key=" with
            // nothing after it, which Read turns back into null.
            fields.AddRange(u.Values.Select(kv => kv.Key + "=" + (kv.Value is { } v ? v.ToString("R", Inv) : "")));
            writer.WriteLine(string.Join("\t", fields));
        }
    }

    public static IEnumerable<YosouBacktestRace> Read(string path)
    {
        YosouBacktestRace? race = null;
        foreach (var line in File.ReadLines(path))
        {
            var f = line.Split('\t');
            // Lines whose first field is neither R nor U, or that have fewer than 10 fields, are
            // skipped; U lines before any R line are dropped too.
            if (f[0] == "R" && f.Length >= 10)
            {
                // A race is yielded only when the next R line starts or the file ends, so all of
                // its U lines have been added first.
                if (race != null) yield return race;
                race = new YosouBacktestRace
                {
                    RaceCode = new RaceCode(f[1]),
                    TrackCode = f[2],
                    JokenCode = f[3],
                    GradeCode = f[4],
                    ShubetsuCode = f[5],
                    JuryoCode = f[6],
                    KigoCode = f[7],
                    Kyori = int.Parse(f[8], Inv),
                    TorokuTosu = int.Parse(f[9], Inv),
                };
            }
            else if (f[0] == "U" && f.Length >= 10 && race != null)
            {
                var uma = new YosouBacktestUma
                {
                    Umaban = int.Parse(f[1], Inv),
                    UmaName = f[2],
                    Chakujun = new Chakujun(f[3], f[4], f[5]),
                    Odds = new Odds(f[6]),
                    Ninki = new Ninki(f[7]),
                    TanshoPay = long.Parse(f[8], Inv),
                    FukushoPay = long.Parse(f[9], Inv),
                };
                foreach (var pair in f.Skip(10))
                {
                    // The last '=' splits the key from the value, so a key may itself contain '='.
                    // For example, "a=b=1.5" gives the key "a=b" and 1.5. Fields without '=' are
                    // ignored.
                    var eq = pair.LastIndexOf('=');
                    if (eq < 0) continue;
                    var value = pair[(eq + 1)..];
                    uma.Values[pair[..eq]] = value == "" ? null : double.Parse(value, NumberStyles.Float, Inv);
                }
                race.Umas.Add(uma);
            }
        }
        if (race != null) yield return race;
    }
}

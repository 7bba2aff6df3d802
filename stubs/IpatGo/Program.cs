// Stand-in for ipatgo.exe, the outside program through which IpatService votes on JRA's IPAT.
// It never reaches a betting service: it records what it is sent and answers as IpatService reads it.
//   ipatgo file    INETID KANYUSHA PIN PARS <vote csv>  → each line recorded in votes.csv with a receipt number; exit 0
//                  (exit 1 after recording when a file named "fail" is beside the exe: the app then queries history)
//   ipatgo deposit INETID KANYUSHA PIN PARS <amount>     → recorded in deposits.csv; exit 0
//   ipatgo history INETID KANYUSHA PIN PARS              → writes receipt.csv and result.csv from votes.csv; exit 0
// Every call is written to <yyyyMMdd>.log beside the exe. A malformed call exits 2.
using System.Globalization;
using System.Text;

var dir = AppContext.BaseDirectory;
var NoBom = new UTF8Encoding(false);
var now = DateTime.Now;
File.AppendAllText(Path.Combine(dir, now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log"),
    $"{now:HH:mm:ss} {string.Join(" ", args)}\r\n", NoBom);
if (args.Length < 5 || args.Skip(1).Take(4).Any(a => a == "")) return 2;

var votes = Path.Combine(dir, "votes.csv");
switch (args[0])
{
    case "file" when args.Length == 6 && File.Exists(args[5]):
        var lines = File.ReadAllLines(args[5]).Where(l => l.Trim() != "").ToList();
        if (lines.Any(l => l.Split(',').Length != 8)) return 2;
        var receipt = (File.Exists(votes) ? File.ReadAllLines(votes).Length : 0) + 1;
        File.AppendAllLines(votes, lines.Select(l => $"{receipt:D4},{now:HH:mm},{l}"));
        return File.Exists(Path.Combine(dir, "fail")) ? 1 : 0;
    case "deposit" when args.Length == 6 && int.TryParse(args[5], out var amount) && amount > 0:
        File.AppendAllText(Path.Combine(dir, "deposits.csv"), $"{now:yyyyMMddHHmmss},{amount}\r\n");
        return 0;
    case "history" when args.Length == 5:
        var rows = File.Exists(votes) ? File.ReadAllLines(votes).Select(l => l.Split(',')).ToList() : [];
        File.WriteAllLines(Path.Combine(dir, "receipt.csv"), rows.Select(r => r[0]).Distinct()
            .Select(no => $"{now:yyyyMMdd},{no},{rows.First(r => r[0] == no)[1]}"), NoBom);
        // 受付番号, 日付, レース, 券種, 組番, 方式, 金額
        File.WriteAllLines(Path.Combine(dir, "result.csv"), rows.Select(r =>
            $"{r[0]},{r[2]},{Race(r[2], r[3], r[4])},{Type(r[5])},{r[8]},{r[6]},{r[9]}"), NoBom);
        return 0;
    default:
        return 2;
}

static string Race(string date, string place, string race)
{
    var names = new Dictionary<string, string>
    {
        ["SAPPORO"] = "札幌", ["HAKODATE"] = "函館", ["FUKUSHIMA"] = "福島", ["NIIGATA"] = "新潟", ["TOKYO"] = "東京",
        ["NAKAYAMA"] = "中山", ["CHUKYO"] = "中京", ["KYOTO"] = "京都", ["HANSHIN"] = "阪神", ["KOKURA"] = "小倉",
    };
    var day = DateTime.ParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture);
    return $"{names[place]}（{"日月火水木金土"[(int)day.DayOfWeek]}）{int.Parse(race, CultureInfo.InvariantCulture):00}R";
}

static string Type(string code) => code switch
{
    "TANSYO" => "単勝", "FUKUSYO" => "複勝", "WAKUREN" => "枠連", "UMAREN" => "馬連",
    "WIDE" => "ワイド", "UMATAN" => "馬単", "SANRENPUKU" => "3連複", "SANRENTAN" => "3連単", _ => code,
};

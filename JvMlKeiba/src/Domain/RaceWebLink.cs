/*
 * Builds menu labels and page URLs for opening one race on four outside sites. Sites fixes the
 * menu order and names and is indexed by the enum's integer value, so its entries must stay in
 * enum declaration order. BuildUrl accepts only 16-digit codes, read as yyyyMMdd, place, round,
 * day and race number, and slices them differently per site. The result page also needs a check
 * suffix, which JraResultSuffix computes.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain;

/// <summary>レース1件をリンク集で開くサイト。順序もこれで決める</summary>
public enum RaceWebSite { Netkeiba, JraResult, Keibabook, JraCourse }

public static class RaceWebLink
{
    /// <summary>メニューに出す順と名前</summary>
    public static readonly IReadOnlyList<(RaceWebSite Site, string Name)> Sites =
    [
        (RaceWebSite.Netkeiba, "netkeiba"),
        (RaceWebSite.JraResult, "JRA公式結果"),
        (RaceWebSite.Keibabook, "競馬ブック"),
        (RaceWebSite.JraCourse, "コース紹介"),
    ];

    /// <summary>表示名。コース紹介は競馬場ごとにページが違うので、場名を足す</summary>
    public static string LabelOf(RaceWebSite site, RaceCode raceCode)
    {
        // An enum value beyond the range of Sites throws here.
        var name = Sites[(int)site].Name;
        if (site != RaceWebSite.JraCourse) return name;
        var place = raceCode.Place.ToS();
        // A place without a name gives the bare site name.
        return string.IsNullOrEmpty(place) ? name : $"{name}({place})";
    }

    /// <summary>JRAのコース紹介ページの名前（場コード順）</summary>
    private static readonly string[] CoursePages =
    [
        "sapporo", "hakodate", "fukushima", "niigata", "tokyo",
        "nakayama", "chukyo", "kyoto", "hanshin", "kokura",
    ];

    /// <summary>レース1件のページのURL（コードが16桁の数字でないときは null）</summary>
    public static string? BuildUrl(RaceCode raceCode, RaceWebSite site)
    {
        var code = raceCode.Value;
        if (code == null || code.Length != 16 || !VoUtil.IsAllDigits(code)) return null;
        switch (site)
        {
            case RaceWebSite.Netkeiba:
                // The year digits plus the last eight (place, round, day, race) make a 12-digit
                // id; month and day are dropped.
                return "https://race.netkeiba.com/race/shutuba.html?race_id="
                    + code[..4] + code[8..16];
            case RaceWebSite.JraResult:
                // 場・年・回・日・レース番号・年月日の後に、検査用の16進2桁がつく
                var body = $"pw01sde10{code[8..10]}{code[..4]}{code[10..12]}{code[12..14]}{code[14..16]}{code[..8]}";
                return "https://www.jra.go.jp/JRADB/accessS.html?CNAME=" + body + "/" + JraResultSuffix(code);
            case RaceWebSite.Keibabook:
                var keibabook = raceCode.ToKeibabook();
                return keibabook == null ? null : "https://p.keibabook.co.jp/cyuou/seiseki/" + keibabook;
            case RaceWebSite.JraCourse:
                // Place codes 1 to 10 map to CoursePages in order, so 05 gives index 4, tokyo; any
                // other place has no page and gives null.
                var ci = int.Parse(code[8..10], System.Globalization.CultureInfo.InvariantCulture);
                if (ci < 1 || ci > 10) return null;
                return "https://www.jra.go.jp/facilities/race/" + CoursePages[ci - 1] + "/course/index.html";
            default:
                return null;
        }
    }

    private static string JraResultSuffix(string code)
    {
        int Part(int start, int length) => int.Parse(code.Substring(start, length), System.Globalization.CultureInfo.InvariantCulture);
        var year = Part(0, 4) % 100;
        var month = Part(4, 2);
        var day = Part(6, 2);
        var place = Part(8, 2);
        var round = Part(10, 2);
        var date = Part(12, 2);
        var serial = Part(14, 2);
        // Each decimal digit of the fields, with year taken mod 100, gets its own weight; the sum
        // plus 1 is reduced mod 256 to two upper-case hex digits, so a total of 300 gives 44,
        // which is 2C.
        var n = 1 + (place / 10 * 41 + place % 10 * 74)
            + (year / 10 * 131 + year % 10 * 7)
            + (round % 10 * 49)   // 回の十の位は数えない
            + (date / 10 * 16 + date % 10 * 115)
            + (serial / 10 * 82 + serial % 10 * 181)
            + (month / 10 * 24 + month % 10 * 123)
            + (day / 10 * 90 + day % 10 * 189);
        return (n % 256).ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
    }
}

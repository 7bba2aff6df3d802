/*
 * Holds stateless race rules and one stateful counter. Jouken normalizes condition and grade codes
 * and derives numeric ranks that JudgeChange compares to classify a move up, down or level. The
 * static helpers parse codes and integers, apply Python-style two-decimal rounding, and compute
 * pace indices from a time split with one shared formula. KishuSamePlaceCounter stores each
 * jockey's finishes per venue, track and distance; Add must run in ascending date order per key
 * before Count can binary-search a date window. DerivedRow is a plain bag of string fields.
 */
using System.Globalization;

namespace JvMlKeiba.Domain.Derived;

/// <summary>
/// keiba_web.py が使うドメイン判定ロジック（ステートレスな部分）。
///
/// DB・時系列状態に依存しない純粋な判定関数/値オブジェクトをここに置く。
/// </summary>
public static class KeibaWebRules
{
    /// <summary>
    /// 競走条件コードとグレードコードの値オブジェクト。
    /// </summary>
    public readonly record struct Jouken(string JoukenCode, string GradeCode)
    {
        /// <summary>
        /// Null becomes "" and the grade is upper-cased, so "l " matches "L". The record's own
        /// constructor skips this normalization, so the code checks below only match values built
        /// through Create.
        /// </summary>
        public static Jouken Create(string joukenCode, string gradeCode)
            => new((joukenCode ?? "").Trim(), (gradeCode ?? "").Trim().ToUpperInvariant());

        public bool IsOpenClass      => JoukenCode == "999";
        public bool IsShinbaMishouri => ShinbaMishouriCodes.Contains(JoukenCode);
        /// <summary>
        /// Returns an int, not a bool: 1 for any grade listed in TokubetsuGrades and 0 otherwise.
        /// </summary>
        public int  IsTokubetsu      => TokubetsuGrades.Contains(GradeCode) ? 1 : 0;

        /// <summary>GradeOrder の先頭ほど大きい値。空・未知のグレードは 0。</summary>
        public int GradeRank
        {
            get
            {
                // A listed grade scores its distance from the end of GradeOrder: "A" at index 0
                // gives 9 and "L" at index 8 gives 1. An unknown grade gives IndexOf -1 and falls
                // through to 0.
                int index = Array.IndexOf(GradeOrder, GradeCode);
                if (GradeCode != "" && index >= 0) return GradeOrder.Length - index;
                return 0;
            }
        }

        /// <summary>新馬・未勝利は 1、それ以外は条件コードの数値（数値でなければ 0）。</summary>
        public int JoukenRank => IsShinbaMishouri ? 1 : SafeIntStrict(JoukenCode) ?? 0;

        /// <summary>0=同じ, 1=昇級, 2=降級（<see cref="ChangeChoices"/> と対応）。</summary>
        public int JudgeChange(Jouken other)
        {
            // The check order matters because each test assumes the earlier ones failed. When only
            // this side is new/maiden, control reaches the numeric or open-class branches and
            // usually yields 2. For example, this "701" against other "005" gives JoukenRank 1 <
            // 5, so 2.
            if (IsShinbaMishouri && other.IsShinbaMishouri) return 0;
            if (other.IsShinbaMishouri && !IsShinbaMishouri) return 1;
            if (!IsOpenClass && !other.IsOpenClass)
            {
                // Two ordinary conditions compare numerically: this "010" against other "005"
                // gives 10 > 5, which is 1 (moving up).
                if (JoukenRank > other.JoukenRank) return 1;
                if (JoukenRank < other.JoukenRank) return 2;
                return 0;
            }
            // From here on at least one side is open class ("999"). Open beats non-open, and two
            // open races fall through to the grade comparison.
            if (IsOpenClass && !other.IsOpenClass) return 1;
            if (!IsOpenClass && other.IsOpenClass) return 2;
            // "L" and "E" count as the same level even though their GradeRank values differ (1 and
            // 5).
            if (GradeCode == "L" && other.GradeCode == "E") return 0;
            if (GradeCode == "E" && other.GradeCode == "L") return 0;
            if (GradeRank > other.GradeRank) return 1;
            if (GradeRank < other.GradeRank) return 2;
            return 0;
        }

        /// <summary>
        /// The numeric keys are the return values of JudgeChange, and each is paired with its
        /// label.
        /// </summary>
        public static ValueChoices ChangeChoices { get; } = ValueChoices.Of(new (double, string)[]
        {
            (0, "同じ"),
            (1, "昇級"),
            (2, "降級"),
        });
    }

    // グレードの序列。先頭ほど上位。
    private static readonly string[] GradeOrder =
        ["A", "B", "C", "D", "E", "F", "G", "H", "L"];

    // 新馬・未勝利として扱う条件コード
    private static readonly HashSet<string> ShinbaMishouriCodes =
    [
        "701",
        "702",
        "703",
    ];

    // 特別戦として扱うグレード集合。
    private static readonly HashSet<string> TokubetsuGrades =
        ["A", "B", "C", "D", "E", "F", "G", "H", "L"];

    // 競走記号コード 3桁。
    // KigouCodes: 既知の全コード。
    // HinbaKigouCodes: 牝馬限定のコード。
    private static readonly HashSet<string> KigouCodes =
    [
        "000", "001", "002", "003", "004",
        "020", "021", "023", "024", "030", "031", "033", "034", "040", "041", "043", "044",
        "A00", "A01", "A02", "A03", "A04", "A10", "A11", "A13", "A14",
        "A20", "A21", "A23", "A24", "A30", "A31", "A33", "A34", "A40", "A41",
        "B00", "B01", "B03", "B04", "C00", "C01", "C03", "C04",
        "D00", "D01", "D03", "E00", "E01", "E03", "F00", "F01", "F03", "F04",
        "G00", "G01", "G03", "H00", "H01", "I00", "I01", "I03", "J00", "J01",
        "K00", "K01", "K03", "L00", "L01", "L03", "M00", "M01", "M03", "M04",
        "N00", "N01", "N03", "N04", "N20", "N21", "N23", "N24", "N30", "N31", "N40", "N41", "N44",
    ];

    /// <summary>
    /// Every code listed here also appears in KigouCodes, so IsHinbaOnly can return true.
    /// </summary>
    private static readonly HashSet<string> HinbaKigouCodes =
    [
        "020", "021", "023", "024",
        "A20", "A21", "A23", "A24",
        "N20", "N21", "N23", "N24",
    ];

    // 騎手名の表記ゆれ（旧字体・略称）を正規化する対応表
    private static readonly Dictionary<string, string> KishuNameAliases = new()
    {
        ["ルメー"] = "ルメール",
        ["モレイ"] = "モレイラ",
        ["齋藤新"] = "斎藤新",
        ["國分優作"] = "国分優作",
        ["國分恭介"] = "国分恭介",
        ["濱中俊"] = "浜中俊",
        ["田邊裕信"] = "田辺裕信",
        ["團野大成"] = "団野大成",
        ["武士澤友"] = "武士沢友",
        ["渡邊竜也"] = "渡辺竜也",
        ["熊澤重文"] = "熊沢重文",
        ["濱口楠彦"] = "浜口楠彦",
        ["廣瀬航"] = "広瀬航",
        ["渡邊薫彦"] = "渡辺薫彦",
        ["櫻井光輔"] = "桜井光輔",
        ["齋藤雄一"] = "斎藤雄一",
        ["菊澤一樹"] = "菊沢一樹",
        ["齊藤正弘"] = "斉藤正弘",
        ["芹澤純一"] = "芹沢純一",
    };

    // 調教師名の表記ゆれを正規化する対応表
    private static readonly Dictionary<string, string> ChokyoshiNameAliases = new()
    {
        ["齋藤崇史"] = "斉藤崇史",
        ["國枝栄"] = "国枝栄",
        ["齋藤誠"] = "斎藤誠",
        ["小檜山悟"] = "小桧山悟",
        ["藤澤則雄"] = "藤沢則雄",
        ["藤澤和雄"] = "藤沢和雄",
        ["萓野浩二"] = "萱野浩二",
        ["菊澤隆徳"] = "菊沢隆徳",
        ["相澤郁"] = "相沢郁",
        ["白井壽昭"] = "白井寿昭",
        ["堀井雅廣"] = "堀井雅広",
        ["領家政藏"] = "領家政蔵",
        ["渡邊薫彦"] = "渡辺薫彦",
        ["松田國英"] = "松田国英",
    };

    /// <summary>KigouCD が牝馬限定コードかを返す。未知のコードは null。</summary>
    public static bool? IsHinbaOnly(string kigouCode)
    {
        // Null is treated as "000", and short codes are left-padded, so "20" becomes "020" and
        // returns true. Codes longer than three characters are not truncated and return null
        // unless listed.
        var c = (kigouCode ?? "000").PadLeft(3, '0');
        if (!KigouCodes.Contains(c)) return null;
        return HinbaKigouCodes.Contains(c);
    }

    /// <summary>
    /// Only a leading sign is allowed, after trimming. "1.5", "1,000" and values outside the int
    /// range return null.
    /// </summary>
    public static int? SafeInt(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        return int.TryParse(value.Trim(), NumberStyles.AllowLeadingSign,
            CultureInfo.InvariantCulture, out var n) ? n : null;
    }

    /// <summary>
    /// Python の round(x, 2) 相当。2進で正確に表せる小数第2位のちょうど中間値は
    /// 偶数丸め（banker's）にし、それ以外は "F2" 書式で丸めた値を返す。
    /// </summary>
    public static double PyRound2(double x)
    {
        // A two-decimal midpoint such as 0.125 or 0.375 is exact in binary only when x is a
        // multiple of 1/8. Those values get round-half-to-even: 0.125 becomes 12.5, floor 12 is
        // even, so the result is 0.12. 0.375 becomes 37.5, floor 37 is odd, so the result is 0.38.
        double scaled8 = x * 8;
        if (scaled8 == Math.Floor(scaled8))
        {
            double scaled = x * 100;
            double fl = Math.Floor(scaled);
            if (scaled - fl == 0.5)
                return ((fl % 2 == 0) ? fl : fl + 1) / 100;
        }
        // All other values, including multiples of 1/8 that are not midpoints such as 0.25, go
        // through the "F2" string and are parsed back.
        return double.Parse(x.ToString("F2", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// トラックコードの種別名（shiba/dirt/shougai/other）。
    /// コード解釈は Track VO が一元管理する。
    /// </summary>
    public static string? TrackTypeName(string trackCode)
    {
        if (string.IsNullOrEmpty(trackCode)) return null;
        // Track sees at most the first two characters. An invalid Track gives null, and any
        // TypeCode besides 0, 1 or 2 maps to "other".
        var track = new Track(trackCode.Length >= 2 ? trackCode[..2] : trackCode);
        if (!track.HasValue) return null;
        return track.TypeCode switch { 0 => "shiba", 1 => "dirt", 2 => "shougai", _ => "other" };
    }

    /// <summary>
    /// Python の _safe_int_strict。挙動は <see cref="SafeInt"/> と同じ。
    /// </summary>
    private static int? SafeIntStrict(string value) => SafeInt(value);

    /// <summary>
    /// 脚質区分（keiba_web.py の _kyakushitsu_category）。
    /// 3・4コーナー順位の頭数比から 0〜5 を返す。判定できなければ null。
    /// </summary>
    public static int? KyakushitsuCategory(string corner3, string corner4, string chakujun, string tousu)
    {
        // The corner positions and the field size must all parse. The field size must be positive
        // and neither corner position may be zero.
        var c3 = SafeInt(corner3);
        var c4 = SafeInt(corner4);
        var t = SafeInt(tousu);
        if (c3 is null || c4 is null || t is null || t.Value <= 0) return null;
        if (c3.Value == 0 || c4.Value == 0) return null;

        // Positions are scaled to 0–10 of the field size. Anything above the field size, or
        // negative through a leading sign, is rejected just below.
        double p3 = (double)c3.Value / t.Value * 10.0;
        double p4 = (double)c4.Value / t.Value * 10.0;
        if (p3 < 0 || p3 > 10 || p4 < 0 || p4 > 10) return null;
        // The order decides overlapping cases. Positions 1/1 give 1 before the ≤4 test. With 10
        // runners: 3/2 gives 2, 7/5 gives 3, 7/8 gives 4, 5/5 gives 5, and 5/7 matches no rule, so
        // it gives 0.
        if (c3.Value == 1 && c4.Value == 1) return 1;
        if (p3 <= 4 && p4 <= 4) return 2;
        if (p3 >= 6 && p4 < 6) return 3;
        if (p3 >= 6 && p4 >= 6) return 4;
        if (p3 <= 6 && p4 <= 6) return 5;
        return 0;
    }

    /// <summary>
    /// PCI（keiba_web.py の _calc_pci）。raw な float 入力 — round2 は内部で掛ける。
    /// </summary>
    public static double? CalcPci(int kyori, double agari3fSec, double totalTimeSec)
    {
        if (agari3fSec <= 0) return null;
        if (totalTimeSec <= 0) return null;
        // kyori/200 counts 200 m units; 1600 gives 8. Distances of 600 or less give 3 or fewer
        // units and return null, which also avoids dividing by zero.
        double mileageKm = kyori / 200.0;
        if (mileageKm <= 3) return null;
        // Example: 1600, total 96.0, agari 35.0. (61/5)*3 = 36.6, and 36.6/35*100 - 50 = 54.571…,
        // which rounds to 54.57.
        return PyRound2((totalTimeSec - agari3fSec) / (mileageKm - 3) * 3 / agari3fSec * 100 - 50);
    }

    /// <summary>
    /// ラップから求める RPCI（keiba_web.py の _calc_rpci）。
    /// 有効なラップが4本未満、または合計・最後3F合計が0以下なら null。
    /// </summary>
    public static double? CalcRpci(IReadOnlyList<string> lapTimes, string kyori)
    {
        if (string.IsNullOrEmpty(kyori)) return null;

        // Blank entries are removed first, then entries Haron cannot parse. The four-lap minimum
        // is checked after each filter.
        var laps = (lapTimes ?? Array.Empty<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        if (laps.Count < 4) return null;

        var secParts = laps.Select(s => new Haron(s)).Where(h => h.HasValue)
            .Select(h => h.ToSec).ToList();
        if (secParts.Count < 4) return null;

        double total = 0;
        foreach (var v in secParts) total += v;
        double agari = 0;
        // Only the last three valid laps count as the finishing split. The distance for the
        // formula comes from kyori, not from the lap count.
        foreach (var v in secParts.Skip(secParts.Count - 3)) agari += v;
        if (total <= 0 || agari <= 0) return null;

        int? kyoriI = SafeInt(kyori);
        if (kyoriI is null) return null;
        double mileageKm = kyoriI.Value / 200.0;
        if (mileageKm <= 3) return null;

        return PyRound2((total - agari) / (mileageKm - 3) * 3 / agari * 100 - 50);
    }

    /// <summary>騎手名の表記ゆれを正規化する。対応表に無ければそのまま返す。</summary>
    public static string? NormalizeKishuName(string? name)
    {
        // The lookup is exact, with no trimming, so a name with extra spaces or an unlisted name
        // is returned unchanged. Null passes through.
        if (name is null || !KishuNameAliases.TryGetValue(name, out var normalized)) return name;
        return normalized;
    }

    /// <summary>調教師名の表記ゆれを正規化する。対応表に無ければそのまま返す。</summary>
    public static string? NormalizeChokyoshiName(string? name)
    {
        if (name is null || !ChokyoshiNameAliases.TryGetValue(name, out var normalized)) return name;
        return normalized;
    }
}

/// <summary>
/// 騎手の同条件（場・トラック・距離）成績カウンタ（keiba_web.py の _KishuSamePlaceCounter）。
/// Add で出走を追記し、Count で日付窓 [dateMin, dateMax) の着順分布を集計する。
/// Count は各キーの出走が日付昇順で追記されていることを前提に二分探索する。
/// </summary>
public sealed class KishuSamePlaceCounter
{
    /// <summary>
    /// The key joins jockey, venue, track and distance with "|". Each list grows in the order Add
    /// is called.
    /// </summary>
    private readonly Dictionary<string, List<KishuRace>> _racesByKey = new(StringComparer.Ordinal);

    public void Add(string kishuCode, string raceDate, string jyoCD, string trackCD, string kyori, string kakuteiJyuni)
    {
        // int.Parse throws on a non-numeric date. Dates are compared as integers.
        var date = int.Parse(raceDate, CultureInfo.InvariantCulture);
        // Only the exact strings "01" to "03" count as places 1 to 3. Anything else, including "1"
        // or empty, is recorded as 4.
        int result = kakuteiJyuni switch { "01" => 1, "02" => 2, "03" => 3, _ => 4 };
        var key = Key(kishuCode, jyoCD, trackCD, kyori);
        if (!_racesByKey.TryGetValue(key, out var bucket)) _racesByKey[key] = bucket = [];
        // The entry is appended without sorting, so the caller must add races in ascending date
        // order per key for LowerBound to be correct.
        bucket.Add(new KishuRace(date, result));
    }

    private readonly record struct KishuRace(int Date, int Result);

    private static string Key(string kishuCode, string jyoCD, string trackCD, string kyori)
        => kishuCode + "|" + jyoCD + "|" + trackCD + "|" + kyori;

    public JvMlKeiba.Domain.Analytics.ChakuCount Count(
        string kishuCode, string jyoCD, string trackCD, string kyori,
        string dateMin, string dateMax)
    {
        int dmin = int.Parse(dateMin, CultureInfo.InvariantCulture);
        int dmax = int.Parse(dateMax, CultureInfo.InvariantCulture);
        // A key that was never added returns a count of all zeros.
        if (!_racesByKey.TryGetValue(Key(kishuCode, jyoCD, trackCD, kyori), out var races))
            return new(0, 0, 0, 0, 0);

        return JvMlKeiba.Domain.Analytics.ChakuCount.Of(ResultsIn(races, dmin, dmax));
    }

    private static IEnumerable<int> ResultsIn(List<KishuRace> races, int from, int to)
    {
        // The window is half-open: the start is the first race with Date >= from, and the scan
        // stops at the first Date >= to. With dates 1,3,3,5 and window [3,5), only the two races
        // dated 3 are returned.
        int i = LowerBound(races, from);
        while (i < races.Count && races[i].Date < to) yield return races[i++].Result;
    }

    private static int LowerBound(List<KishuRace> races, int date)
    {
        int lo = 0, hi = races.Count;
        while (lo < hi)
        {
            int mid = (lo + hi) >> 1;
            // Returns the first index whose Date is not less than date, or Count if there is none.
            if (races[mid].Date < date) lo = mid + 1; else hi = mid;
        }
        return lo;
    }
}

/// <summary>
/// 過去走1行分の素データ。
/// </summary>
public sealed class DerivedRow
{
    /// <summary>
    /// Defaults to true. Every string field starts as "" rather than null.
    /// </summary>
    public bool CountsAsPast = true;
    public string RaceCode = "";
    public string KettoNum = "";
    public string RaceDate = "";
    public string KisyuCode = "";
    public string KisyuRyakusyo = "";
    public string ChokyosiCode = "";
    public string ChokyosiRyakusyo = "";
    public string KakuteiJyuni = "";
    public string Ninki = "";
    public string Odds = "";
    public string Time = "";
    public string HaronTimeL3 = "";
    public string TimeDiff = "";
    public string Jyuni1c = "";
    public string Jyuni2c = "";
    public string Jyuni3c = "";
    public string Jyuni4c = "";
    public string Blinker = "";
    public string SexCode = "";
    public string IJyoCD = "";
    public string JyoCD = "";
    public string TrackCD = "";
    public string Kyori = "";
    public string JyokenCD5 = "";
    public string GradeCD = "";
    public string KigoCD = "";
    public string NyusenTosu = "";
    public string SyussoTosu = "";
}

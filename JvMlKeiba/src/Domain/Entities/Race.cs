/*
 * Holds one race's detail record together with derived predictions, and renders them as display
 * text and a CSV row. The text builders follow the same rules: the full-width name wins over
 * RaceName, the dirt going is used only on dirt tracks, and the pre-change post time appears only
 * when HassoChanged is true. A race number of zero counts as unset. SummaryParts splits the output
 * of Summary on CourseSummary, so the two must stay consistent.
 */
using System.Globalization;
using System.Text;
using System.Linq;
using JvMlKeiba.Domain.Rating;

namespace JvMlKeiba.Domain.Entities;

/// <summary>
/// Ra(レース詳細)レコードを保持する Entity。
/// </summary>
public sealed class Race
{
    /// <summary>
    /// Supplies the place, race number and date used by IsSamePlace, Title, HeaderName, CsvCells
    /// and Summary.
    /// </summary>
    public RaceCode RaceCode;                 // 内部キー（年月日場回日R）
    public string RaceName = "";              // レース名
    public string RaceNameFull = "";          // レース名(全角)
    public string Hondai = "";                // 本題
    public string Fukudai = "";               // 副題
    public string Ryakusho6 = "";             // 略称6文字
    public RaceDataKubun DataKubun;              // データ区分
    public HassoTime HassoTime;                 // 発走予定時刻（変更後）
    public HassoTime HassoTimeBefore;           // 発走予定時刻（変更前）
    public Kyori Kyori;                  // 距離(m)
    public Track Track;             // トラック情報（芝/ダート/障害など）
    public CourseKubun CourseKubun;           // コース区分
    public CornerOrder[] CornerOrders = [];         // コーナー通過順
    public string OddsTimeText = "";      // オッズ基準時刻
    public int Nkai;                 // 開催回数
    public RecordUpKubun RecordUp;                 // レコード更新区分
    public Tenko Tenko;                 // 天候
    public Baba ShibaBaba;                // 芝馬場状態
    public Baba DirtBaba;                // ダート馬場状態
    /// <summary>
    /// The first element is read as the first-place prize. Both prize texts are empty when the
    /// array is empty or that value is zero.
    /// </summary>
    public Shoukin[] Honshoukin = [];             // 本賞金（万円）
    public Joken Joken;                    // 競走条件
    public string NyusenTosu = "";          // 入線頭数
    public string[] LapTimes = [];          // ラップタイム
    public CourseAnalytics? CourseAnalytics; // コース分析（コースの特性・傾向）
    public CourseCharacteristics CourseCharacteristics; // コース特性
    /// <summary>コースの概観記述。</summary>
    public string? CourseDescription;
    /// <summary>出走馬のレートを同レース出走馬内で分位にしたもの。無いときは null。</summary>
    public RatingPercentiles? RatingPercentiles;
    /// <summary>
    /// ペース予測。未算出・対象外は null（<see cref="LapTimes"/> は実測値）。
    /// </summary>
    public Ri.PacePrediction? PredictedPace;
    /// <summary>
    /// 前半3ハロンの予測。未算出・対象外は null。
    /// </summary>
    public Ri.Zenhan3fPrediction? PredictedZenhan3f;
    /// <summary>レースレベル。未算出は null。</summary>
    public RaceLevel Level;
    /// <summary>出走前に算出した対戦メンバーレベル。未算出・対象外は null。</summary>
    public double? PreRaceMemberLevel;
    /// <summary>出走前に算出した出走馬の能力値。未算出・対象外は null。</summary>
    public double? PreRaceAbility;
    /// <summary>上位馬の適性 RI。</summary>
    public Ri.TopAptitudeRi TopAptitudeRi;
    /// <summary>除外頭数。未設定は null。</summary>
    public int? JogaiTosu;
    /// <summary>出走頭数。0 は未設定。</summary>
    public int ShussoTosu;
    /// <summary>
    /// 位置取り予測。未算出・対象外は null。
    /// </summary>
    public Ri.PositionPrediction PredictedPosition;
    /// <summary>外部オッズ。</summary>
    public ExternalOdds ExternalOdds;
    /// <summary>競走種別。</summary>
    public Shubetsu Shubetsu;
    /// <summary>競走記号。</summary>
    public Kigo Kigo;
    /// <summary>重量種別。</summary>
    public Juryo Juryo;
    /// <summary>登録頭数。0 は未設定。</summary>
    public int TorokuTosu;
    /// <summary>前半3ハロン。</summary>
    public Haron HaronS3;
    /// <summary>前半4ハロン。</summary>
    public Haron HaronS4;
    /// <summary>後半3ハロン。</summary>
    public Haron HaronL3;
    /// <summary>後半4ハロン。</summary>
    public Haron HaronL4;

    /// <summary>
    /// 競馬場が一致しているか判定。
    /// </summary>
    public bool IsSamePlace(RaceCode other)
    {
        // Compares only the place codes; date and race number are ignored.
        return other.Place.Code == this.RaceCode.Place.Code;
    }

    /// <summary>JRA の芝/ダートのレース。</summary>
    public bool IsJraShibaDirt => this.RaceCode.Place.IsJra && (this.Track.IsShiba || this.Track.IsDirt);

    /// <summary>結果のある JRA 芝/ダートのレース。</summary>
    public bool IsJraShibaDirtResult => this.IsJraShibaDirt && this.DataKubun.HasResult;

    /// <summary>発走時刻が変更されたか。</summary>
    public bool HassoChanged => HassoTimeBefore.HasValue && HassoTimeBefore.Code != this.HassoTime.Code;
    /// <summary>
    /// Uses the registration count only, never ShussoTosu. CsvCells and Summary therefore show no
    /// head count when TorokuTosu is zero.
    /// </summary>
    public int Tosu => TorokuTosu;

    /// <summary>出走頭数。未設定（0）なら登録頭数へフォールバック。</summary>
    public int ShussoOrTorokuTosu => ShussoTosu > 0 ? ShussoTosu : TorokuTosu;

    /// <summary>
    /// 発走予定時刻(code形)を DateTime にして返す
    /// </summary>
    public DateTime HassoAsDateTime => HassoTime.ToDateTime(RaceCode.RaceDate);

    /// <summary>開催日の表示文字列（日付 + 曜日）。</summary>
    public string RaceDateText => Youbi.WithDate(RaceCode.RaceDate);

    /// <summary>コース種別と距離のコース表記（例: "ダ1800"）。距離が無ければ種別のみ。</summary>
    public string Course => this.Track.TypeShort + (this.Kyori.HasValue ? this.Kyori.ToI.ToString(CultureInfo.InvariantCulture) : "");

    /// <summary>
    /// Needs both distances present, the same track type code and an equal distance. Place is not
    /// compared, and a null other gives false.
    /// </summary>
    public bool IsSameCourse(Race other) =>
        other != null && this.Kyori.HasValue && other.Kyori.HasValue &&
        other.Track.TypeCode == this.Track.TypeCode && other.Kyori.ToI == this.Kyori.ToI;

    /// <summary>
    /// 場名＋R番号＋レース名（競走条件）の表示文字列。
    /// </summary>
    public string Title()
    {
        var sb = new StringBuilder();
        sb.Append(this.RaceCode.Place.ToS());
        // Race number zero is omitted, so no "0R" appears.
        if (this.RaceCode.RaceNumber > 0)
            sb.Append(CultureInfo.InvariantCulture, $"{this.RaceCode.RaceNumber}R");

        var jouken = this.Joken.ToS();
        // Prefers the full-width name and falls back to RaceName.
        var racename = RaceNameFull != "" ? RaceNameFull : RaceName;
        // With race number 11, name N and condition C, the text ends "11R N（C）". With no name, the
        // condition follows after a plain space.
        if (racename != "")
        {
            sb.Append(' ').Append(racename);
            if (jouken != "")
                sb.Append('（').Append(jouken).Append('）');
        }
        else if (jouken != "")
            sb.Append(' ').Append(jouken);

        // Trim drops the leading space when the place text is empty.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// レース名＋「（競走条件）」。レース名が無い、または特別戦でないなら競走条件（空ならレース名）。
    /// 特別戦で競走条件が空ならレース名のみ。
    /// </summary>
    public string NameWithJouken
    {
        get
        {
            var jouken = this.Joken.ToS();
            // Checks RaceName only; RaceNameFull is not consulted here.
            if (this.RaceName == "") return jouken;
            // For a non-special race the condition text wins, and the name is used only when the
            // condition is empty.
            if (!this.Joken.IsTokubetsu) return jouken != "" ? jouken : this.RaceName;
            return jouken != "" ? this.RaceName + "（" + jouken + "）" : this.RaceName;
        }
    }

    /// <summary>
    /// ヘッダ用の名前。場名＋R番号＋（開催回付きの）レース名。レース名が無ければ競走条件。
    /// </summary>
    public string HeaderName()
    {
        var place = this.RaceCode.Place.ToS() + (this.RaceCode.RaceNumber > 0 ? $"{this.RaceCode.RaceNumber}R" : "");
        var name = RaceNameFull != "" ? RaceNameFull : RaceName;
        // The "第n回" prefix is added only when a name exists and Nkai is positive, e.g. Nkai 3
        // gives "第3回 N".
        if (name != "" && this.Nkai > 0)
            name = $"第{this.Nkai}回 {name}";
        // Falls back to the condition text when there is no name; Trim removes the stray space
        // when either side is empty.
        return $"{place} {(name != "" ? name : this.Joken.ToS())}".Trim();
    }

    /// <summary>本賞金を " | " 区切りで並べた文字列（各値に「万」）。1着賞金が無ければ空文字。</summary>
    public string HonshoukinText => this.Honshoukin.Length > 0 && this.Honshoukin[0].ToI > 0
        ? string.Join(" | ", this.Honshoukin.Select(v => v.ToI.ToString(CultureInfo.InvariantCulture) + "万"))
        : "";

    /// <summary>本賞金を千位区切りで " / " 区切りに並べ、末尾に「万円」を1回だけ付けたラベル。1着賞金が無ければ空文字。</summary>
    public string HonshoukinLabelText => this.Honshoukin.Length > 0 && this.Honshoukin[0].ToI > 0
        ? string.Join(" / ", this.Honshoukin.Select(v => v.ToI.ToString("#,0", CultureInfo.InvariantCulture))) + "万円"
        : "";

    /// <summary>
    /// CSV 出力用。17 列: レースID / 日付(YYYY/MM/DD) / 曜日 / 競馬場 / R番号 / 発走 / 発走(変更前) /
    /// レース名 / 条件 / トラック / 距離 / 種別 / 記号 / 重量 / 頭数 / 天候 / 馬場(<see cref="Track"/> で芝・ダートを選別)。
    /// </summary>
    public string[] CsvCells()
    {
        // The weekday needs a parsed date, so an unparsable date leaves the weekday cell empty
        // while the date cell keeps the raw text.
        var rounded = Date8.TryParse(RaceCode.RaceDate, out var rd);
        var date = Date8ToSlash(RaceCode.RaceDate);
        var youbi = rounded ? Youbi.Of(rd) : "";
        // Dirt tracks use DirtBaba, and every other track type, obstacle included, uses ShibaBaba.
        var baba = Track.IsDirt ? DirtBaba : ShibaBaba;
        // Cell order is fixed at 17 entries to match the header described above; changing it
        // shifts every later column.
        return
        [
            RaceCode.Value,
            date,
            youbi,
            RaceCode.Place.ToS(),
            RaceCode.RaceNumber > 0 ? RaceCode.RaceNumber.ToString(CultureInfo.InvariantCulture) : "",
            HassoTime.ToS(),
            HassoChanged ? HassoTimeBefore.ToS() : "",
            RaceNameFull != "" ? RaceNameFull : RaceName,
            Joken.ToS(),
            Track.TypeShort,
            Kyori.HasValue ? Kyori.ToI.ToString(CultureInfo.InvariantCulture) : "",
            Shubetsu.ToS(),
            Kigo.ToS(),
            Juryo.ToS(),
            Tosu > 0
                ? Tosu.ToString(CultureInfo.InvariantCulture)
                : "",
            Tenko.ToS(),
            baba.ToS(),
        ];
    }

    /// <summary>
    /// 8桁(YYYYMMDD)→ YYYY/MM/DD（8桁でなければそのまま、null は空文字）
    /// </summary>
    static string Date8ToSlash(string date8) =>
        date8?.Length == 8
            ? $"{date8.Substring(0, 4)}/{date8.Substring(4, 2)}/{date8.Substring(6, 2)}"
            : date8 ?? "";

    /// <summary>
    /// トラック種別略称＋距離のコース表記。
    /// </summary>
    public string CourseSummary => this.Track.TypeShort + this.Kyori.ToS();

    /// <summary>
    /// 要約（<see cref="Summary"/>）をコース表記の位置で区切った左・中（コース表記）・右。
    /// コース表記が空、または要約に含まれていない場合は中を空で返す。
    /// </summary>
    public (string Left, string Middle, string Right) SummaryParts()
    {
        var summary = Summary();
        var course = CourseSummary;
        // An empty course string is mapped to -1 because IndexOf("") would return 0. The match is
        // ordinal and takes the first occurrence.
        var index = course == "" ? -1 : summary.IndexOf(course, StringComparison.Ordinal);
        if (index < 0)
            return (summary, "", "");
        // If the summary is "A  X  B" and the course text is "X", the result is ("A  ", "X", "
        // B"), keeping the separators.
        return (summary[..index], course, summary[(index + course.Length)..]);
    }

    /// <summary>
    /// レース要約。開催日・発走時刻（変更時は変更前も）・コース・種別・条件・記号・重量・頭数・天候・馬場を
    /// 空でないものだけ並べる。
    /// </summary>
    public string Summary()
    {
        var sb = new System.Text.StringBuilder();
        // Skips null or empty parts and puts two spaces between consecutive ones, so the result
        // never starts or ends with a separator.
        void Add(string s)
        {
            if (string.IsNullOrEmpty(s))
                return;
            if (sb.Length > 0)
                sb.Append("  ");
            sb.Append(s);
        }
        // The date is added only when RaceCode has a value.
        if (this.RaceCode.HasValue)
            Add(RaceDateText);
        // A changed time renders as "new（変更前 old）"; otherwise it is the current time alone.
        var t2 = HassoChanged ? this.HassoTime.ToS() + "（変更前 " + HassoTimeBefore.ToS() + "）" : this.HassoTime.ToS();
        Add(t2);
        Add(CourseSummary);
        Add(this.Shubetsu.ToS());
        Add(this.Joken.ToS());
        Add(this.Kigo.ToS());
        Add(this.Juryo.ToS());
        // Unlike the other parts, the head count is added only when positive, so a zero never
        // shows as "0 頭".
        if (Tosu > 0)
            Add($"{Tosu} 頭");
        if (this.Tenko.HasValue)
            Add("天候: " + this.Tenko.ToS());
        // Uses the same dirt-or-shiba selection as CsvCells.
        var b = this.Track.IsDirt ? DirtBaba : ShibaBaba;
        if (b.HasValue)
            Add("馬場: " + b.ToS());
        return sb.ToString();
    }
}

namespace JvMlKeiba.Domain.Analytics;

/// <summary>勝ち上がりの戦数の表の1行（N戦目、または計）。</summary>
public sealed class ClassStayRow : PayoutRow
{
    /// <summary>N戦目までに勝ち上がる割合（N戦目ごとの勝率から積み上げたもの）。</summary>
    public double? Cumulative;
}

/// <summary>
/// クラスごとに、何戦目で勝ち上がるかの集計。1走を（クラス・トラック・競走種別・性・N戦目）で持ち、
/// 絞り込みを変えるたびに <see cref="Rows"/> で引き直す。
/// N戦目＝その馬がそのクラスで走った回数（未勝利は新馬・未勝利を通した回数）。
/// そのクラスか上のクラスで勝ったあとの、そのクラスの出走は数えない。
/// </summary>
public sealed class ClassStayTable
{
    /// <summary>絞り込みの区分（名前と値の並び）。値の位置が <see cref="ClassOf"/> などの返す番号。</summary>
    public static readonly IReadOnlyList<(string Name, string[] Items)> Dimensions =
    [
        ("クラス", ["未勝利", "1勝クラス", "2勝クラス", "3勝クラス"]),
        ("トラック", ["芝", "ダート"]),
        ("競走種別", ["2歳", "3歳", "3歳以上", "4歳以上"]),
        ("性", ["牡", "牝", "セン"]),
    ];

    /// <summary>オープンのクラス番号（勝ち上がりの表には出さない）。</summary>
    public const int Open = 4;

    private readonly List<(int[] Keys, int Times, int Chakujun, long TanshoPay, long FukushoPay)> _runs = [];

    /// <summary>数えた出走の数。</summary>
    public int Count => _runs.Count;

    /// <summary>競走条件コードからクラス番号（新馬・未出走・未勝利＝0、1勝＝1、2勝＝2、3勝＝3、オープン＝4、それ以外 −1）。</summary>
    public static int ClassOf(string jokenCode) => (jokenCode ?? "").Trim() switch
    {
        "701" or "702" or "703" => 0,
        "005" => 1,
        "010" => 2,
        "016" => 3,
        "999" => Open,
        _ => -1,
    };

    /// <summary>競走種別コード（11〜14＝平地の2歳・3歳・3歳以上・4歳以上）から番号。それ以外 −1。</summary>
    public static int ShubetsuOf(string shubetsuCode) =>
        shubetsuCode is { Length: 2 } c && c[0] == '1' && c[1] is >= '1' and <= '4' ? c[1] - '1' : -1;

    /// <summary>性別コード（1 牡・2 牝・3 セン）から番号。それ以外 −1。</summary>
    public static int SexOf(string sexCode) =>
        sexCode is { Length: 1 } c && c[0] is >= '1' and <= '3' ? c[0] - '1' : -1;

    /// <summary>1頭の出走（古い順）を足す。期間の外（inWindow が false）の出走は戦数を数えるだけ。</summary>
    public void AddUma(IReadOnlyList<(int classId, int shibaFlag, int mokutekiId, int sexId, int kakuteiChakujun, long tanshoPay, long fukushoPay, bool inWindow)> runs)
    {
        // Counts runs per class 0 to 3. Open runs are never counted, because Open is also the
        // array length.
        var times = new int[Open];
        var wonClass = -1; // 勝った最も上のクラス
        foreach (var r in runs)
        {
            if (r.classId < 0) continue;
            // A run counts only while its class is above every class already won. After a win in
            // class 1, later class 0 or 1 runs are skipped.
            if (r.classId < Open && r.classId > wonClass)
            {
                times[r.classId]++;
                // Runs outside the window still advance times, so later runs in the window get the
                // right N.
                if (r.inWindow)
                    _runs.Add(([r.classId, r.shibaFlag, r.mokutekiId, r.sexId], times[r.classId], r.kakuteiChakujun, r.tanshoPay, r.fukushoPay));
            }
            // This is updated after counting, so the winning run itself is recorded at its own N.
            // Max keeps a lower-class win from undoing a higher one, and an Open win blocks all
            // later runs.
            if (r.kakuteiChakujun == 1) wonClass = Math.Max(wonClass, r.classId);
        }
    }

    /// <summary>N戦目ごとの行と計の行。<paramref name="filter"/> は区分ごとの値の位置（−1 は絞らない）。</summary>
    public (List<ClassStayRow> Rows, ClassStayRow Total) Rows(int[] filter)
    {
        var rows = new List<ClassStayRow>();
        var total = new ClassStayRow { Label = "計" };
        foreach (var r in _runs)
        {
            var pass = true;
            for (var i = 0; i < filter.Length && pass; i++)
                if (filter[i] >= 0 && r.Keys[i] != filter[i]) pass = false;
            if (!pass) continue;
            while (rows.Count < r.Times) rows.Add(new ClassStayRow { Label = $"{rows.Count + 1}戦目" });
            rows[r.Times - 1].Add(r.Chakujun, r.TanshoPay, r.FukushoPay);
            total.Add(r.Chakujun, r.TanshoPay, r.FukushoPay);
        }
        // There is always at least one row, even when nothing passes the filter.
        if (rows.Count == 0) rows.Add(new ClassStayRow { Label = "1戦目" });
        var stay = 1.0; // まだ勝ち上がっていない割合
        foreach (var row in rows)
        {
            // Rows without a win ratio keep a null Cumulative and leave stay unchanged. Example:
            // win rates 0.2 then 0.25 give stay 0.8 then 0.6, so Cumulative is 0.2 then 0.4.
            if (row.WinRatio is not { } win) continue;
            stay *= 1 - win;
            row.Cumulative = 1 - stay;
        }
        // The total takes the last known cumulative value, or null if no row has one.
        total.Cumulative = rows.LastOrDefault(r => r.Cumulative != null)?.Cumulative;
        return (rows, total);
    }
}

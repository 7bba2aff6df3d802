/*
 * Writes each record's comments into the host's comment store. Each row is matched by JRA race id
 * and horse number, and each race's entries are fetched from the host only once. Race-card
 * comments go to the horse's previous race, and results comments go to the race itself. Only empty
 * fields are filled, and every skipped or unmatched row is counted in a KolImportResult.
 */
namespace JvMlKeiba.Extension.Kol;

/// <summary>
/// 競馬道のコメントを DB に入れる類。
/// </summary>
/// <remarks>
/// 出馬表のファイルのコメントはその馬の前走に、成績のファイルのコメントはそのレースに保存します。
/// 既に値のある欄には書きません。
/// </remarks>
public sealed class KolImporter {
    private readonly JvMlKeiba.Plugin.IPluginHost _host;

    /// <summary>
    /// 取り込みの控えを作ります。
    /// </summary>
    /// <param name="host">馬とコメントを引くための窓口。</param>
    public KolImporter(JvMlKeiba.Plugin.IPluginHost host) => _host = host;

    /// <summary>
    /// 読んだレコードはどちらのファイルのものか（すべての行が出走前の話なら出馬表のファイルです）。
    /// </summary>
    public static KolFileKind KindOf(IReadOnlyList<KolCommentRecord> records) =>
        records.Count > 0 && records.All(r => r.IsBeforeRace) ? KolFileKind.Shutuba : KolFileKind.Seiseki;

    /// <summary>
    /// レコードを取り込みます。
    /// </summary>
    /// <param name="records">読んだ行。</param>
    /// <param name="dryRun">保存しないか（その場合は数だけ数えて戻ります）。</param>
    public KolImportResult Import(IReadOnlyList<KolCommentRecord> records, bool dryRun) {
        // An empty list counts as a results file because KindOf needs at least one row, and a
        // single row with a finishing position makes the whole file a results file.
        var result = new KolImportResult { Kind = KindOf(records), Rows = records.Count };
        var isShutuba = result.Kind == KolFileKind.Shutuba;

        // 1レースへの問い合わせは 1 度だけにします。
        var raceCache = new Dictionary<string, IReadOnlyList<JvMlKeiba.Plugin.PluginEntry>>(StringComparer.Ordinal);

        foreach (var record in records) {
            var kishu = record.KishuChokyoComment;
            var next = record.NextRaceComment;
            // The previous-race stable talk is used only for race cards; for results files it is
            // treated as empty.
            var stable = isShutuba ? record.PrevRaceComment : "";
            // Rows with nothing to write are counted before any lookup, so they cost no host call.
            if (kishu == "" && next == "" && stable == "") {
                result.EmptyRows++;
                continue;
            }
            if (record.JraRaceCode is not { } jraRaceCode) {
                result.NotJra++;
                continue;
            }

            // Empty entry lists are cached too, so an unknown race is asked for once, and each
            // later row for it counts as NoRace.
            if (!raceCache.TryGetValue(jraRaceCode, out var entries))
                raceCache[jraRaceCode] = entries = _host.GetEntries(jraRaceCode);
            if (entries.Count == 0) {
                result.NoRace++;
                continue;
            }

            var umaban = record.UmabanToI;
            // Horse number 0, from a blank or non-numeric column, never matches; otherwise the
            // first entry with that number is used.
            var entry = umaban > 0 ? entries.FirstOrDefault(e => e.Umaban == umaban) : null;
            if (entry is null) {
                result.NoUmaban++;
                continue;
            }

            // 出馬表のファイルのコメントはその馬の前走に保存します。
            var targetRaceCode = jraRaceCode;
            if (isShutuba) {
                // The matched entry's horse code and the card's race date find the previous race;
                // null means the horse has no earlier run.
                targetRaceCode = _host.FindPreviousRaceCode(entry.UmaCode, record.RaceDate);
                if (targetRaceCode is null) {
                    result.FirstRun++;
                    continue;
                }
            }

            var comment = _host.GetComment(targetRaceCode, entry.UmaCode);
            var filled = 0;
            // The jockey and training comment goes to the result comment, the next-race comment to
            // the next-race field, and the stable talk to the stable field.
            comment.ResultComment = Fill(comment.ResultComment, kishu, ref filled, result);
            comment.NextRaceComment = Fill(comment.NextRaceComment, next, ref filled, result);
            comment.StableComment = Fill(comment.StableComment, stable, ref filled, result);
            // For example, if the stored result comment is "x" and a race-card row carries jockey
            // comment "A" and stable talk "B", one field is skipped and one is filled, so the row
            // is saved. A row whose values all met filled fields is counted only in
            // SkippedExisting.
            if (filled == 0) continue;

            result.SavedRows++;
            result.FilledFields += filled;
            // A dry run raises the same counts but skips the save.
            if (!dryRun) _host.SaveComment(comment);
        }

        return result;
    }

    /// <summary>値のない欄にだけ入れます（値のある欄は飛ばします）。</summary>
    private static string Fill(string current, string value, ref int filled, KolImportResult result) {
        // An empty incoming value never overwrites and is never counted; a null current value
        // comes back as an empty string.
        if (string.IsNullOrEmpty(value)) return current ?? "";
        if (!string.IsNullOrEmpty(current)) {
            result.SkippedExisting++;
            return current;
        }
        filled++;
        return value;
    }
}

/// <summary>競馬道のコメントのファイルの種別です。</summary>
public enum KolFileKind {
    /// <summary>出馬表のファイル（出走前の話）。</summary>
    Shutuba,

    /// <summary>成績のファイル（競走成績）。</summary>
    Seiseki,
}

/// <summary>取り込みの集計です。</summary>
public sealed class KolImportResult {
    /// <summary>読んだファイルの種別。</summary>
    public KolFileKind Kind;

    /// <summary>読んだ行の数。</summary>
    public int Rows;

    /// <summary>保存した行の数（値を入れた欄が 1 つでもあった行）。</summary>
    public int SavedRows;

    /// <summary>入れた欄の数。</summary>
    public int FilledFields;

    /// <summary>値のある欄のため飛ばした欄の数（行ではなく欄の数です）。</summary>
    public int SkippedExisting;

    /// <summary>コメントがない行の数。</summary>
    public int EmptyRows;

    /// <summary>中央以外の行の数。</summary>
    public int NotJra;

    /// <summary>対応するレースがない行の数。</summary>
    public int NoRace;

    /// <summary>馬番が読めない・対応する馬がいない行の数。</summary>
    public int NoUmaban;

    /// <summary>前走がない（出走が初めて）行の数（出馬表のファイルだけ）。</summary>
    public int FirstRun;

    /// <summary>種別の語。</summary>
    public string KindText => Kind == KolFileKind.Seiseki ? "成績" : "出馬表";

    /// <summary>画面に出す 1 行。</summary>
    public string Summary() =>
        $"{KindText}のファイル: {Rows} 行 / 保存した {SavedRows} 行（{FilledFields} 欄）/ " +
        $"既にあって飛ばした {SkippedExisting} 欄 / コメントなし {EmptyRows} 行" +
        (NotJra > 0 ? $" / 中央以外 {NotJra} 行" : "") +
        (NoRace > 0 ? $" / レースなし {NoRace} 行" : "") +
        (NoUmaban > 0 ? $" / 馬番が確定していない・馬がいない {NoUmaban} 行" : "") +
        (FirstRun > 0 ? $" / 前走なし {FirstRun} 行" : "");
}

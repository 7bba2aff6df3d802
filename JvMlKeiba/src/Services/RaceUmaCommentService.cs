/*
 * Reads, saves, imports and exports horse comments for each race, keyed by race code and horse
 * code. Normalize turns missing comment fields into empty strings before single saves and before
 * imports. ImportKeibaWebCsv and ExportCsv share the ExportColumns layout, and each holds a
 * KeepOpen repository session for its whole run. The import sorts every row into one of the
 * CommentImportResult tallies.
 */
using System.Globalization;
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;
using JvMlKeiba.Store;

namespace JvMlKeiba.Services;

/// <summary>レース馬コメントの取り込み結果（1行ごとの内訳）。</summary>
public sealed class CommentImportResult
{
    /// <summary>
    /// Every CSV row read; each row also adds to exactly one of the other three counts, so Rows
    /// equals their sum.
    /// </summary>
    public int Rows;
    public int Inserted;      // 中身のある行として取り込んだ件数
    public int SkippedEmpty;  // コメントが全部未入力の行
    public int Invalid;       // レースコード・馬番が読めない行

    public string Summary() => $"{Rows:0} 行: 取り込み {Inserted:0} / 空 {SkippedEmpty:0} / 形式不正 {Invalid:0}";
}

public sealed class RaceUmaCommentService
{
    // 取り込みの保存は一件ずつではなく、この件数ずつまとめて行う。
    private const int SaveBatchSize = 5000;

    private readonly RaceUmaCommentRepository _repository;

    public RaceUmaCommentService(RaceUmaCommentRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// ToDictionary throws if the repository returns two comments with the same UmaCode for this
    /// race.
    /// </summary>
    public Dictionary<string, RaceUmaComment> GetByRaceCode(RaceCode raceCode) =>
        _repository.FindByRaceCode(raceCode).ToDictionary(e => e.UmaCode, StringComparer.Ordinal);

    /// <summary>入力欄の初期表示用。未登録でも空のコメントを返す。</summary>
    public RaceUmaComment GetOrEmpty(RaceCode raceCode, string umaCode) =>
        _repository.Find(raceCode, umaCode) ?? new RaceUmaComment { RaceCode = raceCode, UmaCode = umaCode };

    /// <summary>馬プロフィールのレース欄用。レースコード→コメント。</summary>
    public Dictionary<string, RaceUmaComment> GetByUmaCode(string umaCode) =>
        _repository.FindByUmaCode(umaCode).ToDictionary(c => c.RaceCode.Value, StringComparer.Ordinal);

    public void Save(RaceUmaComment comment)
    {
        _repository.Save([Normalize(comment)]);
    }

    public long Count() => _repository.Count();

    /// <summary>
    /// コメント一括取り込みCSV（<see cref="ExportColumns"/> と同じ列並び）を1行ずつ検証して取り込む。
    /// </summary>
    public CommentImportResult ImportKeibaWebCsv(string path, Action<string>? progress = null)
    {
        var result = new CommentImportResult();
        var pending = new List<RaceUmaComment>();
        using var session = _repository.KeepOpen();
        foreach (var row in CsvText.Read(path))
        {
            result.Rows++;
            var raceCode = row.GetValueOrDefault("race_code", "").Trim();
            var umaCode = row.GetValueOrDefault("uma_code", "").Trim();
            // The race code must be exactly 16 characters after trimming; its content is not
            // checked further here.
            if (raceCode.Length != 16 || umaCode.Length == 0)
            {
                result.Invalid++;
                continue;
            }
            var comment = Normalize(new RaceUmaComment
            {
                RaceCode = new RaceCode(raceCode),
                UmaCode = umaCode,
                StableComment = row.GetValueOrDefault("stable_comment"),
                ResultComment = row.GetValueOrDefault("result_comment"),
                NextRaceComment = row.GetValueOrDefault("next_race_comment"),
                AdditionalComment = row.GetValueOrDefault("additional_comment"),
                PersonalComment = row.GetValueOrDefault("personal_comment"),
            });
            // Normalize runs first, so comment columns missing from the row are already empty
            // strings when IsEmpty is checked.
            if (comment.IsEmpty)
            {
                result.SkippedEmpty++;
                continue;
            }
            pending.Add(comment);
            result.Inserted++;
            // A save happens each time 5000 accepted comments build up; the progress text reports
            // Rows, which also counts invalid and empty rows.
            if (pending.Count < SaveBatchSize) continue;
            _repository.Save(pending);
            pending.Clear();
            progress?.Invoke($"コメントを取り込んでいます… {result.Rows:0} 行");
        }
        // Saves whatever remains after the last full batch; no progress message is sent for it.
        _repository.Save(pending);
        return result;
    }

    public static readonly string[] ExportColumns =
    [
        "race_code", "uma_code", "stable_comment", "result_comment", "next_race_comment",
        "additional_comment", "personal_comment"
    ];

    // レースコードの先頭4桁（年）ごとに、1986年から来年まで順に書き出す。
    public int ExportCsv(string path, Action<string>? progress = null)
    {
        var count = 0;
        using var session = _repository.KeepOpen();
        // count is raised inside the Rows iterator as CsvText.Write pulls rows, so the returned
        // value matches the rows written only if Write enumerates them all before it returns.
        CsvText.Write(path, ExportColumns, Rows());
        return count;

        IEnumerable<IReadOnlyList<string>> Rows()
        {
            for (var year = 1986; year <= DateTime.Today.Year + 1; year++)
            {
                foreach (var c in _repository.FindByRaceCodePrefix(year.ToString(CultureInfo.InvariantCulture)))
                {
                    // Empty comments are left out, as the import also skips them.
                    if (c.IsEmpty) continue;
                    count++;
                    yield return [c.RaceCode.Value, c.UmaCode, c.StableComment, c.ResultComment, c.NextRaceComment, c.AdditionalComment, c.PersonalComment];
                }
                progress?.Invoke($"コメントを出力しています… {year} 年（{count:0} 件）");
            }
        }
    }

    /// <summary>
    /// Changes the given instance and returns that same object rather than a copy.
    /// </summary>
    private static RaceUmaComment Normalize(RaceUmaComment c)
    {
        // 未設定のコメントは空文字に揃える。
        string N(string? s) => s ?? "";
        c.StableComment = N(c.StableComment);
        c.ResultComment = N(c.ResultComment);
        c.NextRaceComment = N(c.NextRaceComment);
        c.AdditionalComment = N(c.AdditionalComment);
        c.PersonalComment = N(c.PersonalComment);
        return c;
    }
}

public sealed class RaceUmaDerivedSaveResult
{
    public int UmaCount;
    public int SavedCount;
    public bool Cancelled;
}

/*
 * Keeps the mark a user puts on a horse in a race; a horse without a mark has no record. Readers
 * fill missing marks with "", both for one race's runners and for one horse's past races. Save
 * normalizes the mark and accepts it only if it is empty or one of YosouMark.UmaMarks. ReplaceMark
 * rebuilds race and horse codes by splitting the stored keys.
 */
using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;
using JvMlKeiba.Store;

namespace JvMlKeiba.Services;

/// <summary>
/// 出馬表に自分で付ける印。無印のあいだはレコードがないだけで、印の列を持ったテーブルは作らない。
/// </summary>
public sealed class UmaMarkService
{
    private readonly UmaMarkRepository _repository;

    public UmaMarkService(UmaMarkRepository repository)
    {
        _repository = repository;
    }

    /// <summary>レースの印。ついていない馬の行はなく、馬の行の側が空を返す。</summary>
    public Dictionary<string, string> GetByRaceCode(RaceCode raceCode)
        => _repository.FindByRaceCode(raceCode);

    /// <summary>その馬の印。無印なら""。</summary>
    public string Get(RaceCode raceCode, string umaCode)
        => _repository.Find(raceCode, umaCode) ?? "";

    /// <summary>
    /// 読み込んだ出馬表の馬に、その場で読んだ印を載せる。印のない馬は""にする。
    /// </summary>
    public void ApplyTo(RaceCode raceCode, IEnumerable<RaceUma> raceUmaList)
    {
        var marks = GetByRaceCode(raceCode);
        foreach (var entry in raceUmaList)
            entry.YosouMark = marks.GetValueOrDefault(entry.UmaCode, "");
    }

    /// <summary>
    /// 出走表の馬の戦績に、その時点でついている印を載せる。検証・比較で過去レースまで塗るため
    /// （指数設計_比較.md「条件」）。
    /// </summary>
    public void ApplyToHistory(string umaCode, IEnumerable<RaceUma> history)
    {
        // This horse's marks come keyed by race code value, matched against each past race's
        // RaceCode.Value.
        var marks = _repository.FindByUmaCode(umaCode);
        foreach (var entry in history)
            entry.YosouMark = marks.GetValueOrDefault(entry.RaceCode.Value, "");
    }

    /// <summary>印を保存する。印は決まった種類に絞る（設計メモ「印」）。</summary>
    public void Save(RaceCode raceCode, string umaCode, string mark)
    {
        // Normalizing comes first so that accepted forms of a mark pass the UmaMarks check. An
        // empty result is still allowed and passed to the repository.
        mark = YosouMark.Normalize(mark);
        if (mark != "" && !YosouMark.UmaMarks.Contains(mark))
            throw new ArgumentException("無効な印です: " + mark);
        _repository.Save(new[] { (raceCode, umaCode, mark) });
    }

    /// <summary>CSV（race_code, uma_code, mark）から印を取り込む。印が空の行は飛ばす。</summary>
    public int ImportKeibaWebCsv(string path)
        => _repository.Save(CsvText.Read(path, null).Select(row => (new RaceCode(row["race_code"]), row["uma_code"], row["mark"])).Where(m => m.Item3 != "").ToList());

    /// <summary>印の件数（タブの説明欄に出す）。</summary>
    public long Count()
        => _repository.Count();

    /// <summary>ある印をまとめて別の印に付け直す。付け直した件数を返す。</summary>
    public int ReplaceMark(string from, string to)
    {
        // Each key is a 16-character race code followed by the horse code, so a 26-character key
        // splits 16 + 10. Matching against from is exact, and to is not normalized.
        var marks = _repository.FindByRaceCodePrefix("").Where(e => e.Value == from).Select(e => (new RaceCode(e.Key[..16]), e.Key[16..], to)).ToList();
        return marks.Count == 0 ? 0 : _repository.Save(marks);
    }
}

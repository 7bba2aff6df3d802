using JvMlKeiba.Domain;
using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>RPCI 基準（rpci.csv）と新馬戦のずれ（rpci_shinba.csv）の読み書き。保存後は派生データの基準表を読み直させる。</summary>
public sealed class RpciKijunService
{
    /// <summary>基準を持つ競馬場（中央 10 場）。</summary>
    public static readonly IReadOnlyList<Place> Places =
        Enumerable.Range(1, 10).Select(i => new Place(i.ToString("D2", System.Globalization.CultureInfo.InvariantCulture))).ToList();

    private readonly RpciKijunRepository _repository;
    private readonly RaceUmaDerivedService _derived;

    public RpciKijunService(RpciKijunRepository repository, RaceUmaDerivedService derived)
    {
        _repository = repository;
        _derived = derived;
    }

    public List<RpciKijunRow> GetKijun() => _repository.FindKijun();

    public List<RpciShinbaShift> GetShinbaShift() => _repository.FindShinbaShift();

    public void SaveAll(IEnumerable<RpciKijunRow> kijun, IEnumerable<RpciShinbaShift> shinbaShift)
    {
        _repository.SaveAll(kijun, shinbaShift);
        _derived.ReloadRpciTable();
    }

    /// <summary>同梱の基準表に戻す。</summary>
    public void ResetToBundled()
    {
        _repository.ResetToSeed();
        _derived.ReloadRpciTable();
    }

    /// <summary>
    /// 保存前の検査。トラックが芝・ダートであること、同じキーの行が無いこと、
    /// 基準の値がかなりハイ ≦ ハイ ≦ 中央値 ≦ スロー ≦ かなりスローの順であること。誤りがなければ null。
    /// </summary>
    public static string? Validate(IEnumerable<RpciKijunRow> kijun, IEnumerable<RpciShinbaShift> shinbaShift)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in kijun)
        {
            var name = $"{(r.IsPooled ? "全体" : new Place(r.PlaceCode).ToS())} {TypeName(r.TrackType)}{r.Kyori}m";
            if (r.TrackType is not (0 or 1)) return $"RPCI の基準: {name} のトラックを芝かダートにしてください";
            if (!keys.Add(r.Key)) return $"RPCI の基準: {name}{(r.UchiSoto is { } u ? (u == 0 ? " 内" : " 外") : "")} の行が重複しています";
            if (!(r.VeryHigh <= r.High && r.High <= r.Median && r.Median <= r.Slow && r.Slow <= r.VerySlow))
                return $"RPCI の基準: {name} の値は、かなりハイ ≦ ハイ ≦ 中央値 ≦ スロー ≦ かなりスロー の順にしてください";
        }
        keys.Clear();
        foreach (var s in shinbaShift)
        {
            var name = $"{TypeName(s.TrackType)}{(s.Kyori is { } k ? k + "m" : "全体")}";
            if (s.TrackType is not (0 or 1)) return $"新馬戦のずれ: {name} のトラックを芝かダートにしてください";
            if (!keys.Add(s.Key)) return $"新馬戦のずれ: {name} の行が重複しています";
        }
        return null;
    }

    private static string TypeName(int type) => type switch { 0 => "芝", 1 => "ダ", _ => "" };
}

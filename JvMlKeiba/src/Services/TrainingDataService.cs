using JvMlKeiba.Domain.Entities;
using JvMlKeiba.Domain.Features;
using JvMlKeiba.Ml.Training;
using JvMlKeiba.Ml.TrainingData;
using JvMlKeiba.Repository;

namespace JvMlKeiba.Services;

/// <summary>
/// 学習用データ（.jvtd）を書き出す。出馬表と同じ組み立て（<see cref="DenmaService.Build"/>）で特徴量を求め、
/// 1レースを1つの塊として、列は <see cref="FeatureCalculator.Names"/> の順に書く。
/// </summary>
public sealed class TrainingDataService(RaceRepository raceRepository, DenmaService denma)
{
    private readonly RaceRepository _raceRepository = raceRepository;
    private readonly DenmaService _denma = denma;

    /// <summary>学習の対象のレースか（JRA の平地で中止でない）。</summary>
    public static bool IsTarget(Race race) => race.IsJraShibaDirt && !race.DataKubun.IsCancelled;

    /// <summary>
    /// 期間の対象レースで結果の出ているものを <paramref name="file"/> に書く。書き終えてから置き換える。
    /// <paramref name="progress"/> には開催日ごとに（日付, それまでのレース数, それまでの行数）を渡す。
    /// </summary>
    public TrainingDataResult ExportFile(string from, string to, string file, Action<string, int, int>? progress = null)
    {
        var columns = FeatureCalculator.Names().ToList();
        var result = new TrainingDataResult();
        var tmp = file + ".tmp";
        int races = 0, rows = 0;
        using (var writer = new TrainingDataWriter(tmp, columns))
        {
            var date = _raceRepository.FindByRaceDate(from).Count > 0 ? from : _raceRepository.FindNeighborRaceDate(from, forward: true);
            while (date != null && string.CompareOrdinal(date, to) <= 0)
            {
                foreach (var race in _raceRepository.FindByRaceDate(date)
                             .Where(r => IsTarget(r) && r.DataKubun.HasResult)
                             .OrderBy(r => r.RaceCode.Value, StringComparer.Ordinal))
                {
                    var umas = _denma.Build(race.RaceCode).RaceUmaList.Where(u => u.Features != null).ToList();
                    if (umas.Count == 0) continue;
                    var values = new double[umas.Count * columns.Count];
                    for (var r = 0; r < umas.Count; r++)
                    {
                        var flat = umas[r].Features!.Flatten();
                        for (var c = 0; c < columns.Count; c++)
                            values[r * columns.Count + c] = flat.TryGetValue(columns[c], out var v) && v.HasValue ? v.Value : double.NaN;
                    }
                    writer.WriteGroup(umas.Count, values);
                    races++;
                    rows += umas.Count;
                }
                progress?.Invoke(date, races, rows);
                date = _raceRepository.FindNeighborRaceDate(date, forward: true);
            }
        }
        File.Move(tmp, file, overwrite: true);
        result.RaceCount = races;
        result.RowCount = rows;
        return result;
    }
}

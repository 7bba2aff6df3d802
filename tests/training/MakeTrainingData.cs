/*
 * Writes synthetic ranking training data under the folder given as the first argument. Each year
 * from 2019 to 2023 gets 300 races of 12 horses. Each race goes to that year's .jvtd file as one
 * group through TrainingDataWriter, and the same rows are appended to a single training.csv.
 * Finishing order follows a hidden ability plus noise, corner positions follow early speed,
 * popularity follows ability, and odds are derived from popularity. The fixed seed 7 gives the
 * same output on every run only while the sequence of rng calls stays unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using JvMlKeiba.Ml.TrainingData;

// 合成の学習データ: data/2019〜2023.jvtd（TrainingDataWriter）と同じ中身の data/training.csv。年ごとに 300 レース × 12 頭。
// 使い方は README の「Training program」。
public static class Gen
{
    public static void Main(string[] args)
    {
        var dir = args[0];
        Directory.CreateDirectory(dir);
        var columns = new[] { "current_race_code", "current_race_date", "current_uma_code", "current_track",
            "current_chakujun", "current_corner3", "current_corner4", "current_ninki", "current_odds",
            "current_ability", "current_early_speed", "current_weight", "current_jockey_rate", "current_noise", "current_kyori" };
        var rng = new Random(7);
        var csv = new StreamWriter(Path.Combine(dir, "training.csv"));
        csv.WriteLine(string.Join(",", columns));
        for (var year = 2019; year <= 2023; year++)
        {
            using (var w = new TrainingDataWriter(Path.Combine(dir, year + ".jvtd"), columns))
            {
                for (var race = 0; race < 300; race++)
                {
                    var n = 12;
                    // Month comes from race / 30 (0..9) and day from race % 28 (0..27) on top of
                    // January 1. For example, race 45 in 2019 gives 20190000 + 101 + 100 + 17 =
                    // 20190218.
                    var date = year * 10000 + 101 + (race / 30) * 100 + race % 28;
                    // Kept as a double because date × 100000000 is far beyond int range. For
                    // 20190218 the product is about 2.0e15, which is still below 2^53, so the sum
                    // stays exact.
                    var code = (double)date * 100000000 + 5010100 + race;
                    var track = race % 2;
                    var kyori = 1200 + 200 * (race % 7);
                    var ability = Enumerable.Range(0, n).Select(_ => rng.NextDouble()).ToArray();
                    var early = Enumerable.Range(0, n).Select(_ => rng.NextDouble()).ToArray();
                    var score = ability.Select((a, i) => a + 0.5 * rng.NextDouble()).ToArray();
                    var order = Enumerable.Range(0, n).OrderByDescending(i => score[i]).ToArray();
                    var pos = Enumerable.Range(0, n).OrderByDescending(i => early[i] + 0.3 * rng.NextDouble()).ToArray();
                    var pop = Enumerable.Range(0, n).OrderByDescending(i => ability[i] + 0.3 * rng.NextDouble()).ToArray();
                    // Holds one race as a flat row-major block. Horse i occupies offsets i × 15
                    // through i × 15 + 14, matching the column order passed to TrainingDataWriter.
                    var values = new double[n * columns.Length];
                    for (var i = 0; i < n; i++)
                    {
                        var ninki = Array.IndexOf(pop, i) + 1;
                        // The jockey rate is NaN about one time in ten (rng.Next(10) == 0). The
                        // CSV line below writes NaN as an empty field.
                        var row = new double[] { code, date, 2015100000 + race * 20 + i, track,
                            Array.IndexOf(order, i) + 1, Array.IndexOf(pos, i) + 1, Array.IndexOf(pos, i) + 1, ninki, Math.Round(1.5 + ninki * 2.3, 1),
                            Math.Round(ability[i] * 100, 2), Math.Round(early[i], 4), 440 + rng.Next(80), rng.Next(10) == 0 ? double.NaN : Math.Round(rng.NextDouble() * 0.3, 5),
                            rng.NextDouble(), kyori };
                        Array.Copy(row, 0, values, i * columns.Length, columns.Length);
                        csv.WriteLine(string.Join(",", row.Select(v => double.IsNaN(v) ? "" : v.ToString("R", CultureInfo.InvariantCulture))));
                    }
                    w.WriteGroup(n, values);
                }
            }
        }
        csv.Dispose();
    }
}

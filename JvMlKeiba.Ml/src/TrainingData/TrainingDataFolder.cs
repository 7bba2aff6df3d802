/*
 * Treats a folder as per-year data files named by the year plus the .jvtd extension, building one
 * year's path or listing the years present.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace JvMlKeiba.Ml.TrainingData;

/// <summary>
/// 学習データのフォルダを年ごとの .jvtd ファイルとして扱う。
/// ファイル名の数字部分が年（例: 2019.jvtd）。
/// </summary>
public sealed class TrainingDataFolder
{
    public const string Extension = ".jvtd";

    public string Path { get; }

    public TrainingDataFolder(string path) => this.Path = path;

    /// <summary>指定した年のファイルのパス。存在するかは問わない。</summary>
    public string FileOf(int year) => System.IO.Path.Combine(this.Path, year.ToString(CultureInfo.InvariantCulture) + Extension);

    /// <summary>フォルダにある年を昇順で返す。ファイル名が年でないものは無視する。</summary>
    public IReadOnlyList<int> Years()
    {
        if (!Directory.Exists(this.Path))
            return new List<int>();
        // NumberStyles.None accepts only plain digits, so names with signs, spaces or other text
        // parse to 0 and are dropped by the positive-year filter.
        return Directory.EnumerateFiles(this.Path, "*" + Extension)
            .Select(f => System.IO.Path.GetFileNameWithoutExtension(f))
            .Select(n => int.TryParse(n, NumberStyles.None, CultureInfo.InvariantCulture, out var y) ? y : 0)
            .Where(y => y > 0)
            .OrderBy(y => y)
            .ToList();
    }
}

using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace JvMlKeiba.Ml.Training;

/// <summary>
/// 学習のプログラムが標準出力に書く進行の行。ほかの行は記録としてそのまま見せる。
/// 形は <c>@progress &lt;kind&gt; &lt;current&gt; &lt;total&gt; &lt;text&gt;</c>（区切りはタブ）。
/// kind: step（工程の始まり）・iter（木の本数）・plan（工程の一覧の JSON）・result（工程の結果の JSON）・
/// trial（自動選択の1回の JSON）・done（書き終えたフォルダ）。
/// </summary>
public sealed class TrainingProgress
{
    public const string Prefix = "@progress\t";

    public string Kind { get; init; } = "";
    public int Current { get; init; }
    public int Total { get; init; }
    public string Text { get; init; } = "";

    public static string Format(string kind, int current, int total, string text) =>
        Prefix + kind + "\t" + current.ToString(CultureInfo.InvariantCulture) + "\t"
        + total.ToString(CultureInfo.InvariantCulture) + "\t" + text.Replace("\r", " ").Replace("\n", " ");

    public static string FormatStep(int step, int steps, string text) => Format("step", step, steps, text);
    public static string FormatIteration(int iteration, int iterations) => Format("iter", iteration, iterations, "");
    public static string FormatPlan(IReadOnlyList<TrainingStepInfo> steps) => Format("plan", 0, steps.Count, TrainingStepJson.Serialize(steps));
    public static string FormatResult(TrainingStepResult result) => Format("result", result.Step, 0, TrainingStepJson.Serialize(result));
    public static string FormatTrial(FeatureSelectionTrial trial, int maxTrials) => Format("trial", trial.No, maxTrials, trial.ToJson());
    public static string FormatDone(string outputFolder) => Format("done", 0, 0, outputFolder);

    /// <summary>進行の行なら読んだ結果、ほかの行なら null。</summary>
    public static TrainingProgress? Parse(string line)
    {
        line = line.TrimStart('\uFEFF'); // mono は UTF-8 の BOM を最初の行の頭に書く
        if (!line.StartsWith(Prefix, System.StringComparison.Ordinal)) return null;
        var parts = line.Substring(Prefix.Length).Split(['\t'], 4);
        if (parts.Length < 4
            || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var current)
            || !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var total))
            return null;
        return new TrainingProgress { Kind = parts[0], Current = current, Total = total, Text = parts[3] };
    }
}

/// <summary>学習の工程1つ（plan の要素）。モデルの工程は Model と Track を持つ。</summary>
public sealed class TrainingStepInfo
{
    public string Text { get; set; } = "";
    public string Model { get; set; } = "";
    /// <summary>shiba・dirt（モデルの工程でなければ空）。</summary>
    public string Track { get; set; } = "";
}

/// <summary>モデルの工程1つの結果（result）。</summary>
public sealed class TrainingStepResult
{
    public int Step { get; set; }
    public string Model { get; set; } = "";
    public string Track { get; set; } = "";
    public int Trees { get; set; }
    public double Seconds { get; set; }
    public int TrainRows { get; set; }
    public int TestRows { get; set; }
    /// <summary>テストの年の評価指標。</summary>
    public Dictionary<string, double> Test { get; set; } = [];
}

/// <summary>進行の行に載せる JSON。読めないときは null。</summary>
public static class TrainingStepJson
{
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, TrainingJson.Line);

    public static T? Deserialize<T>(string json) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(json, TrainingJson.Line); }
        catch (JsonException) { return null; }
    }
}

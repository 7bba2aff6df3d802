namespace JvMlKeiba.Domain.Graph;

/// <summary>
/// グラフ構築用の1着順結果（レースコード / 馬コード / 着順）。
/// Python <c>GraphResult</c>（GraphPagerank.py）に対応。
/// </summary>
public readonly record struct GraphResult(string RaceCode, string UmaCode, int Chakujun);

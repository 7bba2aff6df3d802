/*
 * Holds an optional average, difference and rank ratio.
 */
using JvMlKeiba.Domain.Entities;

namespace JvMlKeiba.Domain.Ri;

public readonly record struct RiDiff(double? Average, double? Diff, double? RankRatio);

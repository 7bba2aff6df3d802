/*
 * Bundles a predicted RPCI value, a difference, and the pace level judged from it.
 */
using JvMlKeiba.Domain.Speed;

namespace JvMlKeiba.Domain.Ri;

public readonly record struct PacePrediction(double Rpci, double Diff, PaceLevel Level);

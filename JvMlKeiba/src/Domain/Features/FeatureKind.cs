/*
 * Five feature kinds; Plain is the zero default, and the others follow in declaration order.
 */
namespace JvMlKeiba.Domain.Features;

public enum FeatureKind
{
    Plain,
    Ranked,
    Chaku,
    SireBmsChaku,
    Smoothed,
}

/*
 * Five pace levels, numbered from VeryHigh (0) down to VerySlow (4).
 */
namespace JvMlKeiba.Domain.Speed;

public enum PaceLevel
{
    VeryHigh,
    High,
    Middle,
    Slow,
    VerySlow,
}

/*
 * PositionGroup has three groups; RiKind's last member reuses Ri's value of zero.
 */
namespace JvMlKeiba.Domain.Ri;

public enum PositionGroup
{
    Front,
    Middle,
    Back,
}

public enum RiKind
{
    Ri,
    Fi,
    Li,
    /// <summary>スピードの指数（Ri の別名。FI・LI は先行・上がり）。</summary>
    Speed = Ri,
}

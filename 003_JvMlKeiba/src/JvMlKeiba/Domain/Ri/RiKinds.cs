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
}

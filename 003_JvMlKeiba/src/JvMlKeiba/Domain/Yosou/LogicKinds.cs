using System.Text.Json.Serialization;

namespace JvMlKeiba.Domain.Yosou;

public enum BaseKind
{
    Zero,
    Model,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum CompareOp
{
    Ge,
    Gt,
    Le,
    Lt,
    Eq,
    Ne,
    Between,
    In,
    IsNull,
    NotNull,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum GroupKind
{
    All,
    Any,
    AtLeast,
}

public interface ILogicUma
{
    int Umaban { get; }
    bool IsScratched { get; }
    double? ValueOf(string key);
}

public enum LogicAction
{
    Add,
    Subtract,
    Kiri,
    NotJiku,
}

public enum LogicItemKind
{
    Uma,
    Race,
    Result,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ValueMode
{
    Value,
    Rank,
    RankAsc,
    RankRatio,
    RankMinusHalf,
}

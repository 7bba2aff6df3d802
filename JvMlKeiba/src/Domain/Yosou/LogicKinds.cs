/*
 * Enums and an interface for rule logic: comparison operators, group matching, actions, item kinds
 * and value modes. CompareOp, GroupKind and ValueMode carry JsonStringEnumConverter, so they are
 * stored in JSON by name. Each alias shares the number of an existing member, so reading an alias
 * name yields that member's value, and code cannot tell the alias from its target.
 */
using System.Text.Json.Serialization;

namespace JvMlKeiba.Domain.Yosou;

/// <summary>
/// Flat equals Zero, which is also the default value.
/// </summary>
public enum BaseKind
{
    Zero,
    Model,
    /// <summary>0 から（Zero の別名）。</summary>
    Flat = Zero,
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
    /// <summary>範囲の外。</summary>
    NotBetween,
    /// <summary>どれでもない。</summary>
    NotFukumu,
    // 別名（選択肢の順の「以上」・◯×の「はい」・値が無い／ある・含む）
    EqualOrAfter = Ge,
    IsTrue = Eq,
    IsNaN = IsNull,
    IsNotNaN = NotNull,
    Fukumu = In,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum GroupKind
{
    All,
    Any,
    AtLeast,
}

/// <summary>
/// ValueOf returns double?, so a key can have no value for a horse.
/// </summary>
public interface ILogicUma
{
    int Umaban { get; }
    bool IsScratched { get; }
    double? ValueOf(string key);
}

/// <summary>
/// Multiply, Discount and Osae all equal Subtract, and Chuuko equals Add, so only four distinct
/// values exist.
/// </summary>
public enum LogicAction
{
    Add,
    Subtract,
    Kiri,
    NotJiku,
    // 別名（点を持つ動作の旧名）
    Chuuko = Add,
    Multiply = Subtract,
    Discount = Subtract,
    Osae = Subtract,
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
    // 別名（値そのまま・小さい順の順位・出走馬全体の順位）
    None = Value,
    RankFromBottom = RankAsc,
    RankOverall = Rank,
}

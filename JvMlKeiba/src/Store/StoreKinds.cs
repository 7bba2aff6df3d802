/*
 * Settings enums. Those with JsonStringEnumConverter are saved by member name, so renaming one
 * changes what JSON is read and written. RecordStore has no converter.
 */
using System.Text.Json.Serialization;

namespace JvMlKeiba.Store;

[JsonConverter(typeof(JsonStringEnumConverter<AppColorMode>))]
public enum AppColorMode
{
    Light,
    Dark,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EntriesFeatureColor
{
    Auto,
    None,
    RankDesc,
    RankAsc,
    AtLeast,
    AtMost,
    AtLeastWarning,
    AtMostWarning,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EntriesRuleColor
{
    None,
    Good,
    Warning,
}

public enum RecordStore
{
    Jv,
    Chokyo,
}

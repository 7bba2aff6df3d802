/*
 * Holds one named saved search for a screen kind. The condition is kept as a raw JsonElement, so
 * each screen turns it back into only its own type. SetCondition serialises with shared options
 * that include fields. GetCondition re-parses into a mutable node and drops the explicit date
 * range when a known period is present. It then deserialises, falling back to a new T when the
 * JSON is not an object or fails to parse. OfKind filters a possibly null list by Kind.
 */
using JvMlKeiba.Domain;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace JvMlKeiba.Store;

/// <summary>
/// マスタ一覧で保存する検索条件。種別ごとに Condition の中身が異なる
/// （MasterSearchCondition / EntryRaceSearchCondition）。画面は、保存した
/// 自種別のものだけを JsonElement のまま持ち、読み込む段で自分の
/// 条件型へ戻す＝他画面の条件型へ誤って流し込まない
/// </summary>
public sealed class SavedSearchCondition
{
    //──────────────────────────────────────────────────────
    // 種別（一覧に出しているタブと1対1）
    //──────────────────────────────────────────────────────

    /// <summary>馬×レース一覧（出馬表一覧）</summary>
    public const string KindRaceUma = "race_uma";

    /// <summary>レース一覧（レース別サマリー）</summary>
    public const string KindRace = "race";

    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// The default is an empty object, so GetCondition on an unset entry yields T with its default
    /// member values.
    /// </summary>
    public JsonElement Condition { get; set; } = JsonSerializer.SerializeToElement(new { });

    /// <summary>
    /// 集計指標のキー（保存時点の「見たもの」）。製品は常に「期待回収率」
    /// を出すため、指標まで保存しないと、名前が「複勝率」でも中身は期待回収率
    /// だった。「ROIまたは複勝率」と「複勝率」のように名前が似ても区別する
    /// ためキーで持つ。古い保存には無いので読み込み側は考慮して使う
    /// </summary>
    public string SummaryKey { get; set; } = "";

    /// <summary>集計の列キー（保存時点。列が無くなることもあるので存在確認して使う）</summary>
    public string SummaryColumnKey { get; set; } = "";

    /// <summary>集計指標の正本（"Roi" | "Pace"）。SummaryKey と併存</summary>
    public string SummaryMetric { get; set; } = "";

    /// <summary>集計指標のキーを保存しているか</summary>
    [JsonIgnore]
    public bool HasSummary => SummaryKey != "";

    /// <summary>
    /// Public fields are written too, and read-only properties and fields are skipped. Relaxed
    /// escaping leaves non-ASCII text such as Japanese unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions ConditionJson = new()
    {
        IncludeFields = true,
        IgnoreReadOnlyProperties = true,
        IgnoreReadOnlyFields = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>条件を Condition に保存する</summary>
    public void SetCondition<T>(T condition)
        => Condition = JsonSerializer.SerializeToElement(condition, ConditionJson);

    /// <summary>条件を型Tへ戻す（壊れていれば既定値）</summary>
    public T GetCondition<T>() where T : new()
    {
        try
        {
            // A JSON null, array or other non-object value returns a fresh T.
            if (Condition.ValueKind != JsonValueKind.Object) return new T();
            var node = JsonNode.Parse(Condition.GetRawText())!.AsObject();
            // 期間の指定は画面間で共有している。検索条件に期間を持つ型は、
            // お気に入りを開くとそこで指定した期間で上書きされていた。
            // 期間があれば常に優先し、日付指定は消す
            var period = node["Period"]?.GetValue<string>();
            // Only a period that SearchPeriod.IsKnown accepts removes the dates; an unrecognised
            // period leaves RaceDateFrom and RaceDateTo in place.
            if (period is not null && Domain.SearchPeriod.IsKnown(period))
            {
                node.Remove("RaceDateFrom");
                node.Remove("RaceDateTo");
            }
            return JsonSerializer.Deserialize<T>(node, ConditionJson) ?? new T();
        }
        catch (JsonException) { return new T(); }
    }

    /// <summary>種別で絞り込む</summary>
    public static IEnumerable<SavedSearchCondition> OfKind(IEnumerable<SavedSearchCondition>? list, string kind)
        => (list ?? []).Where(s => s.Kind == kind);
}

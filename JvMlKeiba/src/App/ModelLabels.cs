/*
 * Returns the display name, plus a default marker when any model definition with this exact Name
 * is flagged as the default.
 */
using JvMlKeiba.Ml.Training;

namespace JvMlKeiba.App;

/// <summary>モデル定義の表示名。</summary>
internal static class ModelLabels
{
    /// <summary>
    /// モデル名の表示: 既定のモデルには後ろに「（既定）」がつく。
    /// </summary>
    public static string Of(string name, string displayName)
    {
        return displayName
            + (ModelDefinition.All.Any(d => d.Name == name && d.IsDefault) ? "（既定）" : "");
    }
}

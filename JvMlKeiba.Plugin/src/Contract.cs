/*
 * Defines the contract between a host application and its plugins. A plugin implements IPlugin and
 * receives an IPluginHost in Initialize. Through the host it adds menu items and child forms,
 * reads race dates, races and entries, and saves per-horse comments and external odds. Data
 * crosses the boundary as immutable records or small mutable classes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace JvMlKeiba.Plugin;

/// <summary>プラグイン契約の版</summary>
public static class PluginContract
{
    /// <summary>
    /// A const is compiled into each plugin, so this value is fixed when the plugin is built, while
    /// IPluginHost.ContractVersion reports the host's value at run time.
    /// </summary>
    public const int Version = 1;
}

/// <summary>プラグインが実装するインターフェース</summary>
public interface IPlugin
{
    /// <summary>
    /// This is the interface's only member, so any menus or handlers must be registered through
    /// host here.
    /// </summary>
    void Initialize(IPluginHost host);
}

/// <summary>レースの値</summary>
public sealed record PluginRace(
    string RaceCode, string RaceDate, string PlaceCode, string PlaceName,
    int Year, int Kaiji, int Nichiji, int RaceNumber, bool IsJra, string RaceName);

public sealed record PluginEntry(string UmaCode, string UmaName, int Umaban);

/// <summary>馬ごとのコメントのデータ</summary>
public sealed class PluginComment
{
    /// <summary>
    /// Every field starts as an empty string, so unset comment parts are empty rather than null.
    /// </summary>
    public string RaceCode = "";
    public string UmaCode = "";
    public string StableComment = "";
    public string ResultComment = "";
    public string NextRaceComment = "";
    public string AdditionalComment = "";
    public string PersonalComment = "";
}

/// <summary>出走馬照会</summary>
public sealed class PluginUmaCheck
{
    public bool Exists;
    public string UmaCode = "";
    public string UmaName = "";
    public string Comment = "";
}

public sealed record PluginOddsEntry(int Umaban, double Odds, int Ninki);

/// <summary>プラグインが本体に要求できる能力の一覧</summary>
public interface IPluginHost
{
    int ContractVersion { get; }

    /// <summary>プラグイン専用のデータ置き場</summary>
    string PluginDataDir { get; }

    void AddMenuItem(PluginMenu menu, string text, Action onClick);
    /// <summary>
    /// Takes a factory instead of a form, so the form is built only when the host calls create.
    /// </summary>
    void ShowChild(Func<Form> create, string kind);
    void FitChild(Form child, int width, int height);
    ToolStrip CreateToolBar(Control owner);
    Image Icon(string name, int size);
    void SetStatus(string text);

    IReadOnlyList<string> GetRaceDates(int count);
    IReadOnlyList<PluginRace> GetRaces(string raceDate);
    IReadOnlyList<PluginEntry> GetEntries(string raceCode);
    /// <summary>
    /// The result is nullable because a horse may have no race before beforeDate.
    /// </summary>
    string? FindPreviousRaceCode(string umaCode, string beforeDate);

    PluginComment GetComment(string raceCode, string umaCode);
    void SaveComment(PluginComment comment);
    /// <summary>
    /// announcedAt is nullable, so odds can be saved without an announcement time.
    /// </summary>
    void SaveExternalOdds(string raceCode, string source, string kind, DateTime? announcedAt,
        IReadOnlyList<PluginOddsEntry> entries);
    void NotifyDataChanged();

    IReadOnlyDictionary<string, string> GetUmaMarks(string raceCode);
    PluginUmaCheck GetUmaCheck(string umaCode);
    void SaveUmaCheckComment(string umaCode, string umaName, string comment);

    string BuildRaceListJson(string raceDate);
    string BuildDenmaJson(string raceCode, int pastRaces);
    string BuildBreakdownJson(string raceCode, string model, int topFactors, int topFeatures);
    string BuildOddsJson(string raceCode);
    string BuildResultJson(string raceCode);
}

public enum PluginMenu { Data, DataComment, View, Settings }

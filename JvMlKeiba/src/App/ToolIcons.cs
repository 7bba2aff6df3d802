/*
 * Returns toolbar and menu icons drawn at a given side length in pixels. Each method passes its
 * own name through nameof to VsIcons.Draw, so the method name selects the bundled SVG. Renaming a
 * method changes which resource is looked up.
 */
namespace JvMlKeiba.App;

/// <summary>
/// ツールバー・メニューのアイコン。名前がそのまま同梱 SVG（<see cref="VsIcons"/> の資源名 JvMlKeiba.vsicons.名前.svg）の名前で、
/// プラグインが <c>IPluginHost.Icon("Run", size)</c> で引く名前とも同じ。size は描く辺の px。
/// </summary>
public static class ToolIcons
{
    public static Image Add(int size) => VsIcons.Draw(nameof(Add), size);
    public static Image Analysis(int size) => VsIcons.Draw(nameof(Analysis), size);
    public static Image Backtest(int size) => VsIcons.Draw(nameof(Backtest), size);
    public static Image Baken(int size) => VsIcons.Draw(nameof(Baken), size);
    public static Image Breakdown(int size) => VsIcons.Draw(nameof(Breakdown), size);
    public static Image Chokyo(int size) => VsIcons.Draw(nameof(Chokyo), size);
    public static Image ChokyoGraph(int size) => VsIcons.Draw(nameof(ChokyoGraph), size);
    public static Image ChokyoTrend(int size) => VsIcons.Draw(nameof(ChokyoTrend), size);
    public static Image ChokyoshiChokyoList(int size) => VsIcons.Draw(nameof(ChokyoshiChokyoList), size);
    public static Image ChokyoshiList(int size) => VsIcons.Draw(nameof(ChokyoshiList), size);
    public static Image Clear(int size) => VsIcons.Draw(nameof(Clear), size);
    public static Image Clipboard(int size) => VsIcons.Draw(nameof(Clipboard), size);
    public static Image ColumnSettings(int size) => VsIcons.Draw(nameof(ColumnSettings), size);
    /// <summary>
    /// ToolBars.ColumnsButton uses this for the column-chooser button, sized to the strip's icon
    /// size.
    /// </summary>
    public static Image ColumnVisibility(int size) => VsIcons.Draw(nameof(ColumnVisibility), size);
    public static Image CornerPosition(int size) => VsIcons.Draw(nameof(CornerPosition), size);
    public static Image Course(int size) => VsIcons.Draw(nameof(Course), size);
    public static Image CourseStats(int size) => VsIcons.Draw(nameof(CourseStats), size);
    /// <summary>
    /// As method groups, Csv and Excel convert to Func&lt;int, Image&gt;, which lets
    /// ToolBars.ExportMenu store them and call them later with the menu icon size.
    /// </summary>
    public static Image Csv(int size) => VsIcons.Draw(nameof(Csv), size);
    public static Image Delete(int size) => VsIcons.Draw(nameof(Delete), size);
    public static Image Deposit(int size) => VsIcons.Draw(nameof(Deposit), size);
    public static Image Edit(int size) => VsIcons.Draw(nameof(Edit), size);
    public static Image Excel(int size) => VsIcons.Draw(nameof(Excel), size);
    public static Image ExpectedValue(int size) => VsIcons.Draw(nameof(ExpectedValue), size);
    public static Image FeatureDictionary(int size) => VsIcons.Draw(nameof(FeatureDictionary), size);
    public static Image Fetch(int size) => VsIcons.Draw(nameof(Fetch), size);
    public static Image FetchOdds(int size) => VsIcons.Draw(nameof(FetchOdds), size);
    public static Image Globe(int size) => VsIcons.Draw(nameof(Globe), size);
    public static Image Help(int size) => VsIcons.Draw(nameof(Help), size);
    public static Image Highlight(int size) => VsIcons.Draw(nameof(Highlight), size);
    public static Image History(int size) => VsIcons.Draw(nameof(History), size);
    public static Image IndexGraph(int size) => VsIcons.Draw(nameof(IndexGraph), size);
    public static Image Json(int size) => VsIcons.Draw(nameof(Json), size);
    public static Image KaisaiAnalysis(int size) => VsIcons.Draw(nameof(KaisaiAnalysis), size);
    public static Image Ketto(int size) => VsIcons.Draw(nameof(Ketto), size);
    public static Image KishuList(int size) => VsIcons.Draw(nameof(KishuList), size);
    public static Image Latest(int size) => VsIcons.Draw(nameof(Latest), size);
    public static Image Next(int size) => VsIcons.Draw(nameof(Next), size);
    public static Image NextRace(int size) => VsIcons.Draw(nameof(NextRace), size);
    public static Image NextTime(int size) => VsIcons.Draw(nameof(NextTime), size);
    public static Image OddsTable(int size) => VsIcons.Draw(nameof(OddsTable), size);
    public static Image OpenOddsVisualizer(int size) => VsIcons.Draw(nameof(OpenOddsVisualizer), size);
    public static Image Pdf(int size) => VsIcons.Draw(nameof(Pdf), size);
    public static Image PlayVideo(int size) => VsIcons.Draw(nameof(PlayVideo), size);
    public static Image Prev(int size) => VsIcons.Draw(nameof(Prev), size);
    public static Image PrevTime(int size) => VsIcons.Draw(nameof(PrevTime), size);
    public static Image Profile(int size) => VsIcons.Draw(nameof(Profile), size);
    public static Image RaceList(int size) => VsIcons.Draw(nameof(RaceList), size);
    public static Image RaceSearch(int size) => VsIcons.Draw(nameof(RaceSearch), size);
    public static Image RaceUmaSearch(int size) => VsIcons.Draw(nameof(RaceUmaSearch), size);
    public static Image Reload(int size) => VsIcons.Draw(nameof(Reload), size);
    public static Image Reread(int size) => VsIcons.Draw(nameof(Reread), size);
    public static Image Run(int size) => VsIcons.Draw(nameof(Run), size);
    public static Image SameCondition(int size) => VsIcons.Draw(nameof(SameCondition), size);
    public static Image SameName(int size) => VsIcons.Draw(nameof(SameName), size);
    /// <summary>
    /// The export drop-down buttons take this icon at the strip's icon size.
    /// </summary>
    public static Image Save(int size) => VsIcons.Draw(nameof(Save), size);
    public static Image SaveImage(int size) => VsIcons.Draw(nameof(SaveImage), size);
    public static Image SavedConditions(int size) => VsIcons.Draw(nameof(SavedConditions), size);
    public static Image Search(int size) => VsIcons.Draw(nameof(Search), size);
    public static Image Seiseki(int size) => VsIcons.Draw(nameof(Seiseki), size);
    public static Image Settings(int size) => VsIcons.Draw(nameof(Settings), size);
    public static Image Setup(int size) => VsIcons.Draw(nameof(Setup), size);
    public static Image Shoubufuku(int size) => VsIcons.Draw(nameof(Shoubufuku), size);
    public static Image Stats(int size) => VsIcons.Draw(nameof(Stats), size);
    public static Image Stop(int size) => VsIcons.Draw(nameof(Stop), size);
    public static Image Tabs(int size) => VsIcons.Draw(nameof(Tabs), size);
    public static Image Taisen(int size) => VsIcons.Draw(nameof(Taisen), size);
    public static Image UmaList(int size) => VsIcons.Draw(nameof(UmaList), size);
    public static Image UmaSearch(int size) => VsIcons.Draw(nameof(UmaSearch), size);
    public static Image Video(int size) => VsIcons.Draw(nameof(Video), size);
    public static Image WebPage(int size) => VsIcons.Draw(nameof(WebPage), size);
    public static Image Yosou(int size) => VsIcons.Draw(nameof(Yosou), size);
    public static Image YosouSeiseki(int size) => VsIcons.Draw(nameof(YosouSeiseki), size);
    public static Image ZoomActual(int size) => VsIcons.Draw(nameof(ZoomActual), size);
    public static Image ZoomFit(int size) => VsIcons.Draw(nameof(ZoomFit), size);
    public static Image ZoomIn(int size) => VsIcons.Draw(nameof(ZoomIn), size);
    public static Image ZoomOut(int size) => VsIcons.Draw(nameof(ZoomOut), size);
}

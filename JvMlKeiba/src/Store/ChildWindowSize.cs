namespace JvMlKeiba.Store;

/// <summary>子画面の種類ごとに覚える通常表示の大きさ (AppConfig.ChildWindowSizes の値)。</summary>
public sealed class ChildWindowSize
{
    /// <summary>
    /// No range check here; zero or negative sizes are kept as given.
    /// </summary>
    public int Width { get; set; }
    public int Height { get; set; }
}

using JvMlKeiba.Controls;

namespace JvMlKeiba.App;

/// <summary>集計タブの定義。キー・題名・見出し・列幅と並び順などを持つ</summary>
internal readonly record struct SummaryTab(
    string Key, string Title, string Caption, ColWidth Width,
    SummaryRowOrder Order = SummaryRowOrder.Key,
    bool FixedRows = false,
    bool TrackColor = false);

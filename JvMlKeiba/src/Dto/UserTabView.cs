using JvMlKeiba.App;

namespace JvMlKeiba.Dto;

/// <summary>出馬表に作ったユーザー定義タブ 1 つ：ページ、表、定義から引いた列のまとまり。</summary>
internal sealed record UserTabView(TabPage Page, EntriesTab Tab, List<EntriesUserTabLayout.Group> Groups);

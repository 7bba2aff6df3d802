namespace JvMlKeiba.Services.Views;

/// <summary>出馬表のタブのページの <c>Tag</c> に付ける印：ユーザー定義タブのページ。</summary>
public sealed class UserTab
{
    public UserTab(string id) => Id = id;

    /// <summary>定義の識別名（<c>EntriesUserTab.Id</c>）。</summary>
    public string Id { get; }
}

/// <summary>血統の画面の出し方。</summary>
public enum KettouPedigreeMode
{
    /// <summary>祖先（5 代血統表）。</summary>
    Pedigree,

    /// <summary>産駒の一覧。</summary>
    Offspring,
}

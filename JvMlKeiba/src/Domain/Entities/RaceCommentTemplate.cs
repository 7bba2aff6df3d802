namespace JvMlKeiba.Domain.Entities;

/// <summary>印別の定型コメント。</summary>
public sealed record RaceCommentTemplate(string Mark, string Comment);

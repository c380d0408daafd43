namespace Fenlelix.Client;

/// <summary>チャプター取込の準備済み 1 件（章以外のジャンルで文面をジャンル形式に寄せる変換を適用済み）。</summary>
public sealed record ImportChapter(string Title, string BodyJson, string? Memo = null, DateTime? CreatedAtUtc = null);

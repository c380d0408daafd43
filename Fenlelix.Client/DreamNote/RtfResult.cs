namespace Fenlelix.Client.DreamNote;

/// <summary>서식 글을 바꾼 결과: 문서 JSON, 보이는 글, 꺼낸 그림들.</summary>
/// <remarks>The record keeps the lists it is given as they are, and does not copy them.</remarks>
public sealed record RtfResult(string DocJson, string PlainText, IReadOnlyList<RtfPicture> Pictures);

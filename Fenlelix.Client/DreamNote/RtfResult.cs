namespace Fenlelix.Client.DreamNote;

using System.Text.Json.Nodes;
using Fenlelix.Contracts;

/// <summary>서식 글을 바꾼 결과: 문서 JSON, 보이는 글, 꺼낸 그림들.</summary>
public sealed record RtfResult
{
    /// <summary>
    /// The record keeps the lists it is given as they are, and does not copy them.
    /// </summary>
    public RtfResult(
        string DocJson, string PlainText, IReadOnlyList<RtfPicture> Pictures)
    {
        this.DocJson = DocJson;
        this.PlainText = PlainText;
        this.Pictures = Pictures;
    }

    public string DocJson { get; init; }
    public string PlainText { get; init; }
    public IReadOnlyList<RtfPicture> Pictures { get; init; }

    public void Deconstruct(
        out string DocJson, out string PlainText, out IReadOnlyList<RtfPicture> Pictures)
    {
        DocJson = this.DocJson;
        PlainText = this.PlainText;
        Pictures = this.Pictures;
    }
}

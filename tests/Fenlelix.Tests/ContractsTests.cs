/*
 * Pins down the shared contract helpers with exact expected values: character counting, JSON body
 * documents and their merging, manuscript export to plain text and Markdown, fractional sort keys,
 * hashes and item kinds. Each test calls static helpers directly, with no store or server, so
 * every assertion reads as an input and output example for the helper it exercises.
 */
using Fenlelix.Contracts;

namespace Fenlelix.Tests;

public class ContractsTests
{
    [Fact]
    public void CharCounts_fold_line_ends_and_count_graphemes_and_words()
    {
        // CRLF counts once and is left out of both counts; the surrogate pair is one character.
        var r = CharCounts.Measure("안녕 세상\r\nabc 12😀");
        // Traced: 안, 녕, space, 세, 상, a, b, c, space, 1, 2 and the emoji make 12. Dropping the two
        // spaces leaves 10, which CountChars with false also returns. Splitting on the space and
        // the line end gives 4 words.
        Assert.Equal(new CharCountResult(12, 10, 4), r);
        Assert.Equal(10, PlainTextDocument.CountChars("안녕 세상\r\nabc 12😀", false));
        // A null text measures as three zeros instead of throwing.
        Assert.Equal(new CharCountResult(0, 0, 0), CharCounts.Measure(null));
    }

    [Fact]
    public void Body_documents_round_trip_merge_and_canonicalise()
    {
        // The CRLF comes back as a single LF, and the empty line between the two lines of text
        // survives the round trip.
        var json = PlainTextDocument.FromPlainText("첫 줄\r\n\n끝");
        Assert.Equal("첫 줄\n\n끝", PlainTextDocument.ToPlainText(json));
        // Empty text and whitespace-only JSON both collapse to the one canonical empty document,
        // so callers can compare against EmptyJson.
        Assert.Equal(PlainTextDocument.EmptyJson, PlainTextDocument.FromPlainText(""));
        Assert.Equal(PlainTextDocument.EmptyJson, DocOps.Canonical("  "));

        // Merge joins the two bodies with one blank line between them, as "a\n\nb" shows.
        var merged = DocOps.Merge(PlainTextDocument.FromPlainText("a"), PlainTextDocument.FromPlainText("b"));
        Assert.Equal("a\n\nb", PlainTextDocument.ToPlainText(merged));
        // A left side that is not valid JSON is dropped and only the right body remains; Trim
        // limits the check to the text itself.
        Assert.Equal("b", PlainTextDocument.ToPlainText(DocOps.Merge("not json", PlainTextDocument.FromPlainText("b"))).Trim());
        // MergeMemo uses the same blank-line join, and an empty or null side yields the other memo
        // unchanged.
        Assert.Equal("x\n\ny", DocOps.MergeMemo("x", "y"));
        Assert.Equal("y", DocOps.MergeMemo("", "y"));
        Assert.Equal("x", DocOps.MergeMemo("x", null));
    }

    /// <summary>
    /// Covers a heading, a text run with two marks, a hard break, a list item holding two
    /// paragraphs and a nested ordered list, a blockquote and a rule, so one document reaches every
    /// block branch of the exporters.
    /// </summary>
    private const string Rich = """
        {"type":"doc","content":[
          {"type":"heading","attrs":{"level":5},"content":[{"type":"text","text":"장"}]},
          {"type":"paragraph","content":[{"type":"text","text":"굵게","marks":[{"type":"bold"},{"type":"italic"}]},{"type":"hardBreak"},{"type":"text","text":"끝"}]},
          {"type":"bulletList","content":[{"type":"listItem","content":[{"type":"paragraph","content":[{"type":"text","text":"하나"}]},{"type":"paragraph","content":[{"type":"text","text":"하나-b"}]},
            {"type":"orderedList","content":[{"type":"listItem","content":[{"type":"paragraph","content":[{"type":"text","text":"둘"}]}]}]}]}]},
          {"type":"blockquote","content":[{"type":"paragraph","content":[{"type":"text","text":"인용"}]}]},
          {"type":"horizontalRule"}]}
        """;

    [Fact]
    public void Manuscript_export_writes_plain_text_and_markdown()
    {
        // Plain text drops marks and list markers and writes one line per block or hard break. The
        // rule becomes a dash line.
        Assert.Equal("장\n굵게\n끝\n하나\n하나-b\n둘\n인용\n———", ManuscriptExport.ToPlainText(Rich));
        // windowsBom puts U+FEFF in front of the text.
        Assert.Equal("\uFEFF장", ManuscriptExport.ToPlainText(PlainTextDocument.FromPlainText("장"), windowsBom: true));
        // ToPlainTextWork trims each title, writes no heading for a blank one, separates chapters
        // with a "****" line between blank lines, and emits the BOM only once at the very start.
        Assert.Equal("\uFEFF1장\n\na\n\n****\n\nb",
            ManuscriptExport.ToPlainTextWork([(" 1장 ", PlainTextDocument.FromPlainText("a")), ("  ", PlainTextDocument.FromPlainText("b"))]));

        var id = Guid.Parse("11111111-2222-3333-4444-555555555555");
        // The work title is quoted in the front matter because it contains ": ", while the chapter
        // title is not. Level 5 comes out as "###", both marks wrap the text in "***", and a
        // continuation paragraph or nested item is indented two spaces under its bullet.
        var md = ManuscriptExport.ToMarkdown("작품: 하나", id, "첫 장", "draft", Rich);
        Assert.Equal("---\ntitle: 첫 장\nstatus: draft\nwork: \"작품: 하나\"\nid: " + id + "\n---\n\n"
            + "### 장\n***굵게***\n끝\n- 하나\n  하나-b\n  1. 둘\n> 인용\n***", md.Replace("\r\n", "\n"));
        // A rule right after a paragraph doesn't turn that paragraph into a heading.
        Assert.Equal("앞\n***", ManuscriptExport.BlocksToText("""{"type":"doc","content":[{"type":"paragraph","content":[{"type":"text","text":"앞"}]},{"type":"horizontalRule"}]}""", markdown: true));
        // Each chapter gets its own front-matter block, so two chapters give two "status: " lines
        // and the second block follows a blank line.
        var work = ManuscriptExport.ToMarkdownWork("w", [(id, "a", "done", Rich), (id, "b", "draft", Rich)]);
        Assert.Equal(2, work.Split("status: ").Length - 1);
        Assert.Contains("\n\n---\ntitle: b", work.Replace("\r\n", "\n"));
    }

    [Fact]
    public void Sort_keys_order_between_neighbours_and_respread()
    {
        var a = Guid.NewGuid();
        var b = Guid.NewGuid();
        var first = SortKeys.First(a);
        // A first key is the fraction "h", then "!", then the first 8 hex digits of the id, which
        // separate keys that share a fraction.
        Assert.Equal("h!" + a.ToString("N")[..8], first);
        var last = SortKeys.AfterLast(first, b);
        var before = SortKeys.BeforeFirst(first, b);
        var mid = SortKeys.Between(first, last, b);
        Assert.True(SortKeys.Compare(before, first) < 0);
        Assert.True(SortKeys.Compare(first, mid) < 0 && SortKeys.Compare(mid, last) < 0);
        // An empty neighbour makes BeforeFirst act like First for that id.
        Assert.Equal(first.Replace(a.ToString("N")[..8], b.ToString("N")[..8]), SortKeys.BeforeFirst("", b));

        // Two keys with the same fraction leave no room between them; a zero fraction has nothing before it.
        Assert.False(SortKeys.TryBetween(first, SortKeys.First(b), a, out var none));
        // On failure the out key is the empty string, not null.
        Assert.Equal("", none);
        Assert.Throws<InvalidOperationException>(() => SortKeys.BeforeFirst("00!x", a));

        var ids = Enumerable.Range(0, 10).Select(_ => Guid.NewGuid()).ToList();
        var spread = SortKeys.Spread(ids);
        // Spread gives its first key the fraction "3a" and returns the keys already in Compare
        // order.
        Assert.Equal("3a", SortKeys.Fraction(spread[0]));
        Assert.Equal(spread.OrderBy(k => k, Comparer<string>.Create(SortKeys.Compare)), spread);
        // A 25-character fraction asks for a rebalance, but a freshly spread key does not.
        Assert.True(SortKeys.NeedsRebalance(new string('h', 25) + "!x"));
        Assert.False(SortKeys.NeedsRebalance(spread[9]));
    }

    [Fact]
    public void Hashes_and_kinds()
    {
        // Hashes are lowercase hex, 64 characters long.
        Assert.Equal("2cf24dba5fb0a30e26e83b2ac5b9e29e1b161e5c1fa7425e73043362938b9824", ContentHash.Sha256("hello"));
        var pin = CertPin.Sha256([1, 2, 3]);
        Assert.Equal("039058c6f2c0cb492c533b0a4d14ef77cc0f78abccced5287d84a1a2011cfb81", pin);
        // Short keeps the first 16 hex digits in four groups of four joined by single spaces.
        Assert.Equal("0390 58c6 f2c0 cb49", CertPin.Short(pin));
        // A short input keeps all three separating spaces even when the trailing groups are empty.
        Assert.Equal("abcd   ", CertPin.Short("abcd"));
        Assert.True(WorkKinds.IsValid("doc"));
        // Only the exact kind names pass, so "memo" fails and a capitalised spelling fails too.
        Assert.False(WorkKinds.IsValid("memo"));
        Assert.False(WorkKinds.IsValid("Work"));
    }
}

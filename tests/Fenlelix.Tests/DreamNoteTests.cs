/*
 * Drives DnImporter end to end against export folders built on disk, then reads the result back
 * through the Workspace store. Export writes export.json plus the picture files, and Library
 * supplies one folder holding a work and a document, plus an image item at the top level. Each
 * import gets a DnManifest that records the items already brought in, so importing again with the
 * same manifest tests the skip rules. The last test converts RTF directly to check paragraphs,
 * marks, escapes and embedded pictures.
 */
using Fenlelix.Client;
using Fenlelix.Client.DreamNote;
using Fenlelix.Contracts;

namespace Fenlelix.Tests;

public class DreamNoteTests
{
    /// <summary>
    /// The same bytes are written for every picture file; the tests check names and content types,
    /// not these bytes.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// Formatting for the first chapter of Library. The plain Text given next to it must agree with
    /// what this converts to, or the import falls back to the plain text.
    /// </summary>
    private const string Rtf = @"{\rtf1\ansi\ansicpg949{\fonttbl{\f0 Batang;}}\pard \'b0\'a1 {\b \'b1\'bd\'b0\'d4}\par {\pict\pngblip\picw1\pich1 89504e470d0a1a0a}\par \'b0\'a5\par}";

    private static DnNode Item(string kind, string name, DnItem item) => new() { Text = name, Kind = kind, Item = item };

    /// <summary>An export folder as DreamNote writes it: export.json and the picture files under Image/.</summary>
    private static string Export(params DnNode[] tree)
    {
        // A fresh temp folder per call, so tests never see each other's files.
        var dir = Temp.Dir();
        Directory.CreateDirectory(Path.Combine(dir, "Image"));
        File.WriteAllBytes(Path.Combine(dir, "Image", "p.png"), Png);
        File.WriteAllBytes(Path.Combine(dir, "Image", "loose.png"), Png);
        new DnExport
        {
            // p.png is listed as loose and also belongs to the image item, yet only loose.png ends
            // up in the loose-pictures work, so a picture claimed by an item is not imported
            // twice.
            Tree = [.. tree],
            LooseImages = [new() { FileName = "loose.png", Path = "Image/loose.png" }, new() { FileName = "p.png", Path = "Image/p.png" }],
        }.Save(dir);
        return dir;
    }

    private static DnNode[] Library() =>
    [
        new DnNode
        {
            // One folder holding a work with two chapters and a document with one chapter, plus an
            // image item outside the folder.
            Text = "소설", Kind = "folder", Children =
            [
                Item("work", "작품", new DnItem
                {
                    Memo = "작품 메모", Extras = { ["card1"] = "카드" },
                    Chapters =
                    [
                        new() { Label = "1. 시작", Text = "가 굵게\n\uFFFC\n갈", Rtf = Rtf, Memo = "장 메모", Key = "2023-12-13_12-46-02-0443+09:00" },
                        new() { Label = "둘", Text = "평문\r\n둘째 줄\r\n" },
                    ],
                }),
                Item("doc", "메모", new DnItem { Chapters = [new() { Text = "메모 글" }] }),
            ],
        },
        Item("image", "사진", new DnItem { Images = [new() { FileName = "p.png", Path = "Image/p.png", Url = "http://example.com/p" }] }),
    ];

    [Fact]
    public void Import_brings_folders_works_documents_images_and_loose_pictures()
    {
        var dir = Export(Library());
        var ws = Temp.Workspace();
        var manifest = new DnManifest();
        var progress = new List<string>();
        var report = new DnImporter(ws).Import(DnExport.Load(dir), dir, manifest, progress: new Progress<string>(progress.Add));

        // Chapters: the work's two plus the document's one make 3. Images: the picture in the RTF,
        // the image item's p.png and loose.png make 3.
        Assert.Equal((1, 1, 2, 3, 3), (report.Folders, report.Works, report.Documents, report.Chapters, report.Images));
        Assert.Empty(report.Warnings);
        Assert.StartsWith("폴더 1개, 작품 1개, 메모 2개, 글 3개, 이미지 3개", report.Summary);
        var folder = ws.FindFolder(null, "소설")!.Value;
        var works = ws.Store.ListWorks();
        var work = works.Single(w => w.Title == "작품");
        Assert.Equal((folder, "work"), (work.FolderId!.Value, work.Kind));
        // The work memo is followed by the Extras under a divider line.
        Assert.Equal("작품 메모\n\n──── 구성 ────\n카드", work.Memo);
        var chapters = ws.Store.ListChapterBodies(work.Id);
        Assert.Equal(["1. 시작", "둘"], chapters.Select(c => c.Title));
        Assert.Contains("\"bold\"", chapters[0].BodyJson);
        Assert.Equal("가 굵게\n[그림 1]\n갈", PlainTextDocument.ToPlainText(chapters[0].BodyJson));
        // The CRLF line ends are folded, and the trailing line end is gone.
        Assert.Equal(("장 메모", "평문\n둘째 줄"), (chapters[0].Memo, PlainTextDocument.ToPlainText(chapters[1].BodyJson)));
        Assert.Equal(DnParse.KeyTime(Library()[0].Children[0].Item!.Chapters[0].Key), ws.Store.ChapterCreatedAt(chapters[0].Id));
        var picture = Assert.Single(ws.Store.ListImages(work.Id));
        // The picture taken from the RTF is attached to the chapter it came from.
        Assert.Equal((chapters[0].Id, "image/png"), (picture.ChapterId!.Value, picture.ContentType));

        Assert.Equal("doc", works.Single(w => w.Title == "메모").Kind);
        var image = works.Single(w => w.Title == "사진");
        Assert.True(image.IsImage);
        // An image item's body is the line giving the picture's source address.
        Assert.Equal("원본 주소: http://example.com/p", PlainTextDocument.ToPlainText(ws.Store.ListChapterBodies(image.Id)[0].BodyJson));
        var loose = works.Single(w => w.Title == DnImporter.LooseImagesTitle);
        Assert.Equal(["loose.png"], ws.Store.ListImages(loose.Id).Select(i => i.FileName));
        // Progress reports the name of each tree node in order; the loose-pictures work is not
        // reported.
        Assert.Equal(["소설", "작품", "메모", "사진"], progress);
        Assert.NotNull(manifest.LastImportUtc);

        // The same export again: every item is known and skipped.
        var again = new DnImporter(ws).Import(DnExport.Load(dir), dir, manifest);
        // The work, the document and the image item are all skipped, and the existing folder is
        // reused rather than created again.
        Assert.Equal((3, 0, 0, 0), (again.Skipped, again.Works, again.Documents, again.Folders));
        Assert.Equal(works.Count, ws.Store.ListWorks().Count);
    }

    [Fact]
    public void Import_rules_title_filter_bad_paths_mismatched_rtf_and_long_chapters()
    {
        var ws = Temp.Workspace();
        var dir = Export(Library());
        // OnlyTitle is trimmed before matching, and only the matching item and the folder holding
        // it are imported.
        var only = new DnImporter(ws).Import(DnExport.Load(dir), dir, new DnManifest(), new DnImportOptions { OnlyTitle = " 메모 " });
        Assert.Equal((1, 0, 1), (only.Folders, only.Works, only.Documents));
        Assert.Equal(["메모"], ws.Store.ListWorks().Select(w => w.Title));
        // The +09:00 offset is removed, so 12:46:02 local time becomes 03:46:02 UTC. The expected
        // value has no sub-second part.
        Assert.Equal(new DateTime(2023, 12, 13, 3, 46, 2, DateTimeKind.Utc), DnParse.KeyTime("2023-12-13_12-46-02-0443+09:00"));

        // Same-named sibling folders: the key of "q" doesn't hang on the title filter, so the full import skips it.
        var twins = Temp.Workspace();
        dir = Export(new DnNode { Text = "쌍둥이", Kind = "folder", Children = [Item("doc", "p", new DnItem { Chapters = [new() { Text = "p" }] })] },
            new DnNode { Text = "쌍둥이", Kind = "folder", Children = [Item("doc", "q", new DnItem { Chapters = [new() { Text = "q" }] })] });
        var twinManifest = new DnManifest();
        new DnImporter(twins).Import(DnExport.Load(dir), dir, twinManifest, new DnImportOptions { OnlyTitle = "q" });
        // The full import skips "q" once and leaves only one "q" work, so the key recorded under
        // the filter matches the one a full import computes.
        Assert.Equal((1, 1), (new DnImporter(twins).Import(DnExport.Load(dir), dir, twinManifest).Skipped, twins.Store.ListWorks().Count(w => w.Title == "q")));

        // Two 100,000-character paragraphs force the chapter to be split on import.
        var paragraph = new string('가', 100_000);
        dir = Export(
            Item("image", "밖", new DnItem { Images = [new() { FileName = "x.png", Path = "../x.png" }] }),
            Item("work", "틀린 서식", new DnItem { Chapters = [new() { Label = "장", Text = "다른 글", Rtf = Rtf }] }),
            Item("work", "긴 글", new DnItem { Chapters = [new() { Label = "긴 장", Text = paragraph + "\n" + paragraph }] }));
        var report = new DnImporter(ws).Import(DnExport.Load(dir), dir, new DnManifest(), new DnImportOptions { TargetFolderId = null });
        Assert.Equal(2, report.Warnings.Count);
        Assert.Contains("x.png", report.Warnings[0]);
        Assert.Contains("서식 없이", report.Warnings[1]);
        var wrong = ws.Store.ListWorks().Single(w => w.Title == "틀린 서식").Id;
        Assert.Equal("다른 글", PlainTextDocument.ToPlainText(ws.Store.ListChapterBodies(wrong)[0].BodyJson));
        Assert.Empty(ws.Store.ListImages(wrong));
        var longWork = ws.Store.ListWorks().Single(w => w.Title == "긴 글").Id;
        // The split part repeats the chapter title with a " (2)" suffix.
        Assert.Equal(["긴 장", "긴 장 (2)"], ws.Store.ListChapters(longWork).Select(c => c.Title));
        // 200,000 is the sum of the two paragraphs; the newline between them is not counted.
        Assert.Equal(200_000, ws.Store.WorkCharTotal(longWork));

        // A known image item whose pictures changed to a file that is not there: a warning, not a failed import.
        dir = Export(Item("image", "바뀐 그림", new DnItem { Images = [new() { FileName = "p.png", Path = "Image/p.png", Url = "http://example.com/p" }] }));
        var manifest = new DnManifest();
        new DnImporter(ws).Import(DnExport.Load(dir), dir, manifest);
        // This is the page that holds the address line for the image item.
        var page = ws.Store.ListChapters(ws.Store.ListWorks().Single(w => w.Title == "바뀐 그림").Id)[0].Id;
        // The user adds a note under the address line, as an edit made after import would.
        ws.SaveBody(page, PlainTextDocument.FromPlainText("원본 주소: http://example.com/p\n내 메모"), ws.Store.LocalVersion(page, "body"));
        var changed = DnExport.Load(dir);
        changed.Tree[0].Item!.Images = [new() { FileName = "gone.png", Path = "Image/gone.png" }];
        var refreshed = new DnImporter(ws).Import(changed, dir, manifest);
        // The known item is still counted as skipped; its missing picture only adds a single
        // warning.
        Assert.Equal(1, refreshed.Skipped);
        Assert.Contains("gone.png", Assert.Single(refreshed.Warnings));
        // Pictures that change again: the notes the user wrote under the addresses stay.
        changed.Tree[0].Item!.Images = [new() { FileName = "loose.png", Path = "Image/loose.png" }];
        new DnImporter(ws).Import(changed, dir, manifest);
        // After a second picture change the body still holds the user's note under the address
        // line.
        Assert.Equal("원본 주소: http://example.com/p\n내 메모", PlainTextDocument.ToPlainText(ws.Store.GetChapter(page)!.BodyJson));
    }

    [Fact]
    public void FixImageKinds_turns_a_one_picture_address_document_into_an_image_item()
    {
        var dir = Export(
            Item("doc", "링크", new DnItem { Chapters = [new() { Text = "원본 주소: http://example.com/a" }], Images = [new() { FileName = "p.png", Path = "Image/p.png" }] }),
            Item("doc", "글 있는 메모", new DnItem { Chapters = [new() { Text = "내 글" }], Images = [new() { FileName = "p.png", Path = "Image/p.png" }] }));
        var ws = Temp.Workspace();
        var manifest = new DnManifest();
        new DnImporter(ws).Import(DnExport.Load(dir), dir, manifest);
        // Only "링크" converts: its single text is the address line and it has one picture. The
        // document with its own text stays "doc".
        Assert.Equal(1, DnImporter.FixImageKinds(ws, manifest));
        var kinds = ws.Store.ListWorks().ToDictionary(w => w.Title, w => w.Kind);
        Assert.Equal(("image", "doc"), (kinds["링크"], kinds["글 있는 메모"]));
    }

    [Fact]
    public void RtfDocument_converts_paragraphs_marks_escapes_and_pictures()
    {
        const string rtf = @"{\rtf1\ansi\ansicpg949{\fonttbl{\f0 Batang;}}{\header 머리글}\pard \'b0\'a1{\b \'b1\'bd\i \'b0\'d4}\line x\{y\}\par \u54620?\u44544?\tab z\par{\*\shppict{\pict\pngblip 89504e47}}{\*\nonshppict{\pict\wmetafile8 0102}}\par}";
        var result = RtfDocument.Convert(rtf);
        // The header text is dropped, the "?" fallbacks are skipped, and \line and \par both end a
        // line.
        Assert.Equal("가굵게\nx{y}\n한글\tz\n[그림 1]", result.PlainText);
        // Italic starts inside the bold run, so the Markdown closes and reopens the marks around
        // the second letter.
        Assert.Equal("가**굵*****게***\nx{y}\n한글\tz\n[그림 1]", ManuscriptExport.BlocksToText(result.DocJson, markdown: true));
        // Only the shppict picture is kept; the nonshppict alternative adds no second picture.
        var picture = Assert.Single(result.Pictures);
        Assert.Equal("png", picture.Extension);
        Assert.Equal([0x89, 0x50, 0x4E, 0x47], picture.Data);
        Assert.True(RtfDocument.HasFormatting(result));
        // A code page .NET doesn't have falls back to the default page.
        Assert.Equal("가", RtfDocument.Convert(@"{\rtf1\ansi\ansicpg1234 \'b0\'a1}").PlainText);
    }
}

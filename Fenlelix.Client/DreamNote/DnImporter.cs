/*
 * Imports a DreamNote export tree into a workspace and records each imported folder and item in
 * the manifest under a path key. Import first marks which nodes pass the title filter, then walks
 * the whole tree. The walk reuses or creates folders and turns each item into a work. If the
 * item's key already maps to a live work, it only refreshes that work's images or titles. Chapter
 * bodies go through the RTF check in Body and are split by SplitIfLong, and pictures and export
 * files are attached once the work exists. After the walk, image files that no node lists are
 * gathered into one document, and the `_referenced` set is filled there and never cleared, so it
 * keeps growing across Import calls on one instance.
 */
namespace Fenlelix.Client.DreamNote;

using System.Text.RegularExpressions;
using Fenlelix.Client.Local;
using Fenlelix.Contracts;

/// <summary>
/// 드림노트 내보내기의 항목 트리를 작업 공간으로 가져옵니다.
///
/// <para>본문은 서식 글이 저장된 글과 맞으면 서식째 옮기고, 맞지 않거나 읽지 못하면
/// 서식 없이 옮기며 경고를 남깁니다. 긴 본문은 글자수와 바이트 수 기준으로 나눕니다.</para>
///
/// <para>어느 항목에도 연결되지 않은 그림은 「드림노트 그림 모음」 문서에 모읍니다.</para>
/// </summary>
public sealed partial class DnImporter(Workspace ws)
{
    /// <summary>본문을 나누는 글자수 기준.</summary>
    private const int SplitChars = 150_000;
    /// <summary>
    /// Byte limit on the UTF-8 size of the document JSON (3 × 1024 × 1024 = 3,145,728 bytes); a
    /// body over either this or the character limit is split.
    /// </summary>
    private const int SplitBytes = 3 * 1024 * 1024;

    /// <summary>어느 항목에도 연결되지 않은 그림을 모으는 문서의 제목.</summary>
    public const string LooseImagesTitle = "드림노트 그림 모음";

    private readonly Workspace _ws = ws;
    /// <summary>
    /// File names of images listed by any node, compared case-insensitively, so "A.png" and "a.png"
    /// count as the same file.
    /// </summary>
    private readonly HashSet<string> _referenced =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Matches markers such as "[그림 3]" in the RTF's plain text; they are removed before comparing,
    /// just as U+FFFC is removed from the stored text.
    /// </summary>
    [GeneratedRegex(@"\[그림 \d+\]")]
    private static partial Regex PicturePlaceholder();

    public DnImportReport Import(
        DnExport export, string exportDir, DnManifest manifest,
        DnImportOptions? options = null, IProgress<string>? progress = null)
    {
        options ??= new DnImportOptions();
        var report = new DnImportReport();

        // Marking has to cover the whole tree before Walk starts, because Walk returns early at
        // unmarked nodes after counting their keys.
        var includedNodes = new HashSet<DnNode>();
        foreach (var node in export.Tree)
            MarkIncluded(node, options, includedNodes);
        // Shared across the whole walk and keyed by full path, so sibling name counts survive
        // recursion into other branches.
        var keyCounts = new Dictionary<string, int>();
        foreach (var node in export.Tree)
            Walk(node, options.TargetFolderId, "", keyCounts,
                includedNodes, exportDir, manifest, report, progress);

        // 어느 항목에도 연결되지 않은 그림
        if (options.OnlyTitle == null)
            ImportLooseImages(export, exportDir, options.TargetFolderId,
                manifest, report);

        // Stamped only after the walk and the loose-image step have both finished.
        manifest.LastImportUtc = DateTime.UtcNow;
        return report;
    }

    /// <summary>트리의 한 마디를 가져옵니다. 폴더는 같은 이름의 살아 있는 폴더를 다시 쓰고,
    /// 항목은 매니페스트의 경로 키로 이미 가져온 것이면 건너뜁니다.</summary>
    private void Walk(DnNode node, Guid? parentId, string parentPath,
        Dictionary<string, int> keyCounts, HashSet<DnNode> included, string exportDir,
        DnManifest manifest, DnImportReport report, IProgress<string>? progress)
    {
        var name = Name(node);
        // Siblings of the same name get "#2", "#3", … so each keeps its own key, counted among
        // all siblings so that a node's key doesn't hang on the options.
        var path = parentPath + "/" + Safe(name);
        var seen = keyCounts[path] = keyCounts.GetValueOrDefault(path) + 1;
        // Example: two top-level items named "a/b" and "a_b" both sanitize to "/a_b", so the first
        // gets key "/a_b" and the second "/a_b#2".
        var key = seen == 1 ? path : $"{path}#{seen}";
        if (!included.Contains(node)) return;
        progress?.Report(name);

        if (node.Kind == DnKinds.Folder)
        {
            var folderId = _ws.FindFolder(parentId, name);
            if (folderId is null)
            {
                folderId = _ws.CreateFolder(parentId, name);
                report.Folders++;
            }
            // The key is recorded even for a reused folder, so the manifest maps every folder path
            // seen in this export.
            manifest.Folders[key] = folderId.Value;
            foreach (var child in node.Children)
                Walk(child, folderId, key, keyCounts, included, exportDir, manifest, report, progress);
            return;
        }

        var item = node.Item;
        // A missing or failed item only adds a warning; its children are still walked below.
        if (item is null || item.Error is not null)
            report.Warnings.Add($"「{name}」: {item?.Error ?? "내용이 없어"} 가져오지 못했습니다.");
        else if (manifest.Items.TryGetValue(key, out var prevId)
                 && _ws.Store.GetWork(prevId) is { DeletedAt: null })
        {
            // Counted as skipped even if the refresh below fails and becomes a warning.
            report.Skipped++;
            try
            {
                // Image nodes get their image set refreshed; other kinds only get legacy chapter
                // titles restored.
                if (node.Kind == DnKinds.Image) RefreshImageDocument(prevId, item, exportDir, report);
                else RestoreTitles(prevId, item, report);
            }
            catch (Exception ex) when (IsReadFailure(ex))
            {
                report.Warnings.Add($"「{name}」: {ex.Message}");
            }
        }
        else
        {
            // Reached for a new key or for one whose earlier work was deleted; the manifest entry
            // is overwritten with the new work.
            manifest.Items[key] = ImportItem(node.Kind, name, item, parentId, exportDir, report);
        }
        // Children of an item keep the item's parent and path prefix, so in the workspace they
        // become siblings of the item, not nested under it.
        foreach (var child in node.Children)
            Walk(child, parentId, parentPath, keyCounts, included, exportDir, manifest, report, progress);
    }

    /// <summary>작품·메모·그림 항목 하나를 만들고 그 그림들을 갤러리에 넣습니다.</summary>
    private Guid ImportItem(string kind, string name, DnItem item, Guid? parentId,
        string exportDir, DnImportReport report)
    {
        // chapters and pictures stay index-aligned: every chapter part added gets exactly one
        // picture list.
        var chapters = new List<ImportChapter>();
        var pictures = new List<IReadOnlyList<RtfPicture>>();
        if (kind == DnKinds.Image)
        {
            chapters.Add(new ImportChapter("", ImageDocumentBody(item)));
            pictures.Add([]);
        }
        else
        {
            foreach (var ch in item.Chapters)
            {
                var parts = SplitIfLong(Body(ch, name, report, out var pics));
                for (var i = 0; i < parts.Count; i++)
                {
                    // Example: chapter "Ch" split into 3 parts gives "Ch", "Ch (2)" and "Ch (3)";
                    // only the first part carries the chapter memo and its RTF pictures.
                    chapters.Add(new ImportChapter(i == 0 ? ch.Title : $"{ch.Title} ({i + 1})", parts[i],
                        i == 0 ? ChapterMemo(ch) : "", ch.CreatedAtUtc));
                    pictures.Add(i == 0 ? pics : []);
                }
            }
        }
        // Document maps to Memo, Image to Image, and any other kind to Work; the creation time is
        // the first chapter's, or null when there are none.
        var workId = _ws.ImportWork(parentId, name,
            kind == DnKinds.Image ? WorkKinds.Image : kind == DnKinds.Document ? WorkKinds.Memo : WorkKinds.Work,
            chapters, WorkMemo(item), item.Chapters.FirstOrDefault()?.CreatedAtUtc);
        // New chapters are paired with picture lists by position, and the loop stops at the
        // shorter of the two lists.
        var chapterIds = _ws.Store.ListChapters(workId).Select(c => c.Id).ToList();
        for (var i = 0; i < pictures.Count && i < chapterIds.Count; i++)
            for (var k = 0; k < pictures[i].Count; k++)
            {
                // Picture names are numbered from 1 within each chapter, e.g. "그림 1.png" for the
                // first picture with extension "png".
                _ws.AddImage(workId, pictures[i][k].Data, $"그림 {k + 1}.{pictures[i][k].Extension}", chapterIds[i]);
                report.Images++;
            }
        // Export image files attach to the work, not to a chapter; a file that fails to read
        // becomes a warning and the rest continue.
        foreach (var img in item.Images)
        {
            try
            {
                _ws.AddImage(workId, File.ReadAllBytes(ExportFile(exportDir, img.Path)),
                    img.FileName, createdAt: DnParse.KeyTime(img.FileName));
                report.Images++;
            }
            catch (Exception ex) when (IsReadFailure(ex))
            {
                report.Warnings.Add($"「{name}」 그림 {img.FileName}: {ex.Message}");
            }
        }
        // Image items count toward neither works nor documents, and their single chapter is not
        // added to the chapter total.
        if (kind == DnKinds.Work) report.Works++;
        else if (kind == DnKinds.Document) report.Documents++;
        if (kind != DnKinds.Image) report.Chapters += chapters.Count;
        var chars = _ws.Store.WorkCharTotal(workId);
        report.Chars += chars;
        report.Lines.Add($"{(kind == DnKinds.Work ? "작품" : kind == DnKinds.Document ? "메모" : "이미지")} 「{name}」 글 {chapters.Count}개, {chars:N0}자");
        return workId;
    }

    /// <summary>어느 항목에도 연결되지 않은 그림을 「드림노트 그림 모음」 문서로 모읍니다.
    /// 앞서 만든 그 문서가 남아 있고 지워지지 않았으면 다시 만들지 않습니다.
    /// 읽지 못한 그림은 경고로 남깁니다.</summary>
    private void ImportLooseImages(DnExport export, string exportDir,
        Guid? parentId, DnManifest manifest, DnImportReport report)
    {
        // Every node counts here, not only those that passed the title filter.
        foreach (var node in export.AllNodes())
            foreach (var img in node.Item?.Images ?? [])
                _referenced.Add(img.FileName);
        // Sorted by ordinal file name so the images are added in a stable order.
        var loose = export.LooseImages
            .Where(i => !_referenced.Contains(i.FileName))
            .OrderBy(i => i.FileName, StringComparer.Ordinal)
            .ToList();
        if (loose.Count == 0) return;
        // A live document from an earlier import stops the whole step, even when newer loose
        // images exist.
        if (manifest.Items.TryGetValue("/loose-images", out var prevId)
            && _ws.Store.GetWork(prevId) is { DeletedAt: null })
            return;

        var docId = _ws.ImportWork(parentId, LooseImagesTitle, "doc",
            [new ImportChapter("", PlainTextDocument.FromPlainText(
                "드림노트 Image 폴더에 있었지만 어느 이미지 " +
                "링크에도 연결되지 않은 그림입니다. 오른쪽 '이미지' 탭에서 " +
                "볼 수 있습니다."))]);
        // Recorded before the images are added, so the key is kept even if some image reads fail.
        manifest.Items["/loose-images"] = docId;
        report.Documents++;
        foreach (var img in loose)
        {
            try
            {
                _ws.AddImage(docId,
                    File.ReadAllBytes(ExportFile(exportDir, img.Path)),
                    img.FileName, createdAt: DnParse.KeyTime(img.FileName));
                report.Images++;
            }
            catch (Exception ex) when (IsReadFailure(ex))
            {
                report.Warnings.Add($"그림 {img.FileName}: {ex.Message}");
            }
        }
        report.Lines.Add($"문서 「{LooseImagesTitle}」 그림 {loose.Count}개");
    }

    /// <summary>그림 하나를 읽거나 넣지 못한 실패: 경고로 남기고 가져오기를 이어 갑니다.</summary>
    private static bool IsReadFailure(Exception ex) => ex is IOException
        or UnauthorizedAccessException or InvalidOperationException
        or ArgumentException;

    /// <summary>
    /// Post-order: returns true when the node or any descendant is selected. A folder is never
    /// selected by itself, so with OnlyTitle "X", a folder holding item X is included along with X,
    /// while a sibling item Y is not.
    /// </summary>
    private static bool MarkIncluded(DnNode node, DnImportOptions options,
        HashSet<DnNode> included)
    {
        var selected = node.Kind != "folder"
            && (options.OnlyTitle == null
                || string.Equals(Name(node), options.OnlyTitle.Trim(),
                    StringComparison.Ordinal));
        foreach (var child in node.Children)
            selected |= MarkIncluded(child, options, included);
        if (selected) included.Add(node);
        return selected;
    }

    /// <summary>
    /// Uses the trimmed node text, falls back to the item's window title, and gives "" when neither
    /// exists.
    /// </summary>
    private static string Name(DnNode node) =>
        node.Text.Trim().Length > 0
            ? node.Text.Trim()
            : node.Item?.WindowTitle.Trim() ?? "";

    /// <summary>가져온 메모 문서 가운데 그림 하나와 원본 주소 글만 가진 것을 그림 종류로
    /// 고칩니다. 고친 문서 수를 돌려줍니다.</summary>
    public static int FixImageKinds(Workspace ws, DnManifest manifest)
    {
        var fixedCount = 0;
        // Distinct because several keys can map to the same work.
        foreach (var docId in manifest.Items.Values.Distinct())
        {
            var work = ws.Store.GetWork(docId);
            if (work is null || !work.IsMemo) continue;
            if (work.DeletedAt != null || work.Title == LooseImagesTitle) continue;
            if (ws.Store.ListImages(docId).Count != 1) continue;
            var chapters = ws.Store.ListChapters(docId, includeDeleted: false);
            if (chapters.Count != 1) continue;
            var chapter = ws.Store.GetChapter(chapters[0].Id);
            if (chapter is null || chapter.Memo.Trim().Length > 0) continue;
            // An empty body has no lines, and All on an empty list is true, so such a document
            // also qualifies.
            var lines = PlainTextDocument.ToPlainText(chapter.BodyJson)
                .Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            if (!lines.All(l => l.StartsWith(
                    "원본 주소:", StringComparison.Ordinal))) continue;
            ws.SetWorkKind(docId, "image");
            fixedCount++;
        }
        return fixedCount;
    }
    
    /// <summary>옛 방식 제목으로 남은 칸의 제목을 드림노트의 제목으로 되살립니다.
    /// 칸 수가 다르면 건드리지 않습니다.</summary>
    private void RestoreTitles(
        Guid workId, DnItem item, DnImportReport report)
    {
        var chapters = _ws.Store.ListChapters(workId, includeDeleted: false);
        // Counts must match, because chapters are paired with the export's chapters by position.
        if (chapters.Count != item.Chapters.Count) return;
        for (var i = 0; i < chapters.Count; i++)
        {
            var label = item.Chapters[i].Label;
            var title = item.Chapters[i].Title;
            // Only a title still equal to the legacy title built from the label is changed, so
            // titles edited since import are left alone.
            if (chapters[i].Title == title
                || chapters[i].Title != DnParse.LegacyTitle(label)) continue;
            _ws.SaveTitle(
                chapters[i].Id, title, _ws.Store.LocalVersion(chapters[i].Id, "title"));
            report.TitlesRestored++;
        }
    }

    /// <summary>그림 문서의 본문: 이미지의 원본 주소가 있으면 그 주소들을, 없으면 빈 문서.</summary>
    private static string ImageDocumentBody(DnItem item)
    {
        // Example: URLs u1 and u2 give the text "원본 주소: u1\n원본 주소: u2".
        var urls = item.Images
            .Select(i => i.Url).Where(u => !string.IsNullOrEmpty(u)).ToList();
        if (urls.Count > 0)
            return PlainTextDocument.FromPlainText(
                "원본 주소: " + string.Join("\n원본 주소: ", urls));
        // A minimal document with one empty paragraph.
        return "{\"type\":\"doc\",\"attrs\":{\"schema\":1},\"content\":[{\"type\":\"paragraph\"}]}";
    }

    /// <summary>이미지 파일 목록이 같으면 건드리지 않고, 다르면 이미지를 갈아 끼운 뒤
    /// 비었거나 원본 주소뿐인 본문을 새로 씁니다.</summary>
    private void RefreshImageDocument(
        Guid docId, DnItem item, string exportDir, DnImportReport report)
    {
        var imgs = _ws.Store.ListImages(docId);
        var want = item.Images.Select(i => i.FileName)
            .OrderBy(n => n, StringComparer.Ordinal).ToList();
        // Sets are compared as sorted file names; if the export lists no images, the existing ones
        // are kept untouched.
        if (want.Count == 0 || imgs.Select(i => i.FileName)
            .OrderBy(n => n, StringComparer.Ordinal).SequenceEqual(want)) return;
        // All old images are deleted before re-adding; a read failure below throws out to the
        // handler in Walk.
        foreach (var img in imgs) _ws.DeleteImage(img.Id);
        foreach (var img in item.Images)
        {
            _ws.AddImage(docId,
                File.ReadAllBytes(ExportFile(exportDir, img.Path)), img.FileName,
                createdAt: DnParse.KeyTime(img.FileName));
            report.Images++;
        }
        var chapter = _ws.Store.ListChapters(docId, includeDeleted: false).FirstOrDefault();
        if (chapter != null)
        {
            var chap = _ws.Store.GetChapter(chapter.Id);
            if (chap != null)
            {
                var lines = PlainTextDocument.ToPlainText(chap.BodyJson)
                    .Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
                // The body is rewritten only when it is empty or holds nothing but URL lines, so
                // other text a user added is kept.
                if (lines.All(l => l.StartsWith("원본 주소:", StringComparison.Ordinal)))
                    _ws.SaveBody(chap.Id, ImageDocumentBody(item), _ws.Store.LocalVersion(chap.Id, "body"));
            }
        }
        report.ImagesReplaced++;
    }

    /// <summary>항목의 메모와 카드, 나머지 칸을 작품 메모로 모읍니다.
    /// 빈 칸은 건너뜁니다.</summary>
    private static string WorkMemo(DnItem item)
    {
        var parts = new List<string>();
        // The Memo field wins; Extras["memo"] is used only when Memo is empty.
        var memo = item.Memo.Length > 0
            ? item.Memo : item.Extras.GetValueOrDefault("memo", "");
        if (memo.Trim().Length > 0) parts.Add(memo.Trim());
        // Cards are ordered by their numeric suffix, so "card2" comes before "card12"; a
        // non-numeric suffix sorts as 0.
        var cards = item.Extras
            .Where(kv => kv.Key.StartsWith("card", StringComparison.Ordinal)
                         && kv.Value.Trim().Length > 0)
            .OrderBy(kv => int.TryParse(kv.Key[4..], out var n) ? n : 0)
            .Select(kv => kv.Value.Trim()).ToList();
        if (cards.Count > 0)
            parts.Add("──── 구성 ────\n" + string.Join("\n\n", cards));
        // The remaining fields keep the dictionary's enumeration order.
        var rest = item.Extras
            .Where(kv => kv.Key != "memo"
                         && !kv.Key.StartsWith("card", StringComparison.Ordinal)
                         && kv.Value.Trim().Length > 0)
            .Select(kv => kv.Value.Trim()).ToList();
        if (rest.Count > 0)
            parts.Add("──── 드림노트의 다른 칸 ────\n" + string.Join("\n\n", rest));
        return string.Join("\n\n", parts).ReplaceLineEndings("\n");
    }

    /// <summary>칸의 memo와 나머지 칸을 칸 메모로 모읍니다.</summary>
    private static string ChapterMemo(DnChapter ch)
    {
        var parts = new List<string>();
        var memo = ch.Memo.Length > 0
            ? ch.Memo : ch.Extras.GetValueOrDefault("memo", "");
        if (memo.Trim().Length > 0) parts.Add(memo.Trim());
        parts.AddRange(ch.Extras
            .Where(kv => kv.Key != "memo" && kv.Value.Trim().Length > 0)
            .Select(kv => kv.Value.Trim()));
        return string.Join("\n\n", parts).ReplaceLineEndings("\n");
    }

    /// <summary>칸 본문을 만듭니다. 서식 글이 있으면 바꾼 글과 저장된 글을 그림 자리를 빼고
    /// 견주어, 같을 때만 서식째 씁니다. 아니면 서식 없는 본문을 씁니다.</summary>
    private static string Body(
        DnChapter ch, string workName, DnImportReport report,
        out IReadOnlyList<RtfPicture> pictures)
    {
        // Stays empty unless the RTF version is accepted.
        pictures = [];
        if (!string.IsNullOrEmpty(ch.Rtf))
        {
            try
            {
                RtfResult rtf = RtfDocument.Convert(ch.Rtf, 949);
                var shown = RtfDocument.NormalizeForCompare(
                    PicturePlaceholder().Replace(rtf.PlainText, ""));
                var stored = RtfDocument
                    .NormalizeForCompare(ch.Text.Replace("\uFFFC", ""));
                // Formatting is kept only on an exact match after both sides are normalized.
                if (shown == stored)
                {
                    pictures = rtf.Pictures;
                    return rtf.DocJson;
                }
                report.Warnings.Add(
                    $"「{workName}」 {ch.Label}: 서식과 글자가 맞지 않아 " +
                    "서식 없이 옮겼습니다.");
            }
            catch (Exception ex) when (
                ex is ArgumentException or IndexOutOfRangeException or FormatException)
            {
                report.Warnings.Add(
                    $"「{workName}」 {ch.Label}: 서식을 읽지 못해 서식 없이 " +
                    $"옮겼습니다 ({ex.Message}).");
            }
        }
        return PlainTextDocument.FromPlainText(PlainOf(ch.Text));
    }

    /// <summary>줄바꿈을 고르고 그림 자리(U+FFFC)를 「[그림]」으로 바꾸며,
    /// 끝의 줄바꿈 하나를 뗍니다.</summary>
    public static string PlainOf(string text)
    {
        var t = text.Replace("\r\n", "\n").Replace('\r', '\n')
            .Replace('\v', '\n').Replace("\uFFFC", "[그림]");
        return t.EndsWith('\n') ? t[..^1] : t;
    }

    /// <summary>본문이 글자수나 바이트 수 기준을 넘으면 블록 단위로 나눕니다.</summary>
    private static List<string> SplitIfLong(string docJson)
    {
        // Fast path: a body within both limits is returned as a single part unchanged.
        if (PlainTextDocument.CountChars(PlainTextDocument.ToPlainText(docJson), true)
                <= SplitChars
            && System.Text.Encoding.UTF8.GetByteCount(docJson) <= SplitBytes)
            return [docJson];
        var blocks = System.Text.Json.Nodes.JsonNode.Parse(docJson)!["content"]!.AsArray()
            .Select(b => b!.DeepClone()).ToList();
        var parts = new List<string>();
        var current = new System.Text.Json.Nodes.JsonArray();
        var chars = 0;
        var bytes = 0;
        foreach (var block in blocks)
        {
            // Each block is measured by wrapping it alone into a document, with chars counted the
            // same way as the fast-path check.
            var blockChars = PlainTextDocument.CountChars(
                PlainTextDocument.ToPlainText(Wrap([block.DeepClone()])), true);
            var blockBytes = System.Text.Encoding.UTF8.GetByteCount(
                block.ToJsonString());
            // Greedy packing that never splits inside a block, so an oversized block becomes its
            // own part. Example with the 150,000-character limit: blocks of 100k, 60k and 30k
            // characters give the parts [100k] and [60k, 30k].
            if (current.Count > 0 && (chars + blockChars > SplitChars
                                      || bytes + blockBytes > SplitBytes))
            {
                parts.Add(Wrap(current));
                current = new System.Text.Json.Nodes.JsonArray();
                chars = 0;
                bytes = 0;
            }
            current.Add(block);
            chars += blockChars;
            bytes += blockBytes;
        }
        if (current.Count > 0)
            parts.Add(Wrap(current));
        return parts;
    }

    private static string Wrap(IEnumerable<System.Text.Json.Nodes.JsonNode?> blocks)
    {
        var content = new System.Text.Json.Nodes.JsonArray();
        foreach (var b in blocks)
            if (b is not null)
                content.Add(b.Parent is null ? b : b.DeepClone());
        return DocOps.Canonical(new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "doc",
            ["attrs"] = new System.Text.Json.Nodes.JsonObject { ["schema"] = 1 },
            ["content"] = content,
        }.ToJsonString());
    }

    /// <summary>내보내기 폴더 안의 파일 경로를 돌려줍니다. 폴더 밖을 가리키면 예외를 던집니다.</summary>
    private static string ExportFile(string exportDir, string relative)
    {
        // An empty export directory means the current directory.
        var root = Path.GetFullPath(string.IsNullOrEmpty(exportDir) ? "." : exportDir);
        var full = Path.GetFullPath(Path.Combine(root, relative));
        var rel = Path.GetRelativePath(root, full);
        // Example: "../x.png" gives rel "../x.png" and throws, while "a/../b.png" resolves to
        // "b.png" inside the folder. IsReadFailure counts the UnauthorizedAccessException thrown
        // here, so callers turn it into a warning.
        if (rel == ".." || Path.IsPathRooted(rel)
            || rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || rel.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
            throw new UnauthorizedAccessException($"내보내기 폴더 밖의 파일입니다: {relative}");
        return full;
    }

    private static string Safe(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        var s = new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray()).Trim();
        // Cut to 40 characters, and an empty result becomes "작품", so each key segment is
        // non-empty.
        return s.Length > 40 ? s[..40] : (s.Length > 0 ? s : "작품");
    }
}

/// <summary>서식 글에서 꺼낸 그림 하나: 자료와 확장자.</summary>
/// <remarks>Data is stored by reference, not copied.</remarks>
public sealed record RtfPicture(byte[] Data, string Extension);

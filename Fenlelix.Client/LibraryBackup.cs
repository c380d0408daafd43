/*
 * Builds one ZIP backup of the local library. Each work becomes readable .txt and picture entries
 * under its folder path, and data/ holds JSON with the structure and the parsed bodies. Write
 * drives the whole run: Safe and Unique turn titles into distinct entry names, FolderPath builds
 * each prefix, and Pictures and Text write the entries. The archive is written to a temp file
 * first and replaces the target only once it is complete.
 */
using Fenlelix.Client.Local;
using Fenlelix.Contracts;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace Fenlelix.Client
{
    /// <summary>
    /// Path is the zipPath given to Write; Images counts pictures written, and MissingImages counts
    /// those skipped for lack of a local file.
    /// </summary>
    public sealed record BackupResult(string Path, int Works, int Chapters, int Images, int MissingImages);

    /// <summary>
    /// 서재 전체를 ZIP 한 개로 (이 기기의 로컬 문서). 사용자 폴더·.txt·이미지 파일 모양 그대로 넣고,
    /// data/ 아래에 서재 구조(json)를 같이 넣는다 — 원본의 SoT 형태로 풀어 넣은 것이라 "폴더·파일·이미지"
    /// 입력을 직접 쓰는 원칙과 맞고, 파일 탐색기에서 읽을 수 있다. 같은 경로로 내보내면 덮어쓴다.
    /// </summary>
    public static class LibraryBackup
    {
        public const string FilePrefix = "초고 백업 ";

        public static BackupResult Write(LocalStore store, string zipPath)
        {
            // Resolving to a full path first means a bare name like "b.zip" still yields a real
            // directory instead of an empty string.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipPath))!);
            var tmp = zipPath + ".tmp";
            // ZipArchiveMode.Create will not open over an existing file, so a leftover temp file
            // is removed first.
            if (File.Exists(tmp)) File.Delete(tmp);

            // Keyed by id for FolderPath lookups; the same map, deleted folders included, is
            // written to data/folders.json.
            var folders = store.ListFolders(includeDeleted: true).ToDictionary(f => f.Id);
            var works = store.ListWorksInTree();
            int chapterCount = 0, pictures = 0, missing = 0;
            // Shared by every work, so two same-titled works in one folder get distinct names; the
            // comparison ignores case, so "Draft" and "draft" also collide.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var worksJson = new List<object>();

            using (var zip = ZipFile.Open(tmp, ZipArchiveMode.Create))
            {
                foreach (var w in works)
                {
                    var parent = FolderPath(folders, w.FolderId);
                    var chapters = store.ListChapterBodies(w.Id);
                    chapterCount += chapters.Count;

                    if (w.IsImage)
                    {
                        // 이미지 작품: 그림(+ 글 + 이미지 메모)을 나란히 둔다
                        var name = Unique(used, parent, Safe(w.Title, "이미지"));
                        // The first picture takes the plain name. Later ones get a suffix, e.g.
                        // index 1 becomes "name (2).png", kept unique among the names used so far.
                        foreach (var (img, i) in store.ListImages(w.Id).Select((img, i) => (img, i)))
                        {
                            var path = img.LocalPath;
                            // A picture with no local path or no file on disk adds to missing and
                            // gets no entry.
                            if (path is not null && File.Exists(path))
                            {
                                zip.CreateEntryFromFile(path, parent + (i > 0 ? Unique(used, parent, $"{name} ({i + 1})") : name) + Path.GetExtension(img.FileName),
                                    CompressionLevel.NoCompression);
                                pictures++;
                            }
                            else missing++;
                        }
                        // Each chapter's plain text is trimmed, empty ones are dropped, and the
                        // rest are joined line by line; the work memo follows after a blank line,
                        // and no .txt is written when both are empty.
                        var text = string.Join("\n", chapters.Select(b => PlainTextDocument.ToPlainText(b.BodyJson).Trim()).Where(t => t.Length > 0));
                        var sides = string.Join("\n\n", new[] { text, w.Memo.Trim() }.Where(t => t.Length > 0));
                        if (sides.Length > 0) Text(zip, parent + name + ".txt", sides);
                    }
                    else if (w.IsMemo)
                    {
                        // 메모 작품 — 한 뭉치(본문들) + 이미지 메모, 그림은 옆 폴더
                        var name = Unique(used, parent, Safe(w.Title, "메모"));
                        // Unlike image works, chapter texts here are not trimmed, and the .txt is
                        // written even when empty.
                        Text(zip, parent + name + ".txt", string.Join("\n\n", chapters.Select(b => PlainTextDocument.ToPlainText(b.BodyJson))));
                        if (w.Memo.Trim().Length > 0) Text(zip, parent + name + " (메모).txt", w.Memo);
                        pictures += Pictures(zip, store, w.Id, parent + name + " 그림/", ref missing);
                    }
                    else
                    {
                        // 글 작품 — 장 이름 + 숫자 접두어(순서 유지), 장·작품 메모·그림은 옆에
                        var name = Unique(used, parent, Safe(w.Title, "작품"));
                        var dir = parent + name + "/";
                        for (int i = 0; i < chapters.Count; i++)
                        {
                            var b = chapters[i];
                            // The zero-padded index keeps chapters in order when sorted by name:
                            // index 3 titled "Rain" gives "003 Rain", and an untitled chapter
                            // gives "003" once TrimEnd drops the space.
                            var file = $"{dir}{i:000} {Safe(b.Title, "")}".TrimEnd();
                            Text(zip, file + ".txt", PlainTextDocument.ToPlainText(b.BodyJson));
                            if (b.Memo.Trim().Length > 0) Text(zip, file + " (글 메모).txt", b.Memo);
                        }
                        if (w.Memo.Trim().Length > 0) Text(zip, dir + "작품 메모.txt", w.Memo);
                        pictures += Pictures(zip, store, w.Id, dir + "그림/", ref missing);
                    }

                    // Unlike the .txt entries, this keeps ids, status and each body as parsed
                    // JSON, so formatting survives.
                    worksJson.Add(new
                    {
                        id = w.Id,
                        title = w.Title,
                        kind = w.Kind,
                        folder_id = w.FolderId,
                        memo = w.Memo,
                        chapters = chapters.Select(b => new
                        {
                            id = b.Id,
                            title = b.Title,
                            status = b.Status,
                            memo = b.Memo,
                            body = ParseBody(b.BodyJson),
                        }),
                    });
                }

                // 구조 원본 — 서식까지 담은(JSON) 백업
                Text(zip, "data/folders.json", JsonSerializer.Serialize(folders.Values.Select(f => new
                {
                    id = f.Id,
                    parent_id = f.ParentId,
                    title = f.Title,
                    sort_key = f.SortKey,
                }), JsonCanon.Wire));
                Text(zip, "data/works.json", JsonSerializer.Serialize(worksJson, JsonCanon.Wire));

                // Written last so the counts cover every work; the missing-picture note appears
                // only when missing is above zero.
                Text(
                    zip,
                    "읽어 보기.txt",
                    $"초고 서재 백업 ({DateTime.Now:yyyy-MM-dd HH:mm})\n\n" +
                    $"작품·메모·이미지 {works.Count}개, 글 {chapterCount}개, 그림 {pictures}개" +
                    (missing > 0 ? $" (이 기기에 아직 없던 그림 {missing}개는 빠짐)" : "") + "\n\n" +
                    "서재 폴더 모양 그대로 들어 있습니다. 작품은 폴더 하나에 장마다 .txt, 메모는 .txt 하나, 이미지는 그림 파일입니다.\n" +
                    "data/ 아래 JSON은 서식까지 담은 원본입니다 (초고로 되살릴 때).\n");
            }

            // Reached only after the using block has closed the archive, so a failure part-way
            // leaves any existing file at zipPath untouched.
            File.Move(tmp, zipPath, overwrite: true);
            return new BackupResult(zipPath, works.Count, chapterCount, pictures, missing);
        }

        static JsonElement ParseBody(string json)
        {
            try
            {
                // An empty or whitespace body becomes a document with one empty paragraph, so
                // every chapter still serializes as a document object.
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json)
                    ? "{\"type\":\"doc\",\"attrs\":{\"schema\":1},\"content\":[{\"type\":\"paragraph\"}]}" : json);
                // Clone is needed because the JsonDocument is disposed on return, which would
                // invalidate its root element.
                return doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                return JsonSerializer.SerializeToElement(json); // 원본이 JSON이 아니면 문자열로
            }
        }

        /// <summary>
        /// Writes each picture of a work that exists on disk under dir and returns how many were
        /// written; absent files only raise the caller's missing count through the ref parameter.
        /// </summary>
        static int Pictures(ZipArchive zip, LocalStore store, Guid workId, string dir, ref int missing)
        {
            int n = 0;
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var img in store.ListImages(workId))
            {
                var path = img.LocalPath;

                if (path is null || !File.Exists(path))
                {
                    missing++;
                    continue;
                }

                // The name comes from the picture's own file name, so two "cover.png" become
                // "cover.png" and "cover (2).png"; dir stays out of the key because every entry
                // here shares it.
                var name = Unique(used, "", Safe(Path.GetFileNameWithoutExtension(img.FileName), "그림"));
                zip.CreateEntryFromFile(path, dir + name + Path.GetExtension(img.FileName),
                    CompressionLevel.NoCompression);
                n++;
            }

            return n;
        }

        /// <summary>
        /// Walks up through ParentId, prepending each safe title, so folder B under A gives "A/B/".
        /// The walk stops at a null or unknown id, and seen stops it on a parent loop.
        /// </summary>
        static string FolderPath(Dictionary<Guid, Fenlelix.Client.Local.LocalFolder> folders, Guid? id)
        {
            var parts = new List<string>();
            var seen = new HashSet<Guid>();

            while (id is { } cur && folders.TryGetValue(cur, out var f) && seen.Add(cur))
            {
                parts.Insert(0, Safe(f.Title, "폴더"));
                id = f.ParentId;
            }

            return parts.Count == 0 ? "" : string.Join("/", parts) + "/";
        }

        static string Unique(HashSet<string> used, string dir, string name)
        {
            var candidate = name;

            // Add fails while the name is taken, so the loop tries "name (2)", "name (3)" and so
            // on; the first free one stays reserved.
            for (int n = 2; !used.Add(dir + candidate); n++)
                candidate = $"{name} ({n})";

            return candidate;
        }

        static string Safe(string name, string fallback)
        {
            var bad = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(name.Length);

            // Each invalid character, and '/', becomes '_', so a title can never split into extra
            // folders in an entry path.
            foreach (var ch in name)
                sb.Append(bad.Contains(ch) || ch == '/' ? '_' : ch);

            // Example: "Ch/1. " becomes "Ch_1". A title left empty takes the fallback, and a
            // longer one is cut to 80 characters.
            var s = sb.ToString().Trim().TrimEnd('.');

            return s.Length == 0 ? fallback : s.Length > 80 ? s[..80] : s;
        }

        static void Text(ZipArchive zip, string name, string text)
        {
            // Text entries use SmallestSize, while pictures are stored uncompressed.
            using var stream = zip.CreateEntry(name, CompressionLevel.SmallestSize).Open();
            using var w = new StreamWriter(stream, new UTF8Encoding(!name.EndsWith(".json", StringComparison.Ordinal))); // .txt는 BOM·CRLF, .json은 BOM 없이
            // Collapsing existing \r\n to \n before expanding keeps CRLF input from turning into
            // \r\r\n.
            w.Write(name.EndsWith(".json", StringComparison.Ordinal) ? text : text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
        }
    }
}

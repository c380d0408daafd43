/*
 * Holds an exported tree of folders and items, each item carrying chapters, memos and images, plus
 * warnings and loose images, and moves it to and from a single export.json in a given folder. Load
 * and Save use the shared Json options, and Save writes to a temporary file first. AllNodes walks
 * the whole tree depth-first, parent before children, with an explicit stack.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Fenlelix.Client.DreamNote;

public sealed class DnExport
{
    public int Version { get; set; } = 1;
    public string Source { get; set; } = "";
    public DateTime ExportedAtUtc { get; set; }
    public int TreeCount { get; set; }
    public List<DnNode> Tree { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public List<DnImage> LooseImages { get; set; } = new();

    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public const string FileName = "export.json";

    public static DnExport Load(string dir)
    {
        var json = File.ReadAllText(Path.Combine(dir, FileName));
        // A missing file throws from ReadAllText. A file holding only the JSON literal null
        // deserializes to null and is turned into this exception.
        return JsonSerializer.Deserialize<DnExport>(json, Json)
            ?? throw new InvalidDataException("export.json을 읽지 못했습니다.");
    }

    public void Save(string dir)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, FileName);
        // Writing beside the target and then moving it over means an interrupted write leaves the
        // previous export.json whole. A stale .tmp from an earlier failure is simply overwritten.
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, Json));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>평탄화 순회(스택) — 트리 깊이가 깊어도 스택 오버플로 없음.</summary>
    public IEnumerable<DnNode> AllNodes()
    {
        // Roots are reversed so the first root pops first, and children are pushed last-to-first
        // for the same reason. Example: roots A and B, with A holding A1 and A2, yield A, A1, A2,
        // B.
        var stack = new Stack<DnNode>(Tree.AsEnumerable().Reverse());
        while (stack.Count > 0)
        {
            var n = stack.Pop();
            yield return n;
            for (int i = n.Children.Count - 1; i >= 0; i--) stack.Push(n.Children[i]);
        }
    }
}

public sealed class DnNode
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public string Kind { get; set; } = "folder";
    /// <summary>
    /// Null for nodes that carry no item content, such as plain folders.
    /// </summary>
    public DnItem? Item { get; set; }
    public int Image { get; set; }
    public List<DnNode> Children { get; set; } = new();
}

public sealed class DnItem
{
    public string WindowTitle { get; set; } = "";
    public List<DnChapter> Chapters { get; set; } = new();
    public string Memo { get; set; } = "";
    public List<DnImage> Images { get; set; } = new();
    public string? MemoRtf { get; set; }
    public Dictionary<string, string> Extras { get; set; } = new();
    public string? Error { get; set; }
}

public sealed class DnChapter
{
    public string Label { get; set; } = "";
    public string Text { get; set; } = "";
    public string Memo { get; set; } = "";
    /// <summary>
    /// Feeds CreatedAtUtc through DnParse.KeyTime. A null or unmatched key gives a null time.
    /// </summary>
    public string? Key { get; set; }
    public string? Rtf { get; set; }
    public Dictionary<string, string> Extras { get; set; } = new();
    public string? MemoRtf { get; set; }

    /// <summary>장 키("YYYY-MM-DD_HH-mm-ss-ffffzzz")에서 만든 생성 시각. 없으면 null.</summary>
    public DateTime? CreatedAtUtc => DnParse.KeyTime(Key);

    /// <summary>라벨 원문 그대로(앞뒤 공백만 뗀다).</summary>
    public string Title => Label.Trim();
}

public sealed class DnImage
{
    public string FileName { get; set; } = "";
    public string Path { get; set; } = "";
    public string? Key { get; set; }
    public string? Url { get; set; }
}

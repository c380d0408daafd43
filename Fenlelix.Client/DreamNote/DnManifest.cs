/*
 * Persists string-keyed maps to Guids for folders and items, plus the last import time, as JSON
 * using DnExport's options. Load forgives a missing or malformed file by returning an empty
 * manifest, and Save replaces the file through a temporary copy. The import report gathers
 * counters and warnings and renders them as one Korean summary line.
 */
using System.IO.Compression;

namespace Fenlelix.Client.DreamNote;

/// <summary>가져온 작품 목록 파일.</summary>
public sealed class DnManifest
{
    public Dictionary<string, Guid> Folders { get; set; } = new();
    public Dictionary<string, Guid> Items { get; set; } = new();
    /// <summary>최근 가져오기를 끝낸 UTC 시각.</summary>
    public DateTime? LastImportUtc { get; set; }

    public static DnManifest Load(string path)
    {
        try
        {
            // Only JsonException is swallowed. I/O errors such as denied access still propagate,
            // while a missing file or a literal null yields a fresh manifest.
            if (File.Exists(path))
                return System.Text.Json.JsonSerializer.Deserialize<DnManifest>(File.ReadAllText(path), DnExport.Json) ?? new();
        }
        catch (System.Text.Json.JsonException) { }
        return new();
    }

    public void Save(string path)
    {
        // Creates the parent folder first, so the path must contain a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", System.Text.Json.JsonSerializer.Serialize(this, DnExport.Json));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}

public sealed class DnImportOptions
{
    public string? OnlyTitle { get; set; }
    public Guid? TargetFolderId { get; set; }
}

public sealed class DnImportReport
{
    /// <summary>
    /// Get-only, so callers can append to these lists but cannot replace them.
    /// </summary>
    public List<string> Lines { get; } = new();
    public List<string> Warnings { get; } = new();
    public int Folders { get; set; }
    public int Works { get; set; }
    public int Documents { get; set; }
    public int Chapters { get; set; }
    public int Images { get; set; }
    public int Skipped { get; set; }
    public int TitlesRestored { get; set; }
    public int ImagesReplaced { get; set; }
    public int KindsFixed { get; set; }
    public long Chars { get; set; }

    /// <summary>
    /// The six base counts always appear, and each bracketed or dotted segment is added only when
    /// its value is nonzero. For example, Skipped=2 appends " (이미 가져온 2개는 건너뜀)". Chapters and Chars
    /// are formatted with N0 digit grouping in the current culture.
    /// </summary>
    public string Summary => $"폴더 {Folders}개, 작품 {Works}개, 메모 {Documents}개, 글 {Chapters:N0}개, 이미지 {Images}개, {Chars:N0}자"
        + (Skipped > 0 ? $" (이미 가져온 {Skipped}개는 건너뜀)" : "")
        + (TitlesRestored > 0 ? $" · 장 제목 {TitlesRestored}개를 드림노트 원문대로 바로잡음" : "")
        + (ImagesReplaced > 0 ? $" · 이미지 링크 {ImagesReplaced}개의 그림을 바꿈" : "")
        + (KindsFixed > 0 ? $" · 이미지 링크 {KindsFixed}개를 이미지 항목으로 바꿈" : "")
        + (Warnings.Count > 0 ? $" · 확인할 것 {Warnings.Count}건" : "");
}

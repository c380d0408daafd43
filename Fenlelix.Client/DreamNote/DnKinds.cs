namespace Fenlelix.Client.DreamNote;

/// <summary>DreamNote DBML 칸 종류 문자열 — 전송·보관 규약 어휘.</summary>
public static class DnKinds
{
    /// <summary>
    /// Stored and exchanged strings; renaming one changes existing data.
    /// </summary>
    public const string Folder = "folder";
    public const string Work = "work";
    public const string Document = "doc";
    public const string Image = "image";
}

using System.Globalization;
using System.Text.RegularExpressions;

namespace Fenlelix.Client.DreamNote;

public static partial class DnParse
{
    /// <summary>
    /// The number must be followed by a dot, whitespace or the end of the label, so "2024년" is not
    /// split. A bare "7" gives an empty title.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<n>\d+)(?:\.\s?|\s+|$)(?<t>.*)$", RegexOptions.Singleline)]
    private static partial Regex LabelRegex();

    [GeneratedRegex(@"^(?<d>\d{4}-\d{2}-\d{2})_(?<t>\d{2}-\d{2}-\d{2})(?:-\d+(?![\d:]))?(?<o>[+-]\d{2}:\d{2})?")]
    private static partial Regex KeyRegex();

    /// <summary>라벨에서 번호를 뗀 제목. 번호가 index와 안 맞으면 원문을 안 건드린다.</summary>
    public static string TitleFromLabel(string? label, int? index = null)
    {
        var raw = (label ?? "").Trim();
        var m = LabelRegex().Match(raw);
        if (!m.Success || !int.TryParse(m.Groups["n"].Value, out var got)) return raw;
        // A leading number counts as chapter numbering only when it equals index or index + 1, so
        // both 0-based and 1-based numbering are stripped. For index 3, "4. Rain" gives "Rain",
        // while "12 Rain" stays unchanged.
        if (index is { } i && got != i && got != i + 1) return raw;
        return m.Groups["t"].Value.Trim();
    }

    [GeneratedRegex(@"^\s*\d+\s*(?:\.\s?(?<t>.*))?$", RegexOptions.Singleline)]
    private static partial Regex LegacyRegex();

    public static string LegacyTitle(string? label)
    {
        // Unlike TitleFromLabel, a number followed by text without a dot fails to match and
        // returns the trimmed label.
        var m = LegacyRegex().Match(label ?? "");
        return m.Success ? m.Groups["t"].Value.Trim() : (label ?? "").Trim();
    }

    /// <summary>장 키("2023-12-13_12-46-02-0443+09:00")에서 만든 시각 → UTC.</summary>
    public static DateTime? KeyTime(string? key)
    {
        if (key is null) return null;
        var m = KeyRegex().Match(key);
        if (!m.Success) return null;
        // The fractional part is not read. The time is in the key's own offset; a key without
        // one is taken as machine-local.
        var local = m.Groups["d"].Value + " " + m.Groups["t"].Value.Replace('-', ':');
        if (m.Groups["o"].Success)
            return DateTimeOffset.TryParseExact(local + m.Groups["o"].Value, "yyyy-MM-dd HH:mm:sszzz",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at.UtcDateTime : null;
        return DateTime.TryParseExact(local, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal, out var dt) ? dt.ToUniversalTime() : null;
    }
}

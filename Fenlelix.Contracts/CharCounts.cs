/*
 * Measures text as graphemes and words, and provides the shared helpers for rich-text documents
 * held as JSON: canonical re-serialization, merging two documents, SHA-256 hashing and the common
 * serializer options. Measure normalizes the text once, then derives every count from that same
 * string. DocOps and the exporters read documents shaped as a root with a "content" array of
 * blocks, and write through JsonCanon.Wire.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Fenlelix.Contracts;

public readonly record struct CharCountResult(int WithSpaces, int WithoutSpaces, int Words);

public static class CharCounts
{
    public static CharCountResult Measure(string? text)
    {
        // Line endings are unified first so that CRLF, a lone CR and U+2029 all drop out together
        // when newlines are removed below; for example "a b\r\nc" gives 4 with spaces, 3 without
        // spaces and 3 words.
        var nfc = (text ?? string.Empty)
            .Normalize(NormalizationForm.FormC)
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Replace('\u2029', '\n');
        var noNewlines = nfc.Replace("\n", string.Empty);
        // StringInfo counts text elements, so a base letter plus a combining mark counts as one.
        var withSpaces = GraphemeLength(noNewlines);
        var withoutSpaces = GraphemeLength(StripWhiteSpace(noNewlines));
        return new CharCountResult(withSpaces, withoutSpaces, CountWords(nfc));
    }

    public static int GraphemeLength(string text) => new StringInfo(text).LengthInTextElements;

    private static string StripWhiteSpace(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (!char.IsWhiteSpace(ch)) sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Words are maximal runs of ASCII letters and digits or of Hangul. Every other character,
    /// including accented Latin, CJK ideographs and apostrophes, only separates words: "don't"
    /// counts 2, and "abc한국" counts 2 because the two kinds of run never join.
    /// </summary>
    private static int CountWords(string nfc)
    {
        var words = 0;
        var i = 0;
        while (i < nfc.Length)
        {
            var ch = nfc[i];
            if (IsHangul(ch))
            {
                words++;
                while (i < nfc.Length && IsHangul(nfc[i])) i++;
            }
            else if (char.IsLetterOrDigit(ch) && ch < 128)
            {
                words++;
                while (i < nfc.Length && char.IsLetterOrDigit(nfc[i]) && nfc[i] < 128) i++;
            }
            else
            {
                i++;
            }
        }
        return words;
    }

    /// <summary>
    /// These are the Unicode Hangul Jamo, Hangul Compatibility Jamo and Hangul Syllables blocks.
    /// </summary>
    private static bool IsHangul(char ch) =>
        (ch >= 0x1100 && ch <= 0x11FF) || (ch >= 0x3130 && ch <= 0x318F) || (ch >= 0xAC00 && ch <= 0xD7A3);
}

public static class DocOps
{
    private const string EmptyDoc = "{\"type\":\"doc\",\"attrs\":{\"schema\":1},\"content\":[{\"type\":\"paragraph\"}]}";

    public static string Canonical(string raw)
    {
        // Blank input becomes the one-empty-paragraph document; any other text that is not JSON
        // throws.
        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? EmptyDoc : raw);
        return JsonCanon.ElementToString(doc.RootElement);
    }

    /// <summary>
    /// The result holds A's top-level blocks, one empty paragraph, then B's blocks. An unparsable
    /// side contributes nothing, and a blank side contributes one empty paragraph.
    /// </summary>
    public static string Merge(string aJson, string bJson)
    {
        var content = new JsonArray();
        foreach (var node in Blocks(aJson)) content.Add(node);
        content.Add(new JsonObject { ["type"] = "paragraph" });
        foreach (var node in Blocks(bJson)) content.Add(node);
        return new JsonObject
        {
            ["type"] = "doc",
            ["attrs"] = new JsonObject { ["schema"] = 1 },
            ["content"] = content,
        }.ToJsonString(JsonCanon.Wire);
    }

    public static string MergeMemo(string? a, string? b)
    {
        // Values are joined with a blank line only when both sides are non-empty.
        if (string.IsNullOrEmpty(a)) return b!;
        if (string.IsNullOrEmpty(b)) return a;
        return a + "\n\n" + b;
    }

    private static IEnumerable<JsonNode?> Blocks(string json)
    {
        JsonNode? doc;
        try { doc = JsonNode.Parse(string.IsNullOrWhiteSpace(json) ? EmptyDoc : json); }
        catch (JsonException) { yield break; }

        var content = doc?["content"] as JsonArray;
        if (content is null) yield break;
        foreach (var node in content)
        {
            // A JsonNode can belong to only one parent, so each block is cloned before Merge adds
            // it to a new array.
            if (node is not null) yield return node.DeepClone();
        }
    }
}

public static class ContentHash
{
    /// <summary>
    /// Result is always 64 lowercase hex characters.
    /// </summary>
    public static string Sha256(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}

public static class JsonCanon
{
    public static readonly JsonSerializerOptions Wire = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static string Serialize(object value) => JsonSerializer.Serialize(value, Wire);
    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Wire);

    /// <summary>
    /// A JsonElement is written as parsed: compact, keeping property order and names, with no
    /// camel-casing applied.
    /// </summary>
    public static string ElementToString(JsonElement element) => JsonSerializer.Serialize(element, Wire);
}

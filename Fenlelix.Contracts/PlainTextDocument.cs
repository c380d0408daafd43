/*
 * Converts between plain text and a JSON document made of a doc node (schema attribute 1) holding
 * a list of paragraph blocks, and counts characters. FromPlainText builds the JSON itself. Reading
 * text back is handed to ManuscriptExport.BlocksToText, and counting is handed to
 * CharCounts.Measure.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fenlelix.Contracts;

/// <summary>
/// 原稿本文は改行区切りのテキストを段落ブロックの配列として JSON で持つ。
/// 要るのは平文との往復と文字数だけである。
/// </summary>
public static class PlainTextDocument
{
    /// <summary>
    /// A single paragraph with no content array. It is returned for null or empty input, so even an
    /// empty text yields one block.
    /// </summary>
    public const string EmptyJson = "{\"type\":\"doc\",\"attrs\":{\"schema\":1},\"content\":[{\"type\":\"paragraph\"}]}";

    /// <summary>
    /// 末尾の改行も空行として1ブロック残す。
    /// </summary>
    public static string FromPlainText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return EmptyJson;
        }

        var blocks = new JsonArray();
        // CRLF is replaced first so it becomes one break, not two, and then any lone CR is
        // replaced. Split keeps empty pieces, so "a\n" gives a block for "a" plus an empty
        // paragraph, and "a\n\nb" gives three blocks.
        foreach (var line in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var block = new JsonObject { ["type"] = "paragraph" };
            // An empty line gets no content key, which matches the paragraph shape in EmptyJson.
            if (line.Length > 0)
            {
                block["content"] = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = line } };
            }

            blocks.Add(block);
        }

        var doc = new JsonObject
        {
            ["type"] = "doc",
            ["attrs"] = new JsonObject { ["schema"] = 1 },
            ["content"] = blocks
        };

        return doc.ToJsonString(new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        });
    }

    public static string ToPlainText(string json)
    {
        return ManuscriptExport.BlocksToText(json, false);
    }

    public static int CountChars(string text, bool includeSpaces)
    {
        var counts = CharCounts.Measure(text);
        return includeSpaces ? counts.WithSpaces : counts.WithoutSpaces;
    }
}

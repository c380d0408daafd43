/*
 * Converts stored rich-text JSON documents into plain text or Markdown for export, one chapter at
 * a time or a whole work. Every path runs through BlocksToText, which walks the top-level blocks
 * and dispatches to AppendBlock. AppendBlock in turn calls AppendList for lists and AppendInline
 * for text runs, all writing into one shared StringBuilder. The markdown flag travels down the
 * whole walk, and decides whether heading hashes, quote prefixes, list markers and emphasis
 * delimiters are emitted or left out.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json.Nodes;

namespace Fenlelix.Contracts;

public static class ManuscriptExport
{
    public static string ToPlainText(string bodyJson, bool windowsBom = false)
    {
        var text = BlocksToText(bodyJson, markdown: false);
        return windowsBom ? "\uFEFF" + text : text;
    }

    public static string ToPlainTextWork(IEnumerable<(string Title, string BodyJson)> chapters)
    {
        var sb = new StringBuilder();
        // The work export always begins with a byte-order mark; chapters after the first are
        // preceded by a blank-line-framed "****" separator.
        sb.Append('\uFEFF');
        var first = true;
        foreach (var (title, body) in chapters)
        {
            if (!first) sb.Append("\n\n****\n\n");
            first = false;
            if (!string.IsNullOrWhiteSpace(title))
            {
                sb.Append(title.Trim()).Append("\n\n");
            }
            sb.Append(BlocksToText(body, markdown: false));
        }
        return sb.ToString();
    }

    public static string ToMarkdown(string workTitle, Guid chapterId, string chapterTitle, string status, string bodyJson)
    {
        var sb = new StringBuilder();
        sb.AppendLine("---");
        // The front matter escapes both titles, but writes status unchanged.
        sb.Append("title: ").AppendLine(YamlEscape(chapterTitle));
        sb.Append("status: ").AppendLine(status);
        sb.Append("work: ").AppendLine(YamlEscape(workTitle));
        sb.Append("id: ").AppendLine(chapterId.ToString("D"));
        sb.AppendLine("---");
        sb.AppendLine();
        sb.Append(BlocksToText(bodyJson, markdown: true));
        return sb.ToString();
    }

    public static string ToMarkdownWork(string workTitle, IEnumerable<(Guid ChapterId, string ChapterTitle, string Status, string BodyJson)> chapters)
    {
        var sb = new StringBuilder();
        var first = true;
        foreach (var ch in chapters)
        {
            if (!first) sb.Append("\n\n");
            first = false;
            sb.Append(ToMarkdown(workTitle, ch.ChapterId, ch.ChapterTitle, ch.Status, ch.BodyJson));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped; in the other order, the backslash added
    /// before each quote would itself be doubled. Example: say "hi": becomes "say \"hi\":" in
    /// quotes.
    /// </summary>
    private static string YamlEscape(string value) =>
        value.IndexOfAny([':', '#', '"', '\'', '\n']) >= 0 ? "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" : value;

    public static string BlocksToText(string json, bool markdown)
    {
        // Blank input gives an empty string, unparsable text or a non-object root is returned
        // verbatim, and a root with no content array gives an empty string.
        if (string.IsNullOrWhiteSpace(json)) return string.Empty;
        JsonNode? root;
        try { root = JsonNode.Parse(json); }
        catch { return json; }
        var doc = root as JsonObject;
        if (doc is null) return json;
        var content = doc["content"] as JsonArray;
        if (content is null) return string.Empty;

        var sb = new StringBuilder();
        var first = true;
        foreach (var node in content)
        {
            // Top-level blocks are joined by one newline. A block type AppendBlock does not handle
            // still adds its separator, so it shows up as an empty line.
            if (!first) sb.Append('\n');
            first = false;
            AppendBlock(node, sb, markdown);
        }
        return sb.ToString();
    }

    private static void AppendBlock(JsonNode? node, StringBuilder sb, bool markdown)
    {
        if (node is not JsonObject block) return;
        var type = block["type"]?.GetValue<string>() ?? "";
        switch (type)
        {
            case "heading":
                // A missing level means 1, and Markdown output is clamped to one to three hashes,
                // so a level 5 heading becomes "###".
                var level = block["attrs"]?["level"]?.GetValue<int>() ?? 1;
                if (markdown) sb.Append(new string('#', Math.Clamp(level, 1, 3))).Append(' ');
                AppendInline(block, sb, markdown);
                break;
            case "paragraph":
                AppendInline(block, sb, markdown);
                break;
            case "blockquote":
                if (block["content"] is JsonArray quoted)
                {
                    var first = true;
                    foreach (var inner in quoted)
                    {
                        if (!first) sb.Append('\n');
                        first = false;
                        // Each quoted block gets its own "> " prefix; a nested blockquote
                        // therefore yields "> > ".
                        if (markdown) sb.Append("> ");
                        AppendBlock(inner, sb, markdown);
                    }
                }
                break;
            case "bulletList":
            case "orderedList":
                AppendList(block, sb, markdown, ordered: type == "orderedList", depth: 0);
                break;
            case "horizontalRule":
                // Plain text uses three em dashes so the rule stays visible without Markdown
                // rendering. Markdown uses "***": "---" right under a paragraph would underline it
                // as a heading.
                sb.Append(markdown ? "***" : "———");
                break;
        }
    }

    private static void AppendList(JsonObject list, StringBuilder sb, bool markdown, bool ordered, int depth)
    {
        if (list["content"] is not JsonArray items) return;
        var index = 1;
        var first = true;
        foreach (var item in items)
        {
            if (!first) sb.Append('\n');
            first = false;
            // The marker is written before the item is checked, and the index advances for every
            // entry. Numbering follows array position even when an entry is skipped: the third
            // entry at depth 1 gets "  3. ".
            if (markdown) sb.Append(new string(' ', depth * 2)).Append(ordered ? $"{index}. " : "- ");
            index++;
            if (item is not JsonObject li) continue;
            if (li["content"] is not JsonArray children) continue;
            var firstChild = true;
            foreach (var child in children)
            {
                var childObj = child as JsonObject;
                var childType = childObj?["type"]?.GetValue<string>();
                if (childObj is not null && (childType == "bulletList" || childType == "orderedList"))
                {
                    // A nested list always starts on its own line, indented two spaces deeper per
                    // level in Markdown.
                    sb.Append('\n');
                    AppendList(childObj, sb, markdown, ordered: childType == "orderedList", depth + 1);
                }
                else
                {
                    // Later paragraphs of one item start on a new line; in Markdown they are indented
                    // to align under the item text past its marker.
                    if (!firstChild) sb.Append('\n').Append(new string(' ', markdown ? depth * 2 + 2 : 0));
                    firstChild = false;
                    AppendBlock(child, sb, markdown);
                }
            }
        }
    }

    private static void AppendInline(JsonObject node, StringBuilder sb, bool markdown)
    {
        if (node["content"] is not JsonArray inline) return;
        foreach (var child in inline)
        {
            if (child is not JsonObject leaf) continue;
            var type = leaf["type"]?.GetValue<string>() ?? "";
            if (type == "hardBreak") { sb.Append('\n'); continue; }
            // Non-text inline nodes are not dropped: their own content is rendered recursively.
            if (type != "text") { AppendInline(leaf, sb, markdown); continue; }
            var text = leaf["text"]?.GetValue<string>() ?? "";
            if (markdown && leaf["marks"] is JsonArray marks)
            {
                var closers = new List<string>();
                foreach (var mark in marks)
                {
                    var name = mark?["type"]?.GetValue<string>();
                    closers.Add(name switch
                    {
                        "bold" => "**",
                        "italic" => "*",
                        "strike" => "~~",
                        "code" => "`",
                        _ => "",
                    });
                }
                // Delimiters open in mark order and close in reverse, so bold then italic gives
                // "***text***" with balanced nesting. Marks with no mapping add nothing.
                foreach (var opener in closers) sb.Append(opener);
                sb.Append(text);
                for (var i = closers.Count - 1; i >= 0; i--) sb.Append(closers[i]);
                continue;
            }
            sb.Append(text);
        }
    }
}

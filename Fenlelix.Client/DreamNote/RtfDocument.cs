using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fenlelix.Contracts;

namespace Fenlelix.Client.DreamNote;

/// <summary>
/// RTF 본문 가져오기. 단마다 본문 스키마 doc + 얹기용 평문 + 그림 목록을 낸다.
/// 표의 칸은 탭으로, 머리글·바닥글·메모·각주 등 버릴 대상 그룹은 통째로 건너뛴다.
/// 그림은 본문에 「[그림 k]」로 남기고, 번호는 pictures 순서.
/// </summary>
public static class RtfDocument
{
    /// <summary>
    /// A control word in this set marks its group as skipped; the flag is copied into nested groups
    /// and dropped when the group's '}' restores the parent state.
    /// </summary>
    private static readonly HashSet<string> SkipDestinations = new()
    {
        "fonttbl", "colortbl", "stylesheet", "info", "header", "footer", "headerl", "headerr",
        "headerf", "footerl", "footerr", "footerf", "listtable", "listoverridetable", "rsidtbl",
        "generator", "xmlnstbl", "themedata", "colorschememapping", "latentstyles", "datastore",
        "object", "objdata", "fldinst", "filetbl", "revtbl", "pgdsctbl", "footnote", "annotation",
        "bkmkstart", "bkmkend", "nonshppict", "mmathPr", "wgrffmtfilter",
    };

    /// <summary>
    /// Registers the code-pages provider so Encoding.GetEncoding can resolve legacy code pages such
    /// as the default 949 on .NET.
    /// </summary>
    static RtfDocument() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// defaultCodePage applies until a \ansicpg sets one, and again whenever the current code page
    /// cannot be resolved.
    /// </summary>
    public static RtfResult Convert(string rtf, int defaultCodePage = 949)
    {
        // Starts with one empty paragraph, so paragraphs[^1] always exists; trailing empty
        // paragraphs are trimmed in BuildDoc.
        var paragraphs = new List<List<Run>> { new() };                // 단 목록 (마지막 단 = 지금 쓰는 단)
        var pictures = new List<RtfPicture>();
        var plain = new StringBuilder();
        var stack = new Stack<State>();
        var st = new State { CodePage = defaultCodePage };
        // \'hh bytes collect here so that a two-byte character written as two \'hh escapes decodes
        // as one character; every other token flushes first, which keeps the text in order.
        var pendingBytes = new List<byte>();                            // text를 버퍼 단위로 디코드 (다바이트)

        void FlushBytes()
        {
            if (pendingBytes.Count == 0) return;
            string text;
            // A code page of 0 falls back to the default, and an unknown or unsupported code page
            // decodes with the default instead of failing.
            try { text = Encoding.GetEncoding(st.CodePage > 0 ? st.CodePage : defaultCodePage).GetString([.. pendingBytes]); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { text = Encoding.GetEncoding(defaultCodePage).GetString([.. pendingBytes]); }
            pendingBytes.Clear();
            AddText(text);
        }

        void AddText(string text)
        {
            if (st.Skip || text.Length == 0) return;
            var para = paragraphs[^1];
            // Text with the same four flags extends the last run, and a Break run never takes more
            // text; for example, bold "ab" followed by bold "c" becomes a single run "abc".
            if (para.Count > 0 && para[^1] is { Break: false } run && run.Bold == st.Bold
                && run.Italic == st.Italic && run.Underline == st.Underline && run.Strike == st.Strike)
                run.Text += text;
            else para.Add(new Run { Text = text, Bold = st.Bold, Italic = st.Italic, Underline = st.Underline, Strike = st.Strike });
            plain.Append(text);
        }

        void EndParagraph()
        {
            if (st.Skip) return;
            paragraphs.Add(new List<Run>());
            plain.Append('\n');
        }

        void LineBreak()
        {                                                              // \line = 단 안의 줄바꿈 (빈 줄은 \par\par)
            if (st.Skip) return;
            paragraphs[^1].Add(new Run { Text = "", Break = true });
            plain.Append('\n');
        }

        var skip = 0;                   // \u 뒤 대체 글자 건너뛰기 (\uc 폭)
        StringBuilder? pictHex = null;
        string? pictType = null;
        var optionalDestination = false;

        for (var i = 0; i < rtf.Length;)
        {
            var ch = rtf[i];
            // The child group gets a copy of the state with Picture cleared, so hex digits are
            // collected only while the group that read \pict is innermost.
            if (ch == '{') { FlushBytes(); stack.Push(st); st = st.Clone(); st.Picture = null; i++; }
            else if (ch == '}')
            {
                FlushBytes();
                if (pictHex != null && st.Picture != null)              // 그림 끝 — 그대로 pictures에, 본문에는 「[그림 k]」
                {
                    var (bytes, type) = WrapPicture(FromHex(pictHex.ToString()), pictType);
                    if (bytes.Length > 0)
                    {
                        pictures.Add(new RtfPicture(bytes, type));
                        // The picture group itself has Skip set, so the marker is written with the
                        // parent's state, which also supplies the parent's bold and italic flags.
                        var parent = stack.Count > 0 ? stack.Peek() : st;
                        if (!parent.Skip)                               // 건너뛰는 그룹 안 그림은 본문 표시를 남기지 않는다
                        {
                            var saved = st; st = parent;
                            AddText($"[그림 {pictures.Count}]");
                            st = saved;
                        }
                    }
                    pictHex = null; pictType = null;
                }
                // An unmatched '}' at the top level keeps the current state instead of popping an
                // empty stack.
                st = stack.Count > 0 ? stack.Pop() : st;
                i++;
            }
            else if (ch == '\\')
            {
                i++;
                if (i >= rtf.Length) break;
                var c = rtf[i];
                if (c == '\'')                                                  // \'hh (코드 페이지 바이트)
                {
                    // Without two valid hex digits only the apostrophe is consumed, and the
                    // characters that follow are read again as ordinary text; a valid byte counts
                    // toward the fallback skip.
                    if (i + 2 < rtf.Length && TryHex(rtf[i + 1], rtf[i + 2], out var b)) { i += 3; if (skip > 0) skip--; else if (!st.Skip) pendingBytes.Add(b); }
                    else i++;
                    continue;
                }
                FlushBytes();
                if (c is '\\' or '{' or '}') { i++; if (skip > 0) skip--; else AddText(c.ToString()); continue; }
                // \* makes the next control word optional: its group is skipped unless the word is
                // shppict, which keeps pictures inside \*\shppict.
                if (c == '*') { optionalDestination = true; i++; continue; }
                if (c is '\n' or '\r') { i++; EndParagraph(); continue; }      // \<줄끝> = 단 끝
                // Among the other control symbols only \~ (no-break space) and \_ (no-break
                // hyphen) produce text; the rest are dropped.
                if (!char.IsAsciiLetter(c)) { i++; switch (c) { case '~': AddText("\u00A0"); break; case '_': AddText("‑"); break; } continue; }
                int start = i; while (i < rtf.Length && char.IsAsciiLetter(rtf[i])) i++;
                var word = rtf[start..i];
                int? param = null;
                if (i < rtf.Length && (rtf[i] == '-' || char.IsAsciiDigit(rtf[i])))
                {
                    int s2 = i; i++;
                    while (i < rtf.Length && char.IsAsciiDigit(rtf[i])) i++;
                    // A parameter that overflows int fails TryParse and leaves param null.
                    if (int.TryParse(rtf[s2..i], out var n)) param = n;
                }
                if (i < rtf.Length && rtf[i] == ' ') i++;                      // delim-param 한 칸

                if (optionalDestination) { optionalDestination = false; if (word != "shppict") st.Skip = true; continue; }
                if (skip > 0 && word != "u") { skip--; continue; }

                switch (word)
                {
                    // Collection starts only outside skipped groups; Skip is set so text such as
                    // \picw is dropped, and hex still reaches pictHex because that branch comes
                    // before the Skip check.
                    case "pict": if (!st.Skip) { st.Picture = "pict"; pictHex = new StringBuilder(); pictType = "wmf"; } st.Skip = true; break;  // 안의 \picw… 글은 버림
                    case "par":                                                 // 단 끝
                    case "row":
                    case "sect":
                    case "page": EndParagraph(); break;
                    case "line": LineBreak(); break;                            // 단 안 줄바꿈
                    case "tab":
                    case "cell": AddText("\t"); break;
                    case "u": if (param is { } code) { AddText(((char)(code < 0 ? code + 65536 : code)).ToString()); skip = st.Uc; } break;
                    // \bin N jumps over N raw characters; with no parameter it skips nothing.
                    case "bin": i += Math.Max(0, param ?? 0); break;
                    // A missing parameter means on because null != 0; \b0 turns it off.
                    case "b": st.Bold = param != 0; break;
                    case "i": st.Italic = param != 0; break;
                    case "ul": st.Underline = param != 0; break;
                    case "uld" or "uldb" or "ulth" or "ulw" or "ulwave" or "uldash" or "uldashd" or "uldashdd" or "ulhwave": st.Underline = param != 0; break;
                    case "ulnone": st.Underline = false; break;
                    case "strike": st.Strike = param != 0; break;
                    case "plain": st.Bold = st.Italic = st.Strike = st.Underline = false; break;
                    case "emdash": AddText("—"); break;
                    case "endash": AddText("–"); break;
                    case "lquote": AddText("‘"); break;
                    case "rquote": AddText("’"); break;
                    case "ldblquote": AddText("“"); break;
                    case "rdblquote": AddText("”"); break;
                    case "bullet": AddText("•"); break;
                    case "uc": st.Uc = Math.Max(0, param ?? 1); break;
                    case "ansicpg": if (param is > 0) st.CodePage = param.Value; break;
                    // The blip word picks the picture's type string; \pict starts with "wmf" until
                    // one of these replaces it.
                    case "pngblip": pictType = "png"; break;
                    case "jpegblip": pictType = "jpg"; break;
                    case "wmetafile": pictType = "wmf"; break;
                    case "emfblip": pictType = "emf"; break;
                    case "dibitmap": pictType = "dib"; break;
                    default:
                        if (SkipDestinations.Contains(word)) st.Skip = true;   // 버릴 대상 그룹은 통째로 건너뛰기
                        break;
                }
            }
            else if (ch is '\n' or '\r') i++;                                 // raw 줄바꿈은 무시 (\par로)
            else if (pictHex != null && st.Picture != null) { if (char.IsAsciiHexDigit(ch)) pictHex.Append(ch); i++; }
            else if (skip > 0) { skip--; i++; }
            else if (st.Skip) i++;
            else
            {
                if (pendingBytes.Count > 0) FlushBytes();                      // ANSI 글자는 순서대로
                AddText(ch.ToString()); i++;
            }
        }
        // Decodes any bytes still pending when the input ends without a closing brace.
        FlushBytes();
        return new RtfResult(BuildDoc(paragraphs), TrimEndNewlines(plain.ToString()), pictures);
    }

    /// <summary>DreamNote formats != null 기준: 서식 하나라도 있으면(그림 포함) 본문은 서식 본문으로.</summary>
    public static bool HasFormatting(RtfResult result) =>
        result.Pictures.Count > 0 || result.DocJson.Contains("\"marks\"", StringComparison.Ordinal);

    /// <summary>QA 본문 비교용 평문 정규화 — 줄끝·nbsp·줄 끝 공백 중립 비교.</summary>
    public static string NormalizeForCompare(string text) =>
        string.Join("\n", text.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\u00A0', ' ').Replace('\v', '\n')
            .Split('\n').Select(l => l.TrimEnd()))
            .TrimEnd('\n');

    private static string TrimEndNewlines(string s) => s.TrimEnd('\n');

    /// <summary>
    /// Cloned once per group by MemberwiseClone; all fields are value types or strings, so changes
    /// in a child never reach its parent.
    /// </summary>
    private sealed class State
    {
        public bool Bold, Italic, Underline, Strike, Skip;
        public int Uc = 1;                                    // 현재 \uc 폭 — { 스코프를 복원
        public int CodePage;                                  // 현재 \ansicpg — { 스코프를 복원
        public string? Picture;
        public State Clone() => (State)MemberwiseClone();
    }

    /// <summary>
    /// A Break run has empty text and becomes a hardBreak node.
    /// </summary>
    private sealed class Run { public required string Text; public bool Bold, Italic, Underline, Strike, Break; }

    // ---------- 본문 문서 조립 (DreamNote formats 매핑) ----------
    private static string BuildDoc(List<List<Run>> paragraphs)
    {
        while (paragraphs.Count > 1 && paragraphs[^1].Count == 0) paragraphs.RemoveAt(paragraphs.Count - 1);
        var content = new JsonArray();
        foreach (var para in paragraphs)
        {
            // Every remaining paragraph becomes a node, and an empty one simply has no content
            // key.
            var paraNode = new JsonObject { ["type"] = "paragraph" };
            var nodes = new JsonArray();
            foreach (var run in para)
            {
                if (run.Break) { nodes.Add(new JsonObject { ["type"] = "hardBreak" }); continue; }
                // Empty text runs are left out, so the JSON never holds an empty text node.
                if (run.Text.Length == 0) continue;
                var node = new JsonObject { ["type"] = "text", ["text"] = run.Text };
                var marks = new JsonArray();
                if (run.Bold) marks.Add(new JsonObject { ["type"] = "bold" });
                if (run.Italic) marks.Add(new JsonObject { ["type"] = "italic" });
                if (run.Underline) marks.Add(new JsonObject { ["type"] = "underline" });
                if (run.Strike) marks.Add(new JsonObject { ["type"] = "strike" });
                // The marks key is added only when at least one flag is set, always in the order
                // bold, italic, underline, strike.
                if (marks.Count > 0) node["marks"] = marks;
                nodes.Add(node);
            }
            if (nodes.Count > 0) paraNode["content"] = nodes;
            content.Add(paraNode);
        }
        if (content.Count == 0) content.Add(new JsonObject { ["type"] = "paragraph" });
        var doc = new JsonObject { ["type"] = "doc", ["attrs"] = new JsonObject { ["schema"] = 1 }, ["content"] = content };
        // Relaxed escaping keeps non-ASCII text such as Hangul as literal characters in the JSON
        // passed to DocOps.Canonical.
        return DocOps.Canonical(doc.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }

    // ---------- 16진 ----------
    private static bool TryHex(char a, char b, out byte value)
    {
        value = 0;
        if (!char.IsAsciiHexDigit(a) || !char.IsAsciiHexDigit(b)) return false;
        // Each digit maps to 0–15, so 'c','9' gives (12 << 4) | 9 = 0xC9.
        value = (byte)((Uri.FromHex(a) << 4) | Uri.FromHex(b));
        return true;
    }

    private static byte[] FromHex(string hex)
    {
        // An odd count of digits drops the last one, because the length is halved with integer
        // division.
        var bytes = new byte[hex.Length / 2];
        for (var k = 0; k < bytes.Length; k++)
            bytes[k] = (byte)((Uri.FromHex(hex[2 * k]) << 4) | Uri.FromHex(hex[2 * k + 1]));
        return bytes;
    }

    /// <summary>DIB(BITMAPINFOHEADER 시작)는 BMP 파일 머리(14바이트)를 붙인다.</summary>
    private static (byte[] Bytes, string Type) WrapPicture(byte[] data, string? type)
    {
        // The header size field is read from the data; the check requires more than 40 bytes,
        // which covers the fields read at offsets 0, 14 and 32.
        if (type == "dib" && data.Length > 40)
        {
            var dibHeader = BitConverter.ToInt32(data, 0);            // biSize
            var bits = BitConverter.ToInt16(data, 14);                // biBitCount
            var colors = BitConverter.ToInt32(data, 32);              // biClrUsed
            // A palette size of 0 at 8 bits or fewer means a full palette: 8 bits gives 256
            // colors, 1024 bytes, and an offset of 14 + 40 + 1024 = 1078.
            if (colors == 0 && bits <= 8) colors = 1 << bits;
            var offset = 14 + dibHeader + colors * 4;
            var bmp = new byte[14 + data.Length];
            bmp[0] = (byte)'B'; bmp[1] = (byte)'M';
            // The 14-byte file header is "BM", the total size at offset 2 and the pixel-data
            // offset at 10, written in the machine's byte order by BitConverter.
            BitConverter.GetBytes(bmp.Length).CopyTo(bmp, 2);
            BitConverter.GetBytes(offset).CopyTo(bmp, 10);
            data.CopyTo(bmp, 14);
            return (bmp, "bmp");
        }
        return (data, type ?? "bin");
    }
}

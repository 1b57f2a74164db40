/*
 * Converts feedback reply content between a WPF FlowDocument and a small HTML subset, and builds a
 * short plain-text preview. Encoding runs through Walker, which walks down the blocks and inlines
 * carrying the wanted bold, italic, underline and color State. It calls Sync before each piece of
 * output to close and reopen tags, so the markup always stays well nested. Decoding in ToInlines
 * is one left-to-right scan that switches flags on each tag and turns text into Runs and
 * LineBreaks. Escape and HtmlDecode form the matching pair for text, and ToHex writes the
 * #AARRGGBB form that BrushFromColor reads back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace ObneTec.Client;

/// <summary>反馈回复详情的富文本 ↔ HTML 互转。
/// <para>编码只用浏览器原生标签：&lt;b&gt;、&lt;i&gt;、&lt;u&gt;、&lt;br/&gt;、&lt;span style="color:#AARRGGBB"&gt;。
/// 编码器只把 Bold/Italic/Underline/Span 前景色折成这套标签，其他格式（字号/字体/对齐/表格…）
/// 一律丢弃，列表项编成带「• 」前缀的段落。
/// 解码器把 &lt;br&gt; 折成段落内换行，而不是另起段落。</para></summary>
public static class FeedbackHtml
{
    /// <summary>把反馈详情富文本编成 HTML 片段。空富文本内容编成单个 &lt;p&gt;，保证读回来不为空。</summary>
    public static string FromFlowDocument(FlowDocument doc)
    {
        // A new walker for each call, because it holds both the output buffer and the open-tag
        // state.
        var walker = new Walker();
        walker.Walk(doc);
        return walker.Result;
    }

    /// <summary>把 HTML 片段编成 WPF 内联节点。
    /// <paramref name="fontSize"/> 取正文字号；<paramref name="foreground"/> 只是颜色缺省，
    /// 内容自带 &lt;span style="color:#..."&gt; 时以内容自己的为准。</summary>
    public static List<Inline> ToInlines(string html, double fontSize, Brush foreground)
    {
        var res = new List<Inline>();
        string s = html ?? "";
        // The flags are plain on/off switches, not counters: a closing tag clears the style even
        // if an outer tag of the same kind is still open.
        bool bold = false, italic = false, underline = false;
        string? color = null;

        // Decodes entities, then splits on '\n', so "a\nb" becomes Run a, LineBreak, Run b; empty
        // segments add only the break. Each Run takes the current flags, and a color that fails to
        // parse falls back to foreground.
        void AddText(string text)
        {
            if (text.Length == 0) return;
            string t;
            try { t = System.Net.WebUtility.HtmlDecode(text); } catch { t = text; }
            string[] lines = t.Split('\n');
            for (int li = 0; li < lines.Length; li++)
            {
                if (li > 0) res.Add(new LineBreak());
                if (lines[li].Length == 0) continue;
                var run = new Run(lines[li]) { FontSize = fontSize };
                if (bold) run.FontWeight = FontWeights.Bold;
                if (italic) run.FontStyle = FontStyles.Italic;
                if (underline) run.TextDecorations = TextDecorations.Underline;
                Brush? b = color != null ? BrushFromColor(color) : null;
                run.Foreground = b ?? foreground;
                res.Add(run);
            }
        }

        int i = 0;
        while (i < s.Length)
        {
            int lt = s.IndexOf('<', i);
            if (lt < 0) { AddText(s.Substring(i)); break; }
            if (lt > i) AddText(s.Substring(i, lt - i));
            int gt = s.IndexOf('>', lt);
            // With no '>' anywhere later, the '<' is kept as literal text and scanning resumes
            // right after it, so "a < b" comes out unchanged.
            if (gt < 0) { AddText("<"); i = lt + 1; continue; }
            string tag = s.Substring(lt + 1, gt - lt - 1).Trim();
            i = gt + 1;
            bool closing = tag.StartsWith("/", StringComparison.Ordinal);
            // The name is cut at the first space and lowercased, so "B" and "span style=..."
            // match; unrecognized names such as div produce nothing, though their text is still
            // kept.
            string name = (closing ? tag.Substring(1) : tag).Trim();
            int attrIdx = name.IndexOf(' ');
            if (attrIdx >= 0) name = name.Substring(0, attrIdx);
            name = name.ToLowerInvariant();
            switch (name)
            {
                case "strong": case "b": bold = !closing; break;
                case "em": case "i": italic = !closing; break;
                case "u": underline = !closing; break;
                case "br": res.Add(new LineBreak()); break;
                // Opening and closing p tags both land here and add a LineBreak once anything has
                // been emitted; only a p at the very start adds none.
                case "p":
                    if (res.Count > 0) res.Add(new LineBreak());
                    break;
                case "span":
                    if (closing)
                    {
                        // The color is a single slot, not a stack, so closing any span returns to
                        // the default foreground.
                        color = null;
                    }
                    else
                    {
                        int ci = tag.IndexOf("color:", StringComparison.OrdinalIgnoreCase);
                        if (ci >= 0)
                        {
                            // Copies the '#' and the hex digits after it: style="color:#FF112233"
                            // gives "#FF112233". A color written without '#' sets nothing.
                            int hash = tag.IndexOf('#', ci);
                            if (hash >= 0)
                            {
                                int end = hash + 1;
                                while (end < tag.Length && Uri.IsHexDigit(tag[end])) end++;
                                color = tag.Substring(hash, end - hash);
                            }
                        }
                    }
                    break;
            }
        }
        return res;
    }

    /// <summary>取内容的纯文本摘要：剥标签、解码实体、换行折成空格并合并空白，
    /// 超过 <paramref name="maxLen"/> 时截断并加省略号。</summary>
    public static string ToPlainText(string html, int maxLen = 60)
    {
        if (string.IsNullOrEmpty(html)) return "";
        string s = html;
        int i;
        while ((i = s.IndexOf('<')) >= 0)
        {
            int j = s.IndexOf('>', i);
            // A '<' with no closing '>' drops everything from that point on.
            if (j < 0) { s = s.Substring(0, i); break; }
            s = s.Substring(0, i) + s.Substring(j + 1);
        }
        string text;
        try { text = System.Net.WebUtility.HtmlDecode(s); } catch { text = s; }
        // Trace: "<b>Hi</b>&amp;  x\ny" strips to "Hi&amp;  x\ny", decodes to "Hi&  x\ny" and ends
        // as "Hi& x y".
        text = text.Replace("\r", "").Replace('\n', ' ').Trim();
        while (text.Contains("  ")) text = text.Replace("  ", " ");
        if (text.Length <= maxLen) return text;
        // maxLen counts characters before the ellipsis; text of 61 characters keeps 60 plus "…".
        return text.Substring(0, maxLen) + "…";
    }

    /// <summary>
    /// Replaces five characters so run text cannot open a tag or break out of a quoted attribute;
    /// the HtmlDecode in ToInlines reverses them.
    /// </summary>
    private static string Escape(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length + 16);
        foreach (var ch in s)
        {
            switch (ch)
            {
                case '&': sb.Append("&amp;"); break;
                case '<': sb.Append("&lt;"); break;
                case '>': sb.Append("&gt;"); break;
                case '"': sb.Append("&quot;"); break;
                case '\'': sb.Append("&#39;"); break;
                default: sb.Append(ch); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Alpha comes first: opaque red gives "#FFFF0000", the same form ColorConverter parses back.
    /// </summary>
    private static string ToHex(Color c) =>
        "#" + c.A.ToString("X2", CultureInfo.InvariantCulture) +
              c.R.ToString("X2", CultureInfo.InvariantCulture) +
              c.G.ToString("X2", CultureInfo.InvariantCulture) +
              c.B.ToString("X2", CultureInfo.InvariantCulture);

    private static Brush? BrushFromColor(string hex)
    {
        try
        {
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // Freezing makes the brush read-only, and returning null for an unparseable color lets
            // callers fall back to their default.
            b.Freeze();
            return b;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Value equality lets Sync compare states with ==; default means plain text with no color.
    /// </summary>
    private readonly record struct State(bool Bold, bool Italic, bool Underline, string? Color);

    private sealed class Walker
    {
        private readonly StringBuilder _sb = new();
        /// <summary>
        /// The tags currently open in _sb, which Sync must close before writing a different state.
        /// </summary>
        private State _open;
        private bool _anyBlock;

        public string Result => _sb.ToString();

        public void Walk(FlowDocument doc)
        {
            foreach (var block in doc.Blocks) WalkBlock(block);
            // An empty document, or one made only of unhandled blocks, becomes "<p><br/></p>", so
            // the stored content is never an empty string.
            if (!_anyBlock) _sb.Append("<p><br/></p>");
            Sync(default);
        }

        private void WalkBlock(Block block)
        {
            // Only Paragraph, List and Section are handled; Table and other block types produce no
            // output.
            switch (block)
            {
                case Paragraph p:
                    WalkParagraph(p, "");
                    break;
                case List list:
                    // Nested lists come back through WalkBlock, so their paragraphs also get "• ",
                    // flattened with no indentation.
                    foreach (var item in list.ListItems)
                        foreach (var b in item.Blocks)
                            if (b is Paragraph q)
                                WalkParagraph(q, "• ");
                            else
                                WalkBlock(b);
                    break;
                case Section sec:
                    foreach (var b in sec.Blocks) WalkBlock(b);
                    break;
            }
        }

        /// <summary>
        /// A list item's paragraph gets its bullet as a leading run; the document's own inlines are
        /// only read, never moved.
        /// </summary>
        private void WalkParagraph(Paragraph p, string bullet)
        {
            _sb.Append("<p>");
            if (bullet.Length > 0) WalkInline(new Run(bullet), default);
            // Each inline starts from the default state, so style comes only from Bold, Italic,
            // Underline and Span wrappers; FontWeight, FontStyle or Foreground set directly on a
            // Run or Paragraph is not read.
            foreach (var il in p.Inlines) WalkInline(il, default);
            // Closing every tag before "</p>" keeps formatting from spanning paragraph boundaries.
            Sync(default);
            _sb.Append("</p>");
            _anyBlock = true;
        }

        private void WalkInline(Inline il, State desired)
        {
            switch (il)
            {
                case Run r:
                    Sync(desired);
                    _sb.Append(Escape(r.Text));
                    break;
                case LineBreak:
                    Sync(desired);
                    _sb.Append("<br/>");
                    break;
                // Bold, Italic and Underline derive from Span, so these cases must stay above the
                // Span case or they would carry only color.
                case Bold b:
                    foreach (var child in b.Inlines) WalkInline(child, desired with { Bold = true });
                    break;
                case Italic it:
                    foreach (var child in it.Inlines) WalkInline(child, desired with { Italic = true });
                    break;
                case Underline u:
                    foreach (var child in u.Inlines) WalkInline(child, desired with { Underline = true });
                    break;
                case Span sp:
                    // A Span whose Foreground is not a SolidColorBrush keeps the outer color
                    // unchanged.
                    string? col = sp.Foreground is SolidColorBrush scb ? ToHex(scb.Color) : desired.Color;
                    foreach (var child in sp.Inlines) WalkInline(child, desired with { Color = col });
                    break;
            }
        }

        private void Sync(State desired)
        {
            // Otherwise every open tag is closed in reverse order and the desired ones reopened;
            // going from bold to bold plus italic writes "</b><b><i>".
            if (_open == desired) return;
            if (_open.Color != null) _sb.Append("</span>");
            if (_open.Underline) _sb.Append("</u>");
            if (_open.Italic) _sb.Append("</i>");
            if (_open.Bold) _sb.Append("</b>");
            if (desired.Bold) _sb.Append("<b>");
            if (desired.Italic) _sb.Append("<i>");
            if (desired.Underline) _sb.Append("<u>");
            if (desired.Color is string c) _sb.Append("<span style=\"color:").Append(c).Append("\">");
            _open = desired;
        }
    }
}

/*
 * Turns a message body into a small tree of paragraph, list and quote blocks that hold text, link
 * and break inlines. It also separately cleans raw HTML for an embedded browser view. Parse picks
 * the plain-text or HTML path by content type. The HTML path loads the markup with
 * HtmlAgilityPack, marks layout-heavy mail as complex, and hands the node tree to a Walker that
 * appends finished blocks to the result list as it goes. Both paths send free text through the
 * same URL detector, so bare http and https addresses become links either way, and PlainText
 * flattens the finished tree back to a string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace CalroTra.Core
{
    // Рендерим Zammad HTML в безопасный внутренний набор
    // элементов (заголовки/абзацы/списки/ссылки/жирный/курсив/переносы). Стили в HTML
    // полностью отбрасываются, JS выключен в любом случае. Сложные шаблоны
    // (таблицы вёрстки/картинки) → IsComplex.

    // ---------- модель ----------
    public abstract class ContentInline { }
    /// <summary>
    /// Bold and Italic are carried down from enclosing tags to each text run; links and breaks
    /// carry no formatting of their own.
    /// </summary>
    public sealed class TextInline : ContentInline { public string Text; public bool Bold, Italic; }
    public sealed class LinkInline : ContentInline { public string Text, Url; }
    public sealed class BreakInline : ContentInline { }

    public abstract class ContentBlock { }
    public sealed class ParagraphBlock : ContentBlock { public List<ContentInline> Inlines = new List<ContentInline>(); }
    /// <summary>
    /// Each item is one flat inline list; when an item holds several paragraphs, the walker joins
    /// them with breaks.
    /// </summary>
    public sealed class ListBlock : ContentBlock { public bool Ordered; public List<List<ContentInline>> Items = new List<List<ContentInline>>(); }
    /// <summary>
    /// Quotes hold whole blocks, so a blockquote inside a blockquote stays a quote inside a quote.
    /// </summary>
    public sealed class QuoteBlock : ContentBlock { public List<ContentBlock> Blocks = new List<ContentBlock>(); }

    public sealed class ParsedContent
    {
        public List<ContentBlock> Blocks = new List<ContentBlock>();
        /// <summary>
        /// Set when the HTML has any image or any table with more than two cells; the blocks are
        /// filled in regardless.
        /// </summary>
        public bool IsComplex;

        /// <summary>Плоский текст для копирования и заготовки ветви.</summary>
        public string PlainText()
        {
            // Blocks end with a newline, list items get a bullet prefix whether ordered or not,
            // and quotes recurse with no marker; the final Trim drops the trailing newline.
            var sb = new StringBuilder();
            Action<IEnumerable<ContentInline>> inl = null;
            inl = xs =>
            {
                foreach (var c in xs)
                    if (c is TextInline t) sb.Append(t.Text);
                    else if (c is LinkInline l) sb.Append(l.Text);
                    else if (c is BreakInline) sb.Append('\n');
            };
            // Declared null first so the lambda below can call itself through the variable when it
            // meets a QuoteBlock.
            Action<IEnumerable<ContentBlock>> blk = null;
            blk = bs =>
            {
                foreach (var c in bs)
                {
                    if (c is ParagraphBlock p) { inl(p.Inlines); sb.Append('\n'); }
                    else if (c is ListBlock lb) { foreach (var it in lb.Items) { sb.Append("• "); inl(it); sb.Append('\n'); } }
                    else if (c is QuoteBlock q) blk(q.Blocks);
                }
            };
            blk(Blocks);
            return sb.ToString().Trim();
        }
    }

    // ---------- парсинг ----------
    public static class HtmlContent
    {
        public static ParsedContent Parse(string body, string contentType)
        {
            // Only a content type starting with text/html, in any letter case, goes to the HTML
            // parser; null or anything else is treated as plain text, and a null body becomes
            // empty.
            return contentType != null && contentType.StartsWith("text/html", StringComparison.OrdinalIgnoreCase)
                ? ParseHtml(body ?? "")
                : ParsePlain(body ?? "");
        }

        public static bool IsSafeUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            // Only absolute URIs with the http, https or mailto scheme pass, checked after
            // trimming; relative links, javascript: and every other scheme return false.
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)) return false;
            return u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeMailto;
        }

        public static ParsedContent ParsePlain(string text)
        {
            var doc = new ParsedContent();
            // Line endings are turned into \n first, and then a blank line (which may contain
            // spaces) splits paragraphs; e.g. "a\r\nb\r\n\r\nc" gives the paragraphs "a\nb" and
            // "c".
            foreach (var para in Regex.Split(text.Replace("\r\n", "\n").Replace('\r', '\n'), "\\n\\s*\\n"))
            {
                var t = para.Trim('\n');
                // Paragraphs made only of whitespace are skipped, so runs of blank lines produce
                // no empty blocks.
                if (t.Trim().Length == 0) continue;
                var pb = new ParagraphBlock();
                var lines = t.Split('\n');
                for (var i = 0; i < lines.Length; i++)
                {
                    // Each single newline inside a paragraph becomes a BreakInline between two
                    // lines; there is never one before the first line.
                    if (i > 0) pb.Inlines.Add(new BreakInline());
                    AddLinkified(pb.Inlines, lines[i], false, false);
                }
                doc.Blocks.Add(pb);
            }
            return doc;
        }

        static readonly Regex UrlRx = new Regex("(https?://[^\\s<>\"']+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        static void AddLinkified(List<ContentInline> target, string text, bool bold, bool italic)
        {
            var pos = 0;
            foreach (Match m in UrlRx.Matches(text))
            {
                if (m.Index > pos) target.Add(new TextInline { Text = text.Substring(pos, m.Index - pos), Bold = bold, Italic = italic });
                var url = m.Value.TrimEnd('.', ',', ')', ';', ':');
                target.Add(new LinkInline { Text = url, Url = url });
                pos = m.Index + url.Length;
            }
            // Text after the last link, or the whole string when it has no links, keeps the
            // caller's formatting.
            if (pos < text.Length) target.Add(new TextInline { Text = text.Substring(pos), Bold = bold, Italic = italic });
        }

        /// <summary>
        /// Elements whose whole subtree is dropped by the walker; the browser sanitizer drops them
        /// too, except style.
        /// </summary>
        static readonly HashSet<string> Skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "script","style","head","title","meta","link","iframe","object","embed","form","input","button",
          "select","textarea","svg","noscript","template" };
        /// <summary>
        /// Tags that close the current paragraph before and after their content; headings are
        /// caught by a separate check in Walk.
        /// </summary>
        static readonly HashSet<string> BlockTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "p","div","h1","h2","h3","h4","h5","h6","tr","table","tbody","section","article","header","footer","pre","center","hr" };

        public static ParsedContent ParseHtml(string html)
        {
            // OptionFixNestedTags makes HtmlAgilityPack repair badly nested tags before the walk.
            var hd = new HtmlDocument { OptionFixNestedTags = true };
            hd.LoadHtml(html);
            // Complexity is judged on the whole node tree, including parts the walker later skips.
            var doc = new ParsedContent { IsComplex = hd.DocumentNode.Descendants().Any(n =>
                (n.Name == "table" && n.Descendants("td").Count() > 2) || n.Name == "img") };

            var w = new Walker(doc.Blocks);
            w.Walk(hd.DocumentNode, false, false);
            // The last open paragraph is only emitted by this final Flush.
            w.Flush();
            // убираем пустые абзацы
            doc.Blocks.RemoveAll(b => b is ParagraphBlock p && p.Inlines.All(i => i is BreakInline || (i is TextInline t && string.IsNullOrWhiteSpace(t.Text))));
            return doc;
        }

        /// <summary>
        /// Visits child nodes in order, collecting inlines into one paragraph that is created on
        /// demand, and pushes finished blocks to the list given by the caller; lists and quotes use
        /// a nested Walker so their content never joins the outer paragraph.
        /// </summary>
        sealed class Walker
        {
            readonly List<ContentBlock> _out;
            ParagraphBlock _cur;
            public Walker(List<ContentBlock> output) { _out = output; }
            /// <summary>
            /// Because the paragraph is created only on first use, a Flush with nothing written
            /// adds no block.
            /// </summary>
            ParagraphBlock Cur => _cur ?? (_cur = new ParagraphBlock());

            public void Flush()
            {
                if (_cur == null) return;
                while (_cur.Inlines.Count > 0 && _cur.Inlines[_cur.Inlines.Count - 1] is BreakInline) _cur.Inlines.RemoveAt(_cur.Inlines.Count - 1);
                if (_cur.Inlines.Count > 0) _out.Add(_cur);
                _cur = null;
            }

            /// <summary>
            /// Any run of whitespace, including newlines from source formatting, becomes one space,
            /// as a browser would render it.
            /// </summary>
            static string Collapse(string s) => Regex.Replace(s ?? "", "\\s+", " ");

            public void Walk(HtmlNode node, bool bold, bool italic)
            {
                foreach (var c in node.ChildNodes)
                {
                    if (c.NodeType == HtmlNodeType.Comment) continue;
                    if (c.NodeType == HtmlNodeType.Text)
                    {
                        // Entities are decoded before whitespace is collapsed.
                        var raw = Collapse(WebUtility.HtmlDecode(c.InnerText));
                        if (raw.Length == 0) continue;
                        // схлопываем ведущий пробел если уже разрыв/начало
                        if (_cur == null || _cur.Inlines.Count == 0 || _cur.Inlines.Last() is BreakInline) raw = raw.TrimStart();
                        if (raw.Length > 0) AddLinkified(Cur.Inlines, raw, bold, italic);
                        continue;
                    }
                    // Lowercased so the switch below matches tags written in any case.
                    var tag = c.Name.ToLowerInvariant();
                    if (Skip.Contains(tag)) continue;
                    switch (tag)
                    {
                        case "br": Cur.Inlines.Add(new BreakInline()); break;
                        // Formatting travels down as flags, so nested b and i combine and end by
                        // themselves when the recursion returns.
                        case "strong": case "b": Walk(c, true, italic); break;
                        case "em": case "i": Walk(c, bold, true); break;
                        case "a":
                            {
                                var url = WebUtility.HtmlDecode(c.GetAttributeValue("href", ""));
                                var text = Collapse(WebUtility.HtmlDecode(c.InnerText)).Trim();
                                // Only a safe href becomes a link, with the trimmed URL, and its
                                // text falls back to the URL when empty; an anchor with an unsafe
                                // or missing href keeps just its text, and markup inside any
                                // anchor is flattened to text rather than walked.
                                if (IsSafeUrl(url)) Cur.Inlines.Add(new LinkInline { Text = text.Length > 0 ? text : url, Url = url.Trim() });
                                else if (text.Length > 0) Cur.Inlines.Add(new TextInline { Text = text, Bold = bold, Italic = italic });
                                break;
                            }
                        case "img":
                            {
                                var alt = WebUtility.HtmlDecode(c.GetAttributeValue("alt", ""));
                                // An image becomes an italic placeholder that includes the alt
                                // text when present; the image source is not kept.
                                Cur.Inlines.Add(new TextInline { Text = alt.Length > 0 ? "[изображение: " + alt + "]" : "[изображение]", Italic = true });
                                break;
                            }
                        case "ul": case "ol":
                            {
                                // Flushing first keeps any text before the list as its own block.
                                Flush();
                                var lb = new ListBlock { Ordered = tag == "ol" };
                                // Only direct li children count; other nodes directly under ul or
                                // ol are ignored.
                                foreach (var li in c.ChildNodes.Where(n => n.Name.Equals("li", StringComparison.OrdinalIgnoreCase)))
                                {
                                    var tmp = new List<ContentBlock>();
                                    var w = new Walker(tmp); w.Walk(li, bold, italic); w.Flush();
                                    var inl = new List<ContentInline>();
                                    // Each li is walked into its own block list, and its paragraph
                                    // blocks are joined with breaks into one item; e.g.
                                    // <li><p>a</p><p>b</p></li> gives a, break, b. Only
                                    // ParagraphBlocks are taken into the item.
                                    foreach (var b in tmp.OfType<ParagraphBlock>()) { if (inl.Count > 0) inl.Add(new BreakInline()); inl.AddRange(b.Inlines); }
                                    if (inl.Count > 0) lb.Items.Add(inl);
                                }
                                // A list with no non-empty items produces no block.
                                if (lb.Items.Count > 0) _out.Add(lb);
                                break;
                            }
                        case "blockquote":
                            {
                                Flush();
                                var q = new QuoteBlock();
                                // Quote content gets its own walker so the paragraphs found inside
                                // stay inside the QuoteBlock.
                                var w = new Walker(q.Blocks); w.Walk(c, bold, italic); w.Flush();
                                if (q.Blocks.Count > 0) _out.Add(q);
                                break;
                            }
                        case "td": case "th":
                            // Cell text stays in the current paragraph followed by two spaces, so
                            // a row reads as one line, and th text is bold; tr is a block tag, so
                            // each row ends its paragraph.
                            Walk(c, bold || tag == "th", italic);
                            Cur.Inlines.Add(new TextInline { Text = "  " });
                            break;
                        default:
                            // Block tags and any two-letter tag starting with h are flushed on
                            // both sides, but bold is set only when the second letter is a digit,
                            // so h1 to h6 are bold and hr is not; any other tag, such as span or
                            // body, is walked through without a trace.
                            if (BlockTags.Contains(tag) || (tag.StartsWith("h") && tag.Length == 2))
                            {
                                Flush();
                                Walk(c, bold || (tag.Length == 2 && tag[0] == 'h' && char.IsDigit(tag[1])), italic);
                                Flush();
                            }
                            else Walk(c, bold, italic);
                            break;
                    }
                }
            }
        }

        /// <summary>Режим «письмо как есть»: стрипает script, on*-атрибуты,
        /// javascript:-ссылки, всё запрещённое; стили, разметку и таблицы вёрстки СОХРАНЯЕТ
        /// (сообщения в Zammad часто построены таблицами — без них они слипаются).
        /// В документ внедряется CSP с script-src 'none'; JS не выполняется никогда.</summary>
        public static string SanitizeForBrowser(string html)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(html ?? "");
            // Taking the descendants with ToList first lets nodes be removed during the loop.
            foreach (var n in doc.DocumentNode.Descendants().ToList())
            {
                if (n.NodeType != HtmlNodeType.Element) continue;
                // Skipped elements are removed together with their subtree; only style elements
                // are kept, so layout CSS survives.
                if (Skip.Contains(n.Name) && n.Name != "style") { n.Remove(); continue; }
                foreach (var a in n.Attributes.ToList())
                {
                    var an = a.Name.ToLowerInvariant();
                    // Every attribute whose name starts with on, such as onclick or onload, is
                    // removed.
                    if (an.StartsWith("on")) { a.Remove(); continue; }
                    if (an == "href" || an == "src")
                    {
                        var v = a.Value;
                        // картинки в письмах часто встроены как data:image/... (base64) —
                        // это безопасно под CSP без скриптов; javascript:/http в img — вырезаем
                        if (!IsSafeUrl(v) && !v.StartsWith("cid:") && !v.StartsWith("data:image/")) a.Remove();
                    }
                }
            }
            // The prepended policy meta tag tells the browser to run no script in the rendered
            // page.
            return "<!doctype html><meta charset=\"utf-8\"><meta http-equiv=\"Content-Security-Policy\" "
                 + "content=\"script-src 'none'\">" + doc.DocumentNode.OuterHtml;
        }
    }
}

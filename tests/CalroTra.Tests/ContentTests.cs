/*
 * Tests for the Core text helpers: HtmlContent turning plain text or HTML into paragraph, list and
 * quote blocks with bold, break and link inlines, plus its link check and browser sanitizing, and
 * TextUtil building titles, stripping computer-info tails, previews, sizes and MIME types. Each
 * test asserts both the parsed structure and the PlainText rendering.
 */
using System.Globalization;
using System.Linq;
using CalroTra.Core;
using Xunit;

namespace CalroTra.Tests;

public class HtmlContentTests
{
    [Fact]
    public void Plain_text_splits_paragraphs_breaks_lines_and_links_urls_without_trailing_punctuation()
    {
        // The blank and whitespace-only lines make one paragraph gap, so two blocks result; the
        // single CRLF becomes a BreakInline after "Hello,", and the URL's final period stays out
        // of the link as trailing text.
        var doc = HtmlContent.Parse("Hello,\r\nsee https://kb.example/a.\r\n\r\n  \r\nBye", "text/plain");

        Assert.Equal(2, doc.Blocks.Count);
        var first = (ParagraphBlock)doc.Blocks[0];
        Assert.IsType<BreakInline>(first.Inlines[1]);
        var link = first.Inlines.OfType<LinkInline>().Single();
        Assert.Equal("https://kb.example/a", link.Url);
        Assert.Equal(".", ((TextInline)first.Inlines.Last()).Text);
        Assert.Equal("Hello,\nsee https://kb.example/a.\nBye", doc.PlainText());
        Assert.False(doc.IsComplex);
    }

    [Fact]
    public void Html_keeps_bold_headings_lists_and_safe_links_only()
    {
        // The type matches despite upper case and a charset; the javascript link survives only as
        // its text, the &amp; in the safe link is decoded, the script is dropped, and a
        // two-paragraph list item prints as two lines.
        var doc = HtmlContent.Parse(
            "<h2>Title</h2><p>Use <b>this</b> <a href=\"javascript:alert(1)\">trick</a> or <a href=\"https://kb.example/?a=1&amp;b=2\">docs</a></p>" +
            "<ul><li>one</li><li><p>two</p><p>lines</p></li></ul><script>alert(2)</script>", "text/HTML; charset=utf-8");

        Assert.True(((TextInline)((ParagraphBlock)doc.Blocks[0]).Inlines[0]).Bold);
        var para = (ParagraphBlock)doc.Blocks[1];
        Assert.Contains(para.Inlines, i => i is TextInline { Text: "this", Bold: true });
        Assert.Contains(para.Inlines, i => i is TextInline { Text: "trick" });
        Assert.Equal("https://kb.example/?a=1&b=2", para.Inlines.OfType<LinkInline>().Single().Url);
        Assert.Equal(2, ((ListBlock)doc.Blocks[2]).Items.Count);
        Assert.Equal("Title\nUse this trick or docs\n• one\n• two\nlines", doc.PlainText());
        Assert.False(doc.IsComplex);
    }

    [Theory]
    [InlineData("<p>Look <img src=\"cid:1\" alt=\"Q1 &amp; Q2\"></p>", "Look [изображение: Q1 & Q2]")]
    [InlineData("<table><tr><td>a</td><td>b</td><td>c</td></tr></table>", "a  b  c")]
    public void Images_and_layout_tables_mark_the_content_complex(string html, string plain)
    {
        // An image becomes a bracketed placeholder with its decoded alt text, and table cells are
        // joined by two spaces; either sets IsComplex.
        var doc = HtmlContent.Parse(html, "text/html");

        Assert.True(doc.IsComplex);
        Assert.Equal(plain, doc.PlainText());
    }

    [Fact]
    public void Quotes_keep_their_blocks_apart_from_the_text_around_them()
    {
        // Text before the quote forms its own block, and the nested blockquote sits in the outer
        // QuoteBlock after the "old" paragraph.
        var doc = HtmlContent.Parse("Thanks<blockquote><p>old</p><blockquote>older</blockquote></blockquote>", "text/html");

        Assert.Equal(2, doc.Blocks.Count);
        var quote = (QuoteBlock)doc.Blocks[1];
        Assert.IsType<QuoteBlock>(quote.Blocks[1]);
    }

    /// <summary>
    /// Only absolute http, https and mailto links pass, surrounding spaces are tolerated, and null
    /// gives false.
    /// </summary>
    [Theory]
    [InlineData("https://kb.example/x", true)]
    [InlineData(" http://kb.example ", true)]
    [InlineData("mailto:help@corp.example", true)]
    [InlineData("javascript:alert(1)", false)]
    [InlineData("file:///C:/secret.txt", false)]
    [InlineData("/relative/path", false)]
    [InlineData(null, false)]
    public void IsSafeUrl_allows_web_and_mail_links_only(string? url, bool safe) =>
        Assert.Equal(safe, HtmlContent.IsSafeUrl(url!));

    [Fact]
    public void SanitizeForBrowser_strips_scripts_handlers_and_unsafe_links_and_forbids_scripts()
    {
        // The output must be a full document whose meta tag forbids scripts, with scripts,
        // handlers and javascript links gone while style blocks and data image sources stay.
        string html = HtmlContent.SanitizeForBrowser(
            "<style>p{color:red}</style><p onclick=\"steal()\" class=\"x\">hi<script>alert(1)</script>" +
            "<a href=\"javascript:evil()\">l</a><img src=\"data:image/png;base64,AA\" onerror=\"e()\"></p>");

        Assert.StartsWith("<!doctype html>", html);
        Assert.Contains("content=\"script-src 'none'\"", html);
        Assert.DoesNotContain("<script", html);
        Assert.DoesNotContain("onclick", html);
        Assert.DoesNotContain("onerror", html);
        Assert.DoesNotContain("javascript:", html);
        Assert.Contains("<style>p{color:red}</style>", html);
        Assert.Contains("src=\"data:image/png;base64,AA\"", html);
    }
}

public class TextUtilTests
{
    [Theory]
    [InlineData("", "Обращение без темы")]
    [InlineData("\r\n   \r\n  Printer is broken  \r\nsecond line", "Printer is broken")]
    // A space after index 40 ends the cut there; trailing punctuation goes before the ellipsis.
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa, bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa…")]
    // A space at index 40 or earlier is ignored and the word is cut at 80 characters.
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaa bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaa bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb…")]
    public void TitleFromBody_takes_the_first_useful_line_and_cuts_long_ones(string body, string title) =>
        Assert.Equal(title, TextUtil.TitleFromBody(body));

    /// <summary>
    /// A final em-dash tail is removed with the blank lines before it; in HTML the cut falls at the
    /// dash, leaving the open tag, and a dash line followed by text is kept.
    /// </summary>
    [Theory]
    [InlineData("Help me\n\n—\nПК: PC01 · пользователь: CORP\\anna", "Help me")]
    [InlineData("<p>Help me</p><p>—<br>ПК: PC01</p>", "<p>Help me</p><p>")]
    [InlineData("— ПК: PC01\nand more text", "— ПК: PC01\nand more text")]
    public void StripSysInfo_removes_only_a_final_computer_info_tail(string body, string stripped) =>
        Assert.Equal(stripped, TextUtil.StripSysInfo(body));

    [Fact]
    public void Preview_folds_whitespace_and_cuts_to_the_exact_length()
    {
        Assert.Equal("a b c", TextUtil.Preview("  a \r\n\tb  c "));
        // With a limit of 90, a 100-character input gives 89 characters plus the ellipsis.
        string cut = TextUtil.Preview(new string('x', 100), 90);
        Assert.Equal(90, cut.Length);
        Assert.EndsWith("x…", cut);
    }

    [Theory]
    [InlineData(1023, "1023 Б")]
    [InlineData(1536, "2 КБ")]
    [InlineData(5 * 1024 * 1024, "5.0 МБ")]
    public void HumanSize_uses_binary_units(long bytes, string text)
    {
        // The invariant culture fixes "." as decimal point, and finally restores the previous
        // culture; 1536 bytes prints as 2 KB without decimals, while megabytes keep one.
        var saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try { Assert.Equal(text, TextUtil.HumanSize(bytes)); }
        finally { CultureInfo.CurrentCulture = saved; }
    }

    /// <summary>
    /// Extensions match regardless of case, and an unknown extension or a null name falls back to
    /// application/octet-stream.
    /// </summary>
    [Theory]
    [InlineData("Shot.PNG", "image/png")]
    [InlineData("report.docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document")]
    [InlineData("calrotra.log", "text/plain")]
    [InlineData("archive.7z", "application/octet-stream")]
    [InlineData(null, "application/octet-stream")]
    public void MimeFromFileName_maps_known_extensions(string? name, string mime) =>
        Assert.Equal(mime, TextUtil.MimeFromFileName(name!));
}

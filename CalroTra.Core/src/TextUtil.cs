/*
 * Static helpers that turn raw ticket text into display strings: a one-line title from a body, the
 * body without its trailing PC-info line, a whitespace-collapsed chat preview, a byte count with
 * units, and a MIME type guessed from a file extension. The string helpers treat null as empty and
 * keep no state.
 */
using System;
using System.IO;
using System.Linq;

namespace CalroTra.Core
{
    public static class TextUtil
    {
        /// <summary>
        /// Anchored by $, so only a final tail is removed: an em dash, an optional &lt;br&gt; or
        /// line break, "ПК: " with text up to a newline or '&lt;', and an optional closing
        /// &lt;/p&gt; or &lt;/div&gt;.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex SysInfoTail =
            new System.Text.RegularExpressions.Regex(@"\s*—\s*(<br\s*/?>|\r?\n)?\s*ПК: [^\n<]*(</p>|</div>)?\s*$");

        public const int MaxTitle = 80;

        /// <summary>Короткая тема из описания: первая полезная строка, без хвоста-сборщика.</summary>
        public static string TitleFromBody(string body)
        {
            // CR is removed before splitting so CRLF and LF bodies give the same lines.
            string firstLine = (body ?? "").Replace("\r", "").Split('\n')
                .Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
            if (firstLine.Length == 0) return "Обращение без темы";
            if (firstLine.Length <= MaxTitle) return firstLine;
            // Example: a 100-char line is cut to 80 chars; if the last space in those 80 is at
            // index 62 the cut ends there, while a space at index 40 or earlier is ignored and the
            // word is cut at 80; trailing punctuation then goes and an ellipsis is added.
            string cut = firstLine.Substring(0, MaxTitle);
            int sp = cut.LastIndexOf(' ');
            if (sp > 40) cut = cut.Substring(0, sp);
            return cut.TrimEnd(',', '.', ';', ':', ' ') + "…";
        }

        public static string StripSysInfo(string body)
        {
            return SysInfoTail.Replace(body ?? "", "");
        }

        /// <summary>Короткое превью сообщения для чата.</summary>
        public static string Preview(string text, int max = 90)
        {
            string t = string.Join(" ", (text ?? "").Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries));
            // Whitespace runs become one space; over max, e.g. 100 chars with max 90, 89 chars
            // plus the ellipsis are kept, so the result is exactly max long.
            return t.Length > max ? t.Substring(0, max - 1) + "…" : t;
        }

        public static string HumanSize(long bytes)
        {
            if (bytes < 1024) return bytes + " Б";
            // Binary steps formatted in the current culture: 1536 gives "2 КБ", and 5242880 gives
            // "5.0 МБ" or "5,0 МБ".
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0") + " КБ";
            return (bytes / 1024.0 / 1024.0).ToString("0.0") + " МБ";
        }

        public static string MimeFromFileName(string name)
        {
            // The extension is lowercased, so "A.PNG" maps like "a.png"; no extension or an
            // unknown one yields application/octet-stream.
            switch (Path.GetExtension(name ?? "").ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".pdf": return "application/pdf";
                case ".txt":
                case ".log": return "text/plain";
                case ".zip": return "application/zip";
                case ".xml": return "application/xml";
                case ".doc": return "application/msword";
                case ".docx": return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                case ".xls": return "application/vnd.ms-excel";
                case ".xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                default: return "application/octet-stream";
            }
        }
    }
}

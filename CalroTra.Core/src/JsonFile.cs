/*
 * Stores small pieces of app state as indented UTF-8 JSON files. These are per-ticket read marks,
 * poll snapshots and drafts, plus a queue of unsent messages whose attachments are copied into a
 * folder per item. Loading never throws and falls back to a new object, while saving writes a temp
 * file and then puts it in place of the target. ReadState remembers its path after Load, so Save
 * needs no argument. Outbox loads its list in the constructor and rewrites the whole file on every
 * Add and Remove.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace CalroTra.Core
{
    static class JsonFile
    {
        public static T Load<T>(string path) where T : new()
        {
            try
            {
                // A missing, unreadable or malformed file, or one holding literal null, always
                // yields a new T, so callers always get a usable object.
                if (!File.Exists(path)) return new T();
                var value = JsonConvert.DeserializeObject<T>(File.ReadAllText(path, Encoding.UTF8));
                return value != null ? value : new T();
            }
            catch { return new T(); }
        }

        public static void Save<T>(string path, T value)
        {
            // The parent folder is created when needed, which means the path must include a
            // directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var tmp = path + ".tmp";
            // Writing to a .tmp file first means a failed write leaves the previous file
            // untouched.
            File.WriteAllText(tmp, JsonConvert.SerializeObject(value, Formatting.Indented), Encoding.UTF8);
            // The delete is needed because File.Move throws when the target already exists.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }
    }

    /// <summary>Прочитанность и черновики.</summary>
    public sealed class ReadState
    {
        /// <summary>unread = статья.Id > LastSeenArticle[тикет]</summary>
        public Dictionary<long, long> LastSeenArticle { get; set; } = new Dictionary<long, long>();
        /// <summary>Снимок updated_at из последнего загрузки — для дельты опроса без N запросов.</summary>
        public Dictionary<long, DateTime> KnownUpdatedAt { get; set; } = new Dictionary<long, DateTime>();
        /// <summary>
        /// Ticket id mapped to the unsent reply text for that ticket.
        /// </summary>
        public Dictionary<long, string> Drafts { get; set; } = new Dictionary<long, string>();

        /// <summary>
        /// Path is not written to the file; Load sets it, while an instance made with new has none,
        /// and its Save does nothing.
        /// </summary>
        [JsonIgnore]
        public string Path { get; private set; }

        public static ReadState Load(string path)
        {
            var s = JsonFile.Load<ReadState>(path);
            s.Path = path;
            return s;
        }

        public void Save()
        {
            if (Path != null) JsonFile.Save(Path, this);
        }

        public int UnreadCount(long ticketId, IEnumerable<ZArticle> visible)
        {
            LastSeenArticle.TryGetValue(ticketId, out var seen);
            // Counts visible articles newer than the stored id, ignoring customer and system ones;
            // a ticket never opened has a stored id of 0, so every agent reply counts. Example:
            // stored 40 and articles 38, 41 (agent) and 42 (customer) give 1.
            return visible.Count(a => a.Id > seen && !a.FromCustomer && !a.FromSystem);
        }

        /// <summary>Открыли тикет — помечаем всё видимое прочитанным.</summary>
        public void MarkSeen(long ticketId, IEnumerable<ZArticle> visible)
        {
            // The mark only ever rises: with no articles max is 0, and an older list never lowers
            // a stored value. Changes stay in memory until Save.
            var max = visible.Select(a => a.Id).DefaultIfEmpty(0).Max();
            LastSeenArticle.TryGetValue(ticketId, out var cur);
            if (max > cur) LastSeenArticle[ticketId] = max;
        }
    }

    /// <summary>Очередь отправки: исходящее сообщение переживает закрытие приложения.</summary>
    public sealed class OutboxItem
    {
        /// <summary>
        /// The id also names the item's attachment folder, and Remove matches items on it.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public long? TicketId { get; set; }          // null = новый тикет
        public string Title { get; set; }
        public string Text { get; set; }
        public List<string> FilePaths { get; set; } = new List<string>(); // копии файлов в каталоге outbox
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public int Attempts { get; set; }
        public string LastError { get; set; }
    }

    public sealed class Outbox
    {
        readonly string _dir;
        readonly string _file;
        public List<OutboxItem> Items { get; private set; }

        public Outbox(string dir)
        {
            _dir = dir;
            _file = Path.Combine(dir, "outbox.json");
            // A missing or unreadable outbox.json gives an empty queue.
            Items = JsonFile.Load<List<OutboxItem>>(_file);
        }

        public OutboxItem Add(long? ticketId, string title, string text, IEnumerable<UploadFile> files)
        {
            var item = new OutboxItem { TicketId = ticketId, Title = title, Text = text };
            // Attachments are written into outbox-files/<Id>/<index> before the item joins the list
            // and is saved, so a failed write throws before anything is queued, and two files of the
            // same name keep their names without overwriting each other.
            var fdir = Path.Combine(_dir, "outbox-files", item.Id);
            Directory.CreateDirectory(fdir);
            foreach (var f in files ?? Enumerable.Empty<UploadFile>())
            {
                var p = Path.Combine(fdir, item.FilePaths.Count.ToString(), SafeName(f.FileName));
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                File.WriteAllBytes(p, f.Data);
                item.FilePaths.Add(p);
            }
            Items.Add(item);
            Save();
            return item;
        }

        public List<UploadFile> LoadFiles(OutboxItem item)
        {
            // Files missing on disk are skipped, and the MIME type is worked out again from the
            // file name by TextUtil rather than stored.
            return item.FilePaths.Where(File.Exists).Select(p => new UploadFile
            {
                FileName = Path.GetFileName(p),
                MimeType = TextUtil.MimeFromFileName(p),
                Data = File.ReadAllBytes(p)
            }).ToList();
        }

        public void Remove(OutboxItem item)
        {
            Items.RemoveAll(i => i.Id == item.Id);
            // Errors deleting the folder are ignored, so the item still leaves the queue and the
            // file is saved.
            try { Directory.Delete(Path.Combine(_dir, "outbox-files", item.Id), true); } catch { }
            Save();
        }

        public void Save() => JsonFile.Save(_file, Items);

        public static string SafeName(string name)
        {
            // Only the last path part is kept, so a name such as "docs/report.pdf" becomes
            // "report.pdf" inside the item folder; then characters invalid in file names become
            // underscores, and an empty or blank result falls back to "file".
            var n = Path.GetFileName(name ?? "file");
            foreach (var c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            return string.IsNullOrWhiteSpace(n) ? "file" : n;
        }
    }
}

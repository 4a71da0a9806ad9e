/*
 * Json.NET models for users, tickets, articles and attachments read from the ticket service's
 * JSON, plus the file payload used for uploads. Properties marked JsonIgnore derive a display
 * name, byte size, MIME type and sender role, and they are left out when objects are serialised.
 * TicketStatus turns the server state and the last customer-visible article into one of four
 * client statuses, and gives each its displayed title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace CalroTra.Core
{
    public sealed class ZUser
    {
        [JsonProperty("id")] public long Id { get; set; }
        [JsonProperty("login")] public string Login { get; set; }
        [JsonProperty("firstname")] public string Firstname { get; set; }
        [JsonProperty("lastname")] public string Lastname { get; set; }
        [JsonProperty("email")] public string Email { get; set; }
        [JsonProperty("organization_id")] public long? OrganizationId { get; set; }
        [JsonProperty("role_ids")] public List<long> RoleIds { get; set; } = new List<long>();
        /// <summary>
        /// Uses first and last name when either is set, then email, then login, and otherwise
        /// empty; e.g. Firstname "X" with Lastname null gives "X".
        /// </summary>
        [JsonIgnore] public string DisplayName => (Firstname + " " + Lastname).Trim() is string n && n.Length > 0 ? n : (Email ?? Login ?? "");
    }

    public sealed class ZTicket
    {
        [JsonProperty("id")] public long Id { get; set; }
        [JsonProperty("number")] public string Number { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("state")] public string State { get; set; }
        [JsonProperty("state_id")] public long StateId { get; set; }
        [JsonProperty("group")] public string Group { get; set; }
        [JsonProperty("customer_id")] public long CustomerId { get; set; }
        [JsonProperty("created_at")] public DateTime CreatedAt { get; set; }
        [JsonProperty("updated_at")] public DateTime UpdatedAt { get; set; }
        [JsonProperty("article_count")] public int ArticleCount { get; set; }
    }

    public sealed class ZAttachment
    {
        [JsonProperty("id")] public long Id { get; set; }
        [JsonProperty("filename")] public string Filename { get; set; }
        /// <remarks>Zammad отдаёт размер СТРОКОЙ ("89573"), не числом.</remarks>
        [JsonProperty("size")] public string SizeRaw { get; set; }
        [JsonProperty("preferences")] public Dictionary<string, object> Preferences { get; set; }

        /// <summary>
        /// Size is 0 when the string is missing or is not a whole number.
        /// </summary>
        [JsonIgnore] public long Size => long.TryParse(SizeRaw, out var v) ? v : 0;
        [JsonIgnore]
        public string ContentType
        {
            get
            {
                if (Preferences == null) return "application/octet-stream";
                // Content-Type is tried first, then two spellings of Mime-Type; the first non-null
                // value wins, and otherwise the type falls back to application/octet-stream.
                foreach (var key in new[] { "Content-Type", "Mime-Type", "mime-type" })
                    if (Preferences.TryGetValue(key, out var v) && v != null) return v.ToString();
                return "application/octet-stream";
            }
        }
        [JsonIgnore] public bool IsImage => ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
    }

    public sealed class ZArticle
    {
        [JsonProperty("id")] public long Id { get; set; }
        [JsonProperty("ticket_id")] public long TicketId { get; set; }
        [JsonProperty("from")] public string From { get; set; }
        [JsonProperty("sender")] public string Sender { get; set; }          // Customer/Agent/System
        [JsonProperty("type")] public string Type { get; set; }               // email/web/note/phone
        [JsonProperty("internal")] public bool Internal { get; set; }
        [JsonProperty("body")] public string Body { get; set; }
        [JsonProperty("content_type")] public string ContentType { get; set; } // text/html | text/plain
        [JsonProperty("created_by_id")] public long CreatedById { get; set; }
        [JsonProperty("created_at")] public DateTime CreatedAt { get; set; }
        [JsonProperty("attachments")] public List<ZAttachment> Attachments { get; set; } = new List<ZAttachment>();

        /// <summary>
        /// Sender checks ignore case; a missing or different sender makes all three flags false.
        /// </summary>
        [JsonIgnore] public bool FromCustomer => string.Equals(Sender, "Customer", StringComparison.OrdinalIgnoreCase);
        [JsonIgnore] public bool FromAgent => string.Equals(Sender, "Agent", StringComparison.OrdinalIgnoreCase);
        [JsonIgnore] public bool FromSystem => string.Equals(Sender, "System", StringComparison.OrdinalIgnoreCase);
    }

    public sealed class UploadFile
    {
        public string FileName { get; set; }
        public string MimeType { get; set; }
        public byte[] Data { get; set; }
    }

    /// <summary>Внутренний статус → клиентский.</summary>
    public static class TicketStatus
    {
        public static bool IsClosedState(string state)
        {
            var s = (state ?? "").Trim().ToLowerInvariant();
            // "pending close" counts as closed, just as closed, merged and removed do.
            return s == "closed" || s == "merged" || s == "removed" || s == "pending close";
        }

        /// <summary>
        /// Order matters: a closed state wins even when an agent wrote last, then an agent reply
        /// means the customer is awaited, then the state new gives Accepted, and anything else
        /// gives InProgress. Example: state open with the last visible article from a customer
        /// gives InProgress.
        /// </summary>
        public static ClientStatus Map(string state, ZArticle lastVisible)
        {
            if (IsClosedState(state)) return ClientStatus.Resolved;
            if (lastVisible != null && lastVisible.FromAgent) return ClientStatus.WaitingForYou;
            if ((state ?? "").Trim().ToLowerInvariant() == "new") return ClientStatus.Accepted;
            return ClientStatus.InProgress;
        }

        public static ZArticle LastVisible(IEnumerable<ZArticle> articles)
        {
            if (articles == null) return null;
            // Internal notes and system articles are left out, and the highest id is taken as the
            // last article, not the latest creation time.
            return articles.Where(a => !a.Internal && !a.FromSystem).OrderBy(a => a.Id).LastOrDefault();
        }

        public static string Title(ClientStatus s)
        {
            switch (s)
            {
                case ClientStatus.Accepted: return "Принята";
                case ClientStatus.InProgress: return "В работе";
                case ClientStatus.WaitingForYou: return "Ждём вашего ответа";
                // Resolved and any value not listed above all get the resolved title.
                default: return "Решена";
            }
        }
    }
}

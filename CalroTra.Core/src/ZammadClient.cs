/*
 * Talks to the helpdesk server's REST API over one HttpClient. Each public call builds a request
 * with Request, which resolves the path under api/v1 and copies the current Authorization value.
 * It then passes the request to Execute, which turns network failures and non-success statuses
 * into ZammadException or its 401 subclass ZammadAuthException, and SendAsync deserializes the
 * JSON reply into the model type. Credentials set by UseBasic or UseToken apply to requests built
 * after that call. ArticleJson builds the article payload shared by ticket creation and replies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalroTra.Core
{
    /// <summary>
    /// Status stays null when no HTTP response was received, as with the timeouts and connection
    /// failures raised from Execute.
    /// </summary>
    public class ZammadException : Exception
    {
        public HttpStatusCode? Status { get; }
        public ZammadException(string message, HttpStatusCode? status = null, Exception inner = null)
            : base(message, inner) { Status = status; }

        /// <summary>Ошибка временная: сеть упала или сервер не ответил — стоит повторить на следующем опросе.</summary>
        public bool IsTransient
        {
            // Example: no status, 408, 429 or 503 count as transient; 400, 403 or 404 do not.
            get { return !Status.HasValue || Status.Value == HttpStatusCode.RequestTimeout
                || Status.Value == (HttpStatusCode)429 || (int)Status.Value >= 500; }
        }
    }

    /// <summary>
    /// Thrown by Execute only for 401, so it always has a status and IsTransient is false.
    /// </summary>
    public sealed class ZammadAuthException : ZammadException
    {
        public ZammadAuthException(string message, HttpStatusCode status) : base(message, status) { }
    }

    /// <summary>HTTP-клиент Zammad API.</summary>
    public sealed class ZammadClient : IDisposable
    {
        public const string UserAgentProduct = "CalroTra";

        private readonly HttpClient _http;
        private readonly Uri _api;
        /// <summary>
        /// Holds the complete Authorization header value; it is null until UseBasic or UseToken is
        /// called, and requests go out without the header while it is null.
        /// </summary>
        private string _auth; // "Basic ..." или "Token token=..."

        /// <param name="handler">для тестов (MockHttpMessageHandler); в проде null.</param>
        public ZammadClient(Uri server, HttpMessageHandler handler = null, string appVersion = "1.0.0", string osInfo = null)
        {
            if (server == null) throw new ArgumentNullException("server");
            string baseUrl = server.ToString().TrimEnd('/') + "/api/v1/";
            _api = new Uri(baseUrl);
            // true makes the HttpClient dispose a supplied handler along with itself in Dispose.
            _http = handler == null ? new HttpClient() : new HttpClient(handler, true);
            _http.Timeout = TimeSpan.FromSeconds(60);
            _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(UserAgentProduct, appVersion));
            if (!string.IsNullOrEmpty(osInfo))
                _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("(" + osInfo + ")"));
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }

        public void UseBasic(string login, string password)
        {
            // Basic scheme: base64 of the UTF-8 bytes of "login:password".
            _auth = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password));
        }

        public void UseToken(string token)
        {
            _auth = "Token token=" + token;
        }

        public bool HasCredentials { get { return _auth != null; } }

        public Task<ZUser> GetMeAsync(CancellationToken ct = default(CancellationToken))
        {
            return SendAsync<ZUser>(HttpMethod.Get, "users/me", null, ct);
        }

        /// <summary>Токен устройства для текущих учётных данных; null — сервер не выдаёт токены.</summary>
        public async Task<string> TryCreateAccessTokenAsync(string name, CancellationToken ct = default(CancellationToken))
        {
            try
            {
                JObject res = await SendAsync<JObject>(HttpMethod.Post, "user_access_token",
                    new JObject { ["name"] = name, ["permission"] = new JArray("ticket.customer") }, ct).ConfigureAwait(false);
                string token = (string)res?["token"];
                return string.IsNullOrEmpty(token) ? null : token;
            }
            // A refusal (401, 403, 404, 422 …) means no token; transient failures propagate.
            catch (ZammadException ex) when (!ex.IsTransient) { return null; }
        }

        /// <summary>Все тикеты (страницами, лимит per_page ≤ 100 на странице).</summary>
        public async Task<List<ZTicket>> GetTicketsAsync(CancellationToken ct = default(CancellationToken))
        {
            var all = new List<ZTicket>();
            // At most 10 pages of 100, i.e. 1000 tickets; a null, empty or short page ends the
            // loop early, e.g. 250 tickets take pages of 100, 100 and 50.
            for (int page = 1; page <= 10; page++) // до 1000 тикетов
            {
                List<ZTicket> chunk = await SendAsync<List<ZTicket>>(HttpMethod.Get,
                    "tickets?expand=true&per_page=100&page=" + page, null, ct).ConfigureAwait(false);
                if (chunk == null || chunk.Count == 0) break;
                all.AddRange(chunk);
                if (chunk.Count < 100) break;
            }
            // страховка от дублей при пересечении страниц
            return all.GroupBy(t => t.Id).Select(g => g.First()).OrderByDescending(t => t.UpdatedAt).ToList();
        }

        public Task<ZTicket> GetTicketAsync(long id, CancellationToken ct = default(CancellationToken))
        {
            return SendAsync<ZTicket>(HttpMethod.Get, "tickets/" + id + "?expand=true", null, ct);
        }

        /// <summary>Статьи тикета; внутренние заметки скрываем (клиенту они не адресованы).</summary>
        public async Task<List<ZArticle>> GetArticlesAsync(long ticketId, CancellationToken ct = default(CancellationToken))
        {
            List<ZArticle> all = await SendAsync<List<ZArticle>>(HttpMethod.Get,
                "ticket_articles/by_ticket/" + ticketId + "?expand=true", null, ct).ConfigureAwait(false) ?? new List<ZArticle>();
            // Internal notes are filtered here on the client; a null body becomes an empty list,
            // and results are sorted by ascending Id.
            return all.Where(a => !a.Internal).OrderBy(a => a.Id).ToList();
        }

        public Task<ZTicket> CreateTicketAsync(string title, string text, IList<UploadFile> files,
            long groupId, string tags, CancellationToken ct = default(CancellationToken))
        {
            // The first article goes inside the ticket body without ticket_id, and tags are sent
            // only when non-empty.
            var body = new JObject
            {
                ["title"] = title,
                ["group_id"] = groupId,
                ["article"] = ArticleJson(null, text, files)
            };
            if (!string.IsNullOrEmpty(tags)) body["tags"] = tags;
            return SendAsync<ZTicket>(HttpMethod.Post, "tickets", body, ct);
        }

        public Task<ZArticle> ReplyAsync(long ticketId, string text, IList<UploadFile> files,
            CancellationToken ct = default(CancellationToken))
        {
            return SendAsync<ZArticle>(HttpMethod.Post, "ticket_articles", ArticleJson(ticketId, text, files), ct);
        }

        public Task<ZTicket> SetStateAsync(long ticketId, string state, CancellationToken ct = default(CancellationToken))
        {
            return SendAsync<ZTicket>(HttpMethod.Put, "tickets/" + ticketId,
                new JObject { ["state"] = state }, ct);
        }

        /// <summary>Бинарный download вложения.</summary>
        public async Task<byte[]> DownloadAttachmentAsync(long ticketId, long articleId, long attachmentId,
            CancellationToken ct = default(CancellationToken))
        {
            // Bypasses SendAsync because the body is binary; Execute still maps error statuses to
            // exceptions, and both request and response are disposed after reading.
            using (var req = Request(HttpMethod.Get,
                       "ticket_attachment/" + ticketId + "/" + articleId + "/" + attachmentId + "?disposition=attachment", null))
            using (HttpResponseMessage res = await Execute(req, ct).ConfigureAwait(false))
                return await res.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }

        internal static JObject ArticleJson(long? ticketId, string text, IList<UploadFile> files)
        {
            var a = new JObject();
            // ticket_id is set only for replies; CreateTicketAsync passes null because the ticket
            // does not exist yet.
            if (ticketId.HasValue) a["ticket_id"] = ticketId.Value;
            a["body"] = text ?? "";
            a["content_type"] = "text/plain";
            a["type"] = "web";
            a["internal"] = false;
            if (files != null && files.Count > 0)
            {
                // Files are inlined as base64 in the JSON, about 4/3 of their size; a missing MIME
                // type falls back to a guess from the file name.
                a["attachments"] = new JArray(files.Select(f => new JObject
                {
                    ["filename"] = f.FileName,
                    ["data"] = Convert.ToBase64String(f.Data),
                    ["mime-type"] = string.IsNullOrEmpty(f.MimeType) ? TextUtil.MimeFromFileName(f.FileName) : f.MimeType
                }));
            }
            return a;
        }

        private HttpRequestMessage Request(HttpMethod method, string path, JToken body)
        {
            var req = new HttpRequestMessage(method, new Uri(_api, path));
            // The header is attached per request from the current _auth, so a later UseBasic or
            // UseToken applies from the next call on.
            if (_auth != null) req.Headers.TryAddWithoutValidation("Authorization", _auth);
            if (body != null)
                req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            return req;
        }

        private async Task<HttpResponseMessage> Execute(HttpRequestMessage req, CancellationToken ct)
        {
            HttpResponseMessage res;
            // A TaskCanceledException without caller cancellation is the 60 s HttpClient timeout
            // and becomes a status-less ZammadException; caller cancellation propagates unchanged.
            try { res = await _http.SendAsync(req, ct).ConfigureAwait(false); }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
            { throw new ZammadException("Сервер поддержки не ответил вовремя.", null, ex); }
            catch (HttpRequestException ex)
            { throw new ZammadException("Нет связи с сервером поддержки.", null, ex); }

            if (res.IsSuccessStatusCode) return res;

            string body = "";
            // A failed body read leaves the text empty, so the status error is still thrown.
            try { body = await res.Content.ReadAsStringAsync().ConfigureAwait(false); } catch { }
            HttpStatusCode code = res.StatusCode;
            // Disposed here because the caller receives an exception, not the response.
            res.Dispose();
            string msg = ExtractError(body);
            // 401 becomes ZammadAuthException; other codes, e.g. 403, give the server's message or
            // "Сервер вернул ошибку 403.".
            if (code == HttpStatusCode.Unauthorized)
                throw new ZammadAuthException(string.IsNullOrEmpty(msg) ? "Неверный логин или пароль." : msg, code);
            throw new ZammadException(string.IsNullOrEmpty(msg) ? "Сервер вернул ошибку " + (int)code + "." : msg, code);
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string path, JToken body, CancellationToken ct)
        {
            using (var req = Request(method, path, body))
            using (HttpResponseMessage res = await Execute(req, ct).ConfigureAwait(false))
            {
                string json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                // An empty or whitespace body yields default(T), which is null for reference
                // types.
                if (string.IsNullOrWhiteSpace(json)) return default(T);
                return JsonConvert.DeserializeObject<T>(json);
            }
        }

        /// <summary>Zammad: {"error_human":"..."} / {"error":"..."}.</summary>
        internal static string ExtractError(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try
            {
                var obj = JObject.Parse(body);
                // error_human is preferred over error; a body that is not a JSON object, or lacks
                // both keys, gives null, so Execute uses its default message.
                return (string)obj["error_human"] ?? (string)obj["error"];
            }
            catch { return null; }
        }

        public void Dispose() { _http.Dispose(); }
    }

    /// <summary>
    /// Members have no explicit values, so they are 0 to 3 in declaration order; reordering them
    /// changes their numeric values.
    /// </summary>
    public enum ClientStatus
    {
        Accepted,
        InProgress,
        WaitingForYou,
        Resolved
    }
}

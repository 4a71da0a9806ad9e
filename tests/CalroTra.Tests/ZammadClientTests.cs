/*
 * Tests the help desk client against a MockHttp handler, with no network. The client is built on
 * the site root and sends every call under api/v1. Reply registers one expected request and
 * records the request with its body text, so a test can inspect the JSON that was sent through
 * SentJson. The cases cover the Basic auth and User-Agent headers, token creation, paging with
 * de-duplication, article filtering, the JSON shape of new tickets and replies, raw attachment
 * download, and how HTTP statuses and network failures become ZammadException or
 * ZammadAuthException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CalroTra.Core;
using Newtonsoft.Json.Linq;
using RichardSzalay.MockHttp;
using Xunit;

namespace CalroTra.Tests;

public class ZammadClientTests
{
    /// <summary>
    /// Every expected URL is this prefix plus the relative path the client adds.
    /// </summary>
    const string Api = "https://desk.example/api/v1/";
    readonly MockHttpMessageHandler _mock = new();
    readonly ZammadClient _client;
    readonly List<(HttpRequestMessage Request, string? Body)> _sent = new();

    public ZammadClientTests()
    {
        // Passing the mock as the handler routes all requests to it; the version and OS string
        // feed the User-Agent.
        _client = new ZammadClient(new Uri("https://desk.example/"), _mock, "2.1.0", "Windows NT 10.0");
        _client.UseBasic("anna", "pässword");
    }

    /// <summary>Answers one request with a JSON reply and records what was sent.</summary>
    void Reply(HttpMethod method, string path, string json, HttpStatusCode status = HttpStatusCode.OK) =>
        _mock.Expect(method, Api + path).Respond(req =>
        {
            // The body is read while the request is still live, because it may not be readable
            // after the response is returned.
            _sent.Add((req, req.Content?.ReadAsStringAsync().Result));
            return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        });

    /// <summary>
    /// Index i follows the order in which the requests reached the mock.
    /// </summary>
    JObject SentJson(int i = 0) => JObject.Parse(_sent[i].Body!);

    [Fact]
    public async Task GetMe_sends_basic_auth_and_user_agent()
    {
        Reply(HttpMethod.Get, "users/me", "{\"id\":7,\"login\":\"anna\",\"firstname\":\"Anna\",\"lastname\":\"Ivanova\"}");

        ZUser me = await _client.GetMeAsync();

        Assert.Equal(7, me.Id);
        Assert.Equal("Anna Ivanova", me.DisplayName);
        var req = _sent[0].Request;
        // The password's non-ASCII letter shows credentials are encoded as UTF-8 before base64.
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("anna:pässword")), req.Headers.Authorization!.ToString());
        Assert.Equal("CalroTra/2.1.0 (Windows NT 10.0)", req.Headers.UserAgent.ToString());
    }

    [Fact]
    public async Task TryCreateAccessToken_returns_the_granted_token()
    {
        // Token creation still uses the Basic credentials; a token comes back only if the server
        // grants one.
        Reply(HttpMethod.Post, "user_access_token", "{\"id\":3,\"token\":\"s3cr3t\"}");

        string? token = await _client.TryCreateAccessTokenAsync("CalroTra — PC01 (18.12.2026)");

        Assert.Equal("s3cr3t", token);
        Assert.StartsWith("Basic ", _sent[0].Request.Headers.Authorization!.ToString());
        Assert.Equal("CalroTra — PC01 (18.12.2026)", (string?)SentJson()["name"]);
        // The token requested carries just the ticket.customer permission.
        Assert.Equal(new[] { "ticket.customer" }, SentJson()["permission"]!.Values<string>());
    }

    /// <summary>
    /// A 403 refusal and a success without a token field both give null rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("{\"error\":\"Not authorized (user)!\"}", HttpStatusCode.Forbidden)]
    [InlineData("{\"id\":3}", HttpStatusCode.OK)]
    public async Task TryCreateAccessToken_gives_null_when_refused_or_without_token(string json, HttpStatusCode status)
    {
        Reply(HttpMethod.Post, "user_access_token", json, status);

        Assert.Null(await _client.TryCreateAccessTokenAsync("x"));
    }

    [Fact]
    public async Task TryCreateAccessToken_lets_transient_failures_through()
    {
        // A 503 is thrown as transient instead of being swallowed as a refusal.
        Reply(HttpMethod.Post, "user_access_token", "", HttpStatusCode.ServiceUnavailable);

        var ex = await Assert.ThrowsAsync<ZammadException>(() => _client.TryCreateAccessTokenAsync("x"));
        Assert.True(ex.IsTransient);
    }

    [Fact]
    public async Task GetTickets_pages_until_a_short_page_drops_duplicates_and_sorts_newest_first()
    {
        var day = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
        // Minutes are id*37 mod 107, so for example id 3 gets 111 mod 107 = 4; because 37 and 107
        // are coprime, ids 1 to 106 get distinct, scrambled times that the client must sort.
        string Page(IEnumerable<int> ids) => new JArray(ids.Select(i => new JObject
        { ["id"] = i, ["updated_at"] = day.AddMinutes(i * 37 % 107) })).ToString();
        Reply(HttpMethod.Get, "tickets?expand=true&per_page=100&page=1", Page(Enumerable.Range(1, 100)));
        // The second page repeats ticket 100, as happens when a ticket moves between pages.
        Reply(HttpMethod.Get, "tickets?expand=true&per_page=100&page=2", Page(Enumerable.Range(100, 7)));

        List<ZTicket> tickets = await _client.GetTicketsAsync();

        // No third page was requested, since an unmatched expectation would fail here.
        _mock.VerifyNoOutstandingExpectation();
        Assert.Equal(2, _sent.Count);
        Assert.Equal(106, tickets.Count);
        Assert.Equal(tickets.Count, tickets.Select(t => t.Id).Distinct().Count());
        Assert.Equal(tickets.OrderByDescending(t => t.UpdatedAt).Select(t => t.UpdatedAt), tickets.Select(t => t.UpdatedAt));
    }

    [Fact]
    public async Task GetArticles_hides_internal_notes_and_orders_by_id()
    {
        // Article 11 is internal and dropped; the remaining ones come back as 10 then 12, and the
        // attachment size arrives as a string but is read as a number.
        Reply(HttpMethod.Get, "ticket_articles/by_ticket/5?expand=true",
            "[{\"id\":12,\"internal\":false},{\"id\":11,\"internal\":true},{\"id\":10,\"internal\":false,\"attachments\":[{\"id\":1,\"size\":\"89573\"}]}]");

        List<ZArticle> articles = await _client.GetArticlesAsync(5);

        Assert.Equal(new long[] { 10, 12 }, articles.Select(a => a.Id));
        Assert.Equal(89573, articles[0].Attachments[0].Size);
    }

    [Fact]
    public async Task CreateTicket_sends_title_group_tags_and_the_first_article_with_attachments()
    {
        Reply(HttpMethod.Post, "tickets", "{\"id\":9,\"number\":\"26009\",\"state\":\"new\"}");
        // With no MimeType set, the type is taken from the upper-case .PNG extension, and the
        // bytes 1,2,3 are sent as base64 "AQID".
        var files = new List<UploadFile> { new() { FileName = "shot.PNG", Data = new byte[] { 1, 2, 3 } } };

        ZTicket t = await _client.CreateTicketAsync("Printer", "It jams.", files, 2, "calrotra");

        Assert.Equal("26009", t.Number);
        JObject body = SentJson();
        Assert.Equal("Printer", (string?)body["title"]);
        Assert.Equal(2, (long)body["group_id"]!);
        Assert.Equal("calrotra", (string?)body["tags"]);
        var article = (JObject)body["article"]!;
        // The nested first article has no ticket_id, since the ticket does not exist yet.
        Assert.Null(article["ticket_id"]);
        Assert.Equal("It jams.", (string?)article["body"]);
        Assert.Equal("text/plain", (string?)article["content_type"]);
        Assert.False((bool)article["internal"]!);
        var att = article["attachments"]![0]!;
        Assert.Equal("AQID", (string?)att["data"]);
        Assert.Equal("image/png", (string?)att["mime-type"]);
    }

    [Fact]
    public async Task CreateTicket_leaves_out_empty_tags_and_attachments()
    {
        Reply(HttpMethod.Post, "tickets", "{\"id\":9}");

        // Null files and an empty tag string make the client omit the tags and attachments keys
        // entirely.
        await _client.CreateTicketAsync("Printer", "It jams.", null!, 2, "");

        Assert.Null(SentJson()["tags"]);
        Assert.Null(SentJson()["article"]!["attachments"]);
    }

    [Fact]
    public async Task Reply_posts_an_article_for_the_ticket_keeping_a_given_mime_type()
    {
        Reply(HttpMethod.Post, "ticket_articles", "{\"id\":31,\"ticket_id\":9}");
        // An explicit MimeType wins over the .bin extension.
        var files = new List<UploadFile> { new() { FileName = "a.bin", MimeType = "text/csv", Data = new byte[] { 65 } } };

        ZArticle a = await _client.ReplyAsync(9, "Thanks", files);

        Assert.Equal(31, a.Id);
        Assert.Equal(9, (long)SentJson()["ticket_id"]!);
        Assert.Equal("Thanks", (string?)SentJson()["body"]);
        Assert.Equal("text/csv", (string?)SentJson()["attachments"]![0]!["mime-type"]);
    }

    [Fact]
    public async Task SetState_puts_the_state_name()
    {
        Reply(HttpMethod.Put, "tickets/9", "{\"id\":9,\"state\":\"closed\"}");

        ZTicket t = await _client.SetStateAsync(9, "closed");

        Assert.Equal("closed", t.State);
        // The PUT body holds only the state field, so nothing else on the ticket is sent.
        Assert.Equal("{\"state\":\"closed\"}", _sent[0].Body);
    }

    [Fact]
    public async Task DownloadAttachment_returns_the_raw_bytes()
    {
        // The download must ask for disposition=attachment, and the bytes come back unchanged,
        // including 0 and 255.
        _mock.Expect(HttpMethod.Get, Api + "ticket_attachment/9/31/4")
            .WithQueryString("disposition", "attachment")
            .Respond(new ByteArrayContent(new byte[] { 0, 255, 7 }));

        Assert.Equal(new byte[] { 0, 255, 7 }, await _client.DownloadAttachmentAsync(9, 31, 4));
    }

    /// <summary>
    /// A 401 uses the JSON error text when present, otherwise a fixed message, and is never
    /// transient.
    /// </summary>
    [Theory]
    [InlineData("{\"error\":\"Invalid BasicAuth credentials\"}", "Invalid BasicAuth credentials")]
    [InlineData("<html>denied</html>", "Неверный логин или пароль.")]
    public async Task Status_401_raises_an_auth_exception(string body, string message)
    {
        Reply(HttpMethod.Get, "users/me", body, HttpStatusCode.Unauthorized);

        var ex = await Assert.ThrowsAsync<ZammadAuthException>(() => _client.GetMeAsync());

        Assert.Equal(message, ex.Message);
        Assert.Equal(HttpStatusCode.Unauthorized, ex.Status);
        Assert.False(ex.IsTransient);
    }

    /// <summary>
    /// error_human is preferred over error, and an empty body falls back to a message that contains
    /// the status code.
    /// </summary>
    [Theory]
    [InlineData("{\"error\":\"raw\",\"error_human\":\"Заявка не найдена\"}", "Заявка не найдена")]
    [InlineData("{\"error\":\"raw\"}", "raw")]
    [InlineData("", "Сервер вернул ошибку 404.")]
    public async Task Other_statuses_raise_the_servers_message(string body, string message)
    {
        Reply(HttpMethod.Get, "tickets/4?expand=true", body, HttpStatusCode.NotFound);

        var ex = await Assert.ThrowsAsync<ZammadException>(() => _client.GetTicketAsync(4));

        Assert.IsNotType<ZammadAuthException>(ex);
        Assert.Equal(message, ex.Message);
        Assert.Equal(HttpStatusCode.NotFound, ex.Status);
    }

    /// <summary>
    /// A refused connection and a timeout each get their own message; there is no HTTP status, and
    /// the original exception is kept as InnerException.
    /// </summary>
    public static TheoryData<Exception, string> NetworkFailures => new()
    {
        { new HttpRequestException("refused"), "Нет связи с сервером поддержки." },
        { new TaskCanceledException("timeout"), "Сервер поддержки не ответил вовремя." },
    };

    [Theory]
    [MemberData(nameof(NetworkFailures))]
    public async Task A_network_failure_has_no_status_and_is_transient(Exception failure, string message)
    {
        // Without a method, this expectation matches any request to the URL.
        _mock.Expect(Api + "users/me").Throw(failure);

        var ex = await Assert.ThrowsAsync<ZammadException>(() => _client.GetMeAsync());

        Assert.Equal(message, ex.Message);
        Assert.Null(ex.Status);
        Assert.True(ex.IsTransient);
        Assert.Same(failure, ex.InnerException);
    }

    [Theory]
    [InlineData(408, true)]
    [InlineData(429, true)]
    [InlineData(503, true)]
    [InlineData(400, false)]
    [InlineData(403, false)]
    [InlineData(404, false)]
    public void IsTransient_covers_timeouts_throttling_and_server_errors(int status, bool transient) =>
        Assert.Equal(transient, new ZammadException("x", (HttpStatusCode)status).IsTransient);
}

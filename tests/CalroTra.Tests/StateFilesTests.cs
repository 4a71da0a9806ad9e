/*
 * Tests for the per-user state files: ReadState keeps per-ticket read marks, update times and
 * drafts in JSON, Outbox queues unsent messages with attachment files on disk, and Log writes
 * daily files and masks secrets. Every test writes into a folder of its own through TempDirTest.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using CalroTra.Core;
using Xunit;

namespace CalroTra.Tests;

/// <summary>A fresh folder under the system temp folder, removed after each test.</summary>
public abstract class TempDirTest : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so the GUID gives each test a separate folder, and
    /// Dispose deletes it recursively afterwards.
    /// </summary>
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "calrotra-tests-" + Guid.NewGuid().ToString("N"));
    protected TempDirTest() => Directory.CreateDirectory(Dir);
    public void Dispose() => Directory.Delete(Dir, true);
}

public class ReadStateTests : TempDirTest
{
    static ZArticle A(long id, string sender) => new() { Id = id, Sender = sender };

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    [InlineData("null")]
    public void Load_of_a_missing_or_corrupt_file_gives_an_empty_state(string? content)
    {
        // A missing file, malformed JSON and a literal null all give an empty state that still
        // keeps its path for a later Save.
        string path = Path.Combine(Dir, "state-7.json");
        if (content != null) File.WriteAllText(path, content);

        var state = ReadState.Load(path);

        Assert.Empty(state.LastSeenArticle);
        Assert.Empty(state.Drafts);
        Assert.Equal(path, state.Path);
    }

    [Fact]
    public void Save_then_Load_keeps_marks_update_times_and_drafts()
    {
        // The sub folder does not exist yet, so Save must create it, and no .tmp file may remain
        // beside the result.
        string path = Path.Combine(Dir, "sub", "state-7.json");
        var state = ReadState.Load(path);
        var at = new DateTime(2026, 12, 18, 9, 30, 0, DateTimeKind.Utc);
        state.LastSeenArticle[5] = 40;
        state.KnownUpdatedAt[5] = at;
        state.Drafts[5] = "черновик";
        state.Save();

        var again = ReadState.Load(path);

        Assert.Equal(40, again.LastSeenArticle[5]);
        // Compared in UTC so the check holds whatever DateTimeKind the loaded value carries.
        Assert.Equal(at, again.KnownUpdatedAt[5].ToUniversalTime());
        Assert.Equal("черновик", again.Drafts[5]);
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Fact]
    public void UnreadCount_counts_agent_articles_after_the_mark()
    {
        var state = new ReadState();
        state.LastSeenArticle[5] = 40;
        // With mark 40, article 38 is seen and customer and system entries never count, leaving 41
        // and 44, so sender matching ignores case; ticket 6 has no mark, so all three agent
        // articles count.
        var articles = new[] { A(38, "Agent"), A(41, "Agent"), A(42, "Customer"), A(43, "System"), A(44, "agent") };

        Assert.Equal(2, state.UnreadCount(5, articles));
        Assert.Equal(3, state.UnreadCount(6, articles.Take(2).Append(A(44, "Agent"))));
    }

    [Fact]
    public void MarkSeen_only_raises_the_mark()
    {
        var state = new ReadState();
        // The mark takes the highest id of any sender, 44; a later lower id leaves it, and an
        // empty list adds no entry.
        state.MarkSeen(5, new[] { A(41, "Agent"), A(44, "Customer") });
        state.MarkSeen(5, new[] { A(12, "Agent") });
        state.MarkSeen(6, Array.Empty<ZArticle>());

        Assert.Equal(44, state.LastSeenArticle[5]);
        Assert.False(state.LastSeenArticle.ContainsKey(6));
    }
}

public class OutboxTests : TempDirTest
{
    [Fact]
    public void Queued_items_and_their_files_survive_a_restart_and_Remove_clears_them()
    {
        var outbox = new Outbox(Dir);
        // Both names lose their folder part and coincide, yet both files are kept in order; the
        // given MIME type is ignored and application/pdf comes from the upper-case extension.
        var item = outbox.Add(9, null, "reply", new[]
        {
            new UploadFile { FileName = "logs/Отчёт.PDF", MimeType = "x/ignored", Data = Encoding.UTF8.GetBytes("pdf") },
            new UploadFile { FileName = "old/Отчёт.PDF", Data = Encoding.UTF8.GetBytes("old") }
        });
        outbox.Add(null, "New ticket", "body", null!);

        // A second Outbox over the same folder reads both items back from disk.
        var reopened = new Outbox(Dir);
        Assert.Equal(2, reopened.Items.Count);
        var loaded = reopened.Items.Single(i => i.Id == item.Id);
        Assert.Equal(9, loaded.TicketId);
        var files = reopened.LoadFiles(loaded);
        Assert.All(files, f => Assert.Equal("Отчёт.PDF", f.FileName));
        Assert.Equal("application/pdf", files[0].MimeType);
        Assert.Equal(new[] { "pdf", "old" }, files.Select(f => Encoding.UTF8.GetString(f.Data)));

        reopened.Remove(loaded);

        // Remove deletes the item's file folder, named by its id, and leaves the other item
        // queued.
        Assert.False(Directory.Exists(Path.Combine(Dir, "outbox-files", item.Id)));
        Assert.Equal("New ticket", Assert.Single(new Outbox(Dir).Items).Title);
    }

    [Fact]
    public void LoadFiles_skips_files_missing_on_disk()
    {
        var outbox = new Outbox(Dir);
        var item = outbox.Add(9, null, "reply", new[] { new UploadFile { FileName = "a.txt", Data = new byte[1] } });
        // With a stored file gone, LoadFiles skips it instead of failing.
        File.Delete(item.FilePaths[0]);

        Assert.Empty(outbox.LoadFiles(item));
    }

    /// <summary>
    /// The last path part is kept, NUL becomes an underscore, and a blank or null name becomes
    /// "file".
    /// </summary>
    [Theory]
    [InlineData("docs/report.pdf", "report.pdf")]
    [InlineData("a\0b.txt", "a_b.txt")]
    [InlineData("  ", "file")]
    [InlineData(null, "file")]
    public void SafeName_keeps_the_last_part_and_replaces_invalid_characters(string? name, string safe) =>
        Assert.Equal(safe, Outbox.SafeName(name!));
}

public class LogTests : TempDirTest
{
    [Fact]
    public void Init_deletes_logs_older_than_14_days_and_keeps_newer_ones_and_other_files()
    {
        string old = Path.Combine(Dir, "calrotra-20261101.log");
        string recent = Path.Combine(Dir, "calrotra-20261210.log");
        string other = Path.Combine(Dir, "notes.log");
        foreach (var f in new[] { old, recent, other }) File.WriteAllText(f, "x");
        // Write times 15, 13 and 30 days back put the 14-day limit between the dated logs;
        // notes.log lacks the daily name and stays despite its age.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-15));
        File.SetLastWriteTimeUtc(recent, DateTime.UtcNow.AddDays(-13));
        File.SetLastWriteTimeUtc(other, DateTime.UtcNow.AddDays(-30));

        Log.Init(Dir);
        Log.Info("login ok Token token=abc123");

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
        Assert.True(File.Exists(other));
        string today = File.ReadAllText(Path.Combine(Dir, $"calrotra-{DateTime.Now:yyyyMMdd}.log"));
        Assert.Contains("INFO login ok Token token=***", today);
    }

    /// <summary>
    /// A Token header loses its token= part, while Token token= elsewhere keeps the key and masks
    /// the value up to the semicolon; password values are masked in both JSON and key=value form.
    /// </summary>
    [Theory]
    [InlineData("Authorization: Basic YW5uYTpzZWNyZXQ=", "Authorization: Basic ***")]
    [InlineData("Authorization: Token token=abc", "Authorization: Token ***")]
    [InlineData("header Token token=abc; next", "header Token token=***; next")]
    [InlineData("{\"login\":\"anna\",\"password\":\"s3cret\"}", "{\"login\":\"anna\",\"password\":\"***\"}")]
    [InlineData("Password=s3cret other", "Password=*** other")]
    public void Scrub_hides_token_basic_and_password_values(string line, string scrubbed) =>
        Assert.Equal(scrubbed, Log.Scrub(line));
}

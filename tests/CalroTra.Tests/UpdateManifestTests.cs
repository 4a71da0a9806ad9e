/*
 * Tests the update manifest checks and the ticket status rules. One key pair, generated once,
 * signs UTF-8 JSON built by Manifest, and ParseVerified is expected to return the fields only when
 * the signature matches the given public key, the product and url are present, and the url is
 * https. Every refusal surfaces as InvalidDataException with a fixed message. The second class
 * checks how a ticket state and its last visible article map to a client status.
 */
using System.IO;
using System.Text;
using CalroTra.Core;
using Xunit;

namespace CalroTra.Tests;

public class UpdateManifestTests
{
    /// <summary>
    /// Generated once when the class loads, so all tests here share the pair, and its public key
    /// differs from ReleasePublicKey.
    /// </summary>
    static readonly (string privateKey, string publicKey) Keys = UpdateManifest.GenerateKeyPair();

    /// <summary>
    /// Internal so UpdaterTests can reuse it; product and url are concatenated in unescaped, while
    /// version, sha256 and size stay fixed.
    /// </summary>
    internal static byte[] Manifest(string product = "CalroTra", string url = "https://updates.example/CalroTra-2.0.0.msi") =>
        Encoding.UTF8.GetBytes("{\"product\":\"" + product + "\",\"version\":\"2.0.0\",\"url\":\"" + url +
                               "\",\"sha256\":\"ab12\",\"size\":1024}");

    [Fact]
    public void A_manifest_signed_with_the_key_pair_is_parsed()
    {
        byte[] raw = Manifest();

        // The trailing newline on the signature must be tolerated, as a signature file may end
        // with one.
        var m = UpdateManifest.ParseVerified(raw, UpdateManifest.Sign(raw, Keys.privateKey) + "\n", Keys.publicKey);

        Assert.Equal("2.0.0", m.Version);
        Assert.Equal("https://updates.example/CalroTra-2.0.0.msi", m.Url);
        Assert.Equal(1024, m.Size);
    }

    [Fact]
    public void A_changed_byte_or_another_key_is_refused()
    {
        byte[] raw = Manifest();
        string sig = UpdateManifest.Sign(raw, Keys.privateKey);
        byte[] changed = (byte[])raw.Clone();
        // The bytes end in "1024}", so index ^3 is '2', and flipping its low bit makes '3'; the
        // JSON stays valid with size 1034, so only the signature check can reject it.
        changed[^3] ^= 1;

        // Altered data, the wrong public key, and a signature that is not base64 all give the same
        // message.
        foreach (var (data, signature, key) in new[]
                 { (changed, sig, Keys.publicKey), (raw, sig, UpdateManifest.ReleasePublicKey), (raw, "not base64", Keys.publicKey) })
        {
            var ex = Assert.Throws<InvalidDataException>(() => UpdateManifest.ParseVerified(data, signature, key));
            Assert.Equal("Подпись описания выпуска не сходится.", ex.Message);
        }
    }

    /// <summary>
    /// The product must be exactly CalroTra and the url non-empty, otherwise the manifest counts as
    /// incomplete; plain http and relative urls fail the https rule.
    /// </summary>
    [Theory]
    [InlineData("Other", "https://updates.example/a.msi", "Описание выпуска неполное.")]
    [InlineData("CalroTra", "", "Описание выпуска неполное.")]
    [InlineData("CalroTra", "http://updates.example/a.msi", "Адрес выпуска должен быть https.")]
    [InlineData("CalroTra", "updates/a.msi", "Адрес выпуска должен быть https.")]
    public void A_signed_but_incomplete_or_non_https_manifest_is_refused(string product, string url, string message)
    {
        byte[] raw = Manifest(product, url);

        var ex = Assert.Throws<InvalidDataException>(() =>
            UpdateManifest.ParseVerified(raw, UpdateManifest.Sign(raw, Keys.privateKey), Keys.publicKey));

        Assert.Equal(message, ex.Message);
    }

    [Fact]
    public void Sha256Hex_gives_lowercase_hex()
    {
        using var s = new MemoryStream(Encoding.ASCII.GetBytes("abc"));

        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", UpdateManifest.Sha256Hex(s));
    }

    [Theory]
    [InlineData("1.10.0", "1.9.3", true)]
    [InlineData("2.0.0", "2.0.0", false)]
    [InlineData("1.9.3", "1.10.0", false)]
    [InlineData("2.0.0-beta", "1.0.0", false)]
    public void IsNewer_compares_versions_numerically(string candidate, string installed, bool newer) =>
        Assert.Equal(newer, UpdateManifest.IsNewer(candidate, installed));
}

public class TicketStatusTests
{
    static ZArticle A(long id, string sender, bool isInternal = false) => new() { Id = id, Sender = sender, Internal = isInternal };

    /// <summary>
    /// Closed states win whatever the last sender; the state is trimmed and matched regardless of
    /// case, and a null article is allowed.
    /// </summary>
    [Theory]
    [InlineData("closed", "Agent", ClientStatus.Resolved)]
    [InlineData("Pending Close", null, ClientStatus.Resolved)]
    [InlineData("new", "Agent", ClientStatus.WaitingForYou)]
    [InlineData(" New ", "Customer", ClientStatus.Accepted)]
    [InlineData("open", "Customer", ClientStatus.InProgress)]
    [InlineData("open", null, ClientStatus.InProgress)]
    public void Map_puts_closed_states_first_then_agent_replies_then_new(string state, string? lastSender, ClientStatus status) =>
        Assert.Equal(status, TicketStatus.Map(state, lastSender == null ? null! : A(1, lastSender)));

    [Fact]
    public void LastVisible_skips_internal_notes_and_system_articles()
    {
        // Ids 9 (internal) and 8 (System) are skipped, and 3 wins over 2 although 2 comes later,
        // so the highest visible Id is picked, not the last in the array.
        var last = TicketStatus.LastVisible(new[] { A(3, "Agent"), A(9, "Agent", isInternal: true), A(8, "System"), A(2, "Customer") });

        Assert.Equal(3, last.Id);
        Assert.Null(TicketStatus.LastVisible(null!));
    }

    [Theory]
    [InlineData("closed", true)]
    [InlineData("merged", true)]
    [InlineData("removed", true)]
    [InlineData(" pending close", true)]
    [InlineData("pending reminder", false)]
    [InlineData(null, false)]
    public void IsClosedState_knows_the_closed_states(string? state, bool closed) =>
        Assert.Equal(closed, TicketStatus.IsClosedState(state!));
}

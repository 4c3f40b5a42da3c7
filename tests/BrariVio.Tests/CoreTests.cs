/*
 * Tests the core library: the sealed trust store and its keyring key, the diagnostic log's
 * redaction, export and rotation, the pairing approval's ordering and timing, and the
 * private-address check. The keyring test runs the secret-tool command, so it needs a desktop
 * keyring on the test machine.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using BrariVio.Core;

namespace BrariVio.Tests;

public sealed class CoreTests
{
    private static string TempDirectory() => Directory.CreateTempSubdirectory("brarivio-").FullName;

    private static PeerTrust Peer(string id) => new(id, "Pixel " + id[..4], "Android", "10.77.0.2", new string('A', 64), new string('b', 64), "phone");

    /// <summary>
    /// Passes the arguments to secret-tool and writes a base64 secret to its standard input, which
    /// is where its store subcommand reads the secret from.
    /// </summary>
    private static void SecretTool(params string[] arguments)
    {
        var info = new ProcessStartInfo("secret-tool") { RedirectStandardInput = true };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        using var process = Process.Start(info)!;
        process.StandardInput.Write(Convert.ToBase64String(new byte[32]));
        process.StandardInput.Close();
        process.WaitForExit();
    }

    [Fact]
    public void TrustedPhonesSurviveReopeningAndRemoveDropsOne()
    {
        var directory = TempDirectory();
        string id, pin;
        using (var store = new NearbyTrustStore(directory))
        {
            (id, pin) = (store.Id, store.Pin);
            store.Save(Peer("11111111111111111111111111111111"));
            store.Save(Peer("22222222222222222222222222222222"));
            store.Save(Peer("11111111111111111111111111111111") with { Host = "10.77.0.9" });
        }
        using (var reopened = new NearbyTrustStore(directory))
        {
            // The id, the pin, and a certificate with its private key all come back from disk
            // after reopening.
            Assert.Equal((id, pin), (reopened.Id, reopened.Pin));
            Assert.True(reopened.Certificate.HasPrivateKey);
            Assert.Equal(["10.77.0.2", "10.77.0.9"], reopened.Peers().Select(p => p.Host).Order());
            reopened.Remove("11111111111111111111111111111111");
        }
        using var last = new NearbyTrustStore(directory);
        Assert.Equal("22222222222222222222222222222222", Assert.Single(last.Peers()).Id);
        Assert.DoesNotContain(new string('b', 64), File.ReadAllText(Path.Combine(directory, "trust.sealed")));
    }

    [Fact]
    public void StoreRefusesToOpenWhenItsKeyringKeyIsGoneOrWrong()
    {
        var directory = TempDirectory();
        new NearbyTrustStore(directory).Dispose();
        // Overwrites the keyring entry under the attributes the store uses for this directory, so
        // the next open must fail verification.
        SecretTool("store", "--label=wrong", "application", "brarivio", "store", directory);
        Assert.Equal("Anahtarlık kaydı doğrulanamadı.", Assert.Throws<IOException>(() => new NearbyTrustStore(directory)).Message);
        // With the entry cleared, opening fails with the not-found message instead.
        SecretTool("clear", "application", "brarivio", "store", directory);
        Assert.Equal("AkışLink anahtarı bulunamadı. Masaüstü anahtarlığını açıp tekrar dene.", Assert.Throws<IOException>(() => new NearbyTrustStore(directory)).Message);
    }

    [Fact]
    public async Task ExportZipsWhatWasLoggedWithSecretsRedacted()
    {
        var log = new DiagnosticLog(TempDirectory());
        var received = new List<LogEntry>();
        log.EntryReceived += received.Add;
        // The message carries Phone.Token, and the export must hold it only as token=[gizlendi].
        log.Write("INFO", "linux.connect", "token=" + Phone.Token + " Mobil internet bağlı");
        var path = await log.ExportAsync(ConnectionSnapshot.Initial);
        using var zip = ZipFile.OpenRead(path);
        var text = new StreamReader(zip.GetEntry("logs/brarivio.jsonl")!.Open()).ReadToEnd();
        Assert.Contains("\"Event\":\"linux.connect\"", text);
        Assert.Contains("token=[gizlendi]", text);
        Assert.DoesNotContain(Phone.Token, text);
        // Exporting logs diagnostics.exported itself, so the subscriber sees two entries, in this
        // order.
        Assert.Equal(["linux.connect", "diagnostics.exported"], received.Select(e => e.Event));
    }

    [Fact]
    public void LogRotatesAtItsSizeLimit()
    {
        var log = new DiagnosticLog(TempDirectory());
        var message = new string('x', 256 * 1024);
        // 22 messages of 256 KiB come to 5.5 MiB, which is past the 5 MiB bound checked below, so
        // at least one rotation to brarivio.1.jsonl must happen.
        for (var i = 0; i < 22; i++) log.Write("DEBUG", "fill", message);
        Assert.True(File.Exists(Path.Combine(log.DirectoryPath, "brarivio.1.jsonl")));
        Assert.True(new FileInfo(Path.Combine(log.DirectoryPath, "brarivio.jsonl")).Length < 5 * 1024 * 1024);
    }

    [Fact]
    public void PairingGivesBothSidesOneCodeAndIssuesOnce()
    {
        var client = new NearbyDevice(new string('1', 32), "Laptop", "Linux", new string('A', 64), "", false, false);
        var server = new NearbyDevice(new string('2', 32), "Pixel", "Android", new string('b', 64), "", true, false);
        var nonce = new string('c', 64);
        // The approval is created at time 0 from a commitment to the nonce. Reveal at 1000 must
        // match that commitment and yields the code both sides compute.
        var approval = new PairApproval(client, server, PairApproval.Commit(nonce), 0);
        var code = approval.Reveal(nonce, 1000);
        Assert.Equal(NearbyDevice.ConfirmationCode(client.Id, client.Pin, server.Id, server.Pin, nonce + ":" + approval.ServerNonce), code);
        // Consume is false until Decide(true), true once after it, and then false again.
        Assert.False(approval.Consume(2000));
        approval.Decide(true, 2000);
        Assert.True(approval.Consume(3000));
        Assert.False(approval.Consume(3000));

        var other = new PairApproval(client, server, PairApproval.Commit(nonce), 0);
        // A nonce that does not match the commitment, or one with an uppercase hex digit, throws
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => other.Reveal(new string('d', 64), 1000));
        Assert.Throws<InvalidDataException>(() => PairApproval.Commit("C".PadRight(64, 'c')));
        var late = new PairApproval(client, server, PairApproval.Commit(nonce), 0);
        late.Reveal(nonce, 1000);
        // Approved at 91 000 ms after being created at 0, this approval can no longer be consumed.
        late.Decide(true, 91_000);
        Assert.False(late.Consume(91_000));
    }

    [Fact]
    public void PrivateMeansLocalRangesButNotLoopbackOrPublic()
    {
        Assert.All(new[] { "10.77.0.2", "172.16.0.1", "192.168.1.5", "169.254.3.3", "100.64.0.1", "::ffff:192.168.0.1" },
            a => Assert.True(TrustedPhone.IsPrivate(IPAddress.Parse(a)), a));
        Assert.All(new[] { "127.0.0.1", "::1", "fe80::1", "fd00::5", "203.0.113.10", "172.32.0.1", "8.8.8.8", "::ffff:8.8.8.8" },
            a => Assert.False(TrustedPhone.IsPrivate(IPAddress.Parse(a)), a));
    }
}

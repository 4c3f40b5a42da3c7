/*
 * Keeps this computer's pairing identity, a random id plus a self-signed P-256 certificate,
 * together with the trusted peer list in one AES-GCM sealed file. The file's 32-byte key is held
 * in the keyring through secret-tool. The constructor either fetches the key and opens the file,
 * or creates a new key and identity, stores the key first and then writes the file. Save and
 * Remove change the in-memory list under a lock and rewrite the whole file each time through
 * Persist. Persist writes a temporary file and then moves it over the old one.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace BrariVio.Core;

/// <summary>
/// This computer's pairing identity and its trusted phones. Everything is kept in one file in the
/// data folder, sealed with AES-GCM under a key that lives in the desktop keyring (Secret Service,
/// reached through secret-tool). The file is never readable without that key.
/// </summary>
public sealed class NearbyTrustStore : IDisposable
{
    /// <summary>
    /// The JSON shape of the sealed file; the certificate travels as base64 PKCS#12 alongside the
    /// id and the peers.
    /// </summary>
    private sealed record Sealed(string Id, string Certificate, List<PeerTrust> Peers);

    /// <summary>
    /// Guards _peers and serialises Persist, so two writers never change the list or the temporary
    /// file at the same time.
    /// </summary>
    private readonly object _gate = new();
    private readonly string _path;
    private readonly byte[] _key;
    private readonly List<PeerTrust> _peers;

    public string Id { get; }
    public string Pin { get; }
    public X509Certificate2 Certificate { get; }

    public NearbyTrustStore(string? directory = null)
    {
        directory ??= AppPaths.DataDirectory;
        Directory.CreateDirectory(directory);
        _path = Path.Combine(directory, "trust.sealed");
        Sealed state;
        if (File.Exists(_path))
        {
            // The keyring entry is looked up by the data directory's path, so each directory has
            // its own key.
            var stored = SecretTool(["lookup", "application", "brarivio", "store", directory], null);
            // SecretTool returns an empty string when no entry exists, so an empty result means
            // the key is missing.
            if (stored.Length == 0) throw new IOException("AkışLink anahtarı bulunamadı. Masaüstü anahtarlığını açıp tekrar dene.");
            try { _key = Convert.FromBase64String(stored); }
            catch (FormatException) { throw new IOException("Anahtarlık anahtarı geçersiz."); }
            // The sealing key must be exactly 32 bytes; a stored value of any other length is
            // refused before Open runs.
            if (_key.Length != 32) throw new IOException("Anahtarlık anahtarı geçersiz.");
            state = Open(File.ReadAllBytes(_path));
        }
        else
        {
            _key = RandomNumberGenerator.GetBytes(32);
            using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=BrariVio", ecdsa, HashAlgorithmName.SHA256);
            // The validity starts one day in the past, so the certificate is already valid on a
            // peer whose clock runs somewhat behind, and it lasts ten years.
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            // The id is 16 random bytes written as 32 lowercase hex characters.
            state = new Sealed(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
                Convert.ToBase64String(created.Export(X509ContentType.Pkcs12)), []);
            // The key is stored before the file is written below; if storing throws, no sealed
            // file exists, so the next start takes this creation path again.
            SecretTool(["store", "--label=BrariVio trust key", "application", "brarivio", "store", directory], Convert.ToBase64String(_key));
        }
        Id = state.Id;
        Certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(state.Certificate), null);
        // The pin is the SHA-256 of the certificate's DER bytes as 64 uppercase hex characters.
        Pin = Convert.ToHexString(SHA256.HashData(Certificate.RawData));
        _peers = state.Peers;
        // Only a newly created store is written here; an existing file is left exactly as it was
        // read.
        if (!File.Exists(_path)) Persist();
    }

    public IReadOnlyList<PeerTrust> Peers()
    {
        // Returns a copy, so callers can enumerate it while Save or Remove run.
        lock (_gate) return _peers.ToArray();
    }

    /// <summary>
    /// Adds the peer, or replaces the one stored under the same Id.
    /// </summary>
    public void Save(PeerTrust peer)
    {
        lock (_gate)
        {
            // Removing by Id before adding keeps at most one entry per Id; a replaced peer moves
            // to the end of the list.
            _peers.RemoveAll(p => p.Id == peer.Id);
            _peers.Add(peer);
            Persist();
        }
    }

    public void Remove(string id)
    {
        lock (_gate)
        {
            // An unknown id removes nothing but still rewrites the file.
            _peers.RemoveAll(p => p.Id == id);
            Persist();
        }
    }

    public void Dispose() => Certificate.Dispose();

    private void Persist()
    {
        // The whole state is serialised on every change, with the certificate exported again as
        // PKCS#12.
        var plain = JsonSerializer.SerializeToUtf8Bytes(new Sealed(Id, Convert.ToBase64String(Certificate.Export(X509ContentType.Pkcs12)), _peers), JsonSerializerOptions.Web);
        // Layout: 12-byte nonce, 16-byte tag, then the ciphertext.
        var output = new byte[28 + plain.Length];
        // A fresh random 12-byte nonce is drawn for every write, so nonces do not repeat under the
        // same key.
        RandomNumberGenerator.Fill(output.AsSpan(0, 12));
        using (var aes = new AesGcm(_key, 16))
            aes.Encrypt(output.AsSpan(0, 12), plain, output.AsSpan(28), output.AsSpan(12, 16));
        // The state is written to a .tmp file limited to owner read and write, then moved over the
        // target. A reader therefore finds either the old complete file or the new one.
        var temporary = _path + ".tmp";
        File.WriteAllBytes(temporary, output);
        File.SetUnixFileMode(temporary, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temporary, _path, true);
    }

    private Sealed Open(byte[] data)
    {
        // 28 bytes is the nonce plus the tag, so anything shorter cannot be a record; an exactly
        // 28-byte file decrypts to empty plaintext and then fails as JSON.
        if (data.Length < 28) throw new IOException("Linux güven kaydı biçimi geçersiz.");
        var plain = new byte[data.Length - 28];
        try
        {
            using var aes = new AesGcm(_key, 16);
            // A wrong key, or any change to the nonce, tag or ciphertext, fails tag verification
            // and is reported as an IOException.
            aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(28), data.AsSpan(12, 16), plain);
        }
        catch (AuthenticationTagMismatchException) { throw new IOException("Anahtarlık kaydı doğrulanamadı."); }
        try
        {
            var state = JsonSerializer.Deserialize<Sealed>(plain, JsonSerializerOptions.Web);
            // Properties missing from the JSON come back null and are rejected here as a malformed
            // record.
            if (state is null || state.Id is null || state.Certificate is null || state.Peers is null) throw new JsonException();
            return state;
        }
        catch (JsonException) { throw new IOException("Linux güven kaydı biçimi geçersiz."); }
    }

    /// <summary>
    /// Runs secret-tool without a shell and returns its output. A lookup that finds nothing exits
    /// 1 with no error text and gives an empty string.
    /// </summary>
    private static string SecretTool(string[] arguments, string? input)
    {
        // Arguments go through ArgumentList with no shell, so the directory path is passed as one
        // argument whatever characters it contains.
        var info = new ProcessStartInfo("secret-tool") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        Process process;
        try { process = Process.Start(info)!; }
        catch (Win32Exception) { throw new IOException("Masaüstü anahtarlığı kullanılamıyor. Secret Service ve libsecret-tools kurulumunu kontrol et."); }
        using (process)
        {
            // Only store passes input, which carries the secret on standard input; closing the
            // stream marks the end of input in every case.
            if (input is not null) process.StandardInput.Write(input);
            process.StandardInput.Close();
            // Both output streams are drained concurrently before the wait, so a full pipe cannot
            // stall the process.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            // After 15 seconds the process is killed and the call fails.
            if (!process.WaitForExit(TimeSpan.FromSeconds(15)))
            {
                process.Kill();
                throw new IOException("Anahtarlık yanıt vermedi.");
            }
            // Success is exit code 0; for a lookup, which has no input, a non-zero exit with empty
            // error text also succeeds and gives the empty string that means no entry.
            if (process.ExitCode == 0 || input is null && error.Result.Trim().Length == 0) return output.Result.Trim();
            throw new IOException(input is null ? "Masaüstü anahtarlığı açılamadı." : "Masaüstü anahtarlığı kaydı kabul etmedi. Secret Service durumunu kontrol et.");
        }
    }
}

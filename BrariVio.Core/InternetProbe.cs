/*
 * Proves that the phone reaches the internet by running one HTTPS GET per fixed target, all at
 * once, over streams opened through the tunnel. VerifyAsync starts AttemptAsync for every target
 * and collects one attempt record from each. The run passes when any single attempt succeeded;
 * otherwise it throws InternetProbeException carrying them all. Each attempt tracks how far it got
 * (connect, tls, http), so a failure record shows which stage broke. An attempt succeeds only when
 * both the status code and the body match exactly.
 */
using System.Diagnostics;
using System.Net.Security;
using System.Security.Authentication;
using System.Text;

namespace BrariVio.Core;

/// <summary>
/// Checks that the phone really reaches the internet: an HTTPS request through the phone to each
/// target, with the system's certificate checks, and the exact answer the target gives.
/// </summary>
public static class InternetProbe
{
    /// <summary>
    /// Each target pairs a URL with the status and body its answer must have exactly; both here
    /// expect 204 with an empty body.
    /// </summary>
    private static readonly InternetProbeTarget[] Targets =
    [
        new(new Uri("https://www.gstatic.com/generate_204"), 204, ""),
        new(new Uri("https://cp.cloudflare.com/generate_204"), 204, "")
    ];

    /// <summary>
    /// One attempt per target; at least one must pass, otherwise InternetProbeException carries
    /// every attempt.
    /// </summary>
    public static async Task<InternetProbeResult> VerifyAsync(TunnelClient client, CancellationToken token)
    {
        // Attempts run concurrently, and AttemptAsync turns ordinary failures into failed records
        // instead of throwing; a cancellation of the caller's own token still propagates out of
        // the wait.
        var attempts = await Task.WhenAll(Targets.Select(target => AttemptAsync(client, target, token)));
        var result = new InternetProbeResult(attempts.Any(a => a.Success), DateTimeOffset.Now, attempts);
        return result.Success ? result : throw new InternetProbeException(result);
    }

    private static async Task<InternetProbeAttempt> AttemptAsync(TunnelClient client, InternetProbeTarget target, CancellationToken token)
    {
        var uri = target.Uri;
        var watch = Stopwatch.StartNew();
        // Failed captures stage, connected and authenticated, so each catch reports the furthest
        // point reached; for example, a certificate error after the stream opened yields stage tls
        // with connected true and authenticated false.
        var (stage, connected, authenticated) = ("connect", false, false);
        InternetProbeAttempt Failed(string code, string message) =>
            new(uri.Host, false, stage, code, message, watch.ElapsedMilliseconds, connected, authenticated, null, 0);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The 12-second limit covers the whole attempt; its expiry is reported as TIMEOUT only
        // when the caller's own token was not cancelled.
        deadline.CancelAfter(TimeSpan.FromSeconds(12));
        try
        {
            await using var stream = await client.OpenStreamAsync(uri.Host, uri.Port, deadline.Token);
            (stage, connected) = ("tls", true);
            await using var tls = new SslStream(stream);
            // TargetHost is the URL's host, so the default validation checks both the chain and
            // the name; a failure surfaces as AuthenticationException and is recorded as
            // TLS_FAILED.
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = uri.Host }, deadline.Token);
            (stage, authenticated) = ("http", true);
            // Connection: close makes the server end the stream after its answer, and that end is
            // what stops the read loop below.
            await tls.WriteAsync(Encoding.ASCII.GetBytes($"GET {uri.PathAndQuery} HTTP/1.1\r\nHost: {uri.Host}\r\nUser-Agent: BrariVio\r\nConnection: close\r\n\r\n"), deadline.Token);
            var response = new MemoryStream();
            var buffer = new byte[4096];
            try
            {
                // Reading stops at end of stream or once at least 16 KiB are buffered, so an
                // oversized answer is cut short rather than read without limit.
                int read;
                while (response.Length < 16 * 1024 && (read = await tls.ReadAsync(buffer, deadline.Token)) > 0) response.Write(buffer, 0, read);
            }
            // A server that closes without a TLS close message still gave its whole answer.
            catch (IOException) when (response.Length > 0) { }
            var text = Encoding.UTF8.GetString(response.ToArray());
            var split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            var parts = text.Split(' ', 3);
            // The status is the second space-separated field of the status line; for example,
            // HTTP/1.1 204 No Content gives 204. It stays null unless a blank line ending the
            // headers was found after position 0.
            int? status = split > 0 && parts.Length >= 2 && int.TryParse(parts[1], out var code) ? code : null;
            // The body is everything after the blank line and must equal the expected body
            // exactly, so a 204 answer carrying any body bytes fails.
            var success = status == target.ExpectedStatus && text[(split + 4)..] == target.ExpectedBody;
            // A wrong status or body is reported as HTTP_STATUS with stage http and the response
            // size; connected and authenticated are both true by this point.
            return new(uri.Host, success, stage, success ? "" : "HTTP_STATUS",
                success ? "" : $"{uri.Host} beklenen HTTPS yanıtını vermedi.", watch.ElapsedMilliseconds, true, true, status, (int)response.Length);
        }
        catch (TunnelRequestException error) { return Failed(error.Code, error.Message); }
        catch (AuthenticationException) { return Failed("TLS_FAILED", $"{uri.Host} HTTPS sertifikası doğrulanamadı."); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return Failed("TIMEOUT", TunnelClient.Describe("TIMEOUT")); }
        catch (IOException error) { return Failed("IO_FAILED", error.Message); }
    }
}

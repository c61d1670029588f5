/*
 * Downloads a URL into a file in ranged chunks, resuming from bytes already on disk and reporting
 * whole-percent progress. Each loop pass requests the next range, appends it and stops once the
 * file reaches the total size. Retryable picks which failures wait 700 ms and retry.
 */
using System.Net;
using System.Net.Http.Headers;

namespace Seltatra.Tools;

/// <summary>Fetch avec reprise par plages HTTP et progression octets exacts.</summary>
internal static class UpdateTransfer {
    internal static async Task Fetch(HttpClient client, Uri url, string path, long size,
        Action<int> progress, CancellationToken stop, int chunkSize = 4 << 20) {
        // An unknown size (0) is learned from the response, never from a partial file already there.
        long have = File.Exists(path) ? new FileInfo(path).Length : 0, total = Math.Max(size, 0);
        while (true) {
            if (stop.IsCancellationRequested) throw new OperationCanceledException(stop);
            try {
                if (have >= total && total > 0) { progress(100); return; }
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                // The range end is inclusive: with have 0, a 4 MiB chunk and a 10 MiB total, this
                // requests bytes 0 to 4194303.
                long resumeEnd = Math.Min(have + chunkSize - 1, total - 1);
                if (total > 0) req.Headers.Range = new RangeHeaderValue(have, resumeEnd);
                using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
                // Each request gets its own ten-minute limit on top of the caller's token, and
                // Retryable treats hitting it as retryable.
                cts.CancelAfter(600_000);
                using HttpResponseMessage resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                // A server that ignores the range sends the whole body, so the file is rewritten
                // from the start in Create mode.
                if (have > 0 && resp.StatusCode != HttpStatusCode.PartialContent) have = 0;
                long remaining = total - have;
                resp.EnsureSuccessStatusCode();
                if (total <= 0 && resp.Content.Headers.ContentLength > 0) total = resp.Content.Headers.ContentLength.Value;
                // Without a known total the body is read to its end, which completes the file.
                remaining = total > 0 ? total - have : long.MaxValue;
                using Stream body = await resp.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
                using FileStream fs = new(path, have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true);
                byte[] buf = new byte[64 << 10];
                long done = 0;
                while (done < remaining) {
                    if (stop.IsCancellationRequested) throw new OperationCanceledException(stop);
                    int n = await body.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, remaining - done)), cts.Token).ConfigureAwait(false);
                    // The body ends after the requested chunk, and the outer loop then asks for
                    // the next range.
                    if (n == 0) break;
                    await fs.WriteAsync(buf.AsMemory(0, n), cts.Token).ConfigureAwait(false);
                    done += n; have += n;
                    // Example: 5 MiB of 10 MiB reports 50.
                    if (total > 0) progress((int)(have * 100 / total));
                }
                if (total <= 0) { progress(100); return; }
            } catch (Exception ex) when (Retryable(ex)) {
                await Task.Delay(700, stop).ConfigureAwait(false);
            }
        }
    }
    /// <summary>
    /// Failures without a status, 408, 429 and 5xx are retried, and other HTTP errors propagate.
    /// </summary>
    static bool Retryable(Exception ex) =>
        ex is IOException or OperationCanceledException or
        HttpRequestException { StatusCode: null or HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or >= HttpStatusCode.InternalServerError };
}

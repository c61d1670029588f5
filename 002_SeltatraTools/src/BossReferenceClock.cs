/*
 * Keeps a wall-clock estimate tied to a monotonic timestamp, so that later readings are
 * extrapolated instead of coming from the local clock. Refresh decides whether a new sample is due
 * and starts a background HEAD request. That request passes the response Date header to Observe,
 * which stores the reference time and its tick. One lock guards every mutable field, because the
 * background request runs alongside the readers.
 */
namespace Seltatra.Tools;

// External reference time taken from an HTTP Date header; a response that has crossed a cache
// layer (Age > 0) is not used.
sealed class BossReferenceClock(HttpClient? http = null, TimeProvider? time = null) : IDisposable
{
    /// <summary>
    /// With redirects disabled, the Date header comes from the requested host itself.
    /// </summary>
    readonly HttpClient http = http ?? new(new HttpClientHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromSeconds(5) };
    readonly TimeProvider time = time ?? TimeProvider.System;
    readonly object gate = new();
    /// <summary>
    /// referenceMs is the Unix time in milliseconds at timestamp referenceTick. Refresh does
    /// nothing before timestamp nextAttempt.
    /// </summary>
    long referenceMs, referenceTick, nextAttempt;
    bool synchronized, busy;
    long preferredTick;
    bool preferredKnown;

    internal long UtcNowMs
    {
        get
        {
            // For example, a reference of 1,000,000 ms with 2.5 s elapsed gives 1,002,500. Before
            // the first sample, this falls back to the system UTC clock.
            lock (gate) return synchronized
                ? referenceMs + (long)time.GetElapsedTime(referenceTick).TotalMilliseconds
                : time.GetUtcNow().ToUnixTimeMilliseconds();
        }
    }

    internal bool Synchronized
    {
        get
        {
            // After 15 minutes without a new sample this turns false, while UtcNowMs keeps
            // extrapolating.
            lock (gate)
                return synchronized && time.GetElapsedTime(referenceTick) < TimeSpan.FromMinutes(15);
        }
    }

    // Date is second-granularity; half the measured round trip centres a sample inside the second.
    internal bool Observe(DateTimeOffset date, long sent, long received, bool preferred = false)
    {
        var elapsed = time.GetElapsedTime(sent, received);
        // Reversed timestamps, round trips longer than 2 s and implausible years are rejected.
        if (elapsed < TimeSpan.Zero || elapsed > TimeSpan.FromSeconds(2) || date.Year is < 2020 or > 2050) return false;
        // For example, Date 12:00:00 with a 200 ms round trip gives 12:00:00.600 at the received
        // tick.
        var measured = date.ToUnixTimeMilliseconds() + 500 + (long)(elapsed.TotalMilliseconds / 2);
        lock (gate)
        {
            // A preferred sample stays authoritative for one minute over ordinary ones.
            if (!preferred && preferredKnown && time.GetElapsedTime(preferredTick) < TimeSpan.FromMinutes(1)) return false;
            referenceMs = measured;
            referenceTick = received;
            synchronized = true;
            if (preferred) { preferredTick = received; preferredKnown = true; }
        }
        return true;
    }

    internal void Refresh()
    {
        lock (gate)
        {
            // Skips the call when a request is already in flight, when the backoff has not ended,
            // or when the reference is less than 5 minutes old.
            if (busy || time.GetTimestamp() < nextAttempt ||
                (synchronized && time.GetElapsedTime(referenceTick) < TimeSpan.FromMinutes(5))) return;
            // Setting busy under the lock limits concurrent callers to one request; the finally
            // block clears it.
            busy = true;
        }
        // The request runs without being awaited, so the caller returns at once.
        _ = RefreshAsync();
    }

    async Task RefreshAsync()
    {
        var accepted = false;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, "https://aion2.plaync.com/");
            request.Headers.CacheControl = new() { NoCache = true, NoStore = true };
            var sent = time.GetTimestamp();
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            var received = time.GetTimestamp();
            // Samples from this path are never preferred, so they are rejected within a minute of
            // a preferred sample.
            if (response.IsSuccessStatusCode &&
                response.Headers.Date is { } date &&
                !(response.Headers.Age > TimeSpan.Zero))
                accepted = Observe(date, sent, received);
        }
        catch (Exception exception) when (exception is HttpRequestException
            or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            lock (gate)
            {
                // The next try comes 300 s after an accepted sample and 30 s otherwise, converted
                // to timestamp units.
                nextAttempt = time.GetTimestamp() + (accepted ? 300 : 30) * time.TimestampFrequency;
                busy = false;
            }
        }
    }

    /// <summary>
    /// The client is disposed even when it was passed in by the caller.
    /// </summary>
    public void Dispose() => http.Dispose();
}

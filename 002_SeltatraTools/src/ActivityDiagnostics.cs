/*
 * Counts every frame given to Note per opcode, keyed by its lowercase hex form, tracking received,
 * decoded and rejected totals plus the last time and detail. For a fixed set of opcodes it also
 * keeps short queues of hex-encoded samples, split by decode outcome and, for 36749, by whether
 * the frame exceeds eight bytes. Summary projects the totals, and Export bundles them with every
 * queued sample and an optional attribution object.
 */
namespace Seltatra.Tools;

/// <summary>Relevés de diagnostic des compteurs d'activité : charges utiles locales seulement.</summary>
internal sealed class ActivityDiagnostics
{
    private readonly Dictionary<string, Totals> totals = new();
    private readonly Dictionary<string, Queue<object>> samples = new();
    /// <summary>
    /// Holds the last flow and hex per sample key for 36749, so an identical repeat from the same
    /// flow is not queued again.
    /// </summary>
    private readonly Dictionary<string, (int Flow, string Hex)> lastConversion = new();

    internal void Note(ushort opcode, int flow, long at, ReadOnlySpan<byte> frame, bool decoded, string? detail = null)
    {
        // "x4" gives zero-padded lowercase hex, so opcode 396 becomes "018c".
        var key = opcode.ToString("x4");
        if (!totals.TryGetValue(key, out var total))
        {
            total = new();
            totals[key] = total;
        }

        total.Received++;
        total.LastMs = at;
        // Detail is overwritten on every call, including with null.
        total.Detail = detail;
        if (decoded)
        {
            total.Decoded++;
        }
        else
        {
            total.Rejected++;
        }

        var interesting = opcode is 396 or 908 or 2913 or 3169 or 3981 or 4237 or 4493 or 7309 or 9443
            or 15331 or 16098 or 22242 or 33622 or 33878 or 36438 or 36694 or 36749;
        if (!interesting)
        {
            return;
        }

        var suffix = decoded ? "-ok" : "-rejected";
        if (opcode == 36749)
        {
            suffix += frame.Length > 8 ? "-list" : "-short";
        }

        var sampleKey = key + suffix;
        // Hex covers at most the first 65,536 bytes; Truncated records when the frame was longer.
        var hex = Convert.ToHexString(frame[..Math.Min(frame.Length, 65_536)]);
        if (opcode == 36749)
        {
            if (lastConversion.TryGetValue(sampleKey, out var previous) && previous.Flow == flow && previous.Hex == hex)
            {
                return;
            }

            lastConversion[sampleKey] = (flow, hex);
        }

        if (!samples.TryGetValue(sampleKey, out var queue))
        {
            queue = new();
            samples[sampleKey] = queue;
        }

        // Queues keep eight samples for 36749 and four otherwise, dropping the oldest first.
        if (queue.Count >= (opcode == 36749 ? 8 : 4))
        {
            queue.Dequeue();
        }

        queue.Enqueue(new
        {
            Opcode = key,
            Flow = flow,
            AtMs = at,
            Decoded = decoded,
            Detail = detail,
            Length = frame.Length,
            Truncated = frame.Length > 65_536,
            Hex = hex
        });
    }

    internal object Summary() => totals.ToDictionary(x => x.Key, x => new
    {
        x.Value.Received,
        x.Value.Decoded,
        x.Value.Rejected,
        x.Value.LastMs,
        x.Value.Detail
    });

    /// <summary>
    /// Samples flattens all queues in dictionary order; GeneratedAtMs is taken at call time.
    /// </summary>
    internal object Export(object? attribution = null) => new
    {
        Version = "0.40.59",
        It = "Relevés locaux des compteurs et attribution personnage/serveur ; aucun envoi automatique.",
        GeneratedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        Summary = Summary(),
        Samples = samples.Values.SelectMany(q => q).ToArray(),
        Attribution = attribution
    };

    private sealed class Totals
    {
        public int Received { get; set; }
        public int Decoded { get; set; }
        public int Rejected { get; set; }
        public long LastMs { get; set; }
        public string? Detail { get; set; }
    }
}

/*
 * Maps each flow's capture timestamps onto the receive clock with a per-flow offset, which is
 * reset whenever the mapped time drifts more than one second.
 */
namespace Seltatra.Tools;

internal sealed class CaptureFrameClock
{
    private readonly Dictionary<int, long> offsets = new();

    internal long Translate(int flow, long capturedMs, long receivedMs)
    {
        if (!offsets.TryGetValue(flow, out var offset) || Math.Abs((double)capturedMs + offset - receivedMs) > 1000)
        {
            // Caps tracking at 64 flows by evicting whichever key the dictionary enumerates first.
            if (offsets.Count >= 64 && !offsets.ContainsKey(flow)) offsets.Remove(offsets.Keys.First());
            // Example: captured 5000, received 5200 gives offset 200, so a later capture at 6000
            // maps to 6200.
            offset = receivedMs - capturedMs;
            offsets[flow] = offset;
        }
        return capturedMs + offset;
    }

    internal void Reset() => offsets.Clear();
}

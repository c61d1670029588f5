using System.Buffers.Binary;

namespace Seltatra.Tools;

/// <summary>
/// State is "accepted", "progress" or, once turned in, "rewarded"; SeenMs is the time of the frame
/// that set it.
/// </summary>
public sealed record QuestObservation(int Id, string State, long SeenMs);

internal static class QuestProtocol
{
    /// <summary>
    /// Each of the three frames carries the quest id as a u32le at offset 2 and at least one byte
    /// after it, as the farm tracker reads the turn-in. Returns false and changes nothing for a
    /// shorter body, an id of 0 or above int.MaxValue, another opcode, or progress on a quest whose
    /// acceptance was not seen or that is already turned in.
    /// </summary>
    internal static bool Apply(Dictionary<int, QuestObservation> quests, ushort opcode, ReadOnlySpan<byte> body, long at)
    {
        if (body.Length < 7) return false;
        int id = (int)BinaryPrimitives.ReadUInt32LittleEndian(body[2..]);
        if (id <= 0) return false;
        switch (opcode)
        {
            case 4493: // accepted
                quests[id] = new(id, "accepted", at);
                return true;
            case 4237: // progress
                if (!quests.TryGetValue(id, out var known) || known.State == "rewarded") return false;
                quests[id] = known with { State = "progress", SeenMs = at };
                return true;
            case 3981: // turned in
                // A turn-in is recorded even when the acceptance came before the capture began.
                quests[id] = new(id, "rewarded", at);
                return true;
            default:
                return false;
        }
    }
}

namespace Seltatra.Tools;

/// <summary>
/// Reads the full raid list (opcode 662). Each member is the complete record that
/// <see cref="CombatRoster.Update"/> reads (flag, slot, key, home server, server, name, class,
/// level), so a row counts only when every one of its range checks passes.
/// </summary>
internal static class RaidRoster
{
    internal static CombatMember[] Read(ReadOnlySpan<byte> body)
    {
        List<CombatMember> members = [];
        // The shortest row is 20 bytes: ten bytes of header, the name length, a one-byte name and
        // the two int32 values.
        for (var i = 0; i + 20 <= body.Length; i++)
        {
            // Update refuses records past 4096 bytes, so a long raid body is read through a window.
            if (!CombatRoster.Update(body.Slice(i, Math.Min(body.Length - i, 4096)), out var member))
                continue;
            members.Add(member);
            // With the loop's i++, scanning resumes just after the row's level, so an accepted row's
            // bytes are not scanned again.
            i += 18 + body[i + 10];
            if (members.Count >= 64)
                break;
        }
        return [.. members];
    }
}

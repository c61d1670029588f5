/*
 * Sets Blocked from the newest identity reply whose faction is known: any faction other than Elyos
 * blocks. Older replies are ignored.
 */
using CubeRadar.Core.Protocol;

namespace Seltatra.Tools;

internal sealed class FactionAccess
{
    private volatile bool blocked;
    private long last;
    internal bool Blocked => blocked;
    internal void Observe(ushort opcode, ReadOnlySpan<byte> body, long at)
    {
        if (opcode != PlayerMessages.IdentityResponse || at < last || !PlayerMessages.TryParseIdentity(body, true, out CubeRadar.Core.Protocol.PlayerIdentity identity) || identity.Faction == PlayerFaction.Unknown) return;
        last = at; blocked = identity.Faction != PlayerFaction.Elyos;
    }
}

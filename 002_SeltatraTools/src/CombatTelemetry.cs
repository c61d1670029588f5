/*
 * Turns decoded combat packets into timed records (casts, skill uses, health, deaths and revivals,
 * stagger, effects and effect ends) and keeps enough state to seed a fight that starts later. Read
 * picks a parser by opcode, updates the per-entity health, effect and last-use maps, and passes
 * each record to Emit. Emit adds it to the active fight, if any, with time relative to the fight
 * start, and to a short rolling history. Begin copies current health, still-running effects and
 * the last two seconds of other history into a new fight.
 */
using System.Buffers.Binary;

namespace Seltatra.Tools;

sealed class CombatTelemetry
{
    readonly List<(long Ms, object Value)> recent = new();
    readonly Dictionary<uint, CombatHp> hp = new();
    readonly Dictionary<(uint Target, uint Instance), (long Start, CombatEffect Value)> buffs = new();
    readonly Dictionary<(uint Actor, int Skill), long> lastUse = new();

    internal void Reset() { recent.Clear(); hp.Clear(); buffs.Clear(); lastUse.Clear(); }

    internal void Read(ushort opcode, ReadOnlySpan<byte> b, long at, CombatFight? fight)
    {
        // Opcode 2360 is parsed with a windup duration and only emits the cast; only 568 can also
        // produce a CombatUse.
        if (opcode is 568 or 2360 && TryAim(b, opcode == 2360, out var aim))
        {
            Emit(at, aim, fight);
            // Repeats of the same actor and skill within 100 ms count as a single use.
            if (opcode == 568 && (!lastUse.TryGetValue((aim.Actor, aim.Skill), out var used) || at - used > 100))
            {
                lastUse[(aim.Actor, aim.Skill)] = at;
                Emit(at, new CombatUse(0, aim.Actor, aim.Skill), fight);
            }
        }
        else if (opcode == 141 && TryHp(b, out var point))
        {
            // An update without a maximum keeps the last known one while the current value still fits under it.
            var before = hp.GetValueOrDefault(point.Entity);
            // For example, a known maximum of 1000 and an update of 800 keeps 1000; an update of
            // 1200 leaves the maximum null.
            if (point.Maximum is null && before?.Maximum is { } maximum && point.Current <= maximum) point = point with { Maximum = maximum };
            hp[point.Entity] = point; Emit(at, point, fight);
            // If the entity was never seen, before?.Current is null, so a first update at 0 emits
            // a death but a first positive update emits no revival.
            if (point.Current == 0 && before?.Current != 0) Emit(at, new CombatLife(0, point.Entity, true), fight);
            else if (point.Current > 0 && before?.Current == 0) Emit(at, new CombatLife(0, point.Entity, false), fight);
        }
        else if (opcode == 1504 && TryStagger(b, out var stagger))
        {
            Emit(at, stagger, fight);
        }
        else if ((opcode == 10808 || opcode == 11064) && TryBuff(b, opcode == 11064, out var effect))
        {
            // Once the map reaches 10,000 entries it is emptied at once, so Begin cannot carry any
            // effect seen before that point.
            if (buffs.Count >= 10_000) buffs.Clear();
            buffs[(effect.Target, effect.Instance)] = (at, effect); Emit(at, effect, fight);
        }
        else if (opcode == 11320 && TryBuffEnd(b, out var target, out var ended))
            foreach (var instance in ended)
            {
                buffs.Remove((target, instance));
                Emit(at, new CombatEffect(0, target, instance, 0, 0, 0, 0, true, false), fight);
            }
        // Both maps are simply cleared when they grow past 10,000, which drops all remembered
        // health and the 100 ms repeat window.
        if (hp.Count > 10_000) hp.Clear();
        if (lastUse.Count > 10_000) lastUse.Clear();
    }

    void Emit(long at, object value, CombatFight? fight)
    {
        if (fight is not null) Append(fight, at - fight.StartMs, value);
        recent.Add((at, value));
        // The history keeps at most 10 seconds and 4000 entries; the time pass runs only when the
        // oldest entry is too old or the count is over, and the count trim runs after it.
        if (recent.Count > 4000 || recent.Count > 0 && at - recent[0].Ms > 10_000)
            recent.RemoveAll(r => at - r.Ms > 10_000);
        if (recent.Count > 4000) recent.RemoveRange(0, recent.Count - 4000);
    }

    internal void Begin(CombatFight fight)
    {
        foreach (var health in hp.Values) fight.Health.Add(health with { Ms = 0 });
        // Effects seen before the fight carry over with their remaining duration; untimed ones (-1) stay open.
        foreach (var (seenAt, sourceValue) in buffs.Values)
        {
            // Example: an effect seen at 1000 ms lasting 5000 ms, with the fight starting at 3000
            // ms, carries over with 3000 ms left; a start at 7000 ms skips it.
            long offset = fight.StartMs - seenAt;
            var active = sourceValue with { Ms = 0 };
            if (active.DurationMs >= 0 && offset >= active.DurationMs) continue;
            fight.Effects.Add(active with {
                Carried = true,
                DurationMs = active.DurationMs < 0 ? -1 : (int)Math.Max(0, active.DurationMs - offset)
            });
        }
        // Health and effects are left out here because the two loops above already added them from
        // the maps; the rest is replayed with negative times, up to two seconds before the start.
        foreach (var (ms, value) in recent.Where(r => r.Ms >= fight.StartMs - 2000 && r.Value is not (CombatEffect or CombatHp)))
            Append(fight, ms - fight.StartMs, value);
    }

    static void Append(CombatFight f, long ms, object value)
    {
        // Each list has its own cap; a record past it, or of any other type, is dropped without
        // error.
        switch (value)
        {
            case CombatCast cast when f.Casts.Count < 100_000: f.Casts.Add(cast with { Ms = ms }); break;
            case CombatHp point when f.Health.Count < 200_000: f.Health.Add(point with { Ms = ms }); break;
            case CombatLife life when f.Life.Count < 10_000: f.Life.Add(life with { Ms = ms }); break;
            case CombatStagger stagger when f.Staggers.Count < 100_000: f.Staggers.Add(stagger with { Ms = ms }); break;
            case CombatEffect effect when f.Effects.Count < 100_000: f.Effects.Add(effect with { Ms = ms }); break;
            case CombatUse use when f.Uses.Count < 100_000: f.Uses.Add(use with { Ms = ms }); break;
        }
    }

    internal static bool TryAim(ReadOnlySpan<byte> b, bool windup, out CombatCast? cast)
    {
        cast = null;
        int offset = 0;
        // The length check covers the skipped byte, the four-byte skill and the two bytes after it
        // that are read before the target.
        if (!CombatProtocol.Id(b, ref offset, out uint actor) || actor > 10_000_000 || offset + 8 > b.Length) return false;
        offset++;
        int skill = BinaryPrimitives.ReadInt32LittleEndian(b[offset..]); offset += 4;
        if (skill is < 1 or > 300_000_000) return false;
        // Only the second of the two bytes is kept; its bit 2 signals that a position follows the
        // rotation.
        byte optional = b[offset + 1]; offset += 2;
        if (!CombatProtocol.Var(b, ref offset, out long target) || target > 10_000_000 || offset + 4 > b.Length) return false;
        float rotation = BinaryPrimitives.ReadSingleLittleEndian(b[offset..]); offset += 4;
        if (!float.IsFinite(rotation) || Math.Abs(rotation) > 720) return false;
        double? x = null, y = null;
        if ((optional & 2) != 0)
        {
            if (offset + 12 > b.Length) return false;
            float rawX = BinaryPrimitives.ReadSingleLittleEndian(b[offset..]);
            float rawY = BinaryPrimitives.ReadSingleLittleEndian(b[(offset + 4)..]);
            float z = BinaryPrimitives.ReadSingleLittleEndian(b[(offset + 8)..]);
            offset += 12;
            // Z is read and checked but not stored.
            if (!float.IsFinite(rawX) || !float.IsFinite(rawY) || !float.IsFinite(z) || Math.Abs(rawX) > 10_000_000 || Math.Abs(rawY) > 10_000_000) return false;
            x = rawX; y = rawY;
        }
        long windupMs = 0;
        if (windup && (!CombatProtocol.Var(b, ref offset, out windupMs) || windupMs is < 50 or > 120_000)) return false;
        cast = new CombatCast(0, actor, skill, (uint)target, (int)windupMs, rotation, x, y);
        return true;
    }

    internal static bool TryHp(ReadOnlySpan<byte> b, out CombatHp? hp)
    {
        hp = null;
        int offset = 0;
        if (!CombatProtocol.Id(b, ref offset, out uint id) || offset >= b.Length) return false;
        byte flags = b[offset++];
        // Only bits 0 and 1 are allowed: bit 0 adds a block of five-byte entries to skip, bit 1 a
        // list of nine-byte kind and value pairs.
        if ((flags & ~0x03) != 0) return false;
        if ((flags & 1) != 0)
        {
            if (offset >= b.Length) return false;
            int effects = b[offset++];
            if (offset + effects * 5 > b.Length) return false;
            offset += effects * 5;
        }
        long? current = null, maximum = null;
        if ((flags & 2) != 0)
        {
            if (offset >= b.Length) return false;
            int count = b[offset++];
            for (int i = 0; i < count; i++)
            {
                if (offset + 9 > b.Length) return false;
                byte kind = b[offset++];
                long value = BinaryPrimitives.ReadInt64LittleEndian(b[offset..]);
                offset += 8;
                // Kind 0 is the current value and kind 7 the maximum; other kinds are skipped, and
                // a repeated kind keeps the last one.
                if (kind == 0) current = value;
                else if (kind == 7) maximum = value;
            }
        }
        // The body must be used up exactly and a current value must be present and non-negative.
        if (offset != b.Length || current is not >= 0) return false;
        // A maximum that is not positive or is below the current value becomes null.
        hp = new CombatHp(0, id, current.Value, maximum is { } max && max > 0 && max >= current.Value ? max : null);
        return true;
    }

    internal static bool TryStagger(ReadOnlySpan<byte> b, out CombatStagger? value)
    {
        value = null;
        int offset = 0;
        if (!CombatProtocol.Id(b, ref offset, out uint entity) || offset + 2 > b.Length) return false;
        // Two shapes are accepted: the bytes 0 and 3 ending the body give the flag set true with
        // zero values, or 3 and 1 followed by a maximum and current value.
        if (b[offset] == 0 && b[offset + 1] == 3 && offset + 2 == b.Length)
        {
            value = new CombatStagger(0, entity, true, 0, 0);
            return true;
        }
        if (b[offset] != 3 || b[offset + 1] != 1 || offset + 10 > b.Length) return false;
        uint maximum = BinaryPrimitives.ReadUInt32LittleEndian(b[(offset + 2)..]);
        uint current = BinaryPrimitives.ReadUInt32LittleEndian(b[(offset + 6)..]);
        if (maximum == 0 || maximum > 1_000_000 || current > maximum) return false;
        value = new CombatStagger(0, entity, false, current, maximum);
        return true;
    }

    internal static bool TryBuff(ReadOnlySpan<byte> b, bool renewed, out CombatEffect? value)
    {
        value = null; int o = 0;
        if (!CombatProtocol.Id(b, ref o, out uint target) || o + 2 > b.Length) return false;
        // Only the non-renewed form requires this byte to be 1; the byte after it is skipped in
        // both forms.
        if (!renewed && b[o++] != 1) return false;
        o++;
        if (!CombatProtocol.Id(b, ref o, out uint instance) || o + 20 > b.Length) return false;
        uint effectCode = BinaryPrimitives.ReadUInt32LittleEndian(b[o..]);
        uint wireDuration = BinaryPrimitives.ReadUInt32LittleEndian(b[(o + 4)..]);
        uint serverRemaining = BinaryPrimitives.ReadUInt32LittleEndian(b[(o + 8)..]);
        // Of the 20 bytes, only the first 12 are read.
        o += 20;
        if (effectCode is < 10 or > 2_999_999_999 || !CombatProtocol.Id(b, ref o, out uint caster) || caster > 10_000_000)
            return false;
        // When serverRemaining is non-zero, uint.MaxValue cast to int gives -1, which Begin treats
        // as untimed; otherwise the duration is capped at 86,400,000 ms.
        value = new CombatEffect(0, target, instance, effectCode, (int)(effectCode / 10), caster,
            (int)(serverRemaining != 0 ? uint.MaxValue : Math.Min(wireDuration, 86_400_000)),
            false, false);
        return true;
    }

    // Removes one or more active effect instances from a target.
    internal static bool TryBuffEnd(ReadOnlySpan<byte> b, out uint target, out uint[] instances)
    {
        target = 0; instances = [];
        int offset = 0;
        if (!CombatProtocol.Id(b, ref offset, out target) || offset >= b.Length) return false;
        int count = b[offset++];
        // One to 64 entries; each is a kind byte, an instance id and one skipped byte, with extra
        // data after it for kind 7.
        if (count is < 1 or > 64) return false;
        var removed = new List<uint>();
        for (int i = 0; i < count; i++)
        {
            if (offset >= b.Length) return false;
            int kind = b[offset++];
            if (!CombatProtocol.Id(b, ref offset, out uint instance) || offset >= b.Length) return false;
            offset++;
            if (kind == 7)
            {
                if (!CombatProtocol.Var(b, ref offset, out _) || offset + 8 > b.Length) return false;
                offset += 8;
            }
            else if (kind != 0) return false;
            removed.Add(instance);
        }
        // Any leftover bytes reject the whole list, so no partial removal is reported.
        if (offset != b.Length) return false;
        instances = removed.ToArray();
        return true;
    }
}

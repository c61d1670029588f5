using System.Text.Json;
using static Seltatra.Tests.Combat.CombatBodies;

namespace Seltatra.Tests.Combat;

public sealed class CombatStoreTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("combat").FullName;
    // Near the real clock, so the store's own one-second idle check closes nothing mid-test.
    readonly long t = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public void Dispose() => Directory.Delete(dir, true);

    static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value);

    static JsonElement PlayerIn(JsonElement fight, uint id) =>
        fight.GetProperty("players").EnumerateArray().Single(p => p.GetProperty("Id").GetUInt32() == id);

    [Theory]
    [InlineData(Own, Monster, 500, 0, true)]        // own hits a monster
    [InlineData(Mate, Monster, 500, 0, true)]       // a raid member hits it
    [InlineData(Monster, Mate, 500, 0, true)]       // a member is hit
    [InlineData(300u, Monster, 500, 0, false)]      // a named stranger outside the raid
    [InlineData(Own, Own, 500, 0, false)]           // own skill costing own health
    [InlineData(Mate, Own, 0, 500, false)]          // a heal alone
    public void OnlyDamageBetweenTheGroupAndAnOutsiderOpensAFight(uint actor, uint target, long amount, long heal, bool opens)
    {
        using var store = Group(dir, t);
        // 300 is named "Autre" but is not in the group, which makes it the named stranger in the
        // fourth case.
        store.OnFrame(Conn, t, 1165, Seen(300, "Autre"));
        store.OnFrame(Conn, t + 100, 1336, Tick(actor, target, 11000001, amount, heal));
        var snapshot = Json(store.Snapshot(time: t + 200));
        Assert.Equal(opens ? "fighting" : "waiting", snapshot.GetProperty("state").GetString());
        // The single tick is counted as accepted only when it opens the fight.
        Assert.Equal(opens ? 1 : 0, snapshot.GetProperty("accepted").GetInt64());
    }

    [Fact]
    public void SummonHitsWaitForTheirOwnerAndStrangersSummonsAreNotCredited()
    {
        using var store = Group(dir, t, "Tiers", "Tiers2");
        store.OnFrame(Conn, t, 16694, Spawn(501, 300));
        // 400 is named before its summon hits, so it is a known stranger. Its summon's hit is not
        // parked and is never credited.
        store.OnFrame(Conn, t, 1165, Seen(400, "Autre"));
        store.OnFrame(Conn, t, 16694, Spawn(502, 400));
        store.OnFrame(Conn, t + 100, 1080, Direct(501, Monster, 16000001, 300));
        store.OnFrame(Conn, t + 200, 1080, Direct(502, Monster, 16000001, 900));
        var parked = Json(store.Snapshot(time: t + 300));
        // Only the hit from 501, whose owner is still unnamed, waits.
        Assert.Equal(("waiting", 1L), (parked.GetProperty("state").GetString(), parked.GetProperty("unresolved").GetInt64()));

        // Naming the owner releases its parked hit, at the time it was seen.
        store.OnFrame(Conn, t + 2000, 1165, Seen(300, "Tiers"));
        var fight = Json(store.Snapshot(time: t + 2100));
        Assert.Equal(0, fight.GetProperty("unresolved").GetInt64());
        // The fight starts at the parked hit's time (t+100), not when its owner was named
        // (t+2000).
        Assert.Equal(t + 100, fight.GetProperty("startMs").GetInt64());
        Assert.Equal(300, PlayerIn(fight.GetProperty("fight"), 300).GetProperty("Damage").GetInt64());
        Assert.Equal(300, fight.GetProperty("fight").GetProperty("totalDamage").GetInt64());

        // Past 3 s a parked hit is dropped.
        store.OnFrame(Conn, t + 2200, 16694, Spawn(503, 600));
        // The owner is named at t+5400, 3100 ms after this hit, so the hit is dropped.
        store.OnFrame(Conn, t + 2300, 1080, Direct(503, Monster, 16000001, 50));
        store.OnFrame(Conn, t + 5400, 1165, Seen(600, "Tiers2"));
        store.OnFrame(Conn, t + 5400, 1080, Direct(Own, Monster, 11000001, 1));
        // 301 = the released 300 + own 1. The dropped 50 is not counted.
        Assert.Equal(301, Json(store.Snapshot(time: t + 5500)).GetProperty("fight").GetProperty("totalDamage").GetInt64());
    }

    [Fact]
    public void FightClosesAfterTenIdleSecondsAndHealsDoNotExtendIt()
    {
        using var store = Group(dir, t);
        store.OnFrame(Conn, t, 1080, Direct(Own, Monster, 11000001, 100));
        // This heal lands in the idle gap but does not count as activity. The next damage comes
        // exactly 10 s after the first hit and closes that fight.
        store.OnFrame(Conn, t + 6000, 1336, Tick(Mate, Own, 17010001, 0, 80));
        store.OnFrame(Conn, t + 10000, 1080, Direct(Own, Monster, 11000001, 200));
        // 9999 ms after the previous hit, so the second fight is still open at t+20000.
        store.OnFrame(Conn, t + 19999, 1080, Direct(Own, Monster, 11000001, 300));
        var snapshot = Json(store.Snapshot(time: t + 20000));
        Assert.Equal(1, snapshot.GetProperty("totalFights").GetInt32());
        var closed = snapshot.GetProperty("recent")[0];
        Assert.Equal((1000L, 100L), (closed.GetProperty("DurationMs").GetInt64(), closed.GetProperty("Damage").GetInt64()));
        Assert.Contains("10 s", closed.GetProperty("Reason").GetString());
        // The open fight holds 200 + 300 = 500.
        Assert.Equal(500, snapshot.GetProperty("fight").GetProperty("totalDamage").GetInt64());
    }
}

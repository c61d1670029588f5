using System.Text.Json;
using Seltatra.Tools;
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

    [Fact]
    public void FightFromFramesCreditsPlayersSkillsHealsSummonsAndKeepsTheReplay()
    {
        using var store = Group(dir, t);
        store.OnFrame(Conn, t, 16694, Spawn(500, Mate));
        store.OnFrame(Conn, t + 100, 1080, Direct(Own, Monster, 11000001, 1000, critical: true));
        store.OnFrame(Conn, t + 600, 1080, Direct(Mate, Monster, 17000001, 400));
        store.OnFrame(Conn, t + 1200, 1080, Direct(500, Monster, 16000001, 300));
        store.OnFrame(Conn, t + 1500, 1080, Direct(Monster, Own, 3000001, 250));
        store.OnFrame(Conn, t + 1700, 1336, Tick(Mate, Own, 17010001, 0, 150));

        var live = Json(store.Snapshot(time: t + 2000));
        Assert.Equal("fighting", live.GetProperty("state").GetString());
        var fight = live.GetProperty("fight");
        Assert.Equal(1700, fight.GetProperty("totalDamage").GetInt64());
        var own = PlayerIn(fight, Own);
        Assert.Equal((1000L, 250L, 1L), (own.GetProperty("Damage").GetInt64(), own.GetProperty("Taken").GetInt64(), own.GetProperty("Critical").GetInt64()));
        var mate = PlayerIn(fight, Mate);
        Assert.Equal((700L, 150L), (mate.GetProperty("Damage").GetInt64(), mate.GetProperty("Healing").GetInt64()));
        Assert.Equal([16000001, 17000001, 17010001], mate.GetProperty("skills").EnumerateArray().Select(s => s.GetProperty("Id").GetInt32()).Order());
        Assert.Equal([(0, 1400L), (1, 300L)], fight.GetProperty("curve").EnumerateArray().Select(p => (p.GetProperty("second").GetInt32(), p.GetProperty("damage").GetInt64())));
        Assert.Equal([Monster], fight.GetProperty("targets").EnumerateArray().Select(x => x.GetProperty("id").GetUInt32()));

        var id = fight.GetProperty("Id").GetString()!;
        store.Apply("finish");
        var saved = Json(store.Snapshot(time: t + 3000));
        Assert.Equal("waiting", saved.GetProperty("state").GetString());
        Assert.Equal(id, saved.GetProperty("recent")[0].GetProperty("Id").GetString());
        var replay = Json(store.Replay(id)).GetProperty("events").EnumerateArray()
            .Select(e => (e.GetProperty("Ms").GetInt64(), e.GetProperty("Actor").GetUInt32())).ToArray();
        Assert.Equal([(0, Own), (500, Mate), (1100, Mate), (1400, Monster), (1600, Mate)], replay);
    }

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
        store.OnFrame(Conn, t, 1165, Seen(300, "Autre"));
        store.OnFrame(Conn, t + 100, 1336, Tick(actor, target, 11000001, amount, heal));
        var snapshot = Json(store.Snapshot(time: t + 200));
        Assert.Equal(opens ? "fighting" : "waiting", snapshot.GetProperty("state").GetString());
        Assert.Equal(opens ? 1 : 0, snapshot.GetProperty("accepted").GetInt64());
    }

    [Fact]
    public void SummonHitsWaitForTheirOwnerAndStrangersSummonsAreNotCredited()
    {
        using var store = Group(dir, t, "Tiers", "Tiers2");
        store.OnFrame(Conn, t, 16694, Spawn(501, 300));
        store.OnFrame(Conn, t, 1165, Seen(400, "Autre"));
        store.OnFrame(Conn, t, 16694, Spawn(502, 400));
        store.OnFrame(Conn, t + 100, 1080, Direct(501, Monster, 16000001, 300));
        store.OnFrame(Conn, t + 200, 1080, Direct(502, Monster, 16000001, 900));
        var parked = Json(store.Snapshot(time: t + 300));
        Assert.Equal(("waiting", 1L), (parked.GetProperty("state").GetString(), parked.GetProperty("unresolved").GetInt64()));

        // Naming the owner releases its parked hit, at the time it was seen.
        store.OnFrame(Conn, t + 2000, 1165, Seen(300, "Tiers"));
        var fight = Json(store.Snapshot(time: t + 2100));
        Assert.Equal(0, fight.GetProperty("unresolved").GetInt64());
        Assert.Equal(t + 100, fight.GetProperty("startMs").GetInt64());
        Assert.Equal(300, PlayerIn(fight.GetProperty("fight"), 300).GetProperty("Damage").GetInt64());
        Assert.Equal(300, fight.GetProperty("fight").GetProperty("totalDamage").GetInt64());

        // Past 3 s a parked hit is dropped.
        store.OnFrame(Conn, t + 2200, 16694, Spawn(503, 600));
        store.OnFrame(Conn, t + 2300, 1080, Direct(503, Monster, 16000001, 50));
        store.OnFrame(Conn, t + 5400, 1165, Seen(600, "Tiers2"));
        store.OnFrame(Conn, t + 5400, 1080, Direct(Own, Monster, 11000001, 1));
        Assert.Equal(301, Json(store.Snapshot(time: t + 5500)).GetProperty("fight").GetProperty("totalDamage").GetInt64());
    }

    [Fact]
    public void FightClosesAfterTenIdleSecondsAndHealsDoNotExtendIt()
    {
        using var store = Group(dir, t);
        store.OnFrame(Conn, t, 1080, Direct(Own, Monster, 11000001, 100));
        store.OnFrame(Conn, t + 6000, 1336, Tick(Mate, Own, 17010001, 0, 80));
        store.OnFrame(Conn, t + 10000, 1080, Direct(Own, Monster, 11000001, 200));
        store.OnFrame(Conn, t + 19999, 1080, Direct(Own, Monster, 11000001, 300));
        var snapshot = Json(store.Snapshot(time: t + 20000));
        Assert.Equal(1, snapshot.GetProperty("totalFights").GetInt32());
        var closed = snapshot.GetProperty("recent")[0];
        Assert.Equal((1000L, 100L), (closed.GetProperty("DurationMs").GetInt64(), closed.GetProperty("Damage").GetInt64()));
        Assert.Contains("10 s", closed.GetProperty("Reason").GetString());
        Assert.Equal(500, snapshot.GetProperty("fight").GetProperty("totalDamage").GetInt64());
    }
}

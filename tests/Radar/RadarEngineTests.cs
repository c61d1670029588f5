using CubeRadar.Core.Radar;
using static Seltatra.Tests.Radar.Bodies;

namespace Seltatra.Tests.Radar;

public sealed class RadarEngineTests : IDisposable
{
    const long T0 = 1_700_000_000_000;
    readonly string dir = Directory.CreateTempSubdirectory("radar").FullName;
    readonly SqliteRadarStore store;
    readonly RadarEngine engine;

    public RadarEngineTests()
    {
        store = new(Path.Combine(dir, "tracking.db"), "tools_1");
        engine = new(new RadarConfig(new HashSet<ushort> { 13110 }, null, new HashSet<uint> { 9001 }), store, null);
        engine.SetOwnFaction("Elyos");
        engine.OnFrame(T0, 13110, Identity(100, "Moi", 1, 50));
        engine.OnFrame(T0, 8502, Zone(7, 100000, 100000, 500));
    }

    public void Dispose() { store.Dispose(); Directory.Delete(dir, true); }

    PlayerView Player(uint id) => Assert.Single(engine.Snapshot().Players, p => p.EntityId == id);

    [Theory]
    [InlineData("-y", 0f, -1000f, 0.0, "N")]
    [InlineData("-y", 1000f, 0f, 90.0, "E")]
    [InlineData("-y", -1000f, 1000f, 225.0, "SO")]
    [InlineData("+y", 0f, -1000f, 180.0, "S")]
    [InlineData("+x", 1000f, 0f, 0.0, "N")]
    [InlineData("+x", 0f, 1000f, 90.0, "E")]
    [InlineData("-x", 0f, 1000f, 270.0, "O")]
    [InlineData("-y", 1000f, -2415f, 22.5, "N")]
    [InlineData("-y", 1000f, -2413f, 22.5, "NE")]
    public void BearingAndCompassTurnWithTheNorth(string north, float dx, float dy, double bearing, string compass)
    {
        engine.SetNorth(north);
        engine.OnFrame(T0, 17718, Identity(201, "Autre", 2));
        engine.OnFrame(T0, 6711, Move(201, 100000 + dx, 100000 + dy, 800));
        var p = Player(201);
        Assert.Equal(bearing, p.Bearing!.Value, 1);
        Assert.Equal(compass, p.Compass);
        Assert.Equal(300, p.DzUnits);
        Assert.Equal(north, engine.Snapshot().Orientation.North);
    }

    [Theory]
    [InlineData("")]
    [InlineData("y")]
    [InlineData("+z")]
    [InlineData("nord")]
    public void NorthRefusesAnythingButTheFourAxes(string north)
    {
        engine.SetNorth("+x");
        Assert.Throws<FormatException>(() => engine.SetNorth(north));
        Assert.Equal("+x", engine.Snapshot().Orientation.North);
    }

    [Fact]
    public void FactionRefusesUnknownNames() => Assert.Throws<FormatException>(() => engine.SetOwnFaction("Auto"));

    [Theory]
    [InlineData(RadarEngine.StaleMs, false)]
    [InlineData(RadarEngine.StaleMs + 1, true)]
    public void AFixIsStaleOnlyPastTheLimit(long later, bool stale)
    {
        engine.OnFrame(T0, 17718, Identity(201, "Autre", 0));
        engine.OnFrame(T0 + later, 6711, Move(201, 100000, 90000, 500));
        // The own character moves at T0 + later, the other stays behind.
        engine.OnFrame(T0 + later, 6711, Move(100, 100000, 100000, 500));
        engine.OnFrame(T0 + 2 * later, 0x0036, new byte[8]);
        var p = Player(201);
        Assert.Equal(later, p.PositionAgeMs);
        Assert.Equal(stale, p.PositionStale);
        Assert.Equal(stale, p.DistanceEstimated);
        Assert.Null(p.IsEnemy);
    }

    [Fact]
    public void AnotherZoneForgetsThePlayersAndAnOlderFixIsIgnored()
    {
        engine.OnFrame(T0 + 10, 17718, Identity(201, "Autre", 2));
        engine.OnFrame(T0 + 10, 6711, Move(201, 100000, 90000, 500));
        engine.OnFrame(T0 + 5, 6711, Move(201, 100000, 80000, 500));
        Assert.Equal(100, Player(201).DistanceM);
        engine.OnFrame(T0 + 20, 8502, Zone(7, 100000, 100000, 500));
        Assert.Single(engine.Snapshot().Players);
        engine.OnFrame(T0 + 30, 8502, Zone(8, 100000, 100000, 500));
        Assert.Empty(engine.Snapshot().Players);
    }

    [Theory]
    [InlineData(500f, 1)]
    [InlineData(501f, 0)]
    public void ACubeVanishingWithinReachWasOpenedBySelf(float away, int opened)
    {
        engine.OnFrame(T0, 16694, Spawn(300, 9001, 100000 + away, 100000));
        engine.OnFrame(T0 + 1, 18230, Removed(300));
        Assert.Equal(opened, Assert.Single(store.History()).OpenedBySelf);
    }

    [Fact]
    public void CubesCountOncePerSessionAndMakeTheRing()
    {
        engine.OnFrame(T0, 16694, Spawn(300, 9001, 110000, 100000));
        engine.OnFrame(T0, 16694, Spawn(301, 4, 110000, 120000));
        Assert.Null(engine.Snapshot().Ring);
        engine.OnFrame(T0 + 1, 18230, Removed(300));
        engine.OnFrame(T0 + 2, 16694, Spawn(300, 9001, 110000, 100000));
        engine.OnFrame(T0 + 3, 16694, Spawn(302, 9001, 110000, 102000));
        var ring = engine.Snapshot().Ring!;
        Assert.Equal((110000.0, 101000.0, 1000.0, 2), (ring.X, ring.Y, ring.Uncertainty, ring.Events));
        Assert.Equal([(100000.0, 1, T0 + 2), (102000.0, 1, T0 + 3)],
            store.History().Select(s => (s.Y, s.Sightings, s.LastSeenMs)).OrderBy(s => s.Item1));
    }
}

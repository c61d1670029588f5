using CubeRadar.Core.Capture;
using CubeRadar.Core.Dump;
using CubeRadar.Core.Protocol;
using CubeRadar.Core.Radar;
using Seltatra.Tests.Support;
using static Seltatra.Tests.Radar.Bodies;
using static Seltatra.Tests.Support.CaptureBuilder;

namespace Seltatra.Tests.Radar;

public class RadarCaptureTests
{
    /// <summary>The shipped config folder, found upwards from the test's output folder.</summary>
    static string ShippedConfig()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "002_SeltatraTools", "assets", "config")))
                return Path.Combine(d.FullName, "002_SeltatraTools", "assets", "config");
        throw new DirectoryNotFoundException("assets/config");
    }

    [Fact]
    public void ACaptureThroughTheSessionTapFillsTheRadarAndTheStoreOutlivesIt()
    {
        var root = Directory.CreateTempSubdirectory("radar").FullName;
        try
        {
            var config = Directory.CreateDirectory(Path.Combine(root, "config")).FullName;
            foreach (var file in Directory.GetFiles(ShippedConfig())) File.Copy(file, Path.Combine(config, Path.GetFileName(file)));
            // The shipped files name cube 9001 but no spot: the test adds one.
            File.AppendAllText(Path.Combine(config, "spots.csv"), "7,100120,100010,480\n");
            var cfg = RadarConfig.Load(Path.Combine(config, "radar.json"), Path.Combine(config, "cubes.json"), root);
            var db = Path.Combine(root, "tracking.db");

            using (var store = new SqliteRadarStore(db, "tools_1"))
            using (var session = new DumpSession(OpcodeBook.Load(Path.Combine(config, "opcodes.json")), new DumpOptions()))
            {
                var engine = new RadarEngine(cfg, store, SpotIndex.TryLoad(cfg.SpotsCsv));
                engine.SetOwnFaction("Elyos");
                engine.SetNorth("-y");
                session.Tap = (flow, in meta, body) => engine.OnFrame(flow.TimeMs, meta.Opcode, body);
                var capture = new CaptureBuilder().Syn().Frames(
                    Frame(13110, Identity(100, "Moi", 1, 50)),
                    Frame(8502, Zone(7, 100000, 100000, 500)),
                    Frame(17718, Identity(201, "Ennemi", 2, 3)),
                    Frame(6711, Move(201, 100000, 90000, 600)),
                    Frame(17718, Identity(202, "Ami", 1)),
                    Frame(6711, Move(202, 105000, 100000, 500)),
                    Frame(17718, Identity(203, "Parti", 2)),
                    Frame(18230, Removed(203)),
                    Frame(16694, Spawn(300, 9001, 100100, 100000)),
                    Frame(18230, Removed(300))).Write(Path.Combine(root, "radar.pcapng"));
                CaptureFileSource.ReadAll(capture, packet => session.OnPacket(packet, "test0"));

                var snapshot = engine.Snapshot();
                Assert.Equal(100u, engine.SelfId);
                Assert.Equal(["Ami", "Ennemi"], snapshot.Players.Select(p => p.Name));
                var friend = snapshot.Players[0];
                Assert.Equal((false, 50.0, 90.0, "E"), (friend.IsEnemy!.Value, friend.DistanceM!.Value, friend.Bearing!.Value, friend.Compass));
                var enemy = snapshot.Players[1];
                Assert.Equal((true, 100.0, 0.0, "N", "III"), (enemy.IsEnemy!.Value, enemy.DistanceM!.Value, enemy.Bearing!.Value, enemy.Compass, enemy.RankSymbol));
                Assert.Empty(snapshot.Cubes);
                Assert.Contains("\"zone\":\"7\"", store.Export(true));
            }

            using var reopened = new SqliteRadarStore(db, "tools_2");
            Assert.Equal(new HistorySpot("7", 100120, 100010, 480, 1, 1_700_000_000_450, 1), Assert.Single(reopened.History()));
            Assert.Equal("zone,x,y,z,sightings,last_seen_ms,opened_by_self\n7,100120,100010,480,1,1700000000450,1\n", reopened.Export(false));
        }
        finally { Directory.Delete(root, true); }
    }
}

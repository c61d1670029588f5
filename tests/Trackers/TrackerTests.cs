using System.Text.Json;
using Seltatra.Tools;

namespace Seltatra.Tests.Trackers;

/// <summary>
/// Each tracker gets frames the way TrackingService hands them over: flow id, arrival time, opcode,
/// body, and the character tuple ActivityStore.CharacterForFlow gives (key, name, server id).
/// </summary>
public sealed class TrackerTests : IDisposable
{
    static readonly (string Key, string Name, int Server)? Character = ("1301:alice", "Alice", 1301);
    readonly string dir = Directory.CreateTempSubdirectory("trackers").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value, new JsonSerializerOptions(JsonSerializerDefaults.Web));

    [Fact]
    public void Shipped_field_map_is_the_one_the_shared_feed_reads()
    {
        var root = AssetBundle.Prepare(dir);
        // The shared feed's readings must land on the configured field map, or they never meet the
        // local ones.
        var maps = Json(new FieldBossStore(root, dir).Snapshot(1301)).GetProperty("maps");
        Assert.Contains(maps.EnumerateArray(), m => m.GetProperty("key").GetString() == "World_L_A" && m.GetProperty("id").GetInt32() == BossKind.Field);
    }

    [Fact]
    public void Pantheon_save_that_fails_once_is_made_by_the_next_reading()
    {
        var pantheon = new PantheonStore(dir);
        var inTheWay = Directory.CreateDirectory(Path.Combine(dir, "pantheon.json.tmp"));
        pantheon.OnFrame(1, 1000, 0x3336, [], Character);
        inTheWay.Delete();
        pantheon.OnFrame(1, 2000, 0xAF8A, [2, 11, 0, 0, 0, 1, 12, 0, 0, 0, 0], Character);
        var saved = Json(new PantheonStore(dir).Snapshot("1301:alice", _ => true)).GetProperty("setup");
        Assert.Equal([11, 12], saved.GetProperty("owned").EnumerateArray().Select(x => x.GetInt32()));
    }

    /// <summary>Held readings are adopted only from 0 to 120 000 ms before the identification.</summary>
    [Theory]
    [InlineData(122_000, true)]
    [InlineData(122_001, false)]
    [InlineData(1_999, false)]
    public void Pantheon_setup_held_on_the_flow_is_adopted_only_within_its_window(long namedAt, bool adopted)
    {
        var pantheon = new PantheonStore(dir);
        byte[] owned = [2, 11, 0, 0, 0, 1, 12, 0, 0, 0, 0];
        pantheon.OnFrame(1, 1000, 0xAF8A, owned, null);
        pantheon.OnFrame(1, 2000, 0x96E2, [1, 2, 0], null);
        pantheon.OnFrame(1, namedAt, 0x3336, [], Character);
        var held = Json(pantheon.Snapshot(null, _ => true)).GetProperty("setup");
        Assert.Equal(adopted, held.GetProperty("owned").ValueKind == JsonValueKind.Array);
    }
}

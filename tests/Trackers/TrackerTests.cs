using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using Seltatra.Tools;

namespace Seltatra.Tests.Trackers;

/// <summary>
/// Each tracker gets frames the way TrackingService hands them over: flow id, arrival time, opcode,
/// body, and the character tuple ActivityStore.CharacterForFlow gives (key, name, server id).
/// </summary>
public sealed class TrackerTests : IDisposable
{
    static readonly (string Name, string Server, int Level)? Character = ("1301:alice", "Alice", 1301);
    readonly string dir = Directory.CreateTempSubdirectory("trackers").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    static JsonElement Json(object value) => JsonSerializer.SerializeToElement(value, new JsonSerializerOptions(JsonSerializerDefaults.Web));

    static void Put(byte[] b, int at, int value) => BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(at), value);

    [Fact]
    public void Shipped_data_files_let_the_trackers_start()
    {
        var root = AssetBundle.Prepare(dir);
        _ = new InventoryStock(root);
        _ = new ArcanaCapture(root);
        // The shared feed's readings must land on the configured field map, or they never meet the
        // local ones.
        var maps = Json(new FieldBossStore(root, dir).Snapshot(1301)).GetProperty("maps");
        Assert.Contains(maps.EnumerateArray(), m => m.GetProperty("key").GetString() == "World_L_A" && m.GetProperty("id").GetInt32() == BossKind.Field);
    }

    [Fact]
    public void Farm_counts_a_picked_up_drop_and_a_gather()
    {
        var farm = new FarmStore(dir);
        farm.Control("start");
        var drop = new byte[45]; Put(drop, 33, 77); Put(drop, 37, 152000001); Put(drop, 41, 3);
        var pickup = new byte[22]; pickup[0] = 1; Put(pickup, 9, 77); pickup[^1] = 1;
        var inventory = new byte[15]; inventory[0] = 1; Put(inventory, 11, 152000001);
        var gather = new byte[23]; gather[0] = 1; gather[1] = 0x3A; gather[2] = 5; Put(gather, 3, 152000002);
        farm.OnFrame(1, 1000, 7766, drop, Character);
        farm.OnFrame(1, 1100, 8022, pickup, Character);
        farm.OnFrame(1, 1200, 6998, inventory, Character);
        farm.OnFrame(1, 1300, 13197, gather, Character);
        var current = Json(farm.Snapshot()).GetProperty("current");
        var item = Assert.Single(current.GetProperty("items").EnumerateArray());
        Assert.Equal((152000001, 3L, "mob"), (item.GetProperty("itemId").GetInt32(), item.GetProperty("quantity").GetInt64(), item.GetProperty("source").GetString()));
        var counted = Assert.Single(current.GetProperty("gathers").EnumerateArray());
        Assert.Equal((152000002, 1, 1), (counted.GetProperty("itemId").GetInt32(), counted.GetProperty("success").GetInt32(), counted.GetProperty("upgraded").GetInt32()));
    }

    [Fact]
    public void Pets_list_held_before_the_owner_is_adopted_then_progresses()
    {
        using var pets = new PetStore(AssetBundle.Prepare(dir), dir);
        // Avatar 0, one pet (id twice, level 2), one progress row of 40.
        var list = new byte[26]; Put(list, 5, 5001); Put(list, 9, 5001); Put(list, 13, 2); list[4] = 1; list[17] = 1; Put(list, 18, 5001); Put(list, 22, 40);
        var progress = new byte[9]; progress[0] = 1; Put(progress, 1, 5001); Put(progress, 5, 10);
        pets.OnFrame(1, 1000, 0x90, list, null, _ => null);
        pets.OnFrame(1, 2000, 0x3336, [], Character, _ => null);
        pets.OnFrame(1, 3000, 0xd80, progress, Character, _ => null);
        var snapshot = Json(pets.Snapshot());
        var pet = Assert.Single(snapshot.GetProperty("pets").EnumerateArray());
        Assert.Equal((5001, 2, 50), (pet.GetProperty("id").GetInt32(), pet.GetProperty("level").GetInt32(), pet.GetProperty("progress").GetInt32()));
        Assert.True(snapshot.GetProperty("complete").GetBoolean());
    }

    [Fact]
    public void Inventory_adds_the_bag_and_the_character_storage()
    {
        var stock = new InventoryStock([152000001]);
        // Two 14-byte records (item, quantity, container, slot), each with its kind byte 10 bytes before.
        var body = new byte[40];
        Put(body, 10, 152000001); body[14] = 4; body[22] = 1; body[23] = 3;
        Put(body, 26, 152000001); body[30] = 10; body[38] = 15;
        stock.OnFrame(1, 1000, 0x1156, body, Character?.Name, Character?.Server, Character?.Level ?? 0);
        var snapshot = Json(stock.Snapshot());
        Assert.True(snapshot.GetProperty("available").GetBoolean());
        Assert.Equal(14, snapshot.GetProperty("stock").GetProperty("152000001").GetInt64());
        Assert.Equal(4, snapshot.GetProperty("inventory").GetProperty("inventory").GetProperty("152000001").GetInt64());
    }

    [Fact]
    public void Arcana_card_is_published_when_its_owner_is_named()
    {
        var arcana = new ArcanaCapture(["10312345"]);
        var card = new byte[83];
        Put(card, 0, 10312345); card[4] = 1; card[12] = 0x0b; card[13] = 43;
        card[20] = 2; Put(card, 21, 500); card[34] = 7; card[62] = 1; card[63] = 3; Put(card, 65, 120);
        card[71] = 1; Put(card, 72, 900); card[76] = 1; card[77] = 1; Put(card, 78, 900); card[82] = 1;
        arcana.OnFrame(1, 1000, 0x1156, card, Character);
        arcana.OnFrame(1, 2000, 0x3336, [], Character);
        var snapshot = Json(arcana.Snapshot());
        Assert.True(snapshot.GetProperty("connected").GetBoolean());
        var read = Assert.Single(snapshot.GetProperty("cards").EnumerateArray());
        Assert.Equal(("arcana-compass", 2, 3), (read.GetProperty("slot").GetString(), read.GetProperty("enchant").GetInt32(), read.GetProperty("godId").GetInt32()));
        Assert.Equal(2, Assert.Single(read.GetProperty("lines").EnumerateArray()).GetProperty("level").GetInt32());
    }

    /// <summary>Held readings are adopted only from 0 to 120 000 ms before the identification.</summary>
    [Theory]
    [InlineData(122_000, true)]
    [InlineData(122_001, false)]
    [InlineData(1_999, false)]
    public void Pantheon_setup_held_on_the_flow_is_adopted_on_identification_and_saved(long namedAt, bool adopted)
    {
        var pantheon = new PantheonStore(dir);
        byte[] owned = [2, 11, 0, 0, 0, 1, 12, 0, 0, 0, 0];
        pantheon.OnFrame(1, 1000, 0xAF8A, owned, null);
        pantheon.OnFrame(1, 2000, 0x96E2, [1, 2, 0], null);
        pantheon.OnFrame(1, namedAt, 0x3336, [], Character);
        var held = Json(pantheon.Snapshot(null, _ => true)).GetProperty("setup");
        Assert.Equal(adopted, held.GetProperty("owned").ValueKind == JsonValueKind.Array);
        if (!adopted) return;
        // A fresh store reads the setup back from pantheon.json.
        var setup = Json(new PantheonStore(dir).Snapshot("1301:alice", _ => true)).GetProperty("setup");
        Assert.Equal([11, 12], setup.GetProperty("owned").EnumerateArray().Select(x => x.GetInt32()));
        Assert.Equal(11, setup.GetProperty("activeSlots")[0].GetInt32());
        Assert.Equal(1000, setup.GetProperty("activeMs").GetInt64());
        Assert.Equal(17, setup.GetProperty("presets").GetProperty("2").GetArrayLength());
        Assert.Equal(2000, setup.GetProperty("presetMs").GetProperty("2").GetInt64());
    }

    [Fact]
    public void Field_boss_reading_is_kept_then_replaced_by_a_newer_shared_one()
    {
        Directory.CreateDirectory(Path.Combine(dir, "config"));
        File.WriteAllText(Path.Combine(dir, "config", "field-bosses.json"), """{"maps":[{"key":"World_L_A","id":1010,"name":"Verteron","bosses":[{"npc":1,"x":0,"y":0,"name":"B"}]}]}""");
        var bosses = new FieldBossStore(dir, dir);
        // Map 1010, one dead boss: slot 101001 as a varint (1010 × 100 + 1), then its respawn time.
        var status = new byte[19]; Put(status, 2, 1010); status[6] = 1; status[8] = 0x89; status[9] = 0x95; status[10] = 0x06;
        BinaryPrimitives.WriteInt64LittleEndian(status.AsSpan(11), 1_700_000_900_000);
        bosses.OnFrame(1, 1_700_000_000_000, 401, status, 1301);
        var local = Assert.Single(Json(bosses.Snapshot(1301)).GetProperty("readings").EnumerateArray());
        Assert.Equal((1010, 1, false, 1_700_000_900_000L), (local.GetProperty("map").GetInt32(), local.GetProperty("slot").GetInt32(), local.GetProperty("alive").GetBoolean(), local.GetProperty("respawnMs").GetInt64()));
        var shared = BossCommunityFeed.Parse(Encoding.UTF8.GetBytes("""{"format":1,"server":1301,"updated":1700000050,"bosses":{"101001":{"confirmed":true,"reportedAt":1700000060,"state":"up"}}}"""), 1301, 1_700_000_100_000);
        var merged = Assert.Single(Json(bosses.Snapshot(1301, shared: shared)).GetProperty("readings").EnumerateArray());
        Assert.Equal((true, "a2tools"), (merged.GetProperty("alive").GetBoolean(), merged.GetProperty("source").GetString()));
    }
}

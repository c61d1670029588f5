using Seltatra.Tools;

namespace Seltatra.Tests.Activities;

public sealed class ActivityTests
{
    const int Kinah = 930100001;

    internal static byte[] Bytes(Action<BinaryWriter> write)
    {
        using var stream = new MemoryStream();
        using (var w = new BinaryWriter(stream)) write(w);
        return stream.ToArray();
    }

    /// <summary>One inventory record; reasons only in a modification list.</summary>
    internal static void Record(BinaryWriter w, byte type, long key, int item, long count, byte[]? reasons = null, int details = 0)
    {
        // Record layout: type (1), key (8), a zero byte, item (4), count (8), then bytes 1 and 7,
        // the optional reasons, a ushort detail length and that many bytes. Without reasons or
        // details a record is 26 bytes, so in a depot list the second record starts at 4 + 26 =
        // 30.
        w.Write(type); w.Write(key); w.Write((byte)0); w.Write(item); w.Write(count); w.Write((byte)1); w.Write((byte)7);
        if (reasons != null) w.Write(reasons);
        w.Write((ushort)details); w.Write(new byte[details]);
    }

    // The rebuilt frame: two opcode bytes, then a depot list of kinah and a non-currency item
    // with 3 detail bytes. The second record starts at 30.
    static byte[] Depot() => Bytes(w => { w.Write((ushort)0); w.Write((ushort)2); Record(w, 0, 11, Kinah, 12345); Record(w, 0, 12, 100, 1, details: 3); });

    [Theory]
    [InlineData("ok", CurrencyParseMode.Exact, 2)]
    [InlineData("count", CurrencyParseMode.Rejected, 3)]
    [InlineData("trailing", CurrencyParseMode.Rejected, 2)]
    [InlineData("short", CurrencyParseMode.Rejected, 2)]
    [InlineData("type", CurrencyParseMode.Rejected, 2)]
    [InlineData("key", CurrencyParseMode.Rejected, 2)]
    [InlineData("item", CurrencyParseMode.Rejected, 2)]
    [InlineData("amount", CurrencyParseMode.Rejected, 2)]
    public void DepotListReadsExactlyOrFallsBackToTheCurrencyScan(string fault, CurrencyParseMode mode, int declared)
    {
        var raw = Depot();
        switch (fault)
        {
            // Byte 2 is the low byte of the declared count. At 3, the list runs out after two
            // records.
            case "count": raw[2] = 3; break;
            case "trailing": raw = [.. raw, 0]; break;
            case "short": raw = raw[..^1]; break;
            // Offsets from the second record at 30: type at 30, key 31–38, item 40–43, count
            // 44–51. Setting 38 or 51 to 0x80 sets the top bit of a little-endian field and makes
            // it negative. Zeroing 40 and 41 turns item 100 into 0.
            case "type": raw[30] = 3; break;
            case "key": raw[38] = 0x80; break;
            case "item": raw[40] = raw[41] = 0; break;
            case "amount": raw[51] = 0x80; break;
        }
        var all = CurrencyItemParser.ParseAllExact(raw, 2, false);
        Assert.Equal((mode, declared, mode == CurrencyParseMode.Exact ? 2 : 0), (all.Mode, all.DeclaredCount, all.Items.Count));
        // Only the currency comes back: exactly, or found by the scan when the list is broken.
        var currencies = CurrencyItemParser.ParseDepotList(raw, 2);
        Assert.Equal(mode == CurrencyParseMode.Exact ? mode : CurrencyParseMode.Fallback, currencies.Mode);
        Assert.Equal(new CurrencyItem(11, Kinah, 12345, 1), Assert.Single(currencies.Items).Item);
    }

    [Fact]
    public void ModificationListKeepsReasonsAndRefusesWhatItCannotRead()
    {
        var raw = Bytes(w => { w.Write((ushort)0); w.Write((byte)1); Record(w, 1, 11, Kinah, 20000, [24, 0, 5]); });
        var change = Assert.Single(CurrencyItemParser.ParseModificationList(raw, 2).Items);
        Assert.Equal((ItemChangeType.Update, 24, 0, 5), (change.Type, (int)change.IncreaseReason, (int)change.DecreaseReason, (int)change.UpdateReason));
        // The count now says two entries while one is present, so the exact reading refuses the
        // list.
        raw[2] = 2;
        Assert.Equal(CurrencyParseMode.Rejected, CurrencyItemParser.ParseAllExact(raw, 2, true).Mode);
        // A broken list with no tracked currency in it, a missing count and an offset past the end.
        raw[13] ^= 1;
        Assert.Equal(CurrencyParseMode.Rejected, CurrencyItemParser.ParseModificationList(raw, 2).Mode);
        // Counts are read at the offset. One byte is left after it here, and none in the next
        // case.
        Assert.Equal(CurrencyParseMode.Rejected, CurrencyItemParser.ParseDepotList([0, 0, 1], 2).Mode);
        Assert.Equal(CurrencyParseMode.Rejected, CurrencyItemParser.ParseDepotList([0, 0], 3).Mode);
    }

    [Fact]
    public void CurrencyStackMovedOutOfTheCatalogueNoLongerCountsForItsOldPair()
    {
        var session = new CurrencySession();
        session.Apply(CurrencyItemParser.ParseDepotList(Depot(), 2), true, 1);
        var moved = Bytes(w => { w.Write((ushort)0); w.Write((byte)1); Record(w, 1, 11, Kinah, 12345, [24, 0, 0]); });
        moved[25] = 3; // the container byte: kinah in container 3 is outside the catalogue
        Assert.True(session.Apply(CurrencyItemParser.ParseModificationList(moved, 2), false, 2));
        // Snapshot keys join item and container. The stack that was in container 1 now counts 0
        // there.
        Assert.Equal(0, session.Snapshot()[$"{Kinah}:1"].Count);
    }

    [Theory]
    [InlineData(new byte[] { 0, 0, 1, 12, 1, 0, 0, 0, 3, 5 }, "1 activité(s) lue(s)")]
    [InlineData(new byte[] { 0, 0 }, "Liste d’activités illisible : nombre d’entrées absent ou invalide (2 octets)")]
    [InlineData(new byte[] { 0, 0, 2, 12, 1, 0, 0, 0, 3, 5 }, "Liste d’activités refusée : entrée 2 sur 2 illisible")]
    [InlineData(new byte[] { 0, 0, 1, 12, 1, 0, 0, 0, 3, 5, 9 }, "Liste d’activités refusée : 1 octet(s) en trop après 1 entrée(s)")]
    public void ExplainListSaysWhereAListStopped(byte[] frame, string text) => Assert.Equal(text, ActivityProtocol.ExplainList(frame));

    /// <summary>
    /// The id is written little-endian at offsets 2–5, so the default length leaves one byte after
    /// it and a length of 6 leaves none.
    /// </summary>
    internal static byte[] Quest(int id, int length = 7) { var b = new byte[length]; BitConverter.TryWriteBytes(b.AsSpan(2), id); return b; }

    [Fact]
    public void QuestsMoveFromAcceptedToRewarded()
    {
        var quests = new Dictionary<int, QuestObservation>();
        Assert.False(QuestProtocol.Apply(quests, 4237, Quest(5), 1));    // progress before acceptance
        Assert.False(QuestProtocol.Apply(quests, 4493, Quest(5, 6), 1)); // no byte after the id
        // Ids of zero and below are refused, and so is an unknown opcode.
        Assert.False(QuestProtocol.Apply(quests, 4493, Quest(0), 1));
        Assert.False(QuestProtocol.Apply(quests, 4493, Quest(-1), 1));
        Assert.False(QuestProtocol.Apply(quests, 1234, Quest(5), 1));
        Assert.Empty(quests);
        Assert.True(QuestProtocol.Apply(quests, 4493, Quest(5), 2));
        Assert.True(QuestProtocol.Apply(quests, 4237, Quest(5), 3));
        Assert.Equal(new QuestObservation(5, "progress", 3), quests[5]);
        Assert.True(QuestProtocol.Apply(quests, 3981, Quest(5), 4));
        // Once the quest is rewarded, a later progress frame is refused and the entry keeps its
        // reward time of 4.
        Assert.False(QuestProtocol.Apply(quests, 4237, Quest(5), 5));
        Assert.Equal(new QuestObservation(5, "rewarded", 4), quests[5]);
    }
}

using CubeRadar.Core.Protocol;
using static Seltatra.Tests.Radar.Bodies;

namespace Seltatra.Tests.Radar;

public class MessageTests
{
    [Fact]
    public void IdentityNeedsEveryByteUpToTheFactionAndReadsTheRankOnlyForOthers()
    {
        var body = Identity(300, "Aé", 2, word: 7, classCode: 9);
        // id 2 bytes, 5, length 1, name 3, server 2, class 4, faction 1.
        int least = 18;
        for (int cut = 0; cut < least; cut++) Assert.False(PlayerMessages.TryParseIdentity(body.AsSpan(0, cut), false, out _));
        Assert.True(PlayerMessages.TryParseIdentity(body.AsSpan(0, least), false, out var bare));
        Assert.Null(bare.RankCode);
        Assert.True(PlayerMessages.TryParseIdentity(body, false, out var other));
        Assert.Equal(new PlayerIdentity(300, "Aé", 9, PlayerFaction.Asmodian, 7), other);
        Assert.True(PlayerMessages.TryParseIdentity(body, true, out var self));
        Assert.Null(self.RankCode);
    }

    [Theory]
    [InlineData(0u, 1, (byte)3)]   // id 0
    [InlineData(5u, 3, (byte)3)]   // faction 3
    [InlineData(5u, 1, (byte)0)]   // empty name
    [InlineData(5u, 1, (byte)37)]  // name longer than 36
    [InlineData(5u, 1, (byte)9)]   // name running past the body
    public void IdentityRefuses(uint id, byte faction, byte nameLength)
        => Assert.False(PlayerMessages.TryParseIdentity(Identity(id, "Abc", faction, nameLength: nameLength == 3 ? null : nameLength), true, out _));

    [Theory]
    [InlineData(new byte[] { 5 }, false)]
    [InlineData(new byte[] { 0, 1 }, false)]
    [InlineData(new byte[] { 0x85 }, false)]
    [InlineData(new byte[] { 0x85, 0x01, 1 }, true)]
    public void RemovalNeedsAnIdAndItsReason(byte[] body, bool ok)
    {
        Assert.Equal(ok, PlayerMessages.TryParseRemoved(body, out uint id));
        Assert.Equal(ok ? 133u : 0u, id);
    }

    [Fact]
    public void PositionIsAfterTheIdIn6711AndInTheLastTwelveBytesElsewhere()
    {
        var direct = Move(200, 10000, -20000, 300);
        Assert.True(PlayerMessages.TryParsePosition(direct, true, out var fix));
        Assert.Equal(new PositionFix(200, 10000, -20000, 300, PositionKind.Move), fix);
        Assert.False(PlayerMessages.TryParsePosition(direct.AsSpan(0, direct.Length - 1), true, out _));
        // Four more fields between the id and the coordinate move it for 6711 only.
        byte[] padded = [.. direct[..2], 9, 9, 9, 9, .. direct[2..]];
        Assert.False(PlayerMessages.TryParsePosition(padded, true, out var shifted) && shifted == fix);
        Assert.True(PlayerMessages.TryParsePosition(padded, false, out var tail));
        Assert.Equal(fix, tail);
        // The coordinate may not overlap the id.
        Assert.False(PlayerMessages.TryParsePosition(direct.AsSpan(0, 13), false, out _));
        // Near the origin is no world position.
        Assert.False(PlayerMessages.TryParsePosition(Move(200, 10, 10, 0), true, out _));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("Cube")]
    public void SpawnNeedsItsWholeTail(string? name)
    {
        var body = Spawn(77, 9001, 30000, 40000, name);
        Assert.True(ObjectMessages.TryParseSpawn(body, 5, out var spawn));
        Assert.Equal(new ObjectSpawn(77, 2, 9001, 30000, 40000, 500, 90, 0, 5), spawn);
        for (int cut = 0; cut < body.Length; cut++) Assert.False(ObjectMessages.TryParseSpawn(body.AsSpan(0, cut), 5, out _));
    }

    [Fact]
    public void SpawnRefusesAOneByteName() => Assert.False(ObjectMessages.TryParseSpawn(Spawn(77, 9001, 30000, 40000, "C"), 5, out _));
}

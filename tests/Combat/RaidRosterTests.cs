using Seltatra.Tools;
using static Seltatra.Tests.Combat.CombatBodies;

namespace Seltatra.Tests.Combat;

public sealed class RaidRosterTests
{
    [Fact]
    public void ReadsFullRecordsAtBothEndsOfTheBody()
    {
        byte[] body = [.. Row("Moi", 11, 1, 1001, 1002), .. Row("Ami", 12, 2), 9, .. Row("X", 13, 3)];
        var members = RaidRoster.Read(body);
        Assert.Equal(["Moi", "Ami", "X"], members.Select(m => m.Name));
        Assert.Equal(new CombatMember("Moi", 1001, "Clerc", 1002, 11, 1), members[0]);
    }

    [Theory]
    [InlineData(0, 0, 1)]        // a row that ends exactly with the body
    [InlineData(1, 0, 0)]        // the same row cut by one byte
    [InlineData(0, 5000, 1)]     // a row followed by more than the 4096 bytes Update accepts
    public void RowBounds(int cut, int after, int expected)
    {
        byte[] row = Row("Z", 5);
        byte[] body = [.. row[..^cut], .. new byte[after]];
        Assert.Equal(expected, RaidRoster.Read(body).Length);
    }

    [Fact]
    public void StopsAtSixtyFourMembers()
    {
        var body = Enumerable.Range(1, 70).SelectMany(i => Row("N" + i, i, 1 + i % 20)).ToArray();
        var members = RaidRoster.Read(body);
        Assert.Equal(64, members.Length);
        Assert.Equal("N64", members[^1].Name);
    }
}

// SKELETON: to be written for real (issue 4).
namespace CubeRadar.Core.Radar;

public static class PvpRanks
{
    public static string Symbol(uint? code) => throw new NotImplementedException();
}

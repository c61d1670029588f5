// SKELETON: to be written for real (issue 2).
namespace CubeRadar.Core.Capture;

public static class GameProcessLocator
{
    public static int[] FindGameProcessIds() => throw new NotImplementedException();
    public static List<GameConnection> FindConnections(int[] pids) => throw new NotImplementedException();
}

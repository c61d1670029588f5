// SKELETON: to be written for real (issue 2).
namespace CubeRadar.Core.Capture;

public sealed class TcpReassembler
{
    public long Gaps, Duplicates, OutOfOrder;
}

// SKELETON: to be written for real (issue 2).
namespace CubeRadar.Core.Protocol;

public sealed class FrameDecoder
{
    public long Frames, TopFrames, BundleFrames, EmbeddedFrames, Bundles, EmbeddedBundles, BadBundles, TruncatedBundles, BundleSizeMismatches, ShortFrames, Resyncs, DroppedBytes;
}

// SKELETON: to be written for real (issue 2).
namespace CubeRadar.Core.Protocol;

/// <summary>
/// Cuts one flow's ordered server bytes into frames.
/// Top frame: u16le size (the whole frame, these two bytes included, at least 5), u8 flag,
/// u16be opcode (high byte first), then the body. Flag 0 is a plain frame; flag 1 is a bundle
/// whose body is u32le raw size followed by one LZ4 block that decodes to frames of the same layout.
/// Heartbeat: opcode 0x0036, body starting with the server's i64le milliseconds, about 20 a second.
/// </summary>
public sealed class FrameDecoder
{
    public long Frames, TopFrames, BundleFrames, EmbeddedFrames, Bundles, EmbeddedBundles, BadBundles, TruncatedBundles, BundleSizeMismatches, ShortFrames, Resyncs, DroppedBytes;
}

using CubeRadar.Core.Capture;

namespace CubeRadar.Core.Protocol;

/// <summary>Where a frame was found: in the TCP stream, inside an LZ4 bundle, or inside another frame's body.</summary>
public enum FrameSource : byte
{
    Top = 0,
    Bundle = 1,
    Embedded = 2,
}

/// <summary>
/// What the decoder knows of one frame besides its body. <see cref="Seq"/> numbers frames per flow
/// in decoding order; <see cref="Path"/> lists the host frames and bundles it was found in;
/// <see cref="WireSize"/> is the frame's size as it stood in its container; <see cref="Flag"/> is the
/// header's flag byte, or -1 for a frame that has none.
/// </summary>
public readonly record struct FrameMeta(long Seq, FrameSource Source, int Depth, string Path, ushort Opcode, int WireSize, int Flag);

/// <summary>Receives every decoded frame; the body is only valid during the call.</summary>
public delegate void FrameSink(GameFlow flow, in FrameMeta meta, ReadOnlySpan<byte> body);

/// <summary>Receives every bundle the decoder opened, whether it decoded or not.</summary>
public delegate void BundleSink(GameFlow flow, in BundleMeta meta);

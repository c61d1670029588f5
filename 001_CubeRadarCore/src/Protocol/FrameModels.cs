/*
 * Declares three immutable record structs, compared field by field, for bundle metadata, spawned
 * objects and removed objects.
 */
namespace CubeRadar.Core.Protocol;

public readonly record struct BundleMeta(long Id, FrameSource Source, int Depth, string Path, long HostSeq, uint RawSize, int CompressedSize, int DecodedSize, bool Ok);

public readonly record struct ObjectSpawn(uint Id, ushort Kind, uint Template, float X, float Y, float Z, float Heading, byte State, long CreatedMs);

public readonly record struct ObjectRemoved(uint Id, byte Reason);

namespace Seltatra.Tools;

/// <summary>
/// One map's resource catalogue as served and saved to disk. Bytes is the downloaded file in
/// Base64; it, FetchedAt and Error may be null.
/// </summary>
internal sealed record AtlasResponse(bool Available, bool Stale, string Map, DateTimeOffset? FetchedAt, string? Bytes, string? Error);

using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using CubeRadar.Core;

namespace Seltatra.Tools;

/// <summary>
/// The result of a market price lookup. The other fields may be null.
/// </summary>
internal sealed record MarketResponse(bool Available, bool Stale, DateTimeOffset? FetchedAt, JsonElement? Data, string? Error);

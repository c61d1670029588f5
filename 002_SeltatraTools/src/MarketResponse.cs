/*
 * Carries one market fetch: availability, staleness, fetch time, payload and error.
 */
using System.Text.Json;

namespace Seltatra.Tools;

internal sealed record MarketResponse(bool Available, bool Stale, DateTimeOffset? FetchedAt, JsonElement? Data, string? Error);

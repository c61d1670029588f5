/*
 * Fetches, validates and caches auction-house price boards for the chosen European Elyos server,
 * and loads the recipe catalogue embedded in the assembly. Quotes is the entry point for
 * per-server prices: under the gate it reuses a board younger than 30 minutes, or resolves the
 * exchange id through ExchangeId and pages item prices through Get. Both Get and ExchangeId fetch
 * from the exchange origin. World-market boards are built by static helpers from an RPC-style
 * roster and a listings payload, and can be rebuilt from a cached snapshot. Every board is checked
 * by Validate before it is returned.
 */
using System.Text.Json;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;

namespace Seltatra.Tools;

sealed partial class MarketData : IDisposable
{
    /// <summary>
    /// Redirects are not followed, so a 3xx answer reaches EnsureSuccessStatusCode in Get and fails
    /// there. The client is disposed by Dispose even when it was passed to the constructor.
    /// </summary>
    readonly HttpClient client;
    /// <summary>
    /// Serialises Quotes for the server market, so only one fetch and one update of the shared
    /// caches runs at a time.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Last good board for each game server id, reused for 30 minutes and returned flagged stale
    /// when a later fetch fails.
    /// </summary>
    readonly ConcurrentDictionary<int, MarketResponse> boards = new();
    /// <summary>
    /// Maps game server ids to exchange server ids. It is a plain dictionary, and its only shown
    /// caller, ExchangeId, is reached from Quotes while the gate is held.
    /// </summary>
    readonly Dictionary<int, int> exchangeIds = new();
    DateTimeOffset rosterAt; JsonElement? worldRoster; DateTimeOffset worldRosterAt;
    readonly SemaphoreSlim worldGate = new(1, 1);
    readonly ConcurrentDictionary<int, (MarketResponse Board, DateTimeOffset FetchedAt)> worldBoards = new();
    internal MarketData(HttpClient http = null)
    {
        client = http ?? new HttpClient(new HttpClientHandler
        { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.All });
        client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", $"SeltatraTools/{SoftwareUpdate.Version} (+https://maker.example/)");
        client.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    }
    /// <summary>
    /// Reads the embedded catalogue rather than the network, so the refresh flag has no effect on
    /// the result. Missing or malformed data yields a failed response with a message rather than an
    /// exception.
    /// </summary>
    internal async Task<MarketResponse> Catalog(bool refresh = false)
    {
        try
        {
            using Stream source = typeof(MarketData).Assembly
                .GetManifestResourceStream("assets/config/market-catalog-fallback.json") ?? throw new FormatException("Catalogue absent.");
            using JsonDocument document = await JsonDocument.ParseAsync(source);
            // A null server selects the catalogue rules in Validate: a recipes array, an items
            // object and the fr-FR locale.
            Validate(document.RootElement, null);
            // The root is cloned because the JsonDocument is disposed when the method returns.
            return new(true, true, null, document.RootElement.Clone(), "Catalogue Global du 28 octobre 2026.");
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            return new(false, false, null, null, "Catalogue de recettes indisponible.");
        }
    }
    /// <summary>
    /// Only game server ids 1301 through 1323 count as European Elyos servers, inclusive at both
    /// ends.
    /// </summary>
    internal static bool ValidServer(int server) => server is >= 1301 and <= 1323;
    /// <summary>
    /// Throws FormatException unless the root is an object with "ok" true and game "AION2". With a
    /// server, serverId must match it and "quotes" must be an array of at most 20000 entries.
    /// Without one, the catalogue fields are required instead.
    /// </summary>
    internal static void Validate(JsonElement root, int? server)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("ok", out JsonElement ok) || ok.ValueKind != JsonValueKind.True
            || CharacterImport.Text(root, "game") != "AION2") throw new FormatException("Réponse HV non reconnue.");
        if (server is { } expected
            && (CharacterImport.Number(root, "serverId") != expected
            || !root.TryGetProperty("quotes", out JsonElement quotes)
            || quotes.ValueKind != JsonValueKind.Array || quotes.GetArrayLength() > 20000))
            throw new FormatException("Le relevé HV ne correspond pas au serveur choisi.");
        if (server is null && (!root.TryGetProperty("recipes", out JsonElement recipes)
            || recipes.ValueKind != JsonValueKind.Array || recipes.GetArrayLength() > 20000
            || !root.TryGetProperty("items", out JsonElement items) || items.ValueKind != JsonValueKind.Object
            || CharacterImport.Text(root, "locale") != "fr-FR")) throw new FormatException("Catalogue de recettes incomplet.");
    }
    /// <summary>
    /// Succeeds only for an object whose property is a JSON number that fits in Int32. On failure
    /// the out value is 0, so a failed lookup reads as zero.
    /// </summary>
    static bool Int(JsonElement value, string name, out int number)
    {
        number = 0; return value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out JsonElement property)
            && (property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out number));
    }
    /// <summary>
    /// Yields an empty string for a missing, non-string or null property, so later equality checks
    /// simply fail.
    /// </summary>
    static string Text(JsonElement value, string name) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty(name, out JsonElement property)
        && property.ValueKind == JsonValueKind.String ? property.GetString() ?? "" : "";
    /// <summary>
    /// Performs a GET with up to two retries on transient statuses, reads at most 8,000,000 bytes
    /// and parses them as JSON. The caller owns the returned document and must dispose it.
    /// </summary>
    async Task<JsonDocument> Get(string path, CancellationToken cancellation,
        string origin = "https://aion2.exchange")
    {
        for (int attempt = 0; ; attempt++)
        {
            using HttpRequestMessage request = new(HttpMethod.Get, $"{origin}{path}");
            // Only requests to the default exchange origin ask intermediaries to bypass their
            // caches.
            if (origin == "https://aion2.exchange")
                request.Headers.CacheControl = new() { NoCache = true };
            using HttpResponseMessage response = await client.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellation);
            // Attempts 0 and 1 may retry, so a third transient answer falls through and throws.
            if (attempt < 2 && Transient(response.StatusCode))
            {
                var retry = response.Headers.RetryAfter;
                // Retry-After as a delay wins, then as a date relative to now. Without the header
                // the wait is attempt + 1 seconds, so 1 s and then 2 s.
                TimeSpan wait = retry?.Delta
                    ?? (retry?.Date is { } date ? date - DateTimeOffset.UtcNow : TimeSpan.FromSeconds(attempt + 1));
                if (wait < TimeSpan.Zero) wait = TimeSpan.Zero;
                // Protège contre une ressource bloquante sans ajouter une longue
                // attente au clic de l'utilisateur.
                if (wait <= TimeSpan.FromSeconds(5))
                {
                    // Releases the connection before waiting rather than holding it for the delay.
                    response.Dispose();
                    await Task.Delay(wait, cancellation);
                    continue;
                }
            }
            response.EnsureSuccessStatusCode();
            // A declared length over the cap is rejected before any body is read.
            if (response.Content.Headers.ContentLength is > 8_000_000)
                throw new FormatException("Relevé HV trop volumineux.");
            await using Stream source = await response.Content.ReadAsStreamAsync(cancellation);
            using MemoryStream bounded = new();
            byte[] buffer = new byte[32 * 1024];
            int read;
            while ((read = await source.ReadAsync(buffer, cancellation)) > 0)
            {
                // Protège aussi les sources anonymes dont Content-Length est absent.
                if (bounded.Length + read > 8_000_000)
                    throw new FormatException("Relevé HV trop volumineux.");
                bounded.Write(buffer, 0, read);
            }
            // Parsing from a buffered copy keeps the size check ahead of the JSON parser.
            return JsonDocument.Parse(bounded.ToArray());
        }
    }
    /// <summary>
    /// 429, 502, 503 and 504 are retried by Get and reported as persistent in the error text of
    /// Quotes.
    /// </summary>
    static bool Transient(HttpStatusCode status) => status is
        HttpStatusCode.TooManyRequests or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or
        HttpStatusCode.GatewayTimeout;
    /// <summary>
    /// Returns the exchange id for the game server, or null when the roster has no usable row for
    /// it.
    /// </summary>
    async Task<int?> ExchangeId(int server, CancellationToken cancellation, bool refresh = false)
    {
        // Cette identité change très rarement : inutile d'attendre le serveur à
        // chaque relevé. La liste est pourtant revérifiée au moins une fois par
        // jour.
        if (!refresh && exchangeIds.Count > 0
            && DateTimeOffset.UtcNow - rosterAt < TimeSpan.FromDays(1))
            return exchangeIds.GetValueOrDefault(server) is > 0 and var id ? id : null;
        using JsonDocument document = await Get("/api/servers", cancellation);
        // A roster without a servers array throws, which Quotes turns into an error message.
        if (!document.RootElement.TryGetProperty("servers", out JsonElement rows)
            || rows.ValueKind != JsonValueKind.Array) throw new FormatException("Liste des serveurs HV invalide.");
        // Rows are gathered into a new map first, so a roster with no usable rows throws before
        // the existing map is cleared.
        Dictionary<int, int> parsed = new();
        // A row is kept only for region "EU", faction Elyos in any letter case, a game server key
        // in range and a positive exchange id. When two rows name the same game server, the first
        // one wins.
        foreach (JsonElement row in rows.EnumerateArray())
            if (Text(row, "region") == "EU" && string.Equals(Text(row, "faction"), "Elyos", StringComparison.OrdinalIgnoreCase)
                // Seul un `false` explicite écarte un serveur sans relevé ;
                // l'absence de la propriété est acceptée.
                && (!row.TryGetProperty("has_data", out JsonElement data) || data.ValueKind != JsonValueKind.False)
                && Int(row, "game_server_key", out int game) && ValidServer(game)
                && Int(row, "server_id", out int exchange) && exchange > 0 && !parsed.ContainsKey(game))
                parsed[game] = exchange;
        if (parsed.Count == 0) throw new FormatException("Aucun serveur élyséen EU dans le relevé HV.");
        exchangeIds.Clear();
        foreach (var pair in parsed) exchangeIds[pair.Key] = pair.Value;
        rosterAt = DateTimeOffset.UtcNow;
        return exchangeIds.GetValueOrDefault(server) is > 0 and var result ? result : null;
    }
    /// <summary>
    /// Returns a board for "server", delegates "world" to WorldQuotes, and reports anything else as
    /// an invalid market.
    /// </summary>
    internal async Task<MarketResponse> Quotes(int server, bool refresh = false, string market = "server")
    {
        if (market is not ("server" or "world"))
            return new(false, false, null, null, "Marché invalide.");
        if (!ValidServer(server))
            return new(false, false, null, null, "Choisissez un serveur élyséen Europe.");
        if (market == "world") return await WorldQuotes(server, refresh);
        // A single 30-second budget covers waiting for the gate, the roster lookup and every page.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Tracks whether WaitAsync actually acquired the gate, so the finally block never releases
        // a gate it does not hold, for example after a timeout while waiting.
        bool locked = false;
        try
        {
            await gate.WaitAsync(timeout.Token); locked = true;
            // With refresh set, both this cache and the one-day roster cache are bypassed.
            if (!refresh && boards.TryGetValue(server, out MarketResponse cached)
                && DateTimeOffset.UtcNow - cached.FetchedAt < TimeSpan.FromMinutes(30))
                return cached;
            int? exchange = await ExchangeId(server, timeout.Token, refresh);
            if (exchange is null)
                return new(false, false, null, null, "Aucun relevé HV pour ce serveur élyséen Europe.");
            // Taken once per fetch, so every page is judged by the same age window.
            DateTimeOffset recordedAt = DateTimeOffset.UtcNow;
            List<object> rows = new();
            HashSet<int> keys = new();
            // L'API HV plafonne une page à 1000 lignes : les pages sont lues
            // jusqu'au total annoncé.
            for (int offset = 0; offset < 20000;)
            {
                using JsonDocument document = await Get($"/api/items?server={exchange}&sort=name&order=asc&window=24h&limit=1000&offset={offset}", timeout.Token);
                JsonElement root = document.RootElement, items;
                if (!root.TryGetProperty("items", out items) || items.ValueKind != JsonValueKind.Array
                    || !Int(root, "total", out int total) || total is < 0 or > 20000)
                    throw new FormatException("Relevé HV incomplet.");
                foreach (JsonElement item in items.EnumerateArray())
                {
                    // Bad rows are skipped rather than failing the page: missing or non-positive
                    // key, a repeated key, a price outside (0, 1e12], or a capture time more than
                    // 1 minute ahead or 2 hours behind.
                    if (!Int(item, "item_key", out int key) || key <= 0 || keys.Contains(key)
                        || !item.TryGetProperty("price", out JsonElement priceElement)
                        || priceElement.ValueKind != JsonValueKind.Number
                        || !priceElement.TryGetDecimal(out decimal price) || price <= 0m || price > 1_000_000_000_000m
                        || !DateTimeOffset.TryParse(Text(item, "captured_at"), CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal, out var capturedAt) || capturedAt > recordedAt.AddMinutes(1)
                        || recordedAt - capturedAt > TimeSpan.FromHours(2)) continue;
                    keys.Add(key);
                    // The price string keeps at most four decimals, so 12.345678 becomes
                    // "12.3457".
                    rows.Add(new { server, itemId = key, resource = "Kinah", scope = "items",
                        schema = "current", price = price.ToString("0.####", CultureInfo.InvariantCulture),
                        updatedAt = capturedAt.ToUniversalTime().ToString("O"), quality = 0,
                        validTo = 7200, listings = Int(item, "listings", out int count) ? Math.Max(0, count) : 0 });
                }
                int received = items.GetArrayLength();
                // A page over the 1000-row limit, or an empty page before the announced total,
                // means the listing shifted or was cut short. For example, with a total of 2350
                // the offsets are 0, 1000 and 2000, and the third page of 350 ends the loop.
                if (received > 1000 || received == 0 && offset < total)
                    throw new FormatException("Relevé HV incomplet.");
                offset += received;
                if (offset >= total) break;
            }
            JsonElement value = JsonSerializer.SerializeToElement(new
            { ok = true, game = "AION2", serverId = server, source = "aion2.exchange",
                sampledAt = recordedAt.ToString("O"), pages = 0, quotes = rows });
            // Validating the built board enforces the 20000-row cap on quotes and the server match
            // before the board is cached.
            Validate(value, server);
            MarketResponse fresh = new(true, false, recordedAt, value, null);
            boards[server] = fresh;
            return fresh;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or OperationCanceledException or JsonException or FormatException)
        {
            // Status codes come from EnsureSuccessStatusCode in Get. The cancellation case also
            // covers the 30-second timeout.
            string error = exception is HttpRequestException { StatusCode: { } status }
                ? $"HV indisponible (HTTP {(int)status}){(Transient(status) ? " après plusieurs tentatives" : "")}. Réessayez dans quelques instants. Vos prix saisis restent conservés."
                : exception is OperationCanceledException
                ? "La source HV n’a pas répondu dans le délai prévu. Réessayez ; vos prix saisis restent conservés."
                : "Relevé HV indisponible ou incomplet pour ce serveur. Vos prix saisis restent conservés.";
            // Any cached board is returned flagged stale with the error, whatever its age, so
            // earlier prices stay available.
            return boards.TryGetValue(server, out MarketResponse cached)
                ? cached with { Stale = true, Error = error }
                : new(false, false, null, null, error);
        }
        finally { if (locked) gate.Release(); }
    }

    /// <summary>
    /// Returns result.data, unwrapping a nested "json" property when present. It must be an array
    /// of at most 20000 entries.
    /// </summary>
    static JsonElement RpcData(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("result", out JsonElement result)
            || result.ValueKind != JsonValueKind.Object || !result.TryGetProperty("data", out JsonElement data))
            throw new FormatException("Réponse du marché mondial illisible.");
        if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("json", out JsonElement nested)) data = nested;
        if (data.ValueKind != JsonValueKind.Array || data.GetArrayLength() > 20000)
            throw new FormatException("Relevé mondial incomplet ou trop volumineux.");
        return data;
    }
    /// <summary>
    /// Requires exactly one European Elyos row for the chosen server with world false, and exactly
    /// one European Elyos row with world true. That row's positive serverId, which must lie outside
    /// the game server range, is the world market id.
    /// </summary>
    internal static int WorldMarketId(JsonElement roster, int server)
    {
        if (!ValidServer(server)) throw new FormatException("Choisissez un serveur élyséen Europe.");
        JsonElement[] rows = RpcData(roster).EnumerateArray().ToArray();
        if (rows.Count(r => Int(r, "serverId", out int rowServer) && rowServer == server && IsEuropeanElyos(r) && HasWorldFlag(r, false)) != 1)
            throw new FormatException("Le serveur choisi n’est pas reconnu dans le marché Europe élyséen.");
        JsonElement[] markets = rows.Where(r => IsEuropeanElyos(r) && HasWorldFlag(r, true)).ToArray();
        if (markets.Length != 1 || !Int(markets[0], "serverId", out int market) || market <= 0 || ValidServer(market))
            throw new FormatException("Le marché mondial Europe élyséen n’est pas identifié.");
        return market;
    }
    /// <summary>
    /// Builds a world board from the roster and listings. A bad or repeated itemId, or a listing
    /// for another market, fails the whole board, whereas bad prices, counts or dates only skip
    /// that listing.
    /// </summary>
    internal static JsonElement QuestlogWorldBoard(JsonElement roster, JsonElement listings, int server, DateTimeOffset now)
    {
        int market = WorldMarketId(roster, server);
        JsonElement list = RpcData(listings);
        List<object> records = new(); HashSet<int> ids = new();
        foreach (JsonElement listing in list.EnumerateArray())
        {
            if (!Int(listing, "itemId", out int item) || item <= 0 || !ids.Add(item))
                throw new FormatException("Identifiant d’objet mondial invalide ou dupliqué.");
            // Lorsqu'il est présent, `serverId` doit désigner le marché attendu.
            if (listing.TryGetProperty("serverId", out _) && (!Int(listing, "serverId", out int row) || row != market))
                throw new FormatException("Le relevé reçu appartient à un autre marché.");
            // Prices with more than four decimal places are skipped, so the "0.####" formatting
            // below never rounds.
            if (!listing.TryGetProperty("minPrice", out JsonElement priceElement)
                || priceElement.ValueKind != JsonValueKind.Number
                || !priceElement.TryGetDecimal(out decimal price) || price <= 0m || price > 1_000_000_000_000m
                || Decimal.Round(price, 4) != price) continue;
            if (!Int(listing, "listings", out int offered) || offered <= 0) continue;
            if (!DateTimeOffset.TryParse(Text(listing, "updatedAt"), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out DateTimeOffset updated)
                || updated > now.AddMinutes(1) || now - updated > TimeSpan.FromHours(2)) continue;
            records.Add(new { server, itemId = item, resource = "Kinah", scope = "items", tradeSide = "world",
                schema = "current", marketServerId = market, price = price.ToString("0.####", CultureInfo.InvariantCulture),
                updatedAt = updated.ToUniversalTime().ToString("O"), quality = 0, validTo = 7200, listings = offered });
        }
        // A board in which every listing was skipped is an error rather than an empty result.
        if (records.Count == 0) throw new FormatException("Aucune annonce mondiale datée de moins de deux heures disponible.");
        return JsonSerializer.SerializeToElement(new
        { ok = true, game = "AION2", serverId = server, marketScope = "world", worldMarketId = market,
            region = "EU", faction = "elyos", source = "questlog.gg",
            sampledAt = now.ToString("O"), pages = 0, totalListings = list.GetArrayLength(),
            skippedListings = list.GetArrayLength() - records.Count, records });
    }
    /// <summary>
    /// Accepts a cached snapshot only with schema version 1, the European Elyos world scope, a
    /// boolean stale flag, a fetch time no older than 2 hours and a world market id that still
    /// matches the stored roster.
    /// </summary>
    internal static MarketResponse CachedWorldResponse(JsonElement root, int server, DateTimeOffset now)
    {
        if (root.ValueKind != JsonValueKind.Object || !Int(root, "schemaVersion", out int version)
            || version != 1 || !root.TryGetProperty("ok", out JsonElement ok) || ok.ValueKind != JsonValueKind.True
            || Text(root, "game") != "AION2" || Text(root, "marketScope") != "world"
            || Text(root, "region") != "EU" || Text(root, "faction") != "elyos"
            || !root.TryGetProperty("roster", out JsonElement roster)
            || !root.TryGetProperty("listings", out JsonElement listings)
            || !Int(root, "worldMarketId", out int market) || market != WorldMarketId(roster, server)
            || !root.TryGetProperty("stale", out JsonElement stale)
            || stale.ValueKind is not JsonValueKind.True and not JsonValueKind.False
            || !DateTimeOffset.TryParse(Text(root, "fetchedAt"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out DateTimeOffset fetchedAt)
            || fetchedAt > now.AddMinutes(1) || now - fetchedAt > TimeSpan.FromHours(2))
            throw new FormatException("Cache mondial non reconnu ou périmé.");
        // The board is rebuilt from the stored payloads against the current time, so listings that
        // have aged past 2 hours drop out, and the call throws if none remain.
        JsonElement board = QuestlogWorldBoard(roster, listings, server, now);
        return new(true, stale.ValueKind == JsonValueKind.True, fetchedAt, board,
            stale.ValueKind == JsonValueKind.True ? "Actualisation du marché mondial impossible. Dernier relevé conservé." : null);
    }
    internal static bool HasWorldFlag(JsonElement row, bool expected)
        => row.TryGetProperty("world", out JsonElement value) && value.ValueKind == (expected ? JsonValueKind.True : JsonValueKind.False);
    /// <summary>
    /// Matches lowercase "eu" exactly and race 1. This differs from the "EU" spelling used for the
    /// exchange roster in ExchangeId.
    /// </summary>
    internal static bool IsEuropeanElyos(JsonElement row) => Text(row, "region") == "eu" && Int(row, "race", out int race) && race == 1;
    /// <summary>
    /// Disposes the HTTP client and both gates.
    /// </summary>
    public void Dispose() { client.Dispose(); gate.Dispose(); worldGate.Dispose(); }
}

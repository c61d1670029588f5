using System.Buffers.Binary;
using System.Globalization;
using CubeRadar.Core.Protocol;

namespace CubeRadar.Core.Radar;

/// <summary>Immutable position-fix projection.</summary>
public sealed record FixView(double X, double Y, double Z, long TimeMs, long AgeMs, string Source);

/// <summary>Immutable ring projection.</summary>
public sealed record RingView(double X, double Y, double Uncertainty, long TimeMs, long AgeMs, int Events);

/// <summary>Immutable orientation projection.</summary>
public sealed record OrientationView(double NorthX, double NorthY, double EastX, double EastY, string North);

/// <summary>What the dashboard shows of the radar at one moment; ages count from <see cref="NowMs"/>.</summary>
public sealed record RadarSnapshot(long NowMs, uint? SelfId, string OwnFaction, string? Zone, FixView? Self,
    OrientationView Orientation, RingView? Ring, IReadOnlyList<PlayerView> Players, IReadOnlyList<ObjectSpawn> Cubes);

/// <summary>
/// Keeps, from the captured frames, the players in sight, the own position and the cubes of the
/// zone, and remembers where cubes stood in the store.
/// </summary>
public sealed class RadarEngine
{
    /// <summary>A fix older than this (ms) no longer says where its owner is.</summary>
    public const long StaleMs = 15_000;
    /// <summary>The world counts in centimetres.</summary>
    const double UnitsPerMeter = 100;
    /// <summary>Horizontal reach (units, 5 m) within which a cube that vanishes was opened by the own character.</summary>
    const double OpenReachUnits = 500;
    static readonly string[] Points = ["N", "NE", "E", "SE", "S", "SO", "O", "NO"];

    sealed class Seen
    {
        public PlayerIdentity Identity;
        public long FirstMs, LastMs;
    }

    readonly object gate = new();
    readonly RadarConfig cfg;
    readonly SqliteRadarStore store;
    readonly SpotIndex? spots;
    readonly Dictionary<uint, Seen> players = new();
    readonly Dictionary<uint, (PositionFix Fix, long Ms)> fixes = new();
    readonly Dictionary<uint, ObjectSpawn> cubes = new();
    readonly HashSet<uint> ringCubes = [];
    (PositionFix Fix, long Ms)? beam;
    PlayerFaction ownFaction;
    string north = "-y";
    (double X, double Y) northAxis = (0, -1);
    string? zone;
    long now;
    uint? selfId;
    RingEstimate? ring;
    // Sum of squared distances of the ring's events from their mean (Welford).
    double ringSpread;

    public RadarEngine(RadarConfig cfg, SqliteRadarStore store, SpotIndex? spots)
    {
        this.cfg = cfg;
        this.store = store;
        this.spots = spots;
    }

    /// <summary>The own entity id, read from the leading varint of the frames the config names.</summary>
    public uint? SelfId { get { lock (gate) return selfId; } }

    public void SetOwnFaction(string faction)
    {
        var value = faction switch
        {
            "Elyos" => PlayerFaction.Elyos,
            "Asmodian" => PlayerFaction.Asmodian,
            _ => throw new FormatException($"Faction inconnue : {faction}."),
        };
        lock (gate) ownFaction = value;
    }

    /// <summary>Which world axis points north on the radar: +x, -x, +y or -y.</summary>
    public void SetNorth(string value)
    {
        (double X, double Y) axis = value switch
        {
            "+x" => (1, 0),
            "-x" => (-1, 0),
            "+y" => (0, 1),
            "-y" => (0, -1),
            _ => throw new FormatException($"Nord inconnu : {value} (attendu +x, -x, +y ou -y)."),
        };
        lock (gate) { north = value; northAxis = axis; }
    }

    public void OnFrame(long ms, ushort opcode, ReadOnlySpan<byte> body)
    {
        lock (gate)
        {
            // Ages count on the capture's clock, so a replayed capture reads as it did live.
            now = Math.Max(now, ms);
            int p = 0;
            if (cfg.SelfIdOpcodes.Contains(opcode) && Wire.TryVarint(body, ref p, out uint self) && self != 0) selfId = self;
            if (opcode == 17718 && PlayerMessages.TryParseIdentity(body, false, out var identity))
            {
                if (!players.TryGetValue(identity.EntityId, out var seen)) players[identity.EntityId] = seen = new() { FirstMs = ms };
                seen.Identity = identity;
                seen.LastMs = Math.Max(seen.LastMs, ms);
            }
            else if (opcode == 18230 && PlayerMessages.TryParseRemoved(body, out uint gone))
                Remove(gone);
            else if (opcode == 8502 && body.Length >= 8)
                EnterZone(ms, body);
            else if (opcode == 16694 && ObjectMessages.TryParseSpawn(body, ms, out var spawn))
                Spawn(spawn);
            else if (PositionMessages.TryParse(opcode, body, out var fix)
                     || (opcode is 6711 or 6967 or 7223 or 10551 && PlayerMessages.TryParsePosition(body, opcode == 6711, out fix)))
                Observe(fix, ms);
        }
    }

    void Observe(PositionFix fix, long ms)
    {
        // A fix older than the one kept arrived out of order.
        if (fixes.TryGetValue(fix.EntityId, out var kept) && kept.Ms > ms) return;
        fixes[fix.EntityId] = (fix, ms);
        if (players.TryGetValue(fix.EntityId, out var seen)) seen.LastMs = Math.Max(seen.LastMs, ms);
    }

    void Remove(uint id)
    {
        players.Remove(id);
        fixes.Remove(id);
        if (cubes.Remove(id, out var cube) && Own() is { } own
            && Horizontal(cube.X - own.Fix.X, cube.Y - own.Fix.Y) <= OpenReachUnits)
            store.Opened(id);
    }

    /// <summary>
    /// Zone entry (opcode 8502): the i32le zone at byte 4 and, from 28 bytes on, the own f32le x, y,
    /// z at bytes 16, 20 and 24. Another zone forgets everything seen in the last one.
    /// </summary>
    void EnterZone(long ms, ReadOnlySpan<byte> body)
    {
        var next = BinaryPrimitives.ReadInt32LittleEndian(body[4..]).ToString(CultureInfo.InvariantCulture);
        // The first zone seen forgets nothing: what came before it is already in it.
        if (zone is not null && zone != next)
        {
            players.Clear(); fixes.Clear(); cubes.Clear(); ringCubes.Clear();
            beam = null; ring = null; ringSpread = 0;
        }
        zone = next;
        if (PositionMessages.TryWorld(body, 16, selfId ?? 0, PositionKind.Beam, out var own)) beam = (own, ms);
    }

    void Spawn(ObjectSpawn spawn)
    {
        // A cube seen before the zone is known could not be told from another zone's spot.
        if (!cfg.CubeTemplates.Contains(spawn.Template) || zone is null) return;
        cubes[spawn.Id] = spawn;
        var spot = spots?.Snap(zone, spawn.X, spawn.Y) ?? (Math.Round(spawn.X), Math.Round(spawn.Y), Math.Round(spawn.Z));
        store.Sighting(spawn.Id, zone, spot.X, spot.Y, spot.Z, spawn.CreatedMs);
        // The ring is where the zone's cubes gather: the mean of the spots of the cube objects seen
        // there, each counted once.
        if (!ringCubes.Add(spawn.Id)) return;
        int events = (ring?.Events ?? 0) + 1;
        double dx = spot.X - (ring?.X ?? 0), dy = spot.Y - (ring?.Y ?? 0);
        double mx = (ring?.X ?? 0) + dx / events, my = (ring?.Y ?? 0) + dy / events;
        ringSpread += dx * (spot.X - mx) + dy * (spot.Y - my);
        // The uncertainty is the standard error of that mean; one event has none to tell.
        double uncertainty = events > 1 ? Math.Sqrt(ringSpread / (events - 1) / events) : 0;
        ring = new(mx, my, uncertainty, spawn.CreatedMs, events);
    }

    /// <summary>The newer of the zone-entry position and the last fix of the own entity.</summary>
    (PositionFix Fix, long Ms)? Own()
    {
        (PositionFix Fix, long Ms)? fix = selfId is { } id && fixes.TryGetValue(id, out var moved) ? moved : null;
        return beam is { } b && (fix is not { } f || b.Ms >= f.Ms) ? b : fix;
    }

    static double Horizontal(double dx, double dy) => Math.Sqrt(dx * dx + dy * dy);

    public RadarSnapshot Snapshot()
    {
        lock (gate)
        {
            var own = Own();
            var east = (X: -northAxis.Y, Y: northAxis.X);
            var views = players.Values.Where(s => s.Identity.EntityId != selfId).Select(s => View(s, own, east))
                .OrderBy(v => v.DistanceM ?? double.MaxValue).ThenBy(v => v.Name, StringComparer.Ordinal).ToList();
            return new(now, selfId, ownFaction.ToString(), zone,
                own is { } o ? new(o.Fix.X, o.Fix.Y, o.Fix.Z, o.Ms, now - o.Ms, o.Fix.Kind.ToString()) : null,
                // East is north turned a quarter clockwise on the map, whose y grows downward:
                // the default north -y gives east +x.
                new(northAxis.X, northAxis.Y, east.X, east.Y, north),
                ring is { Events: > 1 } r ? new(r.X, r.Y, r.Uncertainty, r.TimeMs, now - r.TimeMs, r.Events) : null,
                views, cubes.Values.OrderBy(c => c.Id).ToList());
        }
    }

    PlayerView View(Seen seen, (PositionFix Fix, long Ms)? own, (double X, double Y) east)
    {
        var identity = seen.Identity;
        bool? enemy = identity.Faction == PlayerFaction.Unknown || ownFaction == PlayerFaction.Unknown ? null : identity.Faction != ownFaction;
        if (!fixes.TryGetValue(identity.EntityId, out var at))
            return new(identity.EntityId, identity.Name, identity.Faction.ToString(), identity.RankCode, PvpRanks.Name(identity.RankCode), identity.RankCode is not null, enemy,
                null, null, null, seen.FirstMs, seen.LastMs, null, null, false, null, false, null, "", null);
        long age = now - at.Ms;
        bool stale = age > StaleMs;
        double? distance = null, bearing = null, dz = null;
        string compass = "";
        bool estimated = false;
        if (own is { } o)
        {
            double dx = at.Fix.X - o.Fix.X, dy = at.Fix.Y - o.Fix.Y;
            distance = Horizontal(dx, dy) / UnitsPerMeter;
            // A distance from a stale fix, the player's or the own, is only where they last were.
            estimated = stale || now - o.Ms > StaleMs;
            double degrees = Math.Atan2(dx * east.X + dy * east.Y, dx * northAxis.X + dy * northAxis.Y) * 180 / Math.PI;
            bearing = degrees < 0 ? degrees + 360 : degrees;
            compass = Points[(int)Math.Floor((bearing.Value + 22.5) / 45) % 8];
            dz = at.Fix.Z - o.Fix.Z;
        }
        return new(identity.EntityId, identity.Name, identity.Faction.ToString(), identity.RankCode, PvpRanks.Name(identity.RankCode), identity.RankCode is not null, enemy,
            at.Fix.X, at.Fix.Y, at.Fix.Z, seen.FirstMs, seen.LastMs, at.Ms, age, stale, distance, estimated, bearing, compass, dz);
    }
}

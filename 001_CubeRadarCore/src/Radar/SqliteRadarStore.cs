using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace CubeRadar.Core.Radar;

/// <summary>
/// The cube spots seen, kept across runs in SQLite. Each row is one cube object seen in one
/// session, so a cube that leaves sight and comes back counts once; a spot's figures add its rows
/// up.
/// </summary>
public sealed class SqliteRadarStore : IDisposable
{
    readonly object gate = new();
    readonly SqliteConnection db;
    readonly string session;

    public SqliteRadarStore(string path, string session)
    {
        this.session = session;
        // Without pooling the file is released on Dispose, so it can be reopened or moved at once.
        db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        db.Open();
        using var create = db.CreateCommand();
        create.CommandText = """
            CREATE TABLE IF NOT EXISTS cube_sightings(
                session TEXT NOT NULL, object_id INTEGER NOT NULL, zone TEXT NOT NULL,
                x REAL NOT NULL, y REAL NOT NULL, z REAL NOT NULL,
                seen_ms INTEGER NOT NULL, opened INTEGER NOT NULL DEFAULT 0,
                PRIMARY KEY(session, object_id))
            """;
        create.ExecuteNonQuery();
    }

    /// <summary>A cube object at a spot; seeing it again in this session only moves its last-seen time.</summary>
    public void Sighting(uint objectId, string zone, double x, double y, double z, long ms)
    {
        lock (gate)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = """
                INSERT INTO cube_sightings(session, object_id, zone, x, y, z, seen_ms) VALUES($session, $id, $zone, $x, $y, $z, $ms)
                ON CONFLICT(session, object_id) DO UPDATE SET seen_ms = MAX(seen_ms, excluded.seen_ms)
                """;
            cmd.Parameters.AddWithValue("$session", session);
            cmd.Parameters.AddWithValue("$id", (long)objectId);
            cmd.Parameters.AddWithValue("$zone", zone);
            cmd.Parameters.AddWithValue("$x", x);
            cmd.Parameters.AddWithValue("$y", y);
            cmd.Parameters.AddWithValue("$z", z);
            cmd.Parameters.AddWithValue("$ms", ms);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>The own character opened this session's cube object.</summary>
    public void Opened(uint objectId)
    {
        lock (gate)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "UPDATE cube_sightings SET opened = 1 WHERE session = $session AND object_id = $id";
            cmd.Parameters.AddWithValue("$session", session);
            cmd.Parameters.AddWithValue("$id", (long)objectId);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Every spot, zone by zone, the most recently seen first.</summary>
    public IReadOnlyList<HistorySpot> History()
    {
        lock (gate)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = """
                SELECT zone, x, y, z, COUNT(*), MAX(seen_ms), SUM(opened) FROM cube_sightings
                GROUP BY zone, x, y, z ORDER BY zone, MAX(seen_ms) DESC
                """;
            using var r = cmd.ExecuteReader();
            var spots = new List<HistorySpot>();
            while (r.Read())
                spots.Add(new(r.GetString(0), r.GetDouble(1), r.GetDouble(2), r.GetDouble(3), r.GetInt32(4), r.GetInt64(5), r.GetInt32(6)));
            return spots;
        }
    }

    /// <summary>The history as a JSON array, or as CSV with a header line.</summary>
    public string Export(bool json)
    {
        var spots = History();
        if (json) return JsonSerializer.Serialize(spots, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var csv = new StringBuilder("zone,x,y,z,sightings,last_seen_ms,opened_by_self\n");
        foreach (var s in spots)
            csv.Append(CultureInfo.InvariantCulture, $"{s.Zone},{s.X},{s.Y},{s.Z},{s.Sightings},{s.LastSeenMs},{s.OpenedBySelf}\n");
        return csv.ToString();
    }

    public void Dispose()
    {
        lock (gate) db.Dispose();
    }
}

/*
 * Keeps cameras, recording segments and detections in one SQLite file, and the constructor creates
 * the schema if it is absent. Each public method opens a connection with Open, builds a
 * parameterised command with Command, and disposes both before it returns. Times pass through the
 * two Iso helpers before they are written or compared, so text comparisons in WHERE and ORDER BY
 * follow time order. InsertDetection relies on segments that UpsertSegment has already stored: it
 * looks up the covering segment at insert time and keeps that segment's id with the detection.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace CamEye.Core.Storage;

/// <summary>
/// The SQLite store for cameras, recording segments and detections. Times are the ISO-8601
/// round-trip UTC strings the entities carry, so they compare in time order as text.
/// Each call opens its own pooled connection, so the recorder threads and the UI can share it.
/// </summary>
public sealed class Database
{
    /// <summary>
    /// Built once in the constructor from the file path and reused by every Open, so all
    /// connections reach the same file.
    /// </summary>
    private readonly string _connectionString;

    public Database(string path)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
        // This connection is only used to create the schema and is disposed when the constructor
        // ends; after that, each method opens its own connection.
        using var c = Open();
        // IF NOT EXISTS lets this run against a file that already has the tables, and it leaves
        // their rows untouched. UpsertSegment's ON CONFLICT depends on the UNIQUE constraint on
        // rel_path. recording_id is the only nullable column, for detections that fall outside
        // every segment.
        Exec(c, """
            CREATE TABLE IF NOT EXISTS cameras (
                id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL, url TEXT NOT NULL,
                username TEXT NOT NULL, password TEXT NOT NULL, enabled INTEGER NOT NULL,
                transport TEXT NOT NULL, vendor TEXT NOT NULL, xaddr TEXT NOT NULL,
                profile_token TEXT NOT NULL, created_utc TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS segments (
                id INTEGER PRIMARY KEY AUTOINCREMENT, camera_id INTEGER NOT NULL,
                start_utc TEXT NOT NULL, end_utc TEXT NOT NULL, rel_path TEXT NOT NULL UNIQUE,
                duration_sec REAL NOT NULL, size_bytes INTEGER NOT NULL);
            CREATE INDEX IF NOT EXISTS ix_segments_camera_start ON segments(camera_id, start_utc);
            CREATE TABLE IF NOT EXISTS detections (
                id INTEGER PRIMARY KEY AUTOINCREMENT, camera_id INTEGER NOT NULL,
                camera_name TEXT NOT NULL, timestamp_utc TEXT NOT NULL, class_name TEXT NOT NULL,
                color TEXT NOT NULL, confidence REAL NOT NULL, bbox_x REAL NOT NULL,
                bbox_y REAL NOT NULL, bbox_w REAL NOT NULL, bbox_h REAL NOT NULL,
                thumb_rel_path TEXT NOT NULL, recording_id INTEGER NULL);
            CREATE INDEX IF NOT EXISTS ix_detections_time ON detections(timestamp_utc);
            """);
    }

    /// <summary>
    /// The caller owns the open connection returned here and must dispose it. Every public method
    /// does this with a using declaration.
    /// </summary>
    private SqliteConnection Open()
    {
        var c = new SqliteConnection(_connectionString);
        c.Open();
        return c;
    }

    private static void Exec(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Null values become DBNull, so a clause written as "$x IS NULL OR ..." is skipped when its
    /// argument is null. The command is returned undisposed, and callers wrap it in using.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection c, string sql, params (string name, object? value)[] args)
    {
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// A time in the stored text form: UTC in round-trip format ending in Z, so that "+00:00" and
    /// "Z" forms of the same instant compare equal.
    /// </summary>
    private static string Iso(string t) => Iso(DateTimeOffset.Parse(t, CultureInfo.InvariantCulture).UtcDateTime);

    /// <summary>
    /// A Local time is converted to UTC, while Utc and Unspecified kinds are both taken as UTC
    /// without shifting. The "o" format gives seven fractional digits and a trailing Z, so every
    /// stored time has the same width and text order matches time order. Example: 14:00 at +02:00
    /// passed through the string overload becomes 12:00:00.0000000Z.
    /// </summary>
    private static string Iso(DateTime t) =>
        (t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : DateTime.SpecifyKind(t, DateTimeKind.Utc)).ToString("o", CultureInfo.InvariantCulture);

    // ---- cameras ----

    public List<CameraConfig> ListCameras()
    {
        using var c = Open();
        // Names compare without regard to case, and id breaks ties so that cameras with equal
        // names keep a fixed order.
        using var cmd = Command(c, "SELECT id, name, url, username, password, enabled, transport, vendor, xaddr, profile_token, created_utc FROM cameras ORDER BY name COLLATE NOCASE, id");
        using var r = cmd.ExecuteReader();
        var list = new List<CameraConfig>();
        // enabled is stored as 0 or 1, and any nonzero value reads back as true.
        while (r.Read())
            list.Add(new CameraConfig
            {
                Id = r.GetInt64(0), Name = r.GetString(1), Url = r.GetString(2), Username = r.GetString(3),
                Password = r.GetString(4), Enabled = r.GetInt64(5) != 0, Transport = r.GetString(6),
                Vendor = r.GetString(7), XAddr = r.GetString(8), ProfileToken = r.GetString(9), CreatedUtc = r.GetString(10),
            });
        return list;
    }

    /// <summary>Inserts a camera whose Id is 0 (setting CreatedUtc) or updates the row with its Id; returns the id.</summary>
    public long UpsertCamera(CameraConfig cam)
    {
        using var c = Open();
        // CreatedUtc is filled in only for a new camera that has none. The UPDATE below never
        // writes created_utc, so the creation time stays fixed once the row is inserted.
        if (cam.Id == 0 && string.IsNullOrEmpty(cam.CreatedUtc)) cam.CreatedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        // Both statements share one argument set: the UPDATE uses $id but not $created, and the
        // INSERT uses $created but not $id.
        var args = new (string, object?)[]
        {
            ("$id", cam.Id), ("$name", cam.Name), ("$url", cam.Url), ("$user", cam.Username), ("$pass", cam.Password),
            ("$enabled", cam.Enabled ? 1 : 0), ("$transport", cam.Transport), ("$vendor", cam.Vendor),
            ("$xaddr", cam.XAddr), ("$token", cam.ProfileToken), ("$created", cam.CreatedUtc),
        };
        if (cam.Id != 0)
        {
            using var upd = Command(c, "UPDATE cameras SET name=$name, url=$url, username=$user, password=$pass, enabled=$enabled, transport=$transport, vendor=$vendor, xaddr=$xaddr, profile_token=$token WHERE id=$id", args);
            upd.ExecuteNonQuery();
            // An Id that matches no row updates nothing, yet it is still returned.
            return cam.Id;
        }
        using var ins = Command(c, "INSERT INTO cameras (name, url, username, password, enabled, transport, vendor, xaddr, profile_token, created_utc) VALUES ($name, $url, $user, $pass, $enabled, $transport, $vendor, $xaddr, $token, $created); SELECT last_insert_rowid();", args);
        // last_insert_rowid() runs on the same connection as the INSERT, so it gives this row's
        // id. SQLite returns integers as long, which is why the cast is needed.
        return (long)ins.ExecuteScalar()!;
    }

    // ---- segments ----

    /// <summary>Segments of one camera (all when null) overlapping [fromUtc, toUtc], an open end unbounded; newest first.</summary>
    public List<RecordingSegment> ListSegments(long? cameraId, DateTime? fromUtc, DateTime? toUtc)
    {
        using var c = Open();
        // A segment overlaps the range when it ends at or after fromUtc and starts at or before
        // toUtc. Example: a segment from 10:00 to 10:05 passes both tests with fromUtc 10:03 and
        // toUtc 10:10, while one ending at 10:02 fails the first test.
        using var cmd = Command(c, """
            SELECT id, camera_id, start_utc, end_utc, rel_path, duration_sec, size_bytes FROM segments
            WHERE ($cam IS NULL OR camera_id = $cam) AND ($from IS NULL OR end_utc >= $from) AND ($to IS NULL OR start_utc <= $to)
            ORDER BY start_utc DESC
            """, ("$cam", cameraId), ("$from", fromUtc is null ? null : Iso(fromUtc.Value)), ("$to", toUtc is null ? null : Iso(toUtc.Value)));
        using var r = cmd.ExecuteReader();
        var list = new List<RecordingSegment>();
        while (r.Read())
            list.Add(new RecordingSegment
            {
                Id = r.GetInt64(0), CameraId = r.GetInt64(1), StartUtc = r.GetString(2), EndUtc = r.GetString(3),
                RelPath = r.GetString(4), DurationSec = r.GetDouble(5), SizeBytes = r.GetInt64(6),
            });
        return list;
    }

    /// <summary>
    /// Returns every stored relative path across all cameras, in no guaranteed order.
    /// </summary>
    public List<string> GetSegmentPaths()
    {
        using var c = Open();
        using var cmd = Command(c, "SELECT rel_path FROM segments");
        using var r = cmd.ExecuteReader();
        var list = new List<string>();
        while (r.Read()) list.Add(r.GetString(0));
        return list;
    }

    /// <summary>Stores a segment keyed by its path: a known path is updated in place.</summary>
    public void UpsertSegment(RecordingSegment seg)
    {
        // A known rel_path keeps its existing row and id, so detections that already point to it
        // stay linked. StartUtc and EndUtc pass through Iso(string), so any offset form is stored
        // as Z.
        using var c = Open();
        using var cmd = Command(c, """
            INSERT INTO segments (camera_id, start_utc, end_utc, rel_path, duration_sec, size_bytes)
            VALUES ($cam, $start, $end, $path, $dur, $size)
            ON CONFLICT(rel_path) DO UPDATE SET camera_id=excluded.camera_id, start_utc=excluded.start_utc,
                end_utc=excluded.end_utc, duration_sec=excluded.duration_sec, size_bytes=excluded.size_bytes
            """, ("$cam", seg.CameraId), ("$start", Iso(seg.StartUtc)), ("$end", Iso(seg.EndUtc)), ("$path", seg.RelPath),
            ("$dur", seg.DurationSec), ("$size", seg.SizeBytes));
        cmd.ExecuteNonQuery();
    }

    // ---- detections ----

    /// <summary>Stores a detection linked to its camera's segment covering its time; returns that segment's id, or null.</summary>
    public long? InsertDetection(DetectionEvent ev)
    {
        using var c = Open();
        var ts = Iso(ev.TimestampUtc);
        // When segments overlap at this instant, the one that started last wins. A detection
        // stored before its segment exists keeps a null recording_id, and nothing in this class
        // sets it later.
        using var find = Command(c, "SELECT id FROM segments WHERE camera_id = $cam AND start_utc <= $ts AND end_utc >= $ts ORDER BY start_utc DESC LIMIT 1",
            ("$cam", ev.CameraId), ("$ts", ts));
        // ExecuteScalar gives null when no row matches; that fails the long pattern and yields
        // null.
        var recordingId = find.ExecuteScalar() is long id ? id : (long?)null;
        using var ins = Command(c, """
            INSERT INTO detections (camera_id, camera_name, timestamp_utc, class_name, color, confidence,
                bbox_x, bbox_y, bbox_w, bbox_h, thumb_rel_path, recording_id)
            VALUES ($cam, $name, $ts, $cls, $color, $conf, $x, $y, $w, $h, $thumb, $rec);
            SELECT last_insert_rowid();
            """, ("$cam", ev.CameraId), ("$name", ev.CameraName), ("$ts", ts), ("$cls", ev.ClassName),
            ("$color", ev.Color), ("$conf", ev.Confidence), ("$x", ev.BboxX), ("$y", ev.BboxY), ("$w", ev.BboxW),
            ("$h", ev.BboxH), ("$thumb", ev.ThumbRelPath), ("$rec", recordingId));
        // The new row id is written back into the event passed in, while the segment id is what
        // gets returned.
        ev.Id = (long)ins.ExecuteScalar()!;
        return recordingId;
    }

    /// <summary>Detections matching every filter that is set, newest first, at most Limit.</summary>
    public List<DetectionEvent> Search(SearchFilters f)
    {
        using var c = Open();
        // Every null filter makes its clause true through DBNull. The From and To times go through
        // Iso(DateTime) so they compare correctly with the stored text.
        using var cmd = Command(c, """
            SELECT id, camera_id, camera_name, timestamp_utc, class_name, color, confidence,
                   bbox_x, bbox_y, bbox_w, bbox_h, thumb_rel_path, recording_id FROM detections
            WHERE ($cls IS NULL OR class_name = $cls) AND ($color IS NULL OR color = $color)
              AND ($cam IS NULL OR camera_id = $cam) AND ($from IS NULL OR timestamp_utc >= $from)
              AND ($to IS NULL OR timestamp_utc <= $to) AND ($min IS NULL OR confidence >= $min)
            ORDER BY timestamp_utc DESC LIMIT $limit
            """, ("$cls", f.ClassName), ("$color", f.Color), ("$cam", f.CameraId),
            ("$from", f.FromUtc is null ? null : Iso(f.FromUtc.Value)), ("$to", f.ToUtc is null ? null : Iso(f.ToUtc.Value)),
            ("$min", f.MinConfidence), ("$limit", f.Limit));
        using var r = cmd.ExecuteReader();
        var list = new List<DetectionEvent>();
        // recording_id is checked with IsDBNull because it is the only column that can hold null.
        while (r.Read())
            list.Add(new DetectionEvent
            {
                Id = r.GetInt64(0), CameraId = r.GetInt64(1), CameraName = r.GetString(2), TimestampUtc = r.GetString(3),
                ClassName = r.GetString(4), Color = r.GetString(5), Confidence = r.GetFloat(6), BboxX = r.GetFloat(7),
                BboxY = r.GetFloat(8), BboxW = r.GetFloat(9), BboxH = r.GetFloat(10), ThumbRelPath = r.GetString(11),
                RecordingId = r.IsDBNull(12) ? null : r.GetInt64(12),
            });
        return list;
    }

    /// <summary>Totals for the Settings tab: detections, detections since local midnight, segments, segment bytes.</summary>
    public (long detections, long today, long segments, long bytes) GetStats()
    {
        using var c = Open();
        // DateTime.Today is local midnight, and converting it to UTC makes the count follow the
        // local day. Example: at UTC+2, local midnight is 22:00Z on the previous UTC day. COALESCE
        // gives 0 bytes rather than NULL when there are no segments.
        using var cmd = Command(c, """
            SELECT (SELECT COUNT(*) FROM detections), (SELECT COUNT(*) FROM detections WHERE timestamp_utc >= $midnight),
                   (SELECT COUNT(*) FROM segments), (SELECT COALESCE(SUM(size_bytes), 0) FROM segments)
            """, ("$midnight", Iso(DateTime.Today.ToUniversalTime())));
        using var r = cmd.ExecuteReader();
        // The scalar subqueries always produce exactly one row, so the result of Read is not
        // checked.
        r.Read();
        return (r.GetInt64(0), r.GetInt64(1), r.GetInt64(2), r.GetInt64(3));
    }
}

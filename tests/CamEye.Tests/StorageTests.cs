/*
 * Tests the SQLite-style database layer: camera upserts, segment upserts and overlap queries,
 * linking detections to segments, search filters and the stats tuple. Every test opens a new
 * database file in a fresh folder. Times are offsets from one fixed UTC instant, except in the
 * stats test, which works around local midnight.
 */
using CamEye.Core;
using CamEye.Core.Storage;

namespace CamEye.Tests;

public class StorageTests
{
    private static readonly DateTime T0 = new(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);
    private static string Iso(DateTime t) => t.ToString("o");
    private static Database NewDb() => new(Path.Combine(TestProfile.NewDir("db"), "cameras.db"));

    /// <summary>
    /// Every segment has 1000 bytes and a duration in seconds equal to minutes times 60. The path
    /// is the key that later upserts update.
    /// </summary>
    private static RecordingSegment Seg(long cam, DateTime start, int minutes, string name) => new()
    {
        CameraId = cam, StartUtc = Iso(start), EndUtc = Iso(start.AddMinutes(minutes)),
        RelPath = "/rec/" + name, DurationSec = minutes * 60, SizeBytes = 1000,
    };

    /// <summary>
    /// A UTC-kind DateTime gives a zero offset, so every timestamp has the same format and text
    /// order matches time order.
    /// </summary>
    private static DetectionEvent Det(long cam, DateTime t, string cls, string color, float conf) => new()
    {
        CameraId = cam, CameraName = "cam" + cam, TimestampUtc = new DateTimeOffset(t).ToString("o"),
        ClassName = cls, Color = color, Confidence = conf, ThumbRelPath = "t.jpg",
    };

    [Fact]
    public void CamerasAreInsertedUpdatedAndListedByName()
    {
        var db = NewDb();
        var b = new CameraConfig { Name = "Yard", Url = "rtsp://127.0.0.1/b" };
        // The returned id is written back so that a later upsert of the same object updates its
        // row.
        b.Id = db.UpsertCamera(b);
        var a = new CameraConfig { Name = "Door", Url = "rtsp://127.0.0.1/a", Enabled = false };
        a.Id = db.UpsertCamera(a);
        Assert.NotEqual(0, a.Id);
        // The insert fills CreatedUtc on the passed object, so list[0] can equal a, including
        // Enabled false.
        Assert.NotEqual("", a.CreatedUtc);
        Assert.Equal(b.Id, db.UpsertCamera(b with { Transport = "udp" }));

        var list = db.ListCameras();
        // Names come back sorted, so Door comes first although Yard was inserted first.
        Assert.Equal(new[] { "Door", "Yard" }, list.Select(c => c.Name));
        Assert.Equal(a, list[0]);
        Assert.Equal("udp", list[1].Transport);
    }

    [Fact]
    public void SegmentsFilterByCameraAndOverlapNewestFirst()
    {
        var db = NewDb();
        db.UpsertSegment(Seg(1, T0, 5, "a.mp4"));
        db.UpsertSegment(Seg(1, T0.AddHours(1), 5, "b.mp4"));
        db.UpsertSegment(Seg(2, T0, 5, "c.mp4"));
        db.UpsertSegment(Seg(2, T0, 7, "c.mp4"));   // same path: updated, not added

        // Newest start comes first: b at one hour. Three paths remain, and c now lasts 7 minutes,
        // which is 420 s.
        Assert.Equal("/rec/b.mp4", db.ListSegments(null, null, null)[0].RelPath);
        Assert.Equal(3, db.GetSegmentPaths().Count);
        Assert.Equal(420, db.ListSegments(2, null, null).Single().DurationSec);
        // overlap: a segment that started before the range but ends inside it counts
        Assert.Equal(new[] { "/rec/a.mp4" }, db.ListSegments(1, T0.AddMinutes(4), T0.AddMinutes(30)).Select(s => s.RelPath));
        // a ends at five minutes, so a range from six minutes keeps only b. Below, b starts at 60
        // minutes, just after a range ending at 59.
        Assert.Equal(new[] { "/rec/b.mp4" }, db.ListSegments(1, T0.AddMinutes(6), null).Select(s => s.RelPath));
        Assert.Equal(new[] { "/rec/a.mp4" }, db.ListSegments(1, null, T0.AddMinutes(59)).Select(s => s.RelPath));
    }

    [Fact]
    public void DetectionLinksToCoveringSegmentOfItsCamera()
    {
        var db = NewDb();
        db.UpsertSegment(Seg(1, T0, 5, "a.mp4"));
        var segId = db.ListSegments(1, null, null).Single().Id;
        // InsertDetection returns the id of a segment that covers the time on the same camera. It
        // returns null for another camera, or for six minutes, after a ends at five.
        Assert.Equal(segId, db.InsertDetection(Det(1, T0.AddMinutes(2), "car", "red", 0.9f)));
        Assert.Null(db.InsertDetection(Det(2, T0.AddMinutes(2), "car", "red", 0.9f)));
        Assert.Null(db.InsertDetection(Det(1, T0.AddMinutes(6), "car", "red", 0.9f)));
        Assert.Equal(segId, db.Search(new SearchFilters { CameraId = 1, ToUtc = T0.AddMinutes(3) }).Single().RecordingId);
    }

    /// <summary>
    /// Detections: cam1 car red 0.9 at 0 min, cam1 car red 0.4 at 1, cam2 car blue 0.3 at 2, cam1
    /// person 0.8 at 3. From 2 keeps 2 and 3; To 1 keeps 0 and 1 inclusive; 0.5 keeps 0.9 and 0.8.
    /// </summary>
    public static TheoryData<SearchFilters, int> Filters => new()
    {
        { new SearchFilters(), 4 },
        { new SearchFilters { ClassName = "car" }, 3 },
        { new SearchFilters { Color = "blue" }, 1 },
        { new SearchFilters { CameraId = 2 }, 1 },
        { new SearchFilters { FromUtc = T0.AddMinutes(2) }, 2 },
        { new SearchFilters { ToUtc = T0.AddMinutes(1) }, 2 },
        { new SearchFilters { MinConfidence = 0.5f }, 2 },
        { new SearchFilters { ClassName = "car", Color = "red", CameraId = 1 }, 2 },
        { new SearchFilters { Limit = 3 }, 3 },
    };

    [Theory, MemberData(nameof(Filters))]
    public void SearchAppliesEverySetFilter(SearchFilters filters, int expected)
    {
        var db = NewDb();
        db.InsertDetection(Det(1, T0, "car", "red", 0.9f));
        db.InsertDetection(Det(1, T0.AddMinutes(1), "car", "red", 0.4f));
        db.InsertDetection(Det(2, T0.AddMinutes(2), "car", "blue", 0.3f));
        db.InsertDetection(Det(1, T0.AddMinutes(3), "person", "", 0.8f));

        var hits = db.Search(filters);
        Assert.Equal(expected, hits.Count);
        // Whatever the filter, hits must come newest first.
        Assert.Equal(hits.OrderByDescending(h => h.TimestampUtc), hits);
    }

    [Fact]
    public void StatsCountTodayInLocalTime()
    {
        var db = NewDb();
        db.UpsertSegment(Seg(1, T0, 5, "a.mp4"));
        db.UpsertSegment(Seg(1, T0.AddHours(1), 5, "b.mp4"));
        db.InsertDetection(Det(1, DateTime.Today.ToUniversalTime().AddMinutes(1), "car", "red", 0.9f));
        db.InsertDetection(Det(1, DateTime.Today.ToUniversalTime().AddMinutes(-1), "car", "red", 0.9f));
        // The 1 is the detection one minute after local midnight; the one a minute before counts
        // as yesterday. The 2000 is two segments of 1000 bytes each.
        Assert.Equal((2L, 1L, 2L, 2000L), db.GetStats());
    }
}

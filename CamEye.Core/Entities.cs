/*
 * Mutable records for camera settings, detection events and recording segments, holding timestamps
 * as strings and file locations as relative paths. Because they are records, two instances with
 * equal property values compare equal. A DetectionEvent links to its camera by CameraId and may
 * link to a RecordingSegment by RecordingId.
 */
using System;
using Microsoft.Data.Sqlite;

namespace CamEye.Core;

public sealed record CameraConfig
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string Transport { get; set; } = "tcp";
    public string Vendor { get; set; } = "";
    public string XAddr { get; set; } = "";
    public string ProfileToken { get; set; } = "";
    public string CreatedUtc { get; set; } = "";

    /// <summary>URL with embedded user info redacted</summary>
    public string RedactedUrl
    {
        get
        {
            try
            {
                var u = new Uri(Url);
                return string.IsNullOrEmpty(u.UserInfo) ? Url : Url.Replace(u.UserInfo + "@", "…@");
            }
            catch { return Url; }
        }
    }
}

public sealed record DetectionEvent
{
    public long Id { get; set; }
    public long CameraId { get; set; }
    public string CameraName { get; set; } = "";
    public string TimestampUtc { get; set; } = "";
    public string ClassName { get; set; } = "";
    public string Color { get; set; } = "";
    public float Confidence { get; set; }
    public float BboxX { get; set; }
    public float BboxY { get; set; }
    public float BboxW { get; set; }
    public float BboxH { get; set; }
    public string ThumbRelPath { get; set; } = "";
    /// <summary>
    /// Nullable, so an event can exist with no recording attached.
    /// </summary>
    public long? RecordingId { get; set; }
}

public sealed record RecordingSegment
{
    public long Id { get; set; }
    public long CameraId { get; set; }
    public string StartUtc { get; set; } = "";
    public string EndUtc { get; set; } = "";
    public string RelPath { get; set; } = "";
    public double DurationSec { get; set; }
    public long SizeBytes { get; set; }
}

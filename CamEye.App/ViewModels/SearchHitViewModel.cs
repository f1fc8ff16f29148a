using System;
using System.Globalization;
using System.IO;
using Avalonia.Media.Imaging;
using CamEye.Core;

namespace CamEye.App.ViewModels;

/// <summary>One search hit: the detection with its thumbnail, as the results list shows it.</summary>
public sealed class SearchHitViewModel
{
    public SearchHitViewModel(DetectionEvent ev)
    {
        Event = ev;
        Time = DateTimeOffset.Parse(ev.TimestampUtc, CultureInfo.InvariantCulture);
        try
        {
            // ThumbRelPath is the full path the recorder wrote; the full-size frame is decoded
            // down to list size. A missing or unreadable file leaves the hit without a picture.
            using var s = File.OpenRead(ev.ThumbRelPath);
            Thumbnail = Bitmap.DecodeToWidth(s, 200);
        }
        catch
        {
        }
    }

    public DetectionEvent Event { get; }
    public DateTimeOffset Time { get; }
    public Bitmap? Thumbnail { get; }
    public string ClassName => Event.ClassName;
    public string Color => Event.Color;
    public float Confidence => Event.Confidence;
    public string CameraName => Event.CameraName;
    public string LocalTime => Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
}

using System;
using System.IO;

namespace CamEye.Core;

/// <summary>
/// User-editable application settings. Serialized to a JSON file in
/// %APPDATA%/CamEye/settings.json; the file can be hand-edited.
/// </summary>
public sealed class AppSettings
{
    /// <summary>Default location for NVR data: a CamEye folder in the user's profile.</summary>
    public static string DefaultStorageDir
    {
        // The path is rebuilt on every read, so it follows the current user profile. StorageDir
        // starts empty and does not fall back to this value by itself.
        get
        {
            // This yields the CamEye folder directly under the user profile, not under the roaming
            // AppData folder where SettingsPath puts settings.json. If GetFolderPath returns an
            // empty string, Path.Combine gives the relative path "CamEye", which resolves against
            // the working directory.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "CamEye");
        }
    }

    /// <summary>Full path of the settings JSON file.</summary>
    public static string SettingsPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CamEye", "settings.json");

    /// <summary>Where NVR data lives (recordings, thumbnails, clips). Override for tests / network shares.</summary>
    public string StorageDir { get; set; } = "";

    /// <summary>"ffmpeg" if on PATH, else absolute path to ffmpeg.exe.</summary>
    public string FfmpegPath { get; set; } = "";

    /// <summary>Path to yolov5n.onnx. Empty if not configured.</summary>
    public string ModelPath { get; set; } = "";

    /// <summary>Recording segment length in seconds.</summary>
    public int SegmentSeconds { get; set; } = 300; // 5 min

    /// <summary>How often the detector samples one frame per camera for analysis.</summary>
    public int SampleIntervalSec { get; set; } = 3;

    /// <summary>YOLO confidence threshold (0..1). Higher = fewer but more certain detections.</summary>
    public float ConfidenceThreshold { get; set; } = 0.35f;

    /// <summary>Re-encode video at record time? ON = re-encode; OFF (default) = stream copy.</summary>
    public bool ReencodeVideo { get; set; }

    /// <summary>Frame rate of the live preview and of playback (fluidity vs CPU).</summary>
    public int PreviewFps { get; set; } = 8;

    /// <summary>CPU threads ONNX Runtime uses for inference. 0 (default) = use the host default.</summary>
    public int OnnxThreads { get; set; }
}

namespace CamEye.Core.Capture;

/// <summary>One sampled video frame as packed BGR24 bytes (Width * Height * 3).</summary>
public sealed record SampleFrame(byte[] Bgr, int Width, int Height, DateTimeOffset TimestampUtc);

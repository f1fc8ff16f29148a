namespace CamEye.Core.Detection;

/// <summary>One detected object in frame pixels: top-left corner, size, class and colour.</summary>
public sealed record DetectionBox(int ClassIndex, string ClassName, float Confidence,
    float X, float Y, float Width, float Height, string Color, float ColorScore);

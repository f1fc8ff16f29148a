namespace CamEye.Core.Models;

/// <summary>Live recording state of one camera: starting, running, error or stopped, with a detail line.</summary>
public sealed record CameraStatus(long CameraId, string Name, string State, string Detail);

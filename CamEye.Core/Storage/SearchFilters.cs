/*
 * Optional search criteria for detection events that are fixed once initialized, with Limit
 * defaulting to 500 results.
 */
using System;

namespace CamEye.Core.Storage;

public sealed record SearchFilters
{
    public string? ClassName { get; init; }
    public string? Color { get; init; }
    public long? CameraId { get; init; }
    public DateTime? FromUtc { get; init; }
    public DateTime? ToUtc { get; init; }
    public float? MinConfidence { get; init; }
    public int Limit { get; init; } = 500;
}

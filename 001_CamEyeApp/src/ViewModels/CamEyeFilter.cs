using System.Collections.Generic;
using System.Linq;
using CamEye.Core;

namespace CamEye.App.ViewModels;

public sealed record CamEyeFilter(long? Id, string Label)
{
    /// <summary>
    /// The dropdown shows Label as the entry text.
    /// </summary>
    public override string ToString() => Label;

    /// <summary>
    /// Refills a camera dropdown: "All cameras" first, then each camera. Returns the entry of
    /// <paramref name="keepId"/>, or "All cameras" if that camera no longer exists.
    /// </summary>
    public static CamEyeFilter Reload(ICollection<CamEyeFilter> list, IEnumerable<CameraConfig> cams, long? keepId)
    {
        list.Clear();
        // The null-Id entry is always first and means no camera filter.
        list.Add(new CamEyeFilter(null, "All cameras"));
        foreach (var cam in cams)
            list.Add(new CamEyeFilter(cam.Id, cam.Name));
        return list.FirstOrDefault(c => c.Id == keepId) ?? list.First();
    }
}

namespace CamEye.App.ViewModels;

public sealed record CameraFilter(long? Id, string Label)
{
    /// <summary>
    /// The dropdown shows Label as the entry text.
    /// </summary>
    public override string ToString() => Label;
}

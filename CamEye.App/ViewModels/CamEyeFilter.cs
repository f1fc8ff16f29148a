/*
 * Pairs an optional id with a label; ToString yields the label for display.
 */
namespace CamEye.App.ViewModels;

public sealed record CamEyeFilter(long? Id, string Label)
{
    public override string ToString() => Label;
}

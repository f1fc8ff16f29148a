namespace CamEye.App.Services;

public sealed partial class AppServices
{
    /// <summary>
    /// Stops all recordings and registers the segments they left on disk; the program calls it on exit.
    /// </summary>
    public void Shutdown()
    {
        Recorder.StopAll();
    }
}

using CamEye.Core;
using CamEye.Core.Analysis;
using CamEye.Core.Storage;
using CamEye.Core.Sources;

namespace CamEye.App.Services;

public sealed class AppServices
{
    public AppSettings Settings { get; }
    public Database Db { get; }
    public CameraStore Cameras { get; }
    public RecordingService Recorder { get; }
    public AlarmNotifier Notifier { get; }

    public AppServices()
    {
        // Settings come first because the stores and the recorder below are built from them or
        // from SettingsStore paths.
        Settings = SettingsStore.Load();
        Db = new Database(SettingsStore.DetectionsDbPath);
        Cameras = new CameraStore(SettingsStore.ConnectionsPath);
        // Gets the same Settings instance that the settings screen edits in place.
        Recorder = new RecordingService(Cameras, Settings, Db, DetectorLocator.FindModel);
        Notifier = new AlarmNotifier();
    }

    /// <summary>
    /// Stops all recordings first, then disposes the notifier.
    /// </summary>
    public void Shutdown()
    {
        Recorder.StopAll();
        Notifier.Dispose();
    }
}

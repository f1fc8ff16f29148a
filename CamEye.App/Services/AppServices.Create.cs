using System;
using System.IO;
using CamEye.Core;
using CamEye.Core.Capture;
using CamEye.Core.Storage;

namespace CamEye.App.Services;

/// <summary>
/// Process-wide singletons (DB, settings, recorder) and the app's dialogs.
/// </summary>
public sealed partial class AppServices
{
    public AppSettings Settings { get; }
    public Database Db { get; }
    public RecorderManager Recorder { get; }
    public string DataDir { get; }
    /// <summary>
    /// App-owned dialogs — lets callers prompt for/preview cameras without needing a
    /// reference to the owning window.
    /// </summary>
    public ICamEyeDialogs? Dialogs { get; set; }

    private AppServices(AppSettings settings, Database db, RecorderManager recorder, string dataDir)
    {
        Settings = settings;
        Db = db;
        Recorder = recorder;
        DataDir = dataDir;
    }

    public static AppServices Create()
    {
        var settings = SettingsStore.Load();
        // A blank or whitespace-only storage path falls back to the default, so CreateDirectory
        // never receives an empty path.
        if (string.IsNullOrWhiteSpace(settings.StorageDir))
            settings.StorageDir = AppSettings.DefaultStorageDir;
        Directory.CreateDirectory(settings.StorageDir);

        var dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CamEye");
        // This folder must exist before the database file inside it is opened.
        Directory.CreateDirectory(dataDir);

        var db = new Database(Path.Combine(dataDir, "cameras.db"));
        // The recorder is built last because it needs both the database and the settings.
        var recorder = new RecorderManager(db, settings);
        return new AppServices(settings, db, recorder, dataDir);
    }
}

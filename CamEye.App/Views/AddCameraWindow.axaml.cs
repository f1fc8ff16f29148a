/*
 * Dialog that edits a camera draft. The constructor copies the draft into the controls, and Edited
 * builds a copy of the draft with the typed values. Test probes the edited URL on a worker thread,
 * and Save closes the dialog with the edited copy only when a name and a URL are present.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CamEye.Core;
using CamEye.Core.Capture;
using CamEye.Core.Storage;

namespace CamEye.App.Views;

/// <summary>
/// Edits a camera draft; closes with the edited copy on Save, or null on Cancel. Test probes the
/// stream with ffprobe (StreamProbe).
/// </summary>
public partial class AddCameraWindow : Window
{
    /// <summary>
    /// The parameterless constructor keeps an empty draft.
    /// </summary>
    private readonly CameraConfig _draft = new();

    public AddCameraWindow() => InitializeComponent();

    public AddCameraWindow(CameraConfig draft) : this()
    {
        _draft = draft;
        NameBox.Text = draft.Name;
        UrlBox.Text = draft.Url;
        UserBox.Text = draft.Username;
        PasswordBox.Text = draft.Password;
        // Any transport other than "udp" is shown as tcp.
        TransportBox.SelectedItem = draft.Transport == "udp" ? "udp" : "tcp";
        EnabledBox.IsChecked = draft.Enabled;
    }

    /// <summary>The draft with the typed values.</summary>
    private CameraConfig Edited() => _draft with
    {
        Name = (NameBox.Text ?? "").Trim(),
        Url = (UrlBox.Text ?? "").Trim(),
        Username = (UserBox.Text ?? "").Trim(),
        Password = PasswordBox.Text ?? "",
        Transport = TransportBox.SelectedItem as string ?? "tcp",
        Enabled = EnabledBox.IsChecked == true,
    };

    private async void Test_Click(object? sender, RoutedEventArgs e)
    {
        // The values are read from the controls here, on the UI thread, before the work moves off
        // it.
        var cam = Edited();
        TestButton.IsEnabled = false;
        StatusText.Text = "testing…";
        StatusText.Text = await Task.Run(() =>
        {
            try
            {
                // Settings are reloaded from disk on each test, and ffprobe is looked for in
                // ffmpeg's folder. With no ffmpeg, the path is empty.
                var ffmpeg = FfmpegRunner.FindFfmpeg(SettingsStore.Load().FfmpegPath);
                var ffprobe = ffmpeg is null ? "" : Path.Combine(Path.GetDirectoryName(ffmpeg) ?? "",
                    OperatingSystem.IsWindows() ? "ffprobe.exe" : "ffprobe");
                // A null result means ffprobe could not be found. An exception becomes its
                // message, so the status line always gets text.
                return StreamProbe.Reachable(ffprobe, SegmentRecorder.BuildCamUrl(cam), transport: cam.Transport) switch
                {
                    true => "reachable",
                    false => "not reachable",
                    null => "ffprobe not found",
                };
            }
            catch (Exception ex) { return ex.Message; }
        });
        // The button is re-enabled only after the probe's result is shown, which prevents
        // overlapping tests.
        TestButton.IsEnabled = true;
    }

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        var cam = Edited();
        // The name, URL and username are trimmed by Edited, but the password is kept exactly as
        // typed.
        if (cam.Name.Length == 0 || cam.Url.Length == 0) { StatusText.Text = "a name and a URL are needed"; return; }
        Close(cam);
    }

    /// <summary>
    /// A null result tells the caller there is nothing to save.
    /// </summary>
    private void Cancel_Click(object? sender, RoutedEventArgs e) => Close(null);
}

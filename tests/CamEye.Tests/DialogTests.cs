/*
 * Drives the add-camera dialog on the headless platform. An owner window is shown and the dialog
 * is opened modally over a draft config. Save is pressed by raising the routed Click event
 * directly. A whitespace-only URL must leave the dialog task unfinished, while valid edits must
 * finish it with the draft changed only in the edited fields.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using CamEye.App.Views;
using CamEye.Core;

namespace CamEye.Tests;

public class DialogTests
{
    /// <summary>
    /// Single throws unless exactly one button carries this Content text, so button labels in the
    /// window must be unique.
    /// </summary>
    private static void Click(Window win, string content) =>
        win.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == content)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void AddCameraSaveReturnsEditedCopyAndRefusesEmptyUrl()
    {
        var owner = new Window();
        // ShowDialog needs an owner that is already shown.
        owner.Show();
        var draft = new CameraConfig { Name = "Gate", Url = "rtsp://127.0.0.1:8554/stream", Vendor = "Acme" };
        var win = new AddCameraWindow(draft);
        var result = win.ShowDialog<CameraConfig?>(owner);

        win.UrlBox.Text = " ";
        Click(win, "Save");
        Assert.False(result.IsCompleted);
        Assert.Contains("URL", win.StatusText.Text);

        win.UrlBox.Text = "rtsp://127.0.0.1:8554/other";
        win.UserBox.Text = "admin";
        win.TransportBox.SelectedItem = "udp";
        Click(win, "Save");
        Assert.True(result.IsCompleted);
        // The with-expression relies on record value equality, so Name and Vendor must come back
        // unchanged.
        Assert.Equal(draft with { Url = "rtsp://127.0.0.1:8554/other", Username = "admin", Transport = "udp" }, result.Result);
    }
}

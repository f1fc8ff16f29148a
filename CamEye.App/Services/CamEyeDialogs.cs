/*
 * Opens camera windows over one owner window: the two prompts show modal dialogs that return the
 * chosen camera or null, while the preview opens a non-modal window given the shared services.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using CamEye.App.ViewModels;
using CamEye.App.Views;
using CamEye.Core;

namespace CamEye.App.Services;

public interface ICamEyeDialogs
{
    Task<CameraConfig?> PromptAddCameraAsync(CameraConfig draft);
    Task<CameraConfig?> PromptDiscoverAsync(string username, string password);
    void ShowLivePreview(CameraConfig cam);
}

/// <summary>
/// Shows modal dialogs and previews owned by a given window.
/// </summary>
public sealed class CamEyeDialogs : ICamEyeDialogs
{
    private readonly Window _owner;
    private readonly AppServices _svc;

    public CamEyeDialogs(Window owner, AppServices svc)
    {
        _owner = owner;
        _svc = svc;
    }

    public async Task<CameraConfig?> PromptAddCameraAsync(CameraConfig draft)
    {
        var win = new AddCameraWindow(draft);
        return await win.ShowDialog<CameraConfig?>(_owner);
    }

    public async Task<CameraConfig?> PromptDiscoverAsync(string username, string password)
    {
        CameraConfig? picked = null;
        DiscoveryWindow? win = null;
        // The callback captures win, which is assigned on the next line before the dialog is
        // shown; picking a camera stores it and closes the dialog with it.
        var vm = new DiscoveryViewModel(cam => { picked = cam; win!.Close(cam); });
        win = new DiscoveryWindow { DataContext = vm };
        var result = await win.ShowDialog<CameraConfig?>(_owner);
        // Prefers the camera the callback stored, falling back to the dialog's own result.
        return picked ?? result;
    }

    public void ShowLivePreview(CameraConfig cam)
    {
        var win = new PreviewWindow(_svc, cam);
        win.Show(_owner);
    }
}

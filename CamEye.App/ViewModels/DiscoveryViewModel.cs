/*
 * Lets the user find ONVIF cameras, either by a WS-Discovery probe of the local subnet or by
 * typing one address, and turn a found device into a camera draft. Both commands go through
 * ResolveAsync, which asks OnvifResolver for the device's details with the typed credentials and
 * adds a DiscoveredCameraViewModel to Results. Each result's Use command builds a CameraConfig
 * from the device's first stream and hands it to the callback given at construction. Errors never
 * escape a command; they end up in Status.
 */
using System.Collections.ObjectModel;
using CamEye.Core;
using CamEye.Core.Onvif;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CamEye.App.ViewModels;

/// <summary>
/// The Discover dialog: a WS-Discovery scan of this subnet, or one camera resolved by its
/// address, each listed with its RTSP stream and a Use button.
/// </summary>
public sealed partial class DiscoveryViewModel : ObservableObject
{
    private readonly Action<CameraConfig> _onPick;

    public DiscoveryViewModel(Action<CameraConfig> onPick) => _onPick = onPick;

    public ObservableCollection<DiscoveredCameraViewModel> Results { get; } = new();

    public string Notice =>
        "Discovery reaches cameras on this subnet only; resolve by address to reach a camera further away.";

    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _host = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _scanLabel = "Scan";

    [RelayCommand]
    private async Task ScanAsync()
    {
        ScanLabel = "Scanning…";
        Results.Clear();
        try
        {
            // The probe listens for three seconds. The addresses are then resolved one at a time,
            // and a device that fails does not stop the rest. Only the last failure is kept for
            // the status line.
            var addresses = await WsDiscovery.ProbeAsync(TimeSpan.FromSeconds(3));
            string? failure = null;
            foreach (var address in addresses)
            {
                try { await ResolveAsync(address); }
                catch (Exception ex) { failure = $"{address}: {OnvifResolver.Summarize(ex)}"; }
            }
            Status = $"{Results.Count} camera(s) found" + (failure is null ? "" : $" · {failure}");
        }
        catch (Exception ex) { Status = "scan failed: " + OnvifResolver.Summarize(ex); }
        finally { ScanLabel = "Scan"; }
    }

    [RelayCommand]
    private async Task ResolveByAddressAsync()
    {
        // Results is not cleared here, so each resolve by address appends to the earlier results
        // and the count includes them.
        if (string.IsNullOrWhiteSpace(Host)) { Status = "type a camera address first"; return; }
        try
        {
            await ResolveAsync(Host.Trim());
            Status = $"{Results.Count} camera(s) found";
        }
        catch (Exception ex) { Status = $"{Host.Trim()}: {OnvifResolver.Summarize(ex)}"; }
    }

    private async Task ResolveAsync(string address)
    {
        // Blank fields are passed to the resolver as null, meaning no credentials. The result
        // still receives the fields as typed.
        var (user, pass) = (string.IsNullOrWhiteSpace(Username) ? null : Username,
                            string.IsNullOrWhiteSpace(Password) ? null : Password);
        var device = await OnvifResolver.ResolveAsync(address, user, pass);
        Results.Add(new DiscoveredCameraViewModel(device, Username, Password, _onPick));
    }
}

/// <summary>One device found by the Discover dialog.</summary>
public sealed partial class DiscoveredCameraViewModel(OnvifDevice device, string username, string password, Action<CameraConfig> onPick)
{
    public string Title => $"{device.Manufacturer} {device.Model}".Trim();
    public string Address => device.Endpoint;
    /// <summary>
    /// With no stream, Use falls back to the device endpoint as the URL and an empty profile token.
    /// </summary>
    public string Stream => device.Streams.Count > 0 ? device.Streams[0].Uri : "no RTSP stream";

    [RelayCommand]
    private void Use() => onPick(new CameraConfig
    {
        Name = Title,
        Url = device.Streams.Count > 0 ? device.Streams[0].Uri : device.Endpoint,
        Username = username,
        Password = password,
        Vendor = device.Manufacturer,
        XAddr = device.Endpoint,
        ProfileToken = device.Streams.Count > 0 ? device.Streams[0].ProfileToken : "",
    });
}

using CommunityToolkit.Mvvm.ComponentModel;
using RalleVik.Services;

namespace RalleVik.ViewModels;

/// <summary>Одна вкладка кластера: свой клиент control-plane и VM внутренних вкладок.</summary>
public partial class ClusterViewModel : ViewModelBase, IDisposable
{
    private readonly ControlPlaneService _cp = new();

    [ObservableProperty] private string _displayName;

    public SettingsViewModel Settings { get; }
    public PeersViewModel Peers { get; }
    public RoutesViewModel Routes { get; }
    public CaptureViewModel Capture { get; }

    public ClusterViewModel(ClusterConfig config, Action persist)
    {
        _displayName = config.Name;
        _cp.Configure(config.MasterAddr, config.AdminToken);
        Settings = new SettingsViewModel(config, _cp, persist, name => DisplayName = name);
        Peers = new PeersViewModel(_cp);
        Routes = new RoutesViewModel(_cp);
        Capture = new CaptureViewModel(_cp, Routes);
    }

    /// <summary>Stops the session stream; disposing the channel ends the status stream too.</summary>
    public void Dispose()
    {
        Capture.StopCommand.Execute(null);
        _cp.Dispose();
    }
}

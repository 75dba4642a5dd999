/*
 * Edits one cluster's name, master address and admin token. Save trims the fields into the shared
 * config object and persists it through the callback. Only after a successful persist does it
 * reconfigure the control-plane client and rename the cluster. A failed persist leaves the config
 * object changed but the client and the name untouched. Probe checks the typed values with a
 * separate client, so nothing is saved or reconfigured.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalleVik.Services;

namespace RalleVik.ViewModels;

/// <summary>Вкладка «Настройки»: имя кластера, адрес master'а, токен админа; сохранение и WhoAmI.</summary>
public partial class SettingsViewModel : ViewModelBase
{
    private readonly ClusterConfig _config;
    private readonly ControlPlaneService _cp;
    private readonly Action _persist;
    private readonly Action<string> _rename;

    [ObservableProperty] private string _clusterName;
    [ObservableProperty] private string _masterAddr;
    [ObservableProperty] private string _adminToken;
    [ObservableProperty] private string _statusText = "";

    public SettingsViewModel(ClusterConfig config, ControlPlaneService cp, Action persist, Action<string> rename)
    {
        _config = config;
        _cp = cp;
        _persist = persist;
        _rename = rename;
        _clusterName = config.Name;
        _masterAddr = config.MasterAddr;
        _adminToken = config.AdminToken;
    }

    [RelayCommand]
    private void Save()
    {
        _config.Name = ClusterName.Trim();
        _config.MasterAddr = MasterAddr.Trim();
        _config.AdminToken = AdminToken.Trim();
        try { _persist(); }
        catch (Exception ex) { StatusText = "Ошибка сохранения: " + ex.Message; return; }
        _cp.Configure(_config.MasterAddr, _config.AdminToken);
        _rename(_config.Name);
        StatusText = "Сохранено.";
    }

    /// <summary>WhoAmI with the fields as typed, before they are saved.</summary>
    [RelayCommand]
    private async Task ProbeAsync()
    {
        StatusText = "Проверяю…";
        // The probe client is disposed when the method returns, and probing never changes _cp.
        using var probe = new ControlPlaneService();
        probe.Configure(MasterAddr.Trim(), AdminToken.Trim());
        try
        {
            var id = await probe.WhoAmIAsync();
            StatusText = $"OK · токен узла «{id.PeerId}»" + (id.Admin ? " · админ" : " · не админ");
        }
        catch (Grpc.Core.RpcException rex) { StatusText = $"Ошибка: {rex.StatusCode}: {rex.Status.Detail}"; }
        catch (Exception ex) { StatusText = "Ошибка: " + ex.Message; }
    }
}

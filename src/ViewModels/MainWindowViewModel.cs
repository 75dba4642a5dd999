/*
 * Holds the root view model. It loads the saved settings, makes sure at least one cluster exists,
 * wraps each stored cluster config in a cluster view model and tracks which one is selected. The
 * Clusters collection and the store's cluster list are kept index-aligned, so every add or remove
 * touches both. The selected index is written back to the store whenever it changes.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalleVik.Services;

namespace RalleVik.ViewModels;

/// <summary>Корневая VM: список кластеров и активный кластер (выбранный cluster-tab).</summary>
public partial class MainWindowViewModel : ViewModelBase
{
    private readonly SettingsStore _store;

    public ObservableCollection<ClusterViewModel> Clusters { get; } = new();

    [ObservableProperty]
    private ClusterViewModel? _selectedCluster;

    public MainWindowViewModel()
    {
        _store = SettingsStore.Load();
        if (_store.Clusters.Count == 0)
        {
            _store.Clusters.Add(new ClusterConfig { Name = "pelnorex.tech", MasterAddr = "pelnorex.tech:443" });
            _store.Save();
        }
        foreach (var cfg in _store.Clusters)
            Clusters.Add(new ClusterViewModel(cfg, PersistStore));
        // Clamps the saved index into range: with two clusters, a stored 5 becomes 1 and -1
        // becomes 0. Count is at least one here because of the default added above.
        var initial = Math.Min(Math.Max(0, _store.ActiveIndex), Clusters.Count - 1);
        SelectedCluster = Clusters[initial];
    }

    private void PersistStore() => _store.Save();

    [RelayCommand]
    private void AddCluster()
    {
        var cfg = new ClusterConfig { Name = "new cluster", MasterAddr = "" };
        _store.Clusters.Add(cfg);
        var vm = new ClusterViewModel(cfg, PersistStore);
        Clusters.Add(vm);
        SelectedCluster = vm;
        _store.Save();
    }

    [RelayCommand]
    private async Task RemoveClusterAsync()
    {
        if (SelectedCluster is null) return;
        // Removal is refused while only one cluster is left.
        if (Clusters.Count <= 1) return;
        var name = SelectedCluster.DisplayName;
        var ok = await ConfirmService.AskAsync(
            $"Удалить кластер «{name}»?",
            "Это действие убирает кластер из локального списка. Сохранённый токен будет удалён.");
        if (!ok) return;
        var idx = Clusters.IndexOf(SelectedCluster);
        if (idx < 0) return;
        SelectedCluster.Dispose();
        Clusters.RemoveAt(idx);
        _store.Clusters.RemoveAt(idx);
        _store.Save();
        // Setting the selection runs OnSelectedClusterChanged, which saves the new ActiveIndex if
        // it differs from the stored one.
        SelectedCluster = Clusters.FirstOrDefault();
    }

    partial void OnSelectedClusterChanged(ClusterViewModel? value)
    {
        if (value is null) return;
        var idx = Clusters.IndexOf(value);
        if (idx >= 0 && idx != _store.ActiveIndex)
        {
            _store.ActiveIndex = idx;
            _store.Save();
        }
    }
}

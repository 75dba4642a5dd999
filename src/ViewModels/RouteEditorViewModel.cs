/*
 * Drives a dialog that creates or edits a single route. Initialize builds a sorted checkbox list
 * of peers and fills the text fields either from an existing route or from optional prefilled
 * values. Apply validates the input and builds a new Route for the caller. Apply or Cancel set
 * ResultRoute and then invoke Closing, so the owner reads ResultRoute after the window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnorex.Relay.V1;

namespace RalleVik.ViewModels;

public partial class RouteEditorViewModel : ViewModelBase
{
    [ObservableProperty]
    private string _dialogTitle = "Новый маршрут";

    [ObservableProperty]
    private string _routeId = "";

    [ObservableProperty]
    private bool _isEditMode;

    [ObservableProperty]
    private string _domains = "";

    [ObservableProperty]
    private string _cidrs = "";

    [ObservableProperty]
    private string _validationError = "";

    /// <summary>Список чекбоксов узлов.</summary>
    public ObservableCollection<PeerOption> AvailablePeers { get; } = new();

    /// <summary>
    /// Результат диалога: если null — пользователь отменил.
    /// </summary>
    public Route? ResultRoute { get; private set; }

    /// <summary>Закрыть окно.</summary>
    public Action? Closing;

    public RouteEditorViewModel()
    {
    }

    /// <param name="allPeerIds">Все доступные peer_id.</param>
    /// <param name="edit">Существующий маршрут для редактирования или null для новой записи.</param>
    public void Initialize(IEnumerable<string> allPeerIds, Route? edit, string? preDomains = null, string? preCidrs = null)
    {
        // Peers of the edited route that are missing from allPeerIds get no checkbox, so they are
        // not selected and Apply will not include them.
        var selected = edit?.Peers.ToHashSet() ?? new HashSet<string>();

        AvailablePeers.Clear();
        foreach (var peer in allPeerIds.OrderBy(p => p))
        {
            AvailablePeers.Add(new PeerOption
            {
                PeerId = peer,
                IsSelected = selected.Contains(peer),
            });
        }

        ValidationError = "";

        if (edit == null)
        {
            DialogTitle = "Новый маршрут";
            RouteId = "";
            IsEditMode = false;

            // The prefilled values apply only to a new route. When editing, the route's own lists
            // are used instead.
            Domains = preDomains ?? "";
            Cidrs = preCidrs ?? "";
        }
        else
        {
            DialogTitle = $"Редактирование маршрута id={edit.Id}";
            RouteId = edit.Id;
            IsEditMode = true;
            // Lists are shown comma-separated so Apply can split them back on the same separator.
            Domains = string.Join(", ", edit.Domains);
            Cidrs = string.Join(", ", edit.Cidrs);
        }
    }

    [RelayCommand]
    private void Apply()
    {
        ValidationError = "";

        var peers = AvailablePeers.Where(o => o.IsSelected).Select(o => o.PeerId).ToList();
        if (peers.Count == 0)
        {
            ValidationError = "Выберите хотя бы один узел (peer).";
            return;
        }

        // Splits on commas, trims each part and drops empty ones. For example, "a.com, ,b.com"
        // becomes [a.com, b.com].
        var domainsList = (Domains ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
        var cidrsList = (Cidrs ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        // A route needs at least one peer and at least one domain or CIDR. On failure the error is
        // shown and the dialog stays open.
        if (domainsList.Count == 0 && cidrsList.Count == 0)
        {
            ValidationError = "Укажите хотя бы один домен или CIDR.";
            return;
        }

        var result = new Route
        {
            Id = (RouteId ?? "").Trim(),
        };

        foreach (var p in peers)
            result.Peers.Add(p);

        foreach (var d in domainsList)
            result.Domains.Add(d);

        foreach (var c in cidrsList)
            result.Cidrs.Add(c);

        ResultRoute = result;
        Closing?.Invoke();
    }

    [RelayCommand]
    private void Cancel()
    {
        ResultRoute = null;
        Closing?.Invoke();
    }
}

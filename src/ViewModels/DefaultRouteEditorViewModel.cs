/*
 * Backs two dialogs. The first is an editor for the default route, which keeps an ordered list of
 * gateway rows next to a sorted pool of exit-capable peers not yet in that list. The second is a
 * plain result record for the peer registration form. Initialize fills both collections from the
 * current settings, and the Add, Remove and Move commands shift peers between them and renumber
 * the rows. Apply or Cancel then set the result properties and call Closing, so the owner can read
 * them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnorex.Relay.V1;

namespace RalleVik.ViewModels;

/// <summary>Строка списка шлюзов: порядковый номер и peer.</summary>
public partial class GatewayRow : ViewModelBase
{
    /// <summary>
    /// One-based position shown to the user. Renumber rewrites it after every change to the list,
    /// so it is never kept up to date on its own.
    /// </summary>
    [ObservableProperty]
    private int _order;

    public string PeerId { get; init; } = "";
}

/// <summary>Редактор маршрута по умолчанию: relay через шлюзы по порядку, direct или drop.</summary>
public partial class DefaultRouteEditorViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool _isRelay = true;

    [ObservableProperty]
    private bool _isDirect;

    [ObservableProperty]
    private bool _isDrop;

    [ObservableProperty]
    private string _validationError = "";

    public ObservableCollection<GatewayRow> Gateways { get; } = new();

    public ObservableCollection<string> AvailablePeers { get; } = new();

    /// <summary>
    /// Null after Cancel and before any Apply. Only a successful Apply sets it, together with
    /// ResultPeers.
    /// </summary>
    public DefaultMode? ResultMode { get; private set; }

    public IReadOnlyList<string> ResultPeers { get; private set; } = new List<string>();

    /// <summary>
    /// Called by Apply on success and by Cancel, so the owning window can close. The caller tells
    /// the two apart through ResultMode.
    /// </summary>
    public Action? Closing;

    public void Initialize(IEnumerable<string> exitCapablePeers, string currentMode, IEnumerable<string> currentPeers)
    {
        IsRelay = currentMode == "relay";
        IsDirect = currentMode == "direct";
        IsDrop = currentMode == "drop";
        // An unknown mode string leaves all three flags false, so the editor falls back to relay.
        if (!IsRelay && !IsDirect && !IsDrop)
            IsRelay = true;

        Gateways.Clear();
        foreach (var peer in currentPeers)
            Gateways.Add(new GatewayRow { PeerId = peer });
        Renumber();

        // Peers already used as gateways are left out of the pool. For example, current peers [b,
        // a] and exit-capable [a, b, c] give rows b=1 and a=2, and a pool of just [c].
        var inList = Gateways.Select(g => g.PeerId).ToHashSet();
        AvailablePeers.Clear();
        foreach (var peer in exitCapablePeers.Where(p => !inList.Contains(p)).OrderBy(p => p))
            AvailablePeers.Add(peer);
    }

    private void Renumber()
    {
        for (var i = 0; i < Gateways.Count; i++)
            Gateways[i].Order = i + 1;
    }

    [RelayCommand]
    private void AddGateway(string? peerId)
    {
        if (string.IsNullOrWhiteSpace(peerId)) return;
        // Rejects blank ids and peers already in the list, so this command adds a gateway at most
        // once.
        if (Gateways.Any(g => g.PeerId == peerId)) return;
        Gateways.Add(new GatewayRow { PeerId = peerId });
        AvailablePeers.Remove(peerId);
        Renumber();
    }

    [RelayCommand]
    private void RemoveGateway(GatewayRow? row)
    {
        if (row is null) return;
        if (!Gateways.Remove(row)) return;
        AvailablePeers.Add(row.PeerId);
        // The pool is rebuilt in sorted order rather than appended to, so a returned peer lands in
        // its sorted place.
        var sorted = AvailablePeers.OrderBy(p => p).ToList();
        AvailablePeers.Clear();
        foreach (var peer in sorted)
            AvailablePeers.Add(peer);
        Renumber();
    }

    [RelayCommand]
    private void MoveUp(GatewayRow? row)
    {
        if (row is null) return;
        var idx = Gateways.IndexOf(row);
        if (idx > 0)
        {
            Gateways.Move(idx, idx - 1);
            Renumber();
        }
    }

    [RelayCommand]
    private void MoveDown(GatewayRow? row)
    {
        if (row is null) return;
        var idx = Gateways.IndexOf(row);
        // idx is -1 for a row not in the list, and the last row cannot move further down.
        if (idx >= 0 && idx < Gateways.Count - 1)
        {
            Gateways.Move(idx, idx + 1);
            Renumber();
        }
    }

    [RelayCommand]
    private void Apply()
    {
        ValidationError = "";
        if (IsRelay)
        {
            // Relay with no gateways is refused and the dialog stays open. Direct and Drop always
            // carry an empty peer list.
            if (Gateways.Count == 0)
            {
                ValidationError = "Для режима relay выберите хотя бы один шлюз (иначе выберите режим «drop»).";
                return;
            }
            ResultMode = DefaultMode.Relay;
            ResultPeers = Gateways.Select(g => g.PeerId).ToList();
        }
        else if (IsDirect)
        {
            ResultMode = DefaultMode.Direct;
            ResultPeers = new List<string>();
        }
        else
        {
            ResultMode = DefaultMode.Drop;
            ResultPeers = new List<string>();
        }
        Closing?.Invoke();
    }

    [RelayCommand]
    private void Cancel()
    {
        ResultMode = null;
        Closing?.Invoke();
    }
}

/// <summary>Результат формы регистрации/привязки peer-ноды.</summary>
public sealed class PeerEditorResult
{
    public string Id { get; init; } = "";
    public string Kind { get; init; } = "client";
    public string Addrs { get; init; } = "";
    public bool Edge { get; init; }
    public bool Exit { get; init; }
    public string ExitListen { get; init; } = "";
    public string Camouflage { get; init; } = "none";
    public string Upstream { get; init; } = "";
    public string TunAddress { get; init; } = "";
    public int TunMtu { get; init; } = 1420;
    public string TunName { get; init; } = "";
    public bool Master { get; init; }
    public bool Admin { get; init; }
    public string DnsListen { get; init; } = "";
    public string DnsUpstream { get; init; } = "";
}

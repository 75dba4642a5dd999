/*
 * Drives the traffic tab. A background task streams session events from the control plane and
 * posts each one to the UI thread. There the event is appended to a live list, and its host and
 * its IP:port pair are counted in deduplicated lists whose dictionaries turn repeats into count
 * increments. A filtered view over the live list backs the grid, the shown count and the CSV
 * export. Start and Stop share one cancellation source, and each stream task compares its own
 * source with the current one, so a stopped or replaced stream never overwrites the state.
 */
using System.Collections.ObjectModel;
using Avalonia.Collections;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnorex.Relay.V1;
using RalleVik.Services;

namespace RalleVik.ViewModels;

/// <summary>Вкладка «Просмотр трафика»: поток сессий, уникальные хосты и IP:порт, экспорт, маршрут из выделенного.</summary>
public partial class CaptureViewModel : ViewModelBase
{
    private readonly ControlPlaneService _cp;
    private readonly RoutesViewModel _routes;
    private CancellationTokenSource? _cts;

    private readonly ObservableCollection<CaptureRow> _live = new();
    private readonly ObservableCollection<HostRow> _hosts = new();
    private readonly ObservableCollection<IpRow> _ips = new();
    private readonly Dictionary<string, HostRow> _hostIndex = new();
    private readonly Dictionary<(string, uint), IpRow> _ipIndex = new();

    /// <summary>Reporters to tick; none ticked means all.</summary>
    public ObservableCollection<PeerOption> AvailableReporters { get; } = new();
    public DataGridCollectionView LiveView { get; }
    public DataGridCollectionView UniqueHostsView { get; }
    public DataGridCollectionView UniqueIpsView { get; }

    [ObservableProperty] private uint _backfill = 100;
    [ObservableProperty] private bool _isRunning;
    [ObservableProperty] private string _filterText = "";
    [ObservableProperty] private string _statusText = "Выберите источники и нажмите «Старт».";
    [ObservableProperty] private int _liveCount;
    [ObservableProperty] private int _uniqueHostsCount;
    [ObservableProperty] private int _uniqueIpsCount;

    public CaptureViewModel(ControlPlaneService cp, RoutesViewModel routes)
    {
        _cp = cp;
        _routes = routes;
        // The filter reads FilterText on every evaluation, so a text change takes effect only
        // through the Refresh in OnFilterTextChanged.
        LiveView = new DataGridCollectionView(_live) { Filter = o => Matches((CaptureRow)o) };
        UniqueHostsView = new DataGridCollectionView(_hosts);
        UniqueIpsView = new DataGridCollectionView(_ips);
    }

    /// <summary>Lists the policy's peers as reporters, keeping the ones already ticked.</summary>
    public async Task LoadReportersAsync()
    {
        try
        {
            // Ticks are remembered by peer id before the list is rebuilt, so a reload keeps them
            // for peers still in the policy and drops them for removed peers.
            var ticked = AvailableReporters.Where(r => r.IsSelected).Select(r => r.PeerId).ToHashSet();
            var policy = await _cp.GetPolicyAsync();
            AvailableReporters.Clear();
            foreach (var peer in policy.Peers.OrderBy(p => p.Id))
                AvailableReporters.Add(new PeerOption { PeerId = peer.Id, IsSelected = ticked.Contains(peer.Id) });
        }
        catch (Exception ex) { StatusText = "Ошибка: " + ex.Message; }
    }

    [RelayCommand]
    private void Start()
    {
        if (IsRunning) return;
        var reporters = AvailableReporters.Where(r => r.IsSelected).Select(r => r.PeerId).ToList();
        var backfill = Backfill;
        var cts = new CancellationTokenSource();
        _cts = cts;
        IsRunning = true;
        StatusText = reporters.Count == 0 ? "Поток: все источники" : "Поток: " + string.Join(", ", reporters);

        _ = Task.Run(async () =>
        {
            string? end = "Поток завершён master'ом.";
            try
            {
                // Each event is posted to the UI thread, because the collections and counters are
                // bound to the grids.
                await foreach (var ev in _cp.WatchSessionsAsync(reporters, backfill, cts.Token))
                    Dispatcher.UIThread.Post(() => Add(ev));
            }
            catch (OperationCanceledException) { end = null; }
            catch (Grpc.Core.RpcException rex) when (rex.StatusCode == Grpc.Core.StatusCode.Cancelled && cts.IsCancellationRequested) { end = null; }
            catch (Exception ex) { end = "Ошибка: " + ex.Message; }
            // A stop already reset the state; only an end or an error of this stream reports here.
            if (end is null) return;
            Dispatcher.UIThread.Post(() =>
            {
                // A Stop or a newer Start has replaced _cts, so this older stream must not touch
                // the status text or the running flag.
                if (_cts != cts) return;
                StatusText = end;
                IsRunning = false;
            });
        }, CancellationToken.None);
    }

    [RelayCommand]
    private void Stop()
    {
        // Cancelling makes the background stream end silently, and clearing _cts makes any late
        // post from that stream see a mismatch.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        // Stop on an idle view still clears the source but leaves the status text as it is, for
        // example an error from a failed stream.
        if (!IsRunning) return;
        IsRunning = false;
        StatusText = "Остановлено.";
    }

    private void Add(SessionEvent ev)
    {
        if (!string.IsNullOrWhiteSpace(ev.Host))
        {
            // A host seen before only raises its count; for example, three events for one host
            // give one row with Count 3.
            if (_hostIndex.TryGetValue(ev.Host, out var host)) host.Count++;
            else _hosts.Add(_hostIndex[ev.Host] = new HostRow { Host = ev.Host, Count = 1 });
            UniqueHostsCount = _hosts.Count;
        }
        // Stays null when the event carries no IP, which leaves the live row's IpPort empty.
        IpRow? ip = null;
        if (!string.IsNullOrWhiteSpace(ev.Ip))
        {
            // IPs are keyed together with the port, so one address on ports 443 and 993 gives two
            // rows.
            if (_ipIndex.TryGetValue((ev.Ip, ev.Port), out ip)) ip.Count++;
            else _ips.Add(ip = _ipIndex[(ev.Ip, ev.Port)] = new IpRow { Ip = ev.Ip, Port = ev.Port, Count = 1 });
            UniqueIpsCount = _ips.Count;
        }

        // A missing timestamp gives an empty time; otherwise the time is shown in local time, to
        // the millisecond.
        _live.Add(new CaptureRow
        {
            Time = ev.Time is null ? "" : ev.Time.ToDateTime().ToLocalTime().ToString("HH:mm:ss.fff"),
            Side = ev.Side,
            Reporter = ev.ReporterId,
            Host = ev.Host,
            // The grid shows the same ip:port form as the unique list.
            IpPort = ip?.IpPort ?? "",
            Transport = ev.Transport,
            Decision = ev.Decision,
            Rule = ev.Rule,
            Via = ev.Via,
        });
        // Counts the view, not the list, so the figure follows the current filter.
        LiveCount = LiveView.Count;
    }

    private bool Matches(CaptureRow row)
    {
        // Filter text that is only whitespace shows every row. Otherwise a case-insensitive
        // substring of the host, the ip:port or the rule matches; for example, MAIL matches
        // mail.example.
        var f = FilterText.Trim();
        return f.Length == 0
            || row.Host.Contains(f, StringComparison.OrdinalIgnoreCase)
            || row.IpPort.Contains(f, StringComparison.OrdinalIgnoreCase)
            || row.Rule.Contains(f, StringComparison.OrdinalIgnoreCase);
    }

    partial void OnFilterTextChanged(string value)
    {
        LiveView.Refresh();
        LiveCount = LiveView.Count;
    }

    [RelayCommand]
    private void Clear()
    {
        // The index dictionaries are cleared together with the rows, because a leftover entry
        // would raise a count on a row that is no longer listed.
        _live.Clear();
        _hosts.Clear();
        _ips.Clear();
        _hostIndex.Clear();
        _ipIndex.Clear();
        LiveCount = UniqueHostsCount = UniqueIpsCount = 0;
    }

    [RelayCommand]
    private async Task ExportCsvAsync()
    {
        try
        {
            var rows = LiveView.Cast<CaptureRow>().ToList();
            var csv = CsvExport.Build(
                new[] { "time", "side", "reporter", "host", "ip_port", "transport", "decision", "rule", "via" },
                rows.Select(r => new[] { r.Time, r.Side, r.Reporter, r.Host, r.IpPort, r.Transport, r.Decision, r.Rule, r.Via }));
            var path = await CsvExport.SaveAsync("sessions.csv", csv);
            if (path != null) StatusText = $"События экспортированы → {path} ({rows.Count})";
        }
        catch (Exception ex) { StatusText = "Ошибка экспорта: " + ex.Message; }
    }

    /// <summary>Ticked hosts become domains and ticked IPs become /32 (IPv6: /128) CIDRs of a new route.</summary>
    [RelayCommand]
    private async Task AddSelectedToRouteAsync()
    {
        var domains = _hosts.Where(h => h.IsSelected).Select(h => h.Host).ToList();
        var cidrs = _ips.Where(i => i.IsSelected).Select(i => ToCidr(i.Ip)).Distinct().ToList();
        if (domains.Count == 0 && cidrs.Count == 0)
        {
            StatusText = "Ничего не выбрано: отметьте хосты или IP:порт.";
            return;
        }
        // Domains and CIDRs are passed to the route editor as comma-separated text, and the route
        // status is copied only when that call returns true.
        if (await _routes.CreateRouteAsync(string.Join(", ", domains), string.Join(", ", cidrs)))
            StatusText = _routes.StatusText;
    }

    private static string ToCidr(string ip) => ip + (ip.Contains(':') ? "/128" : "/32");
}

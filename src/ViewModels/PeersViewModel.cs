/*
 * Lists relay peers from the control plane's policy, keeps a kind-filtered view of them, and
 * drives the add, edit and remove dialogs. RefreshAsync rebuilds the full row list and an
 * id-to-host map from the policy, reapplies the filter into Items, then restarts the live status
 * stream and starts parallel per-peer status fetches, and both of these later update rows on the
 * UI thread. Add and edit open an editor dialog whose apply callback calls the control plane and
 * returns either null or an error text. A non-null editor result triggers another refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalleVik.Services;
using RalleVik.Views;
using Pelnorex.Relay.V1;

namespace RalleVik.ViewModels;

public partial class PeersViewModel : ViewModelBase
{
    /// <summary>
    /// Control-plane client used for every policy read, registration, revoke and status call here.
    /// </summary>
    private readonly ControlPlaneService _cp;

    /// <summary>
    /// Holds the same PeerRow instances as _allPeers, so a row updated through either list changes
    /// in the view.
    /// </summary>
    public ObservableCollection<PeerRow> Items { get; } = new();

    /// <summary>Полный список узлов без фильтра — отдельно от Items.</summary>
    private readonly List<PeerRow> _allPeers = new();

    [ObservableProperty] private string _statusText = "Нажми «Обновить».";
    [ObservableProperty] private ulong _policyVersion;
    [ObservableProperty] private bool _isBusy;

    /// <summary>Фильтр списка по типу узла: все / пользователи / серверы.</summary>
    public static string[] KindFilterOptions { get; } = ["Все", "Пользователи", "Серверы"];

    /// <summary>
    /// Expected to hold one of the KindFilterOptions strings; Matches treats any other value like
    /// «Все» and shows every row.
    /// </summary>
    [ObservableProperty] private string _kindFilter = "Все";
    /// <summary>
    /// Raw token of the last non-server peer registered from this page; DismissIssuedToken clears
    /// it.
    /// </summary>
    [ObservableProperty] private string _lastIssuedToken = "";

    /// <summary>
    /// Each StartWatchingStatuses call cancels the previous source, so only the newest stream keeps
    /// running.
    /// </summary>
    private CancellationTokenSource? _watchCts;
    /// <summary>Карта id → host из текущей policy: для подписи активного шлюза на agent-карточках.</summary>
    private readonly Dictionary<string, string> _peerHost = new();

    /// <summary>Default-маршрут сети идёт через relay (Default.Mode == Relay).</summary>
    private bool _defaultIsRelay;

    public PeersViewModel(ControlPlaneService cp)
    {
        _cp = cp;
    }

    /// <summary>Фоновый gRPC-стрим WatchPeerStatuses: рефлектит онлайн-статус и активный шлюз
    /// агентов в строках в реальном времени, без опроса.</summary>
    public void StartWatchingStatuses(CancellationToken externalCt = default)
    {
        // Перезапуск стрима — после Refresh (policy могла смениться, карта id→host устарела).
        _watchCts?.Cancel();
        _watchCts?.Dispose();
        // Linking to externalCt lets a caller stop the stream too; with the default token, only
        // the next restart ends it.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
        _watchCts = cts;
        var ct = cts.Token;

        // Not awaited, so the caller returns at once. The delegate gets CancellationToken.None so
        // it always starts, and a cancelled token makes it exit through the catch.
        _ = Task.Run(async () =>
        {
            try
            {
                await foreach (var evt in _cp.WatchPeerStatusesAsync(ct))
                {
                    // UI-object access должен быть в Dispatcher.UIThread.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        // Searches the full list rather than Items, so rows hidden by the filter
                        // still get updates; events for ids not in the last policy are dropped.
                        var row = _allPeers.FirstOrDefault(r => r.Id == evt.PeerId);
                        if (row is null) return;
                        // IsOnline is written before FormatMbps runs because FormatMbps returns an
                        // empty string for offline rows.
                        row.IsOnline = evt.Online;
                        row.ActiveGatewayText = FormatActiveGateway(row, evt.ActiveDefaultGateway ?? "");
                        row.Throughput = FormatMbps(row, evt.ThroughputMbps);
                    });
                }
            }
            catch (OperationCanceledException) { /* штатно: стрим перезапущен или отменён */ }
            catch { /* вылет фоновой задачи просто ведёт к «нет live-обновлений» */ }
        }, CancellationToken.None);
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // IsBusy stays true until the finally block, even if GetPolicyAsync throws.
        IsBusy = true;
        StatusText = "Запрашиваю policy…";
        try
        {
            var p = await _cp.GetPolicyAsync();

            // Default-маршрут: Default.Peers — шлюзы; их порядковый номер идёт в бейдж строки.
            var def = p.Default;
            // A null Default counts as not relay, which leaves gatewayOrder empty and gives no row
            // a gateway badge.
            _defaultIsRelay = def?.Mode == DefaultMode.Relay;
            var gatewayOrder = new Dictionary<string, int>();
            // Badges are 1-based in Default.Peers order: with Peers [a, b], a gets «шлюз #1» and b
            // gets «шлюз #2»; a repeated id keeps its last index.
            if (_defaultIsRelay && def is not null)
                for (var i = 0; i < def.Peers.Count; i++) gatewayOrder[def.Peers[i]] = i + 1;

            _peerHost.Clear();
            foreach (var peer in p.Peers)
            {
                // Only the first address supplies the host, e.g. "[fd00::1]:443" gives "fd00::1";
                // a peer with no addresses or a blank host falls back to its id.
                var host = peer.Addrs.Count > 0 ? HostOf(peer.Addrs[0]) : "";
                _peerHost[peer.Id] = string.IsNullOrWhiteSpace(host) ? peer.Id : host;
            }

            // Fresh PeerRow objects are created, so stream events or fetches still holding rows
            // from before this refresh no longer reach the list.
            _allPeers.Clear();
            foreach (var peer in p.Peers)
            {
                var isMaster = peer.Roles?.Master ?? false;
                // Kind text is the enum name with "Kind" removed and lowercased, e.g. Kind.Client
                // becomes "client", which is the form Matches compares against.
                _allPeers.Add(new PeerRow
                {
                    Id = peer.Id,
                    Kind = peer.Kind.ToString().Replace("Kind", "").ToLower(),
                    Admin = peer.Admin,
                    Edge = peer.Roles?.Edge ?? false,
                    Exit = peer.Roles?.Exit ?? false,
                    Master = isMaster,
                    Addrs = string.Join(",", peer.Addrs),
                    Camouflage = FormatCamouflage(peer),
                    IsOnline = isMaster,  // согласованность: до первого события стрима считаем online=master
                    GatewayBadge = gatewayOrder.TryGetValue(peer.Id, out var gidx) ? $"шлюз #{gidx}" : "",
                });
            }
            ApplyFilter();
            PolicyVersion = p.Version;
            StatusText = $"Загружено · policy v{p.Version} · узлов: {_allPeers.Count}";

            // Restarted on every refresh so stream events are matched against the new rows and the
            // new _peerHost map.
            StartWatchingStatuses();

            // Not awaited: the refresh finishes and clears IsBusy while versions, gateways and
            // throughput arrive later, one peer at a time.
            _ = FetchVersionsAsync();
        }
        catch (Exception ex)
        {
            // If GetPolicyAsync fails, the rows and the running stream are left as they were.
            StatusText = "Ошибка: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // Версия агента — reported-состояние, в policy её нет: подтягиваем по GetPeerStatus.
    private async Task FetchVersionsAsync()
    {
        // A snapshot is taken so a refresh clearing _allPeers during the fetches does not change
        // the list being enumerated.
        var rows = new List<PeerRow>(_allPeers);
        // One request per peer, all in parallel, each with its own 8-second timeout and catch, so
        // one failing peer does not stop the others.
        await Task.WhenAll(rows.Select(async row =>
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                var resp = await _cp.GetPeerStatusAsync(row.Id, cts.Token);
                // Response fields are read off the UI thread; only the writes to the row are
                // posted.
                var ver = resp.ReportedConfig?.NodeVersion ?? "";
                var gw = resp.ActiveDefaultGateway ?? "";
                var mbps = resp.ThroughputMbps;
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // An empty reported version keeps any earlier Version, while gateway and
                    // throughput are always overwritten.
                    if (!string.IsNullOrWhiteSpace(ver)) row.Version = ver;
                    row.ActiveGatewayText = FormatActiveGateway(row, gw);
                    row.Throughput = FormatMbps(row, mbps);
                });
            }
            catch { /* оффлайн-агент/таймаут — версия останется прежней */ }
        }));
    }

    private void ApplyFilter()
    {
        // Items is rebuilt from scratch in _allPeers order, so it keeps policy order under every
        // filter.
        Items.Clear();
        foreach (var r in _allPeers)
            if (Matches(r)) Items.Add(r);
    }

    /// <summary>
    /// The comparison ignores case, so both "Client" and "client" match «Пользователи».
    /// </summary>
    private bool Matches(PeerRow row) => KindFilter switch
    {
        "Пользователи" => string.Equals(row.Kind, "client", StringComparison.OrdinalIgnoreCase),
        "Серверы" => string.Equals(row.Kind, "server", StringComparison.OrdinalIgnoreCase),
        _ => true,
    };

    /// <summary>
    /// Generated hook from [ObservableProperty]: every KindFilter change refilters Items
    /// immediately.
    /// </summary>
    partial void OnKindFilterChanged(string value) => ApplyFilter();

    [RelayCommand]
    private async Task AddAsync()
    {
        var vm = new PeerEditorViewModel(_cp);
        // Returns null on success or a message for the dialog to show; server and other kinds
        // differ only in where the new raw token goes.
        vm.OnApply = async r =>
        {
            if (r.Kind == "server")
            {
                // Сервер: токен отдаём в диалог регистрации.
                try
                {
                    var serverPeer = BuildPeer(r);
                    // The raw token is generated locally and sent with the registration; for
                    // servers it goes back to the editor through OnServerRegistered instead of
                    // LastIssuedToken.
                    var serverToken = ControlPlaneService.GenerateRawToken();
                    await _cp.RegisterPeerAsync(serverPeer, serverToken);
                    vm.OnServerRegistered(serverToken);
                    return null;
                }
                catch (Grpc.Core.RpcException rex) { return FormatRpcError(rex); }
                catch (Exception ex) { return ex.Message; }
            }
            // Остальные узлы: токен показываем на странице.
            try
            {
                var peer = BuildPeer(r);
                var rawToken = ControlPlaneService.GenerateRawToken();
                await _cp.RegisterPeerAsync(peer, rawToken);
                LastIssuedToken = rawToken;
                return null;
            }
            catch (Grpc.Core.RpcException rex) { return FormatRpcError(rex); }
            catch (Exception ex) { return ex.Message; }
        };

        var dialog = new PeerEditorDialog(vm);
        var owner = GetOwner();
        // Without an owner the dialog is not modal, so its closing is awaited before Result is
        // checked.
        if (owner is not null) await dialog.ShowDialog(owner);
        else
        {
            // The Closed event completes this TaskCompletionSource so the close can be awaited;
            // TrySetResult ignores a repeated Closed.
            var closed = new TaskCompletionSource();
            dialog.Closed += (_, _) => closed.TrySetResult();
            dialog.Show();
            await closed.Task;
        }

        // With a null Result the page is neither refreshed nor given a success status.
        if (vm.Result is null) return;
        await RefreshAsync();
        // Set after RefreshAsync so it replaces the refresh's own «Загружено» summary.
        StatusText = "OK · узел " + vm.Result.Id + " зарегистрирован";
    }

    [RelayCommand]
    private void DismissIssuedToken() => LastIssuedToken = "";

    [RelayCommand]
    private async Task EditRowAsync(PeerRow? row)
    {
        if (row is null) return;

        Policy policy;
        // The editor is seeded from stored peer fields such as TunAddress, TunMtu, ExitListen and
        // the Edge section, read from a fresh policy rather than from the row.
        try { policy = await _cp.GetPolicyAsync(); }
        catch (Exception ex) { StatusText = "Ошибка policy: " + ex.Message; return; }

        var existing = policy.Peers.FirstOrDefault(p => p.Id == row.Id);
        // The peer may have been removed since the last refresh; in that case the dialog is not
        // opened.
        if (existing is null) { StatusText = "Узел «" + row.Id + "» уже удалён."; return; }

        // A missing or unknown camouflage maps to "none", the same mapping FormatCamouflage uses
        // and the reverse of BuildPeer's.
        var camouflage = existing.Camouflage?.Mode switch
        {
            CamouflageMode.CamouflageEmbedded => "embedded",
            CamouflageMode.CamouflageProxy => "proxy",
            _ => "none",
        };

        var vm = new PeerEditorViewModel(_cp);
        vm.InitializeForEdit(row, existing.TunAddress ?? "", existing.TunMtu, existing.ExitListen ?? "",
            camouflage, existing.Camouflage?.Upstream ?? "",
            existing.Edge?.TunName ?? "", existing.Edge?.DnsListen ?? "", existing.Edge?.DnsUpstream ?? "");

        vm.OnApply = async r =>
        {
            try
            {
                // The policy is read again at apply time so the update carries the current version
                // and peer list rather than those seen when the dialog opened.
                var p = await _cp.GetPolicyAsync();
                var edited = BuildPeer(r);
                // Свойства, которые UI-форма не отдаёт обратно (token_sha256) — копируем с
                // существующего peer'а, чтобы не сбросить токен.
                edited.TokenSha256 = existing.TokenSha256;

                // Version, Default, the other peers and Routes are copied as read, and only the
                // peer whose id equals r.Id is replaced; if no id matches, the peer list is sent
                // unchanged.
                var updated = new Policy { Version = p.Version, Default = p.Default };
                foreach (var peerInList in p.Peers)
                    updated.Peers.Add(peerInList.Id == r.Id ? edited : peerInList);
                updated.Routes.AddRange(p.Routes);
                await _cp.UpdatePolicyAsync(p.Version, updated);
                return null;
            }
            catch (Grpc.Core.RpcException rex) { return FormatRpcError(rex); }
            catch (Exception ex) { return ex.Message; }
        };

        var dialog = new PeerEditorDialog(vm);
        var owner = GetOwner();
        if (owner is not null) await dialog.ShowDialog(owner);
        else
        {
            var closed = new TaskCompletionSource();
            dialog.Closed += (_, _) => closed.TrySetResult();
            dialog.Show();
            await closed.Task;
        }

        if (vm.Result is null) return;
        // Сервер: tun_mtu/exit_listen/camouflage применятся только после рестарта узла —
        // подсказываем об этом в статусной строке.
        var hint = vm.Result.Kind == "server"
            ? " · изменения tun_mtu/exit_listen/маскировки применятся после рестарта узла"
            : "";
        // The status is written after RefreshAsync so the update message, with the server hint,
        // replaces the load summary.
        await RefreshAsync();
        StatusText = "OK · узел " + vm.Result.Id + " обновлён (токен не менялся)" + hint;
    }

    [RelayCommand]
    private async Task RemoveRowAsync(PeerRow? row)
    {
        if (row is null) return;
        // RevokePeer runs only after the user confirms.
        if (!await ConfirmService.AskAsync(
            "Удалить узел «" + row.Id + "»?",
            "Будет вызван RevokePeer на master'е; токен этого peer'а станет недействительным.")) return;

        IsBusy = true;
        StatusText = "Удаляю " + row.Id + "…";
        try
        {
            // The status is written after RefreshAsync so «Удалён» replaces the load summary.
            await _cp.RevokePeerAsync(row.Id);
            await RefreshAsync();
            StatusText = "Удалён " + row.Id;
        }
        catch (Exception ex) { StatusText = "Ошибка удаления: " + ex.Message; }
        finally { IsBusy = false; }
    }

    private string FormatActiveGateway(PeerRow row, string gateway)
    {
        // Gateway text applies only to edge rows. "drop" is shown as «all gateways unreachable»,
        // and any other id is shown by its host from _peerHost, or by the id itself if unknown.
        if (!row.Edge) return "";
        if (gateway == "drop") return "все шлюзы недоступны → дроп";
        if (!string.IsNullOrWhiteSpace(gateway)) return "→ " + GatewayHost(gateway);
        return "";
    }

    private string GatewayHost(string peerId) =>
        _peerHost.TryGetValue(peerId, out var host) ? host : peerId;

    /// <summary>host из "host:port" / "[ipv6]:port" / "[ipv6]"; host без порта — как есть.</summary>
    private static string HostOf(string addr)
    {
        if (string.IsNullOrWhiteSpace(addr)) return "";
        addr = addr.Trim();
        // Bracketed IPv6: "[::1]:80" gives "::1"; a "[" with no "]" returns the trimmed input
        // whole.
        if (addr.StartsWith("["))
        {
            var end = addr.IndexOf(']');
            return end > 0 ? addr.Substring(1, end - 1) : addr;
        }
        var i = addr.LastIndexOf(':');
        // Only a single colon counts as a port separator: "host:80" gives "host", while "fe80::1"
        // has several colons and is returned whole, as is anything starting with a colon.
        return i > 0 && addr.IndexOf(':') == i ? addr.Substring(0, i) : addr;
    }

    /// <summary>
    /// Offline rows show an empty throughput; online rows get one decimal with a dot, e.g. 12.345
    /// becomes "12.3".
    /// </summary>
    private static string FormatMbps(PeerRow row, double mbps) =>
        row.IsOnline ? mbps.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "";

    private static string FormatCamouflage(Peer p)
    {
        // Camouflage is shown only for exit servers; every other peer shows "—".
        if (p.Kind != Kind.Server || p.Roles?.Exit != true) return "—";
        var m = p.Camouflage?.Mode switch
        {
            CamouflageMode.CamouflageEmbedded => "embedded",
            CamouflageMode.CamouflageProxy => "proxy",
            _ => "none",
        };
        // Only proxy mode shows its upstream; embedded and none show just the mode name.
        if (m == "proxy" && !string.IsNullOrWhiteSpace(p.Camouflage?.Upstream))
            return "proxy → " + p.Camouflage.Upstream;
        return m;
    }

    /// <summary>Собирает protobuf-<see cref="Peer"/> из полей editor-VM; edge/exit/master
    /// задаются как конечные роли узла.</summary>
    private static Peer BuildPeer(PeerEditorResult r)
    {
        // Kind is Client only for exactly "client", and any other string maps to Server.
        // ExitListen is trimmed and kept only when Exit is set.
        var p = new Peer
        {
            Id = r.Id,
            Kind = r.Kind == "client" ? Kind.Client : Kind.Server,
            Admin = r.Admin,
            Roles = new Roles
            {
                Edge = r.Edge,
                Exit = r.Exit,
                Master = r.Master,
            },
            TokenSha256 = "placeholder",
            // У не-exit'ов exit_listen оставляем пустым.
            ExitListen = (r.Exit ? r.ExitListen?.Trim() : "") ?? "",
            TunMtu = r.TunMtu,
        };
        // Addresses come from one comma-separated string with empty pieces dropped, so "a:1, ,b:2"
        // yields two entries.
        foreach (var a in (r.Addrs ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            p.Addrs.Add(a);
        // A blank TunAddress leaves the field unset rather than assigning whitespace.
        if (!string.IsNullOrWhiteSpace(r.TunAddress))
            p.TunAddress = r.TunAddress.Trim();

        // Camouflage and Edge are set for every peer kind; an unknown mode string becomes
        // CamouflageNone.
        p.Camouflage = new Camouflage
        {
            Mode = r.Camouflage switch
            {
                "embedded" => CamouflageMode.CamouflageEmbedded,
                "proxy" => CamouflageMode.CamouflageProxy,
                _ => CamouflageMode.CamouflageNone,
            },
            Upstream = r.Upstream ?? "",
        };

        // Edge-секция несёт только tun_name и DNS.
        p.Edge = new Edge
        {
            TunName = r.TunName ?? "",
            DnsListen = r.DnsListen ?? "",
            DnsUpstream = r.DnsUpstream ?? "",
        };
        return p;
    }

    /// <summary>gRPC-ошибка → короткое человеческое сообщение (показывается в диалоге редактора).</summary>
    private static string FormatRpcError(Grpc.Core.RpcException rex) => rex.StatusCode switch
    {
        Grpc.Core.StatusCode.AlreadyExists => "Узел с таким id уже зарегистрирован.",
        Grpc.Core.StatusCode.Unauthenticated => "Токен админа не принят. Проверьте Settings.",
        Grpc.Core.StatusCode.PermissionDenied
            => string.IsNullOrWhiteSpace(rex.Status.Detail)
                ? "Нет прав: токен не админский."
                : rex.Status.Detail,
        Grpc.Core.StatusCode.Unavailable => "Master недоступен — проверьте адрес и сеть.",
        Grpc.Core.StatusCode.InvalidArgument => "Неверные данные: " + rex.Status.Detail,
        Grpc.Core.StatusCode.DeadlineExceeded => "Master не ответил вовремя.",
        _ => $"{rex.StatusCode}: {rex.Status.Detail}",
    };

    /// <summary>
    /// Gives the main window under a classic desktop lifetime and null otherwise, in which case the
    /// dialogs open non-modally and their Closed event is awaited.
    /// </summary>
    private static Avalonia.Controls.Window? GetOwner() =>
        Avalonia.Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d
            ? d.MainWindow
            : null;
}

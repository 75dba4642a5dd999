/*
 * Shows the routes of the control-plane policy and changes them by read-modify-write. Each route
 * command fetches the current policy, copies it with an empty route list, refills that list with
 * the change, and sends it with the version it was read at. It then reloads the rows through
 * RefreshAsync. Editor dialogs open modally over the main window when a classic desktop lifetime
 * provides one, and otherwise as a plain window that is awaited until it closes. IsBusy and
 * StatusText are shared by every command, and most failures end up as text in StatusText instead
 * of propagating.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Pelnorex.Relay.V1;
using RalleVik.Services;

namespace RalleVik.ViewModels;

public partial class RoutesViewModel : ViewModelBase
{
    private readonly ControlPlaneService _cp;

    public RoutesViewModel(ControlPlaneService cp) => _cp = cp;

    /// <summary>
    /// The rows are rebuilt on each refresh. Each row keeps the raw Route in Source, so editing and
    /// export work from the unjoined lists rather than the comma-joined display strings.
    /// </summary>
    public ObservableCollection<RouteRow> Items { get; } = new();

    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _statusText = "Нажми «Обновить».";
    [ObservableProperty] private string _defaultText = "";
    [ObservableProperty] private RouteRow? _selectedRoute;

    [RelayCommand]
    private async Task RefreshAsync()
    {
        IsBusy = true;
        StatusText = "Запрашиваю policy…";
        try
        {
            var p = await _cp.GetPolicyAsync();
            // Clearing happens only after the fetch has succeeded, so a failed fetch leaves the
            // previous rows on screen.
            Items.Clear();
            foreach (var r in p.Routes)
            {
                Items.Add(new RouteRow
                {
                    Id = r.Id,
                    Peers = string.Join(", ", r.Peers),
                    Domains = string.Join(", ", r.Domains),
                    Cidrs = string.Join(", ", r.Cidrs),
                    Source = r,
                });
            }
            // A missing default shows "(нет)". Otherwise the mode name is stripped of any
            // "DefaultMode" text and lowercased: a mode printing as Relay with peers a and b gives
            // "mode=relay peers=a,b".
            var d = p.Default;
            DefaultText = d == null
                ? "(нет)"
                : "mode=" + d.Mode.ToString().Replace("DefaultMode", "").ToLower() + " peers=" + string.Join(",", d.Peers);
            StatusText = $"Загружено · policy v{p.Version} · маршрутов: {Items.Count}";
        }
        catch (Exception ex) { StatusText = "Ошибка: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// The bool from CreateRouteAsync is discarded here because the command has no use for it.
    /// </summary>
    [RelayCommand]
    private Task CreateAsync() => CreateRouteAsync(null, null);

    /// <summary>
    /// Opens the editor for a new route, prefilled by the traffic tab, and applies it. False when
    /// the editor was cancelled or the peers could not be read.
    /// </summary>
    internal async Task<bool> CreateRouteAsync(string? preDomains, string? preCidrs)
    {
        // A null route puts the editor in new-route mode, and the traffic-tab prefills seed its
        // domain and CIDR fields.
        var built = await OpenEditorAsync(null, preDomains, preCidrs);
        if (built is null) return false;
        await ApplyRouteAsync(built, isNew: true);
        return true;
    }

    [RelayCommand]
    private async Task EditRowAsync(RouteRow? row)
    {
        if (row is null) return;
        var built = await OpenEditorAsync(row.Source);
        if (built is null) return;
        await ApplyRouteAsync(built, isNew: false);
    }

    [RelayCommand]
    private async Task RemoveRowAsync(RouteRow? row)
    {
        if (row is null) return;
        // Only the non-blank lists among domains and CIDRs are joined with " / ". When both are
        // blank, the confirmation gets null instead of an empty detail line.
        var detail = string.Join(" / ",
            new[] { row.Domains, row.Cidrs }.Where(s => !string.IsNullOrWhiteSpace(s)));
        if (!await ConfirmService.AskAsync($"Удалить маршрут id={row.Id}?",
                string.IsNullOrWhiteSpace(detail) ? null : detail))
            return;

        var id = row.Id;
        IsBusy = true;
        StatusText = $"Удаляю маршрут {id}…";
        try
        {
            // The policy is fetched fresh rather than rebuilt from Items, so routes added
            // elsewhere since the last refresh are kept.
            var cur = await _cp.GetPolicyAsync();
            var updated = ClonePolicyMinusRoutes(cur);
            // Every route with this id is dropped, duplicates included. The rest keep their order.
            foreach (var r in cur.Routes.Where(r => r.Id != id)) updated.Routes.Add(r);
            var nv = await _cp.UpdatePolicyAsync(cur.Version, updated);
            // RefreshAsync clears IsBusy in its own finally block and overwrites StatusText. The
            // final status is therefore set right after it returns.
            await RefreshAsync();
            StatusText = $"маршрут {id} удалён · policy v{nv}";
        }
        catch (Exception ex) { StatusText = "Ошибка: " + ex.Message; }
        finally { IsBusy = false; }
    }

    private async Task<Route?> OpenEditorAsync(Route? edit, string? preDomains = null, string? preCidrs = null)
    {
        Avalonia.Controls.Window? owner = null;
        if (Avalonia.Application.Current?.ApplicationLifetime
                is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime cd)
            owner = cd.MainWindow;

        List<string> peerIds;
        // The peer list is fetched when the editor opens. A failed fetch reports the error and
        // returns null, which callers treat the same as a cancelled editor.
        try { peerIds = (await _cp.GetPolicyAsync()).Peers.Select(p => p.Id).ToList(); }
        catch (Exception ex) { StatusText = "Ошибка: " + ex.Message; return null; }
        // "localhost" and "drop" are offered as targets alongside real peer ids.
        // EnsureLocalhostRouteAsync detects the local route by the same "localhost" entry.
        var known = peerIds.Concat(new[] { "localhost", "drop" }).ToList();

        var vm = new RouteEditorViewModel();
        vm.Initialize(known, edit, preDomains, preCidrs);
        var dlg = new Views.RouteEditorDialog(vm);
        if (owner is not null) await dlg.ShowDialog(owner);
        else
        {
            // Without an owner window there is no modal wait, so the Closed event completes this
            // source. TrySetResult tolerates the event firing more than once.
            var closed = new TaskCompletionSource();
            dlg.Closed += (_, _) => closed.TrySetResult();
            dlg.Show();
            await closed.Task;
        }
        // A null ResultRoute means the editor produced no route.
        return vm.ResultRoute;
    }

    private async Task ApplyRouteAsync(Route newRoute, bool isNew)
    {
        IsBusy = true;
        StatusText = isNew ? "Создаю маршрут…" : $"Применяю маршрут {newRoute.Id}…";
        try
        {
            var cur = await _cp.GetPolicyAsync();
            var updated = ClonePolicyMinusRoutes(cur);
            if (isNew)
            {
                foreach (var r in cur.Routes) updated.Routes.Add(r);
                // The new route is appended after all existing routes, with no check of its id.
                updated.Routes.Add(newRoute);
            }
            else
            {
                // Each route whose id matches is replaced in place, so [a, b, c] with b edited
                // becomes [a, b', c]. When no id matches, the route is appended instead. This also
                // happens when the editor changed the id, which leaves the old route in place as
                // well.
                var found = false;
                foreach (var r in cur.Routes)
                {
                    if (r.Id == newRoute.Id) { updated.Routes.Add(newRoute); found = true; }
                    else updated.Routes.Add(r);
                }
                if (!found) updated.Routes.Add(newRoute);
            }
            var nv = await _cp.UpdatePolicyAsync(cur.Version, updated);
            await RefreshAsync();
            StatusText = isNew
                ? $"маршрут создан · policy v{nv}"
                : $"маршрут {newRoute.Id} применён · policy v{nv}";
        }
        catch (Exception ex) { StatusText = "Ошибка: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task EnsureLocalhostRouteAsync()
    {
        IsBusy = true;
        StatusText = "Проверяю локальный маршрут…";
        try
        {
            var cur = await _cp.GetPolicyAsync();
            // Any route that lists "localhost" as a peer counts, whatever its CIDRs or domains.
            var hasLocal = cur.Routes.Any(r => r.Peers.Contains("localhost"));
            if (hasLocal)
            {
                StatusText = "Локальный маршрут уже существует.";
                // Returning inside the try block still runs the finally block, so IsBusy is
                // cleared.
                return;
            }

            var updated = ClonePolicyMinusRoutes(cur);
            foreach (var r in cur.Routes) updated.Routes.Add(r);
            var localRoute = new Route { Id = "local-bypass" };
            localRoute.Peers.Add("localhost");
            foreach (var c in new[] { "127.0.0.0/8", "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16", "100.64.0.0/10" })
                localRoute.Cidrs.Add(c);
            localRoute.Domains.Add(".local");
            localRoute.Domains.Add(".lan");
            updated.Routes.Add(localRoute);
            var nv = await _cp.UpdatePolicyAsync(cur.Version, updated);
            await RefreshAsync();
            StatusText = $"Локальный маршрут добавлен · policy v{nv}";
        }
        catch (Exception ex) { StatusText = "Ошибка: " + ex.Message; }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task ExportCsvAsync()
    {
        try
        {
            // Lists are joined with ";" so that the commas of the CSV itself stay unambiguous.
            // This command does not touch IsBusy.
            var rows = Items.Select(r => new[]
            {
                r.Source.Id, string.Join(";", r.Source.Peers),
                string.Join(";", r.Source.Domains), string.Join(";", r.Source.Cidrs),
            });
            var csv = CsvExport.Build(new[] { "id", "peers", "domains", "cidrs" }, rows);
            var path = await CsvExport.SaveAsync("routes.csv", csv);
            // StatusText is left unchanged when SaveAsync returns null.
            if (path != null) StatusText = $"Маршруты экспортированы → {path} ({Items.Count})";
        }
        catch (Exception ex) { StatusText = "Ошибка экспорта: " + ex.Message; }
    }

    [RelayCommand]
    private async Task EditDefaultAsync()
    {
        IsBusy = true;
        try
        {
            var p = await _cp.GetPolicyAsync();
            // Only server peers whose Roles object exists and has Exit set are offered as exits.
            var exits = p.Peers.Where(q => q.Kind == Kind.Server && q.Roles?.Exit == true)
                .Select(q => q.Id).ToList();
            var d = p.Default;
            // Relay and Direct map to their names. A missing default or any other mode starts the
            // editor on "drop".
            var modeStr = d?.Mode switch
            {
                DefaultMode.Relay => "relay",
                DefaultMode.Direct => "direct",
                _ => "drop",
            };
            var vm = new DefaultRouteEditorViewModel();
            vm.Initialize(exits, modeStr, d?.Peers.ToList() ?? new List<string>());

            Avalonia.Controls.Window? owner = null;
            if (Avalonia.Application.Current?.ApplicationLifetime
                    is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime cd)
                owner = cd.MainWindow;

            var dlg = new Views.DefaultRouteEditorDialog(vm);
            if (owner is not null) await dlg.ShowDialog(owner);
            else
            {
                var closed = new TaskCompletionSource();
                dlg.Closed += (_, _) => closed.TrySetResult();
                dlg.Show();
                await closed.Task;
            }

            // A null ResultMode sends nothing. Otherwise the change goes through
            // UpdateDefaultRouteAsync, which, unlike the route commands, passes no version that
            // was read.
            if (vm.ResultMode is not null)
            {
                var nv = await _cp.UpdateDefaultRouteAsync((DefaultMode)vm.ResultMode, vm.ResultPeers);
                await RefreshAsync();
                StatusText = $"маршрут по умолчанию обновлён · policy v{nv}";
            }
        }
        catch (Exception ex) { StatusText = "Ошибка: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Version, Default and Peers are carried over and Routes is left empty, so each caller
    /// rebuilds the route list itself.
    /// </summary>
    private static Policy ClonePolicyMinusRoutes(Policy src)
    {
        var p = new Policy { Version = src.Version, Default = src.Default };
        p.Peers.AddRange(src.Peers);
        return p;
    }
}

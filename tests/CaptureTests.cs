/*
 * Exercises the traffic tab end to end in a headless window, against a local control plane that
 * Harness starts with sample sessions. Each test opens the tab through the tab control and waits
 * for the reporter list. It then starts the stream and waits until the live count reaches the
 * expected number of rows. Finally it checks the grids, counters, filter, CSV export and route
 * creation.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using RalleVik.ViewModels;
using RalleVik.Views;
using Xunit;

namespace RalleVik.Tests;

/// <summary>The «Просмотр трафика» tab against the stand-in's sample session events.</summary>
public class CaptureTests
{
    /// <summary>Opens the tab in the window, as a user does, which lists the reporters.</summary>
    private static async Task<(Harness, CaptureViewModel)> Opened(string token = Harness.AdminToken)
    {
        var h = await Harness.StartAsync(token: token);
        var tabs = h.Window.GetVisualDescendants().OfType<TabControl>().Single(t => t.Name == "InnerTabs");
        // Index 3 is the traffic tab in InnerTabs; selecting it is what loads the reporters.
        tabs.SelectedIndex = 3;
        // A wrong token cannot list peers, so the wait is skipped and the reporter list stays
        // empty.
        if (token == Harness.AdminToken) await Harness.Until(() => h.Cluster.Capture.AvailableReporters.Count == 4);
        return (h, h.Cluster.Capture);
    }

    /// <summary>
    /// Waits on LiveCount, which counts the filtered view, so the filter must be empty when this
    /// runs.
    /// </summary>
    private static async Task Started(CaptureViewModel capture, int rows)
    {
        capture.StartCommand.Execute(null);
        await Harness.Until(() => capture.LiveCount == rows);
    }

    [AvaloniaFact]
    public async Task OpeningTheTabListsThePeersAsReporters()
    {
        var (h, capture) = await Opened();
        await using var _ = h;
        Assert.Equal(["alice-laptop", "edge-1", "exit-ams", "exit-fra"], capture.AvailableReporters.Select(r => r.PeerId));

        // The window keeps one view for all clusters: another cluster chosen with this tab open lists its own.
        h.Main.AddClusterCommand.Execute(null);
        (h.Cluster.Settings.MasterAddr, h.Cluster.Settings.AdminToken) = (h.Url, Harness.AdminToken);
        h.Cluster.Settings.SaveCommand.Execute(null);
        h.Main.SelectedCluster = h.Main.Clusters[0];
        h.Main.SelectedCluster = h.Main.Clusters[1];
        await Harness.Until(() => h.Cluster.Capture.AvailableReporters.Count == 4);
    }

    [AvaloniaFact]
    public async Task StartStreamsTheBackfillOfTheTickedReportersAndStopEndsIt()
    {
        var (h, capture) = await Opened();
        await using var _ = h;
        capture.AvailableReporters.Single(r => r.PeerId == "alice-laptop").IsSelected = true;
        // With one reporter ticked, its backfill yields two rows, in stream order.
        await Started(capture, 2);
        Assert.True(capture.IsRunning);
        Assert.Equal(["mail.example", "cdn.example"], capture.LiveView.Cast<CaptureRow>().Select(r => r.Host));
        Assert.Equal(("client", "alice-laptop", "2001:db8::10:443", "udp", "relay", "exit-ams"),
            capture.LiveView.Cast<CaptureRow>().Select(r => (r.Side, r.Reporter, r.IpPort, r.Transport, r.Decision, r.Via)).Last());
        capture.StopCommand.Execute(null);
        Assert.False(capture.IsRunning);

        capture.ClearCommand.Execute(null);
        capture.AvailableReporters.Single(r => r.PeerId == "alice-laptop").IsSelected = false;
        // With no reporter ticked, all reporters are streamed, and a backfill of 1 keeps only the
        // last event, the one from exit-fra.
        capture.Backfill = 1;
        await Started(capture, 1);
        Assert.Equal("exit-fra", capture.LiveView.Cast<CaptureRow>().Single().Reporter);
    }

    [AvaloniaFact]
    public async Task AFailedStreamShowsItsErrorAndStops()
    {
        var (h, capture) = await Opened("wrong");
        await using var _ = h;
        capture.StartCommand.Execute(null);
        // The stream fails with Unauthenticated, and the task's error path resets IsRunning.
        await Harness.Until(() => !capture.IsRunning);
        Assert.StartsWith("Ошибка: Status(StatusCode=\"Unauthenticated\"", capture.StatusText);
    }

    [AvaloniaFact]
    public async Task RepeatedHostsAndIpsAreCountedOnceEachAndClearEmptiesAll()
    {
        var (h, capture) = await Opened();
        await using var _ = h;
        await Started(capture, 5);
        // Five events with repeats collapse to two hosts and four ip:port rows, and the first ip
        // row was seen twice.
        Assert.Equal([("cdn.example", 3), ("mail.example", 1)], capture.UniqueHostsView.Cast<HostRow>().Select(r => (r.Host, r.Count)));
        Assert.Equal(2, capture.UniqueHostsCount);
        Assert.Equal(["192.0.2.10:443", "198.51.100.25:993", "2001:db8::10:443", "203.0.113.50:53"], capture.UniqueIpsView.Cast<IpRow>().Select(r => r.IpPort));
        Assert.Equal((4, 2), (capture.UniqueIpsCount, capture.UniqueIpsView.Cast<IpRow>().First().Count));

        capture.ClearCommand.Execute(null);
        Assert.Equal((0, 0, 0), (capture.LiveCount, capture.UniqueHostsCount, capture.UniqueIpsCount));
        Assert.Empty(capture.UniqueHostsView);
    }

    [AvaloniaFact]
    public async Task TheFilterMatchesHostIpOrRuleAndTheExportTakesTheShownRows()
    {
        var (h, capture) = await Opened();
        await using var _ = h;
        await Started(capture, 5);
        // Matching ignores case, so MAIL finds the one mail row, and "media" matches the rule
        // column on three rows.
        capture.FilterText = "MAIL";
        Assert.Equal(1, capture.LiveCount);
        capture.FilterText = "203.0.113";
        Assert.Equal("exit-fra", capture.LiveView.Cast<CaptureRow>().Single().Reporter);
        capture.FilterText = "media";
        Assert.Equal(3, capture.LiveCount);

        SaveDialog.Path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "sessions.csv");
        await capture.ExportCsvCommand.ExecuteAsync(null);
        var lines = File.ReadAllLines(SaveDialog.Path);
        Assert.Equal("time,side,reporter,host,ip_port,transport,decision,rule,via", lines[0]);
        // A header plus the three rows still filtered by "media": the export follows the view, not
        // the live list.
        Assert.Equal(4, lines.Length);
        Assert.EndsWith(",client,alice-laptop,cdn.example,2001:db8::10:443,udp,relay,media,exit-ams", lines[3]);
    }

    [AvaloniaFact]
    public async Task TickedHostsAndIpsOpenThePrefilledRouteEditorAndMakeARoute()
    {
        var (h, capture) = await Opened();
        await using var _ = h;
        await Started(capture, 5);
        await capture.AddSelectedToRouteCommand.ExecuteAsync(null);
        // With nothing ticked, no editor window is opened.
        Assert.Equal("Ничего не выбрано: отметьте хосты или IP:порт.", capture.StatusText);
        Assert.Empty(h.Window.OwnedWindows);

        capture.UniqueHostsView.Cast<HostRow>().First().IsSelected = true;
        // One IP is left unticked; the ticked ones become /32 and /128 CIDRs in the editor.
        foreach (var ip in capture.UniqueIpsView.Cast<IpRow>().Where(r => r.Ip != "198.51.100.25")) ip.IsSelected = true;
        // Not awaited yet, because the command waits for the route editor dialog, which the test
        // fills and applies first.
        var adding = capture.AddSelectedToRouteCommand.ExecuteAsync(null);
        var vm = (RouteEditorViewModel)(await h.Dialog<RouteEditorDialog>()).DataContext!;
        Assert.Equal(("cdn.example", "192.0.2.10/32, 2001:db8::10/128, 203.0.113.50/32"), (vm.Domains, vm.Cidrs));
        vm.AvailablePeers.Single(p => p.PeerId == "exit-ams").IsSelected = true;
        vm.ApplyCommand.Execute(null);
        await adding;

        // route-1 is the id the server gave the new route.
        Assert.Equal("маршрут создан · policy v2", capture.StatusText);
        var route = h.Cluster.Routes.Items.Single(r => r.Id == "route-1");
        Assert.Equal(("exit-ams", "cdn.example"), (route.Peers, route.Domains));
    }
}

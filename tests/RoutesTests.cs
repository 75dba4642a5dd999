/*
 * Checks the routes tab: listing routes and the default route, creating, editing and removing
 * routes, adding the local route, exporting to CSV and editing the default route's gateways.
 * Refreshed starts a Harness and loads the routes once. Editor waits for the route dialog and
 * returns its view model. A separate client from Master changes the policy behind the tab. This
 * shows how an edit behaves when its route vanished meanwhile, and that the master refuses a write
 * based on an older policy version.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Grpc.Core;
using Pelnorex.Relay.V1;
using RalleVik.Services;
using RalleVik.ViewModels;
using RalleVik.Views;
using Xunit;

namespace RalleVik.Tests;

/// <summary>The «Маршруты» tab against the stand-in's sample routes.</summary>
public class RoutesTests
{
    private static async Task<(Harness, RoutesViewModel)> Refreshed()
    {
        var h = await Harness.StartAsync();
        await h.Cluster.Routes.RefreshCommand.ExecuteAsync(null);
        return (h, h.Cluster.Routes);
    }

    /// <summary>
    /// Waits for the dialog to open and casts its DataContext; the cast throws if the dialog
    /// carries another view model.
    /// </summary>
    private static async Task<RouteEditorViewModel> Editor(Harness h) =>
        (RouteEditorViewModel)(await h.Dialog<RouteEditorDialog>()).DataContext!;

    /// <summary>
    /// The id box is taken as the first TextBox in the dialog's logical tree, so this depends on
    /// the id field coming first.
    /// </summary>
    private static TextBox IdField(RouteEditorDialog dialog) =>
        dialog.GetLogicalDescendants().OfType<TextBox>().First();

    [AvaloniaFact]
    public async Task RefreshListsRoutesAndTheDefaultRoute()
    {
        var (h, routes) = await Refreshed();
        await using var _ = h;
        Assert.Equal(["media", "office"], routes.Items.Select(r => r.Id));
        Assert.Equal(("exit-ams, exit-fra", "192.0.2.0/24"), (routes.Items[1].Peers, routes.Items[1].Cidrs));
        Assert.Equal("mode=relay peers=exit-ams,exit-fra", routes.DefaultText);
    }

    [AvaloniaFact]
    public async Task CreateChecksTheEditorThenSavesTheRouteUnderTheTypedId()
    {
        var (h, routes) = await Refreshed();
        await using var _ = h;
        var creating = routes.CreateCommand.ExecuteAsync(null);
        var vm = await Editor(h);
        // Selectable peers come sorted by id and include drop and localhost alongside the
        // registered peers.
        Assert.Equal(["alice-laptop", "drop", "edge-1", "exit-ams", "exit-fra", "localhost"], vm.AvailablePeers.Select(p => p.PeerId));
        vm.ApplyCommand.Execute(null);
        // Peers are checked before domains, so with none selected only this error shows.
        Assert.Equal("Выберите хотя бы один узел (peer).", vm.ValidationError);
        vm.AvailablePeers.Single(p => p.PeerId == "exit-fra").IsSelected = true;
        // A value made only of separators and spaces counts as no domain at all.
        vm.Domains = " , ";
        vm.ApplyCommand.Execute(null);
        Assert.Equal("Укажите хотя бы один домен или CIDR.", vm.ValidationError);
        vm.Domains = "example.net, .example.org";
        // The id is typed into the text box rather than set on the view model, so the binding is
        // exercised; the surrounding spaces are trimmed on save.
        IdField(await h.Dialog<RouteEditorDialog>()).Text = " video-eu ";
        vm.ApplyCommand.Execute(null);
        await creating;

        Assert.Equal("video-eu", routes.Items[2].Id);
        Assert.Equal(("exit-fra", "example.net, .example.org"), (routes.Items[2].Peers, routes.Items[2].Domains));
        // Creating bumps the policy version, here to 2.
        Assert.Equal("маршрут создан · policy v2", routes.StatusText);

        // A master that refuses the request leaves the editor closed and says why.
        h.Cluster.Settings.AdminToken = "wrong";
        h.Cluster.Settings.SaveCommand.Execute(null);
        // With a wrong token the create fails without opening the editor, and the error goes to
        // the status text.
        await routes.CreateCommand.ExecuteAsync(null);
        Assert.StartsWith("Ошибка: Status(StatusCode=\"Unauthenticated\"", routes.StatusText);
        Assert.Empty(h.Window.OwnedWindows);
    }

    [AvaloniaFact]
    public async Task EditReplacesTheRouteInPlaceOrAppendsItWhenItVanishedMeanwhile()
    {
        var (h, routes) = await Refreshed();
        await using var _ = h;
        var editing = routes.EditRowCommand.ExecuteAsync(routes.Items[0]);
        var vm = await Editor(h);
        Assert.Equal(("media", ".video.example, cdn.example"), (vm.RouteId, vm.Domains));
        // In edit mode the id box is read-only.
        Assert.True(IdField(await h.Dialog<RouteEditorDialog>()).IsReadOnly);
        vm.Cidrs = "198.51.100.0/24";
        vm.ApplyCommand.Execute(null);
        await editing;
        Assert.Equal(["media", "office"], routes.Items.Select(r => r.Id));
        Assert.Equal("198.51.100.0/24", routes.Items[0].Cidrs);

        editing = routes.EditRowCommand.ExecuteAsync(routes.Items[0]);
        vm = await Editor(h);
        // Another client deletes the route being edited, between the dialog opening and Apply.
        using (var master = h.Master())
        {
            var p = await master.GetPolicyAsync();
            p.Routes.RemoveAt(0);
            await master.UpdatePolicyAsync(p.Version, p);
        }
        vm.ApplyCommand.Execute(null);
        await editing;
        // The edited route no longer exists, so applying appends it at the end instead of
        // replacing it in place.
        Assert.Equal(["office", "media"], routes.Items.Select(r => r.Id));
    }

    [AvaloniaFact]
    public async Task RemoveAsksFirst()
    {
        var (h, routes) = await Refreshed();
        await using var _ = h;
        var removing = routes.RemoveRowCommand.ExecuteAsync(routes.Items[1]);
        await h.Answer("Отмена");
        await removing;
        Assert.Equal(2, routes.Items.Count);

        removing = routes.RemoveRowCommand.ExecuteAsync(routes.Items[1]);
        await h.Answer("Да");
        await removing;
        Assert.Equal(["media"], routes.Items.Select(r => r.Id));
    }

    [AvaloniaFact]
    public async Task TheLocalRouteIsAddedOnce()
    {
        var (h, routes) = await Refreshed();
        await using var _ = h;
        // It runs twice; the second call finds the local route and reports it instead of adding
        // another.
        await routes.EnsureLocalhostRouteCommand.ExecuteAsync(null);
        Assert.Equal(("local-bypass", "localhost"), (routes.Items[2].Id, routes.Items[2].Peers));
        await routes.EnsureLocalhostRouteCommand.ExecuteAsync(null);
        Assert.Equal("Локальный маршрут уже существует.", routes.StatusText);
        Assert.Equal(3, routes.Items.Count);
    }

    [AvaloniaFact]
    public async Task ExportWritesTheRoutesWhereTheSaveDialogSaysAndNothingWhenCancelled()
    {
        var (h, routes) = await Refreshed();
        await using var _ = h;
        // A null path behaves as a cancelled save dialog: nothing is written and the status keeps
        // its load message.
        SaveDialog.Path = null;
        await routes.ExportCsvCommand.ExecuteAsync(null);
        Assert.StartsWith("Загружено", routes.StatusText);

        SaveDialog.Path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "routes.csv");
        await routes.ExportCsvCommand.ExecuteAsync(null);
        Assert.Equal($"Маршруты экспортированы → {SaveDialog.Path} (2)", routes.StatusText);
        // Several values in one field are joined with semicolons, empty fields stay empty, and
        // lines end with CRLF.
        Assert.Equal("id,peers,domains,cidrs\r\nmedia,exit-fra,.video.example;cdn.example,\r\noffice,exit-ams;exit-fra,,192.0.2.0/24\r\n",
            File.ReadAllText(SaveDialog.Path));
    }

    [Fact]
    public void CsvQuotesFieldsWithACommaAQuoteOrALineBreak()
    {
        // Fields with a comma, quote or line break are wrapped in quotes, and inner quotes are
        // doubled.
        Assert.Equal("a,\"b,c\"\r\n\"say \"\"hi\"\"\",\"x\ny\"\r\n",
            CsvExport.Build(["a", "b,c"], [["say \"hi\"", "x\ny"]]));
    }

    [AvaloniaFact]
    public async Task DefaultRouteEditorOrdersGatewaysChecksRelayAndApplies()
    {
        var (h, routes) = await Refreshed();
        await using var _ = h;
        var editing = routes.EditDefaultCommand.ExecuteAsync(null);
        var vm = (DefaultRouteEditorViewModel)(await h.Dialog<DefaultRouteEditorDialog>()).DataContext!;
        Assert.True(vm.IsRelay);
        Assert.Equal(["exit-ams", "exit-fra"], vm.Gateways.Select(g => g.PeerId));
        // Peers already used as gateways are not offered again, so with both exits in use nothing
        // is available.
        Assert.Empty(vm.AvailablePeers);

        vm.MoveDownCommand.Execute(vm.Gateways[0]);
        // Moving down swaps an entry with the next one and renumbers Order from 1.
        Assert.Equal([("exit-fra", 1), ("exit-ams", 2)], vm.Gateways.Select(g => (g.PeerId, g.Order)));
        // Removing the first gateway twice empties the list, and both peers return to the
        // available list in sorted order.
        vm.RemoveGatewayCommand.Execute(vm.Gateways[0]);
        vm.RemoveGatewayCommand.Execute(vm.Gateways[0]);
        Assert.Equal(["exit-ams", "exit-fra"], vm.AvailablePeers);
        vm.ApplyCommand.Execute(null);
        // Relay mode with no gateway fails validation and the dialog stays open.
        Assert.StartsWith("Для режима relay выберите хотя бы один шлюз", vm.ValidationError);

        vm.AddGatewayCommand.Execute("exit-fra");
        vm.AddGatewayCommand.Execute("exit-ams");
        // Adding appends, so exit-fra is first; MoveUp on the second entry restores exit-ams
        // before exit-fra.
        vm.MoveUpCommand.Execute(vm.Gateways[1]);
        vm.ApplyCommand.Execute(null);
        await editing;
        Assert.Equal("mode=relay peers=exit-ams,exit-fra", routes.DefaultText);

        editing = routes.EditDefaultCommand.ExecuteAsync(null);
        vm = (DefaultRouteEditorViewModel)(await h.Dialog<DefaultRouteEditorDialog>()).DataContext!;
        (vm.IsRelay, vm.IsDirect) = (false, true);
        vm.ApplyCommand.Execute(null);
        await editing;
        Assert.Equal("mode=direct peers=", routes.DefaultText);
    }

    [AvaloniaFact]
    public async Task AWriteOnAStalePolicyVersionIsRefused()
    {
        await using var h = await Harness.StartAsync();
        using var master = h.Master();
        var p = await master.GetPolicyAsync();
        // Changing the default route bumps the policy version, so p now holds an older version.
        await master.UpdateDefaultRouteAsync(DefaultMode.Drop, []);
        var ex = await Assert.ThrowsAsync<RpcException>(() => master.UpdatePolicyAsync(p.Version, p));
        // The write based on the older version is refused with FailedPrecondition.
        Assert.Equal(StatusCode.FailedPrecondition, ex.StatusCode);
    }
}

/*
 * Checks the peers tab: listing peers after a refresh, filtering by kind, adding clients and
 * servers through the editor dialog, editing and removing. Refreshed starts a Harness and runs one
 * refresh, returning both so each test disposes the harness with await using. Commands that open a
 * modal are started and left pending while the test reaches the dialog through Dialog or Answer.
 * Live columns such as version and throughput fill in after the refresh returns, so the tests poll
 * with Harness.Until instead of asserting at once.
 */
using Avalonia.Headless.XUnit;
using RalleVik.ViewModels;
using RalleVik.Views;
using Xunit;

namespace RalleVik.Tests;

/// <summary>The «Узлы» tab against the stand-in's sample peers.</summary>
public class PeersTests
{
    /// <summary>
    /// The token goes to StartAsync, letting a test act as a non-admin peer; by default the admin
    /// token is used.
    /// </summary>
    private static async Task<(Harness, PeersViewModel)> Refreshed(string token = Harness.AdminToken)
    {
        var h = await Harness.StartAsync(token: token);
        await h.Cluster.Peers.RefreshCommand.ExecuteAsync(null);
        return (h, h.Cluster.Peers);
    }

    /// <summary>
    /// Single throws if the id is missing or repeated, so every lookup also checks that ids are
    /// unique in the list.
    /// </summary>
    private static PeerRow Row(PeersViewModel peers, string id) => peers.Items.Single(r => r.Id == id);

    [AvaloniaFact]
    public async Task RefreshListsPeersAndFillsTheirStatusLive()
    {
        var (h, peers) = await Refreshed();
        await using var _ = h;
        Assert.Equal(["exit-fra", "exit-ams", "edge-1", "alice-laptop"], peers.Items.Select(r => r.Id));
        var fra = Row(peers, "exit-fra");
        Assert.Equal(("server", "exit", "proxy → www.example.com:443", "шлюз #2"), (fra.Kind, fra.RolesText, fra.Camouflage, fra.GatewayBadge));
        var ams = Row(peers, "exit-ams");
        Assert.Equal(("exit·мастер ·адм", "embedded", "шлюз #1"), (ams.RolesText, ams.Camouflage, ams.GatewayBadge));
        // A peer that is not a gateway gets an empty badge, and a client has no camouflage, shown
        // as a dash.
        Assert.Equal(("client", "—", ""), (Row(peers, "alice-laptop").Kind, Row(peers, "alice-laptop").Camouflage, Row(peers, "alice-laptop").GatewayBadge));

        var edge = Row(peers, "edge-1");
        // Live fields arrive asynchronously after the refresh, so Until waits for all three before
        // any of them is read.
        await Harness.Until(() => edge.IsOnline && edge.Version == "1.4.2" && fra.Throughput == "84.3");
        // The active gateway is named by the host of its first address, brackets of IPv6 dropped.
        Assert.Equal(("→ 2001:db8::5", "3.8"), (edge.ActiveGatewayText, edge.Throughput));
        var alice = Row(peers, "alice-laptop");
        await Harness.Until(() => alice.Version == "1.3.9");
        // An offline peer still reports a version, but its throughput stays empty.
        Assert.Equal((false, ""), (alice.IsOnline, alice.Throughput));
    }

    [AvaloniaFact]
    public async Task KindFilterNarrowsTheList()
    {
        var (h, peers) = await Refreshed();
        await using var _ = h;
        // Setting KindFilter re-filters Items at once; no refresh runs between the assignments.
        peers.KindFilter = "Пользователи";
        Assert.Equal(["alice-laptop"], peers.Items.Select(r => r.Id));
        peers.KindFilter = "Серверы";
        // Three of the four peers are servers, so «Серверы» shows 3 and «Все» brings back all 4.
        Assert.Equal(3, peers.Items.Count);
        peers.KindFilter = "Все";
        Assert.Equal(4, peers.Items.Count);
    }

    [AvaloniaFact]
    public async Task AddingAClientShowsItsTokenInTheBannerAndAServerItsTokenInTheDialog()
    {
        var (h, peers) = await Refreshed();
        await using var _ = h;
        var adding = peers.AddCommand.ExecuteAsync(null);
        var vm = (PeerEditorViewModel)(await h.Dialog<PeerEditorDialog>()).DataContext!;
        vm.Id = "bob-phone";
        await vm.ApplyCommand.ExecuteAsync(null);
        await adding;
        // A client's new token goes to the banner: 43 base64url characters, the length of 32 bytes
        // encoded without padding.
        Assert.Matches("^[A-Za-z0-9_-]{43}$", peers.LastIssuedToken);
        Assert.Contains(peers.Items, r => r.Id == "bob-phone" && r.Kind == "client");
        peers.DismissIssuedTokenCommand.Execute(null);
        Assert.Equal("", peers.LastIssuedToken);

        adding = peers.AddCommand.ExecuteAsync(null);
        var dialog = await h.Dialog<PeerEditorDialog>();
        vm = (PeerEditorViewModel)dialog.DataContext!;
        (vm.Id, vm.Kind, vm.Exit) = ("exit-waw", "server", true);
        await vm.ApplyCommand.ExecuteAsync(null);
        // For a server the token is shown in the dialog instead. The dialog stays open after
        // Apply, and only Cancel closes it.
        Assert.Matches("^[A-Za-z0-9_-]{43}$", vm.ServerToken);
        Assert.True(dialog.IsVisible);
        vm.CancelCommand.Execute(null);
        await adding;
        // The banner stays empty because the server's token went to the dialog, and the new
        // server's camouflage is «none».
        Assert.Equal("", peers.LastIssuedToken);
        Assert.Contains(peers.Items, r => r.Id == "exit-waw" && r.Kind == "server" && r.Camouflage == "none");
    }

    [AvaloniaFact]
    public async Task MistakesAndTheMastersRefusalsStayInTheDialog()
    {
        var (h, peers) = await Refreshed();
        await using var _ = h;
        var adding = peers.AddCommand.ExecuteAsync(null);
        var dialog = await h.Dialog<PeerEditorDialog>();
        var vm = (PeerEditorViewModel)dialog.DataContext!;
        // Apply with no id fails validation and the dialog stays open.
        await vm.ApplyCommand.ExecuteAsync(null);
        Assert.Equal("Укажите id узла.", vm.ValidationError);
        vm.Id = "exit-fra";
        await vm.ApplyCommand.ExecuteAsync(null);
        // A taken id fails too, and the dialog still stays open.
        Assert.Equal("Узел с таким id уже зарегистрирован.", vm.ValidationError);
        Assert.True(dialog.IsVisible);
        vm.CancelCommand.Execute(null);
        await adding;
        // Cancelling after the failed attempts adds nothing: the count is still 4.
        Assert.Equal(4, peers.Items.Count);

        // A peer's own token that is not an admin's: the master's detail is shown as it is.
        h.Cluster.Settings.AdminToken = "alice-token";
        // Saving is what makes the add below run with the non-admin token.
        h.Cluster.Settings.SaveCommand.Execute(null);
        adding = peers.AddCommand.ExecuteAsync(null);
        vm = (PeerEditorViewModel)(await h.Dialog<PeerEditorDialog>()).DataContext!;
        vm.Id = "carol";
        await vm.ApplyCommand.ExecuteAsync(null);
        // The master's error detail appears untranslated.
        Assert.Equal("peer alice-laptop is not an admin", vm.ValidationError);
        vm.CancelCommand.Execute(null);
        await adding;
    }

    [AvaloniaFact]
    public async Task EditChangesThePeerAndKeepsItsToken()
    {
        var (h, peers) = await Refreshed();
        await using var _ = h;
        var editing = peers.EditRowCommand.ExecuteAsync(Row(peers, "edge-1"));
        var vm = (PeerEditorViewModel)(await h.Dialog<PeerEditorDialog>()).DataContext!;
        // Edit opens the dialog in edit mode, prefilled from the stored peer.
        Assert.Equal((true, "edge-1", "server", "relay0", "1.1.1.1:53"), (vm.IsEditMode, vm.Id, vm.Kind, vm.TunName, vm.DnsUpstream));
        vm.Addrs = "203.0.113.8:8443";
        await vm.ApplyCommand.ExecuteAsync(null);
        await editing;

        // The status says the token was kept and that some settings take effect only after the
        // peer restarts.
        Assert.Equal("OK · узел edge-1 обновлён (токен не менялся) · изменения tun_mtu/exit_listen/маскировки применятся после рестарта узла", peers.StatusText);
        Assert.Equal("203.0.113.8:8443", Row(peers, "edge-1").Addrs);
        using var master = h.Master();
        var stored = (await master.GetPolicyAsync()).Peers.Single(p => p.Id == "edge-1");
        // Reading the policy back from the master shows that the token hash is unchanged and that
        // a field left alone in the editor kept its value.
        Assert.Equal(("f58e1dab05949c4b056ca8f8fc4920fd435c17285915b11f9597458321e95ace", "relay0"), (stored.TokenSha256, stored.Edge.TunName));
    }

    [AvaloniaFact]
    public async Task RemoveAsksFirstThenRevokes()
    {
        var (h, peers) = await Refreshed();
        await using var _ = h;
        // The command waits on the confirmation, so it is started before Answer and awaited after
        // it.
        var removing = peers.RemoveRowCommand.ExecuteAsync(Row(peers, "alice-laptop"));
        await h.Answer("Отмена");
        await removing;
        Assert.Equal(4, peers.Items.Count);

        removing = peers.RemoveRowCommand.ExecuteAsync(Row(peers, "alice-laptop"));
        await h.Answer("Да");
        await removing;
        Assert.DoesNotContain(peers.Items, r => r.Id == "alice-laptop");
    }
}

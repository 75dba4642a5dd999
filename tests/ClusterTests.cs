/*
 * Drives the main window through a Harness to check how clusters are seeded, added, removed and
 * renamed, and how the settings probe reports its result. Open reloads the window from what was
 * saved, so any assertion made after it checks what persisted rather than what is in memory.
 * Commands that ask for confirmation are started, then answered through Answer while their task is
 * still pending, and only then awaited. Awaiting first would wait on a dialog nobody closes.
 */
using Avalonia.Headless.XUnit;
using RalleVik.Services;
using Xunit;

namespace RalleVik.Tests;

/// <summary>The window's clusters and the «Настройки» tab.</summary>
public class ClusterTests
{
    [AvaloniaFact]
    public async Task FirstRunSeedsOneClusterAndAStartRemembersTheAddedTab()
    {
        // The first run yields exactly one cluster, and Assert.Single fails on zero or several.
        await using var h = await Harness.StartAsync(connect: false);
        Assert.Equal("pelnorex.tech", Assert.Single(h.Main.Clusters).DisplayName);

        h.Main.AddClusterCommand.Execute(null);
        // Adding selects the new tab. The assertions after Open show that both the tab and the
        // selection are restored.
        Assert.Same(h.Main.Clusters[1], h.Main.SelectedCluster);

        h.Open();
        Assert.Equal(["pelnorex.tech", "new cluster"], h.Main.Clusters.Select(c => c.DisplayName));
        Assert.Same(h.Main.Clusters[1], h.Main.SelectedCluster);
    }

    [AvaloniaFact]
    public async Task RemovingAClusterAsksFirstTakesItsTokenAndKeepsTheLastOne()
    {
        await using var h = await Harness.StartAsync();
        h.Main.AddClusterCommand.Execute(null);
        h.Main.SelectedCluster = h.Main.Clusters[0];

        // The task is kept, not awaited, because it waits on the confirmation dialog that Answer
        // closes.
        var refused = h.Main.RemoveClusterCommand.ExecuteAsync(null);
        await h.Answer("Отмена");
        await refused;
        Assert.Equal(2, h.Main.Clusters.Count);

        var removed = h.Main.RemoveClusterCommand.ExecuteAsync(null);
        await h.Answer("Да");
        await removed;
        Assert.Equal("new cluster", Assert.Single(h.Main.Clusters).DisplayName);
        // Removing a cluster also drops its admin token from the settings file on disk.
        Assert.DoesNotContain(Harness.AdminToken, File.ReadAllText(SettingsStore.FilePath));

        // With one cluster left, the command returns without asking: no window is owned afterwards
        // and the count stays at one.
        await h.Main.RemoveClusterCommand.ExecuteAsync(null);
        Assert.Single(h.Main.Clusters);
        Assert.Empty(h.Window.OwnedWindows);
    }

    [AvaloniaFact]
    public async Task SaveRenamesTheTabAndSurvivesARestart()
    {
        await using var h = await Harness.StartAsync();
        h.Cluster.Settings.ClusterName = "Стенд";
        h.Cluster.Settings.SaveCommand.Execute(null);
        Assert.Equal("Стенд", h.Cluster.DisplayName);

        // Open reloads from the settings store, so the name, address and token are read back after
        // the reload.
        h.Open();
        var settings = Assert.Single(h.Main.Clusters).Settings;
        Assert.Equal(("Стенд", h.Url, Harness.AdminToken), (settings.ClusterName, settings.MasterAddr, settings.AdminToken));
    }

    [AvaloniaFact]
    public async Task ProbeNamesTheTokensOwnerOrTellsWhatFailed()
    {
        await using var h = await Harness.StartAsync();
        var s = h.Cluster.Settings;
        // Sets both fields without saving, runs the probe and returns its status text, so each
        // assertion reads the result of exactly one call.
        async Task<string> Probe(string master, string token)
        {
            (s.MasterAddr, s.AdminToken) = (master, token);
            await s.ProbeCommand.ExecuteAsync(null);
            return s.StatusText;
        }

        Assert.Equal("OK · токен узла «admin» · админ", await Probe(h.Url, Harness.AdminToken));
        // Typed, not saved: the probe uses the fields as they stand.
        Assert.Equal("OK · токен узла «alice-laptop» · не админ", await Probe(h.Url, "alice-token"));
        Assert.StartsWith("Ошибка: Unauthenticated", await Probe(h.Url, "wrong"));
        // A blank address is rejected with a fixed message instead of a transport error.
        Assert.Equal("Ошибка: Master address не задан (Settings → master).", await Probe(" ", Harness.AdminToken));
        // An address with nothing listening gives an Unavailable error.
        Assert.StartsWith("Ошибка: Unavailable", await Probe("http://127.0.0.1:9", Harness.AdminToken));
    }
}

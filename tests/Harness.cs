extern alias standin;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Microsoft.AspNetCore.Builder;
using RalleVik.Services;
using RalleVik.ViewModels;
using RalleVik.Views;
using Xunit;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(RalleVik.Tests.Harness))]
// The settings folder is chosen through an environment variable, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalleVik.Tests;

/// <summary>
/// The program as a user runs it: the stand-in on loopback with stubs/sample-state.json, a fresh
/// settings folder, the main window shown, the first cluster pointed at the stand-in.
/// </summary>
public sealed class Harness : IAsyncDisposable
{
    public const string AdminToken = "admin-secret";

    /// <summary>
    /// The lifetime can only be given before start-up, and the App's own first window then reads a
    /// throw-away settings folder.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        var builder = AppBuilder.Configure<App>()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .With(DispatchProxy.Create<IStorageProviderFactory, SaveDialog>());
        // The test session sets the app up without a lifetime, and the builder has no public way to give one.
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(builder, Lifetime);
        return builder;
    }

    private static readonly ClassicDesktopStyleApplicationLifetime Lifetime = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };

    private readonly WebApplication _server;
    public string Url { get; }
    public MainWindowViewModel Main { get; private set; } = null!;
    public MainWindow Window { get; private set; } = null!;
    public ClusterViewModel Cluster => Main.SelectedCluster!;

    private Harness(WebApplication server)
    {
        _server = server;
        Url = server.Urls.First();
    }

    public static async Task<Harness> StartAsync(bool connect = true, string token = AdminToken)
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "RalleVik.sln"))) dir = Path.GetDirectoryName(dir)!;
        var server = standin::ControlPlaneStandIn.StandIn.Build(["--urls", "http://127.0.0.1:0",
            "--admin-token", AdminToken, "--state", Path.Combine(dir, "stubs", "sample-state.json"),
            "--Logging:LogLevel:Default", "Warning"]);
        await server.StartAsync();
        var h = new Harness(server);
        h.Open();
        if (connect)
        {
            h.Cluster.Settings.MasterAddr = h.Url;
            h.Cluster.Settings.AdminToken = token;
            h.Cluster.Settings.SaveCommand.Execute(null);
        }
        return h;
    }

    /// <summary>Starts the program again over the saved settings.</summary>
    public void Open()
    {
        Main = new MainWindowViewModel();
        Window = new MainWindow { DataContext = Main };
        Lifetime.MainWindow = Window;
        Window.Show();
    }

    /// <summary>A client of its own, to read or change the master's state behind the program's back.</summary>
    public ControlPlaneService Master()
    {
        var cp = new ControlPlaneService();
        cp.Configure(Url, AdminToken);
        return cp;
    }

    public static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 500; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (done()) return;
            await Task.Delay(20);
        }
        Assert.Fail("condition not reached in 10 s");
    }

    /// <summary>Waits for a modal dialog of the main window.</summary>
    public async Task<T> Dialog<T>() where T : Window
    {
        await Until(() => Window.OwnedWindows.OfType<T>().Any());
        return Window.OwnedWindows.OfType<T>().Single();
    }

    /// <summary>Answers the confirm window with the button of that text.</summary>
    public async Task Answer(string button)
    {
        var dialog = await Dialog<Window>();
        dialog.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == button)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await Until(() => Window.OwnedWindows.Count == 0);
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var c in Main.Clusters) c.Dispose();
        Window.Close();
        await _server.DisposeAsync();
    }
}

/// <summary>The system save dialog: answers with <see cref="Path"/>, or cancels when it is null.</summary>
public class SaveDialog : DispatchProxy
{
    public static string? Path;

    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "CreateProvider" => Create<IStorageProvider, SaveDialog>(),
        "get_CanSave" => true,
        "SaveFilePickerAsync" => Task.FromResult(Path is null ? null : Create<IStorageFile, SaveDialog>()),
        "OpenWriteAsync" => Task.FromResult<Stream>(File.Create(Path!)),
        "get_Path" => new Uri(Path!),
        "get_Name" => System.IO.Path.GetFileName(Path),
        _ => null,
    };
}

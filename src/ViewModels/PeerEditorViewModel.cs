/*
 * Holds the fields of the peer dialog and hands them, as one PeerEditorResult, to a callback that
 * the opener supplies through OnApply. The dialog window supplies Closing. InitializeForEdit fills
 * the fields from an existing row before the dialog is shown. Apply checks the id, awaits the
 * callback and stores Result only on success. It then closes the dialog, unless a server token is
 * being shown, which keeps the dialog open so the token can be read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalleVik.Services;

namespace RalleVik.ViewModels;

/// <summary>Форма регистрации или редактирования узла (peer).</summary>
public partial class PeerEditorViewModel : ViewModelBase
{
    private readonly ControlPlaneService _cp;

    public static string[] KindOptions { get; } = ["client", "server"];
    public static string[] CamouflageOptions { get; } = ["none", "embedded", "proxy"];

    [ObservableProperty] private string _dialogTitle = "Новый узел";
    [ObservableProperty] private bool _isEditMode;
    [ObservableProperty] private string _id = "";
    [ObservableProperty] private string _kind = "client";
    [ObservableProperty] private string _addrs = "";
    [ObservableProperty] private bool _edge;
    [ObservableProperty] private bool _exit;
    [ObservableProperty] private bool _master;
    [ObservableProperty] private bool _admin;
    [ObservableProperty] private string _exitListen = "";
    [ObservableProperty] private string _camouflage = "none";
    [ObservableProperty] private string _upstream = "";
    [ObservableProperty] private string _tunAddress = "";
    /// <summary>
    /// A new peer starts with MTU 1420; edit mode overwrites it with the stored value.
    /// </summary>
    [ObservableProperty] private int _tunMtu = 1420;
    [ObservableProperty] private string _tunName = "";
    [ObservableProperty] private string _dnsListen = "";
    [ObservableProperty] private string _dnsUpstream = "";
    [ObservableProperty] private string _validationError = "";

    /// <summary>A registered server's raw token, shown in the dialog until it is closed.</summary>
    [ObservableProperty] private string _serverToken = "";

    /// <summary>Null is success; otherwise the message to show in the dialog.</summary>
    public Func<PeerEditorResult, Task<string?>>? OnApply { get; set; }

    /// <summary>Null when the dialog was closed without a successful apply.</summary>
    public PeerEditorResult? Result { get; private set; }

    /// <summary>
    /// The dialog window sets this to its Close; while it is unset, Apply and Cancel close nothing.
    /// </summary>
    public Action? Closing;

    public PeerEditorViewModel(ControlPlaneService cp) => _cp = cp;

    public void InitializeForEdit(PeerRow row, string tunAddress, int tunMtu, string exitListen,
        string camouflage, string upstream, string tunName, string dnsListen, string dnsUpstream)
    {
        DialogTitle = $"Редактирование узла «{row.Id}»";
        IsEditMode = true;
        Id = row.Id;
        Kind = row.Kind;
        Addrs = row.Addrs;
        Edge = row.Edge;
        Exit = row.Exit;
        Master = row.Master;
        Admin = row.Admin;
        TunAddress = tunAddress;
        TunMtu = tunMtu;
        ExitListen = exitListen;
        Camouflage = camouflage;
        Upstream = upstream;
        TunName = tunName;
        DnsListen = dnsListen;
        DnsUpstream = dnsUpstream;
    }

    /// <summary>The server's token stays in the dialog, so it is not closed here.</summary>
    public void OnServerRegistered(string token) => ServerToken = token;

    [RelayCommand]
    private async Task ApplyAsync()
    {
        ValidationError = "";
        // Only the id is checked here. A whitespace id is refused before any callback runs, and a
        // valid id is trimmed in the result, so " edge-1 " becomes "edge-1".
        if (string.IsNullOrWhiteSpace(Id))
        {
            ValidationError = "Укажите id узла.";
            return;
        }
        var result = new PeerEditorResult
        {
            Id = Id.Trim(), Kind = Kind, Addrs = Addrs, Edge = Edge, Exit = Exit, ExitListen = ExitListen,
            Camouflage = Camouflage, Upstream = Upstream, TunAddress = TunAddress, TunMtu = TunMtu,
            TunName = TunName, Master = Master, Admin = Admin, DnsListen = DnsListen, DnsUpstream = DnsUpstream,
        };
        // With no OnApply set, the apply counts as a success. A non-null string from the callback
        // is shown to the user and leaves Result null.
        var error = OnApply is null ? null : await OnApply(result);
        if (error is not null)
        {
            ValidationError = error;
            return;
        }
        Result = result;
        // If ServerToken has been set, for instance through OnServerRegistered inside the
        // callback, the dialog stays open to show it. Result is already set at that point, so
        // closing later with Cancel still leaves a successful Result.
        if (string.IsNullOrEmpty(ServerToken)) Closing?.Invoke();
    }

    [RelayCommand]
    private void Cancel() => Closing?.Invoke();
}

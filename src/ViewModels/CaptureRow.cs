/*
 * Three row models for display lists: CaptureRow holds text fields fixed at creation, while
 * HostRow and IpRow keep a count and a selection flag that raise change notifications, keyed by
 * host or by ip and port.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalleVik.ViewModels;

public class CaptureRow : ViewModelBase
{
    public string Time { get; init; } = "";
    public string Side { get; init; } = "";
    public string Reporter { get; init; } = "";
    public string Host { get; init; } = "";
    public string IpPort { get; init; } = "";
    public string Transport { get; init; } = "";
    public string Decision { get; init; } = "";
    public string Rule { get; init; } = "";
    public string Via { get; init; } = "";
}

public partial class HostRow : ViewModelBase
{
    /// <summary>
    /// The toolkit generates public Count and IsSelected from these fields, which is why the class
    /// must be partial.
    /// </summary>
    [ObservableProperty] private int _count;
    [ObservableProperty] private bool _isSelected;
    public string Host { get; init; } = "";
}

public partial class IpRow : ViewModelBase
{
    [ObservableProperty] private int _count;
    [ObservableProperty] private bool _isSelected;
    public string Ip { get; init; } = "";
    public uint Port { get; init; }
    // Display form: "ip:port" when a port was observed, bare "ip" if not.
    public string IpPort => Port != 0 ? $"{Ip}:{Port}" : Ip;
}

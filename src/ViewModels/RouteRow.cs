/*
 * Defines list rows: RouteRow holds display strings beside the Route they came from, and
 * PeerOption pairs a peer id with a selection flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Pelnorex.Relay.V1;

namespace RalleVik.ViewModels;

public class RouteRow : ViewModelBase
{
    public string Id { get; init; } = "";
    public string Peers { get; init; } = "";
    public string Domains { get; init; } = "";
    public string Cidrs { get; init; } = "";
    public Route Source { get; init; } = new();
}

public partial class PeerOption : ViewModelBase
{
    /// <summary>
    /// The toolkit generates an IsSelected property from this field that raises change
    /// notifications.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public string PeerId { get; init; } = "";
}

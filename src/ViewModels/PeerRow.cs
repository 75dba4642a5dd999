/*
 * Holds one peer's role flags, fixed at creation, and its live status fields, which notify bound
 * views when they change. It also formats the role flags into one display string.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalleVik.ViewModels;

public partial class PeerRow : ViewModelBase
{
    public string Id { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Addrs { get; init; } = "";
    public string Camouflage { get; init; } = "";
    public bool Admin { get; init; }
    public bool Edge { get; init; }
    public bool Exit { get; init; }
    public bool Master { get; init; }

    [ObservableProperty] private bool _isOnline;
    [ObservableProperty] private string _version = "";
    [ObservableProperty] private string _gatewayBadge = "";
    [ObservableProperty] private string _activeGatewayText = "";
    [ObservableProperty] private string _throughput = "";

    /// <summary>
    /// Recomputed on every read, with no change notification, because every flag it reads is
    /// init-only.
    /// </summary>
    public string RolesText
    {
        get
        {
            var roles = new List<string>(3);
            if (Edge) roles.Add("edge");
            if (Exit) roles.Add("exit");
            if (Master) roles.Add("мастер");
            // Example: with Edge and Exit set this gives "edge·exit", and with no role flags it
            // gives a dash.
            var r = roles.Count > 0 ? string.Join("·", roles) : "—";
            // The admin marker goes after any roles, so admin alone yields "— ·адм".
            return Admin ? r + " ·адм" : r;
        }
    }
}

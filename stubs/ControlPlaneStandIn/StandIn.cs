// Stand-in for the relay network's control plane: a plain in-memory gRPC server (h2c on the
// --urls address) that the client can be pointed at. It is not the real master: it keeps one
// policy in memory, checks bearer tokens against the admin token and the peers' token hashes,
// and serves the peer statuses and session events of its start file.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Pelnorex.Relay.V1;

namespace ControlPlaneStandIn;

public static class StandIn
{
    /// <summary>Options: --urls, --admin-token (required), --state (the start file, optional).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var token = builder.Configuration["admin-token"];
        if (string.IsNullOrWhiteSpace(token))
            throw new ArgumentException("--admin-token is required");
        var statePath = builder.Configuration["state"];
        var state = new State(token, string.IsNullOrWhiteSpace(statePath) ? null : File.ReadAllText(statePath));

        builder.WebHost.ConfigureKestrel(k => k.ConfigureEndpointDefaults(l => l.Protocols = HttpProtocols.Http2));
        builder.Services.AddGrpc();
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        app.MapGrpcService<ControlPlaneImpl>();
        return app;
    }
}

public sealed record PeerStatus(bool Online, string NodeVersion, string ActiveDefaultGateway, double ThroughputMbps);

/// <summary>The policy, the peer statuses and the session events; every access holds the lock.</summary>
public sealed class State
{
    public readonly object Lock = new();
    public string AdminToken { get; }
    public Policy Policy { get; set; } = new() { Default = new DefaultRoute() };
    public Dictionary<string, PeerStatus> Statuses { get; } = new();
    public List<SessionEvent> Sessions { get; } = new();

    /// <summary>
    /// The start file: {"policy": protobuf JSON of Policy, "statuses": [{"peer_id", "online",
    /// "node_version", "active_default_gateway", "throughput_mbps"}], "sessions": [protobuf JSON of SessionEvent]}.
    /// </summary>
    public State(string adminToken, string? startJson)
    {
        AdminToken = adminToken;
        if (startJson is null) return;
        using var doc = JsonDocument.Parse(startJson);
        var root = doc.RootElement;
        if (root.TryGetProperty("policy", out var policy))
            Policy = JsonParser.Default.Parse<Policy>(policy.GetRawText());
        if (root.TryGetProperty("statuses", out var statuses))
            foreach (var s in statuses.EnumerateArray())
                Statuses[Str(s, "peer_id")] = new PeerStatus(
                    s.TryGetProperty("online", out var online) && online.GetBoolean(),
                    Str(s, "node_version"), Str(s, "active_default_gateway"),
                    s.TryGetProperty("throughput_mbps", out var mbps) ? mbps.GetDouble() : 0);
        if (root.TryGetProperty("sessions", out var sessions))
            foreach (var e in sessions.EnumerateArray())
                Sessions.Add(JsonParser.Default.Parse<SessionEvent>(e.GetRawText()));
    }

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";

    public static string Sha256Hex(string raw) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
}

public sealed class ControlPlaneImpl(State state) : ControlPlane.ControlPlaneBase
{
    /// <summary>The caller: the admin token, or the peer whose token hash matches.</summary>
    private Identity Caller(ServerCallContext ctx, bool adminOnly)
    {
        var header = ctx.RequestHeaders.GetValue("authorization") ?? "";
        var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : "";
        Identity? who = null;
        if (token.Length > 0 && token == state.AdminToken)
            who = new Identity { PeerId = "admin", Admin = true };
        else if (token.Length > 0)
        {
            var hash = State.Sha256Hex(token);
            lock (state.Lock)
            {
                var peer = state.Policy.Peers.FirstOrDefault(p => p.TokenSha256 == hash);
                if (peer is not null) who = new Identity { PeerId = peer.Id, Admin = peer.Admin };
            }
        }
        if (who is null) throw new RpcException(new Status(StatusCode.Unauthenticated, "unknown token"));
        if (adminOnly && !who.Admin)
            throw new RpcException(new Status(StatusCode.PermissionDenied, $"peer {who.PeerId} is not an admin"));
        return who;
    }

    public override Task<Identity> WhoAmI(Empty request, ServerCallContext ctx) =>
        Task.FromResult(Caller(ctx, adminOnly: false));

    public override Task<Policy> GetPolicy(PolicyRequest request, ServerCallContext ctx)
    {
        Caller(ctx, adminOnly: true);
        lock (state.Lock) return Task.FromResult(state.Policy.Clone());
    }

    public override Task<UpdatePolicyResponse> UpdatePolicy(UpdatePolicyRequest request, ServerCallContext ctx)
    {
        Caller(ctx, adminOnly: true);
        lock (state.Lock)
        {
            var version = state.Policy.Version;
            if (request.BaseVersion != version)
                throw new RpcException(new Status(StatusCode.FailedPrecondition,
                    $"policy changed: base_version {request.BaseVersion}, current {version}"));
            var updated = request.NewPolicy?.Clone() ?? new Policy();
            updated.Version = version + 1;
            // The master assigns ids to new routes.
            var taken = updated.Routes.Select(r => r.Id).ToHashSet();
            var n = 1;
            foreach (var route in updated.Routes.Where(r => r.Id.Length == 0))
            {
                while (taken.Contains("route-" + n)) n++;
                route.Id = "route-" + n;
                taken.Add(route.Id);
            }
            state.Policy = updated;
            return Task.FromResult(new UpdatePolicyResponse { NewVersion = updated.Version });
        }
    }

    public override Task<Peer> RegisterPeer(RegisterPeerRequest request, ServerCallContext ctx)
    {
        Caller(ctx, adminOnly: true);
        var peer = request.Peer?.Clone() ?? new Peer();
        if (string.IsNullOrWhiteSpace(peer.Id))
            throw new RpcException(new Status(StatusCode.InvalidArgument, "peer id is empty"));
        peer.TokenSha256 = State.Sha256Hex(request.RawToken);
        lock (state.Lock)
        {
            if (state.Policy.Peers.Any(p => p.Id == peer.Id))
                throw new RpcException(new Status(StatusCode.AlreadyExists, $"peer {peer.Id} exists"));
            state.Policy.Peers.Add(peer);
            state.Policy.Version++;
        }
        return Task.FromResult(peer);
    }

    public override Task<Empty> RevokePeer(RevokePeerRequest request, ServerCallContext ctx)
    {
        Caller(ctx, adminOnly: true);
        lock (state.Lock)
        {
            var peer = state.Policy.Peers.FirstOrDefault(p => p.Id == request.PeerId)
                ?? throw new RpcException(new Status(StatusCode.NotFound, $"peer {request.PeerId} not found"));
            state.Policy.Peers.Remove(peer);
            state.Policy.Version++;
        }
        return Task.FromResult(new Empty());
    }

    public override Task<PeerStatusResponse> GetPeerStatus(GetPeerStatusRequest request, ServerCallContext ctx)
    {
        Caller(ctx, adminOnly: true);
        var resp = new PeerStatusResponse { ReportedConfig = new ReportedConfig() };
        lock (state.Lock)
            if (state.Statuses.TryGetValue(request.PeerId, out var s))
            {
                resp.ReportedConfig.NodeVersion = s.NodeVersion;
                resp.ActiveDefaultGateway = s.ActiveDefaultGateway;
                resp.ThroughputMbps = s.ThroughputMbps;
            }
        return Task.FromResult(resp);
    }

    public override async Task WatchPeerStatuses(WatchPeerStatusesRequest request,
        IServerStreamWriter<PeerStatusEvent> stream, ServerCallContext ctx)
    {
        Caller(ctx, adminOnly: true);
        List<PeerStatusEvent> events;
        lock (state.Lock)
            events = state.Policy.Peers.Select(p => state.Statuses.TryGetValue(p.Id, out var s)
                ? new PeerStatusEvent { PeerId = p.Id, Online = s.Online, ActiveDefaultGateway = s.ActiveDefaultGateway, ThroughputMbps = s.ThroughputMbps }
                : new PeerStatusEvent { PeerId = p.Id }).ToList();
        foreach (var e in events) await stream.WriteAsync(e);
        await StayOpen(ctx);
    }

    public override async Task AdminWatchSessions(WatchSessionsRequest request,
        IServerStreamWriter<SessionEvent> stream, ServerCallContext ctx)
    {
        Caller(ctx, adminOnly: true);
        List<SessionEvent> events;
        lock (state.Lock)
            events = state.Sessions
                .Where(e => request.ReporterIds.Count == 0 || request.ReporterIds.Contains(e.ReporterId))
                .TakeLast((int)request.Backfill).ToList();
        foreach (var e in events) await stream.WriteAsync(e);
        await StayOpen(ctx);
    }

    private static async Task StayOpen(ServerCallContext ctx)
    {
        try { await Task.Delay(Timeout.Infinite, ctx.CancellationToken); }
        catch (OperationCanceledException) { }
    }
}

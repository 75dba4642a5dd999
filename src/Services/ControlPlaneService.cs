/*
 * Wraps a gRPC control-plane client. Configure stores an address and bearer token, and every call
 * builds one shared channel and client on first use through Client(), adding a fresh authorization
 * header from Auth(). Changing the address or token, or calling Dispose, drops the channel, so the
 * next call rebuilds it. UpdateDefaultRouteAsync reads the current policy and writes back a copy
 * that differs only in its default route. The watch methods pass on server events until the stream
 * ends or the token is cancelled.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Grpc.Net.Client;
using Pelnorex.Relay.V1;

namespace RalleVik.Services;

/// <summary>gRPC-клиент к control-plane. Bearer-токен передаётся в metadata.</summary>
public sealed class ControlPlaneService : IDisposable
{
    private string _addr = "";
    private string _token = "";
    private GrpcChannel? _channel;
    private ControlPlane.ControlPlaneClient? _client;

    public void Configure(string addr, string token)
    {
        // Returning early on unchanged settings keeps the existing channel and its connections
        // instead of tearing them down.
        if (_addr == addr && _token == token) return;
        _addr = addr;
        _token = token;
        _channel?.Dispose();
        _channel = null;
        // Clearing the cached client makes Client() build a new channel with the new address on
        // the next call. Without this, calls would keep reaching the old address.
        _client = null;
    }

    private ControlPlane.ControlPlaneClient Client()
    {
        if (_client != null) return _client;
        if (string.IsNullOrWhiteSpace(_addr))
            throw new InvalidOperationException("Master address не задан (Settings → master).");
        var normalized = _addr.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || _addr.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            ? _addr
            : "https://" + _addr;
        // With these handler settings, a keepalive ping is sent after 30 seconds of inactivity. A
        // ping that gets no reply within 10 seconds counts as failed.
        _channel = GrpcChannel.ForAddress(normalized, new GrpcChannelOptions
        {
            HttpHandler = new SocketsHttpHandler
            {
                EnableMultipleHttp2Connections = true,
                KeepAlivePingDelay = TimeSpan.FromSeconds(30),
                KeepAlivePingTimeout = TimeSpan.FromSeconds(10),
            },
        });
        _client = new ControlPlane.ControlPlaneClient(_channel);
        return _client;
    }

    private Metadata Auth()
    {
        var md = new Metadata();
        // The token is read when each request is made, so every call carries whatever Configure
        // last stored.
        md.Add("authorization", "Bearer " + _token);
        return md;
    }

    public async Task<Identity> WhoAmIAsync(CancellationToken ct = default)
        => await Client().WhoAmIAsync(new Empty(), Auth(), cancellationToken: ct);

    public async Task<Policy> GetPolicyAsync(CancellationToken ct = default)
        => await Client().GetPolicyAsync(new PolicyRequest(), Auth(), cancellationToken: ct);

    public async Task<Peer> RegisterPeerAsync(Peer peer, string rawToken, CancellationToken ct = default)
        => await Client().RegisterPeerAsync(
            new RegisterPeerRequest { Peer = peer, RawToken = rawToken }, Auth(), cancellationToken: ct);

    public async Task RevokePeerAsync(string peerId, CancellationToken ct = default)
        => await Client().RevokePeerAsync(new RevokePeerRequest { PeerId = peerId }, Auth(), cancellationToken: ct);

    public async Task<ulong> UpdatePolicyAsync(ulong baseVersion, Policy newPolicy, CancellationToken ct = default)
    {
        var resp = await Client().UpdatePolicyAsync(
            new UpdatePolicyRequest { BaseVersion = baseVersion, NewPolicy = newPolicy }, Auth(), cancellationToken: ct);
        return resp.NewVersion;
    }

    /// <summary>Меняет только default-маршрут, сохраняя остальные routes. Пиры учитываются только при mode=Relay.</summary>
    public async Task<ulong> UpdateDefaultRouteAsync(DefaultMode mode, IReadOnlyList<string> peers, CancellationToken ct = default)
    {
        var current = await GetPolicyAsync(ct);
        // Peers and routes are copied as they are, so only Default changes. The version just read
        // is also sent as baseVersion, which ties the write to that read.
        var updated = new Policy { Version = current.Version };
        updated.Peers.AddRange(current.Peers);
        updated.Routes.AddRange(current.Routes);
        var def = new DefaultRoute { Mode = mode };
        // The peers are used only for Relay. With Relay and ["a","b"], the default route lists two
        // peers. With any other mode, its peer list stays empty.
        if (mode == DefaultMode.Relay)
            foreach (var p in peers) def.Peers.Add(p);
        updated.Default = def;
        return await UpdatePolicyAsync(current.Version, updated, ct);
    }

    public async IAsyncEnumerable<SessionEvent> WatchSessionsAsync(IEnumerable<string> reporterIds, uint backfill, [EnumeratorCancellation] CancellationToken ct = default)
    {
        var req = new WatchSessionsRequest { Backfill = backfill };
        // Blank or whitespace-only reporter ids are dropped before the request is sent.
        foreach (var r in reporterIds)
            if (!string.IsNullOrWhiteSpace(r)) req.ReporterIds.Add(r);
        // per-call таймаут не ставим.
        using var call = Client().AdminWatchSessions(req, Auth(), cancellationToken: ct);
        await foreach (var ev in call.ResponseStream.ReadAllAsync(ct))
            yield return ev;
    }

    public async Task<PeerStatusResponse> GetPeerStatusAsync(string peerId, CancellationToken ct = default)
        => await Client().GetPeerStatusAsync(new GetPeerStatusRequest { PeerId = peerId }, Auth(), cancellationToken: ct);

    public async IAsyncEnumerable<PeerStatusEvent> WatchPeerStatusesAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        using var call = Client().WatchPeerStatuses(new WatchPeerStatusesRequest(), Auth(), cancellationToken: ct);
        await foreach (var ev in call.ResponseStream.ReadAllAsync(ct))
            yield return ev;
    }

    /// <summary>32 случайных байта, base64url без паддинга — формат relay-token raw.</summary>
    public static string GenerateRawToken()
    {
        // 32 bytes encode to 44 base64 characters ending in one '='. Trimming leaves 43
        // characters, and '+' and '/' are swapped for the URL-safe '-' and '_'.
        var bytes = new byte[32];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    public void Dispose()
    {
        // After disposal, _client is null, so a later call would rebuild the channel through
        // Client().
        _channel?.Dispose();
        _channel = null;
        _client = null;
    }
}

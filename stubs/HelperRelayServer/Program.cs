// Stand-in for the server that the Assistant window connects to (not part of this code and not
// available here). A WebSocket server on 127.0.0.1: a helper that sends helper_register gets a
// connection code (its preferred code when free), a web app that sends webapp_connect and then
// webapp_pair with that code is paired with it, and each paired side's messages are relayed to the
// other. It answers nothing itself beyond registration and pairing: it only relays.
// Usage: dotnet run --project stubs/HelperRelayServer -- [port]   (default 5080)
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using EvdeTix.Desktop.Contracts;

namespace EvdeTix.Stubs;

public sealed class HelperRelayServer : IAsyncDisposable
{
    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, Peer> _helpers = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource _cts = new();
    private Task? _accepting;

    public HelperRelayServer(int port)
    {
        Url = $"ws://127.0.0.1:{port}/";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public string Url { get; }

    public static async Task Main(string[] args)
    {
        await using var server = new HelperRelayServer(args.Length > 0 ? int.Parse(args[0]) : 5080);
        server.Start();
        Console.WriteLine($"Helper relay listening on {server.Url} (Ctrl+C to stop)");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        await stop.Task;
    }

    public void Start()
    {
        _listener.Start();
        _accepting = Task.Run(AcceptAsync);
    }

    private async Task AcceptAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (_cts.IsCancellationRequested) { return; }
            if (!context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                continue;
            }

            _ = Task.Run(async () =>
            {
                var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                await ServeAsync(new Peer(socket));
            });
        }
    }

    private async Task ServeAsync(Peer peer)
    {
        try
        {
            while (await peer.ReceiveAsync(_cts.Token) is { } json)
            {
                if (!DesktopJsonProtocol.TryDeserializeEnvelope(json, out var envelope)) await peer.SendAsync(DesktopMessageTypes.Error, new ErrorPayload("Malformed message."));
                else await HandleAsync(peer, envelope!);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            await LeaveAsync(peer);
        }
    }

    private async Task HandleAsync(Peer peer, DesktopMessageEnvelope envelope)
    {
        switch (envelope.Type)
        {
            case DesktopMessageTypes.HelperRegister when peer.Role is null:
                var preferred = DesktopJsonProtocol.DeserializePayload<HelperRegisterPayload>(envelope)?.PreferredCode?.Trim();
                peer.Role = "helper";
                peer.Code = !string.IsNullOrEmpty(preferred) && _helpers.TryAdd(preferred, peer) ? preferred : NewCode(peer);
                await peer.SendAsync(DesktopMessageTypes.HelperRegistered, new HelperRegisteredPayload(peer.Code));
                return;
            case DesktopMessageTypes.WebAppConnect when peer.Role is null:
                peer.Role = "webapp";
                await peer.SendAsync(DesktopMessageTypes.WebAppConnected, new WebAppConnectedPayload(Guid.NewGuid().ToString("N")));
                return;
            case DesktopMessageTypes.WebAppPair when peer.Role == "webapp":
                var code = DesktopJsonProtocol.DeserializePayload<PairWithHelperPayload>(envelope)?.ConnectionCode?.Trim() ?? "";
                if (!_helpers.TryGetValue(code, out var helper) || !helper.TryPair(peer))
                {
                    await peer.SendAsync(DesktopMessageTypes.Paired, new PairResultPayload(false, code, "No free helper has that connection code."));
                    return;
                }

                peer.Partner = helper;
                await peer.SendAsync(DesktopMessageTypes.Paired, new PairResultPayload(true, helper.Code));
                await helper.SendAsync(DesktopMessageTypes.PairedWithWebApp, new PairingAcknowledgementPayload(true));
                return;
        }

        if (peer.Role is null || peer.Partner is not { } partner)
        {
            await peer.SendAsync(DesktopMessageTypes.Error, new ErrorPayload(peer.Role is null ? "Register or connect first." : "Not paired."));
            return;
        }

        await partner.SendAsync(Relayed(envelope.Type), envelope.Payload);
    }

    /// <summary>The names each side expects for the other's messages; the rest keep theirs.</summary>
    private static string Relayed(string type) => type switch
    {
        DesktopMessageTypes.WebAppExecuteWorkflow => DesktopMessageTypes.ExecuteWorkflow,
        DesktopMessageTypes.HelperExecutionStatus => DesktopMessageTypes.ExecutionStatus,
        DesktopMessageTypes.HelperExecutionComplete => DesktopMessageTypes.ExecutionComplete,
        _ => type
    };

    private string NewCode(Peer peer)
    {
        while (true)
        {
            var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 6);
            if (_helpers.TryAdd(code, peer)) return code;
        }
    }

    private async Task LeaveAsync(Peer peer)
    {
        if (peer.Code is { } code) _helpers.TryRemove(new KeyValuePair<string, Peer>(code, peer));
        if (peer.Partner is { } partner)
        {
            partner.Partner = null;
            if (peer.Role == "helper") await partner.SendAsync(DesktopMessageTypes.HelperDisconnected, new { connectionCode = peer.Code });
        }

        peer.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        _listener.Close();
        if (_accepting is not null) await _accepting;
    }

    private sealed class Peer(WebSocket socket) : IDisposable
    {
        private readonly SemaphoreSlim _sendGate = new(1, 1);
        public string? Role { get; set; }
        public string? Code { get; set; }
        public Peer? Partner { get; set; }

        public bool TryPair(Peer webApp)
        {
            lock (this)
            {
                if (Partner is not null) return false;
                Partner = webApp;
                return true;
            }
        }

        public async Task<string?> ReceiveAsync(CancellationToken cancellationToken)
        {
            var buffer = new byte[16 * 1024];
            using var message = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
            }
        }

        public async Task SendAsync(string type, object? payload)
        {
            var bytes = Encoding.UTF8.GetBytes(DesktopJsonProtocol.Serialize(type, payload));
            await _sendGate.WaitAsync();
            try
            {
                if (socket.State == WebSocketState.Open) await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                _sendGate.Release();
            }
        }

        public void Dispose() => socket.Dispose();
    }
}

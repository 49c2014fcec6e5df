using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using EvdeTix.Desktop.Contracts;
using EvdeTix.Desktop.Transport;
using EvdeTix.Stubs;
using EvdeTix.Tests.Runtime;

namespace EvdeTix.Tests.Transport;

/// <summary>
/// Runs a real relay server and a real helper session, with web apps joining as plain WebSocket
/// clients.
/// </summary>
public class HelperRelayTests
{
    /// <summary>A web app's side of the server, as a plain WebSocket.</summary>
    private sealed class WebApp(ClientWebSocket socket) : IDisposable
    {
        public async Task SendAsync(string type, object payload) =>
            await socket.SendAsync(Encoding.UTF8.GetBytes(DesktopJsonProtocol.Serialize(type, payload)), WebSocketMessageType.Text, true, CancellationToken.None);

        public async Task<DesktopMessageEnvelope> ReceiveAsync()
        {
            // One receive call is read as a whole envelope, so each reply here must arrive in a
            // single read of at most 64 KiB.
            var buffer = new byte[64 * 1024];
            // The 10 second limit makes a missing reply fail the test instead of hanging it.
            var result = await socket.ReceiveAsync(buffer, new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);
            Assert.True(DesktopJsonProtocol.TryDeserializeEnvelope(Encoding.UTF8.GetString(buffer, 0, result.Count), out var envelope));
            return envelope!;
        }

        public void Dispose() => socket.Dispose();
    }

    private static async Task<WebApp> ConnectWebAppAsync(string url)
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri(url), CancellationToken.None);
        var webApp = new WebApp(socket);
        // A web app has to announce itself and get WebAppConnected back before it may pair.
        await webApp.SendAsync(DesktopMessageTypes.WebAppConnect, new { });
        Assert.Equal(DesktopMessageTypes.WebAppConnected, (await webApp.ReceiveAsync()).Type);
        return webApp;
    }

    [Fact]
    public async Task Helper_registers_pairs_with_a_web_app_and_messages_are_relayed()
    {
        // A free port lets this server run alongside other tests without a bind clash.
        await using var server = new HelperRelayServer(RuntimeHarness.FreePort());
        server.Start();
        var logger = new MemoryLogger();
        await using var helper = new HelperSessionClient(new DesktopSocketClient(logger),
            new MemorySettingsStore(new AssistantSettings { ServerUrl = server.Url, PreferredConnectionCode = "QX7K2P" }), logger);
        var registered = new TaskCompletionSource<HelperSessionState>();
        var paired = new TaskCompletionSource();
        // StateChanged fires many times, so TrySetResult keeps only the first matching state.
        helper.StateChanged += (_, state) =>
        {
            if (state.ConnectionState == ConnectionLifecycleState.Registered) registered.TrySetResult(state);
            if (state.IsPaired) paired.TrySetResult();
        };
        var received = new TaskCompletionSource<DesktopMessageEnvelope>();
        helper.MessageReceived += (_, envelope) => received.TrySetResult(envelope);
        await helper.InitializeAsync();
        await helper.StartAsync();
        // The helper is expected to register under its preferred code, not a generated one.
        var code = (await registered.Task.WaitAsync(TimeSpan.FromSeconds(10))).ConnectionCode;
        Assert.Equal("QX7K2P", code);

        using var stranger = await ConnectWebAppAsync(server.Url);
        // A wrong code must be refused and must not take the helper's pairing.
        await stranger.SendAsync(DesktopMessageTypes.WebAppPair, new PairWithHelperPayload("WRONG1"));
        var refused = DesktopJsonProtocol.DeserializePayload<PairResultPayload>(await stranger.ReceiveAsync())!;
        Assert.False(refused.Success);

        using var webApp = await ConnectWebAppAsync(server.Url);
        await webApp.SendAsync(DesktopMessageTypes.WebAppPair, new PairWithHelperPayload(code!));
        Assert.True(DesktopJsonProtocol.DeserializePayload<PairResultPayload>(await webApp.ReceiveAsync())!.Success);
        // Wait until the helper side also sees the pairing before relaying any work.
        await paired.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // The web app's execute type should reach the helper as ExecuteWorkflow, with the payload
        // unchanged.
        await webApp.SendAsync(DesktopMessageTypes.WebAppExecuteWorkflow, new { activities = new[] { new { type = "delay" } } });
        var execute = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(DesktopMessageTypes.ExecuteWorkflow, execute.Type);
        Assert.Equal("delay", execute.Payload.GetProperty("activities")[0].GetProperty("type").GetString());

        await helper.SendExecutionCompleteAsync(new ExecutionCompletePayload(true, null, new Dictionary<string, string> { ["total"] = "3" }));
        var complete = await webApp.ReceiveAsync();
        Assert.Equal(DesktopMessageTypes.ExecutionComplete, complete.Type);
        Assert.Equal("3", DesktopJsonProtocol.DeserializePayload<ExecutionCompletePayload>(complete)!.Outputs!["total"]);

        // Stopping the helper should notify the paired web app.
        await helper.StopAsync();
        Assert.Equal(DesktopMessageTypes.HelperDisconnected, (await webApp.ReceiveAsync()).Type);
    }

    [Fact]
    public async Task Helper_session_reports_an_unreachable_server_in_its_state()
    {
        var logger = new MemoryLogger();
        await using var helper = new HelperSessionClient(new DesktopSocketClient(logger),
            new MemorySettingsStore(new AssistantSettings { ServerUrl = $"ws://127.0.0.1:{RuntimeHarness.FreePort()}/" }), logger);
        await helper.InitializeAsync();

        // StartAsync is expected to return without throwing, and the failure shows up only in
        // State.
        await helper.StartAsync();

        Assert.Equal(ConnectionLifecycleState.Disconnected, helper.State.ConnectionState);
        Assert.False(string.IsNullOrEmpty(helper.State.LastError));
    }
}

using System.Text.Json;
using EvdeTix.Desktop.Contracts;
using EvdeTix.Desktop.Transport;

namespace EvdeTix.Tests.Transport;

/// <summary>
/// Discards every message, so the tests depend on no log output.
/// </summary>
internal sealed class MemoryLogger : IAppLogger
{
    public void Log(AppLogLevel level, string message) { }
}

/// <summary>
/// Always returns the same settings instance and ignores saves.
/// </summary>
internal sealed class MemorySettingsStore(AssistantSettings settings) : ISettingsStore
{
    public Task<AssistantSettings> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(settings);
    public Task SaveAsync(AssistantSettings updatedSettings, CancellationToken cancellationToken = default) => Task.CompletedTask;
}

public class TransportTests
{
    /// <summary>
    /// Bounds every wait at 10 seconds so a lost event fails the test instead of hanging it.
    /// </summary>
    private static async Task<T> Next<T>(TaskCompletionSource<T> source) => await source.Task.WaitAsync(TimeSpan.FromSeconds(10));

    [Fact]
    public async Task Worker_session_registers_over_the_station_pipe_and_messages_cross_both_ways()
    {
        await using var station = new DesktopPipeServer();
        var fromWorker = new TaskCompletionSource<DesktopMessageEnvelope>();
        var stationLost = new TaskCompletionSource<string>();
        station.MessageReceived += (_, envelope) => fromWorker.TrySetResult(envelope);
        station.Disconnected += (_, reason) => stationLost.TrySetResult(reason);
        station.Listen();

        var logger = new MemoryLogger();
        // The test process itself is the owner, so the owner check never ends this session.
        var session = new HelperSessionClient(new DesktopPipeClient(station.PipeName, Environment.ProcessId, logger),
            new MemorySettingsStore(new AssistantSettings { ServerUrl = station.ServerUrl }), logger);
        var registered = new TaskCompletionSource<HelperSessionState>();
        var ended = new TaskCompletionSource<HelperSessionState>();
        session.StateChanged += (_, state) =>
        {
            if (state.ConnectionState == ConnectionLifecycleState.Registered) registered.TrySetResult(state);
            // A Disconnected state before registration is the starting state, not the end of the
            // session.
            if (state.ConnectionState == ConnectionLifecycleState.Disconnected && registered.Task.IsCompleted) ended.TrySetResult(state);
        };
        var toWorker = new TaskCompletionSource<DesktopMessageEnvelope>();
        session.MessageReceived += (_, envelope) => toWorker.TrySetResult(envelope);

        await session.InitializeAsync();
        await session.StartAsync();
        // Over the pipe, the connection code is the pipe name.
        Assert.Equal(station.PipeName, (await Next(registered)).ConnectionCode);
        await station.WaitForRegistrationAsync(TimeSpan.FromSeconds(10));
        Assert.True(station.IsReady);

        await station.SendAsync(DesktopMessageTypes.ExecuteWorkflow, JsonSerializer.SerializeToElement(new { activities = Array.Empty<object>() }));
        var request = await Next(toWorker);
        Assert.Equal("execute_workflow", request.Type);
        Assert.Equal(0, request.Payload.GetProperty("activities").GetArrayLength());
        // The station counts as busy from ExecuteWorkflow until the completion message arrives.
        Assert.True(station.IsPerformingAction);

        await session.SendExecutionCompleteAsync(new ExecutionCompletePayload(true, null, null));
        var complete = await Next(fromWorker);
        Assert.Equal("helper_execution_complete", complete.Type);
        Assert.True(DesktopJsonProtocol.DeserializePayload<ExecutionCompletePayload>(complete)!.Success);
        Assert.False(station.IsPerformingAction);

        var recordingEvents = new TaskCompletionSource<DesktopMessageEnvelope>();
        // fromWorker is already set, so this extra handler is what receives the recording event.
        station.MessageReceived += (_, envelope) => recordingEvents.TrySetResult(envelope);
        // Starting a recording also marks the station busy, and the recording_stopped event clears
        // it.
        await station.SendAsync(DesktopMessageTypes.StartRecording, new { toolbarHandle = 0 });
        Assert.True(station.IsPerformingAction);
        await session.SendRecordingEventAsync(new RecordingEventPayload("recording_stopped", 0, JsonSerializer.SerializeToElement(new { })));
        await Next(recordingEvents);
        Assert.False(station.IsPerformingAction);

        // Disposing the station ends the worker's session but does not raise the station's own
        // Disconnected event.
        await station.DisposeAsync();
        Assert.Equal(ConnectionLifecycleState.Disconnected, (await Next(ended)).ConnectionState);
        Assert.False(stationLost.Task.IsCompleted);
        await session.DisposeAsync();
    }

    [Fact]
    public async Task Worker_pipe_ends_when_its_owner_process_ends()
    {
        await using var station = new DesktopPipeServer();
        station.Listen();
        // A separate child process is the owner, so it can be ended without ending the test.
        using var owner = System.Diagnostics.Process.Start("sleep", "60");
        await using var client = new DesktopPipeClient(station.PipeName, owner.Id, new MemoryLogger());
        var ended = new TaskCompletionSource<string>();
        client.Disconnected += (_, reason) => ended.TrySetResult(reason);
        await client.ConnectAsync(station.ServerUrl);

        owner.Kill();
        Assert.Equal("The Station process ended.", await Next(ended));
        Assert.False(client.IsConnected);
    }

    [Fact]
    public async Task Settings_store_round_trips_and_a_missing_file_gives_defaults()
    {
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            // The nested folder does not exist yet, so saving has to create it.
            var store = new JsonSettingsStore(Path.Combine(folder.FullName, "nested", "settings.json"));
            var defaults = await store.LoadAsync();
            Assert.False(defaults.AutoConnect);
            Assert.Equal(string.Empty, defaults.LicenseKey);

            await store.SaveAsync(new AssistantSettings { ServerUrl = "ws://localhost:9/", LicenseKey = "key", PreferredConnectionCode = "ABC123", AutoConnect = true });
            // A fresh store reads the file back instead of reusing anything held in memory.
            var loaded = await new JsonSettingsStore(store.Path).LoadAsync();
            Assert.Equal(("ws://localhost:9/", "key", "ABC123", true), (loaded.ServerUrl, loaded.LicenseKey, loaded.PreferredConnectionCode, loaded.AutoConnect));
        }
        finally
        {
            folder.Delete(true);
        }
    }
}

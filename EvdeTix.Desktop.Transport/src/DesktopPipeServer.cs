using System.Diagnostics;
using System.IO.Pipes;
using EvdeTix.Desktop.Contracts;

namespace EvdeTix.Desktop.Transport;

/// <summary>
/// The Station's side of the worker pipe: starts the Assistant as its internal worker, answers its
/// registration and carries envelopes both ways. Events are raised off the UI thread.
/// </summary>
public sealed class DesktopPipeServer : IAsyncDisposable
{
    private readonly IAppLogger? _logger;
    private readonly CancellationTokenSource _cts = new();
    private readonly TaskCompletionSource _registered = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private NamedPipeServerStream? _pipe;
    private EnvelopeStream? _stream;
    private Task? _listening;
    private Process? _worker;
    private string? _workerError;
    private bool _running;
    private bool _recording;
    private bool _disposed;

    public DesktopPipeServer(IAppLogger? logger = null) => _logger = logger;

    /// <summary>
    /// The process id plus a GUID makes the name unique per Station instance, so two Stations never
    /// share a pipe.
    /// </summary>
    public string PipeName { get; } = $"evdetix-station-{Environment.ProcessId}-{Guid.NewGuid():N}";
    public string ServerUrl => $"pipe://./{PipeName}";
    /// <summary>
    /// Ready needs both a completed registration and a pipe that is still connected.
    /// </summary>
    public bool IsReady => _registered.Task.IsCompletedSuccessfully && _stream?.IsConnected == true;
    public bool IsPerformingAction => IsReady && (_running || _recording);
    public event EventHandler<DesktopMessageEnvelope>? MessageReceived;
    public event EventHandler<string>? Disconnected;
    public event EventHandler<string>? Faulted;

    /// <summary>Listens, starts the worker and completes once it has registered.</summary>
    public async Task StartAsync(string workerPath, CancellationToken cancellationToken = default)
    {
        // The pipe must be listening before the worker starts, or the worker's connect would wait
        // on a pipe that does not exist yet.
        Listen();
        StartWorker(workerPath);
        await WaitForRegistrationAsync(TimeSpan.FromSeconds(30), cancellationToken);
    }

    /// <summary>Waits in the background for the one worker connection.</summary>
    public void Listen()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_listening is not null) throw new InvalidOperationException("The Station pipe is already listening.");
        // One instance: only the single worker can connect.
        _pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        _listening = Task.Run(() => ServeAsync(_pipe, _cts.Token));
    }

    public void StartWorker(string workerPath)
    {
        if (!File.Exists(workerPath)) throw new FileNotFoundException("The automation worker is missing.", workerPath);
        // Standard input is redirected only so that DisposeAsync can close it as the signal to
        // exit.
        var start = new ProcessStartInfo(workerPath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardError = true,
            WorkingDirectory = Path.GetDirectoryName(workerPath)!
        };
        // ArgumentList quotes each value separately.
        foreach (var argument in new[] { "--internal-worker", "--server-url", ServerUrl, "--owner-pid", Environment.ProcessId.ToString() })
            start.ArgumentList.Add(argument);
        start.Environment["ZENBELIA_PIPE"] = PipeName;
        start.Environment["ZENBELIA_PIPE_OWNER"] = Environment.ProcessId.ToString();
        var worker = Process.Start(start) ?? throw new InvalidOperationException("The automation worker could not start.");
        worker.EnableRaisingEvents = true;
        // Keeps the last non-blank stderr line, which is added to the exit message.
        worker.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) _workerError = e.Data; };
        // A worker that exits before registering fails StartAsync at once instead of running out
        // the 30-second wait. After registration this TrySet has no effect.
        worker.Exited += (_, _) => _registered.TrySetException(new InvalidOperationException(
            $"The automation worker exited with code {worker.ExitCode}. {_workerError}".Trim()));
        worker.BeginErrorReadLine();
        _worker = worker;
    }

    public async Task WaitForRegistrationAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        try
        {
            await _registered.Task.WaitAsync(timeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            throw new TimeoutException("The automation worker did not register in time.");
        }
    }

    public Task SendAsync(string type, object? payload, CancellationToken cancellationToken = default)
    {
        var stream = IsReady ? _stream! : throw new InvalidOperationException("The automation worker is not connected.");
        // These flags are set before the write. A completion message, a stop or error recording
        // event, or a disconnect clears them.
        if (type == DesktopMessageTypes.ExecuteWorkflow) _running = true;
        else if (type == DesktopMessageTypes.StartRecording) _recording = true;
        return stream.WriteAsync(type, payload, cancellationToken);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        var reason = "The automation worker closed the connection.";
        try
        {
            await pipe.WaitForConnectionAsync(cancellationToken);
            // _stream is set only once the worker connects, so IsReady and SendAsync reject sends
            // until then.
            _stream = new EnvelopeStream(pipe);
            await _stream.ReadAllAsync(envelope => Receive(_stream, envelope),
                line => Faulted?.Invoke(this, $"The automation worker sent an unreadable message: {line}"), cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation comes only from DisposeAsync, which raises no events.
            return;
        }
        catch (Exception ex)
        {
            reason = ex.Message;
            Faulted?.Invoke(this, ex.Message);
        }

        _running = _recording = false;
        // Fails a registration that is still pending; it has no effect once registration
        // completed.
        _registered.TrySetException(new InvalidOperationException(reason));
        _logger?.Log(AppLogLevel.Warning, reason);
        if (!cancellationToken.IsCancellationRequested) Disconnected?.Invoke(this, reason);
    }

    private void Receive(EnvelopeStream stream, DesktopMessageEnvelope envelope)
    {
        switch (envelope.Type)
        {
            case DesktopMessageTypes.HelperRegister:
                // Registration completes only after the reply has been written. A failed write
                // fails it, and a cancelled write fails it with OperationCanceledException.
                _ = stream.WriteAsync(DesktopMessageTypes.HelperRegistered, new HelperRegisteredPayload(PipeName), _cts.Token)
                    .ContinueWith(write => write.IsCompletedSuccessfully ? _registered.TrySetResult() : _registered.TrySetException(write.Exception?.InnerException ?? new OperationCanceledException()));
                return;
            case DesktopMessageTypes.Error:
                // Error envelopes go to Faulted only and are not raised as messages.
                Faulted?.Invoke(this, DesktopJsonProtocol.DeserializePayload<ErrorPayload>(envelope)?.Message ?? "The automation worker reported an error.");
                return;
            case DesktopMessageTypes.HelperExecutionComplete:
                _running = false;
                break;
            case DesktopMessageTypes.HelperRecordingEvent:
                var kind = envelope.Payload.TryGetProperty("event_type", out var value) ? value.GetString() : null;
                if (kind is "recording_stopped" or "recording_error") _recording = false;
                break;
        }

        MessageReceived?.Invoke(this, envelope);
    }

    /// <summary>Ends the worker cooperatively through its input, then stops it if it lingers.</summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _cts.Cancel();
        if (_worker is { HasExited: false } worker)
        {
            try
            {
                // Closing the worker's input asks it to exit. If it has not exited within 5
                // seconds, it and its child processes are killed.
                worker.StandardInput.Close();
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await worker.WaitForExitAsync(timeout.Token);
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or InvalidOperationException)
            {
                worker.Kill(true);
            }
        }

        // Disposing the stream disposes the pipe; before a connection there is only the pipe.
        // Either way the pending wait or read in ServeAsync ends.
        if (_stream is not null) await _stream.DisposeAsync();
        else if (_pipe is not null) await _pipe.DisposeAsync();
        // ContinueWith absorbs any fault from the listening task, so disposal does not throw it.
        if (_listening is not null) await _listening.ContinueWith(_ => { });
        _worker?.Dispose();
        _cts.Dispose();
    }
}

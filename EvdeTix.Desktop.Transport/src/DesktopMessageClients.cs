using System.Diagnostics;
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Text;
using EvdeTix.Desktop.Contracts;

namespace EvdeTix.Desktop.Transport;

/// <summary>A connection that carries DesktopJsonProtocol envelopes to the server and back.</summary>
public interface IDesktopMessageClient : IAsyncDisposable
{
    bool IsConnected { get; }
    event EventHandler<DesktopMessageEnvelope>? MessageReceived;
    event EventHandler<string>? Disconnected;
    Task ConnectAsync(string serverUrl, CancellationToken cancellationToken = default);
    Task SendAsync(string type, object? payload, CancellationToken cancellationToken = default);
    Task DisconnectAsync();
}

/// <summary>One envelope a line over a pipe stream, in both directions.</summary>
internal sealed class EnvelopeStream : IAsyncDisposable
{
    private readonly PipeStream _pipe;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    public EnvelopeStream(PipeStream pipe)
    {
        _pipe = pipe;
        // Both directions use UTF-8 with no byte order mark, since a leading BOM would land in
        // front of the first envelope line. The reader leaves the pipe open because DisposeAsync
        // closes the pipe itself.
        _reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, true);
        // A fixed "\n" keeps the line framing the same on every platform, and ReadLineAsync on the
        // other side splits on it.
        _writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { NewLine = "\n" };
    }

    public bool IsConnected => _pipe.IsConnected;

    /// <summary>Reads until the other side closes; a line that is no envelope is reported and skipped.</summary>
    public async Task ReadAllAsync(Action<DesktopMessageEnvelope> received, Action<string> malformed, CancellationToken cancellationToken)
    {
        // ReadLineAsync returns null once the other side closes, which ends the loop normally; an
        // I/O error or cancellation throws to the caller instead.
        while (await _reader.ReadLineAsync(cancellationToken) is { } line)
        {
            // A line that fails to parse does not stop the read loop. At most its first 200
            // characters are passed on, which keeps log lines bounded.
            if (DesktopJsonProtocol.TryDeserializeEnvelope(line, out var envelope)) received(envelope!);
            else malformed(line.Length > 200 ? line[..200] : line);
        }
    }

    public async Task WriteAsync(string type, object? payload, CancellationToken cancellationToken)
    {
        // Serializing before taking the gate keeps the gate held only for the pipe I/O.
        var json = DesktopJsonProtocol.Serialize(type, payload);
        // One writer at a time, so two concurrent sends can never interleave their bytes within
        // one line.
        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            await _writer.WriteLineAsync(json.AsMemory(), cancellationToken);
            // Flushing after every line sends each envelope right away instead of leaving it in
            // the 4096-byte buffer.
            await _writer.FlushAsync(cancellationToken);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _pipe.DisposeAsync();
        _writeGate.Dispose();
    }
}

/// <summary>
/// The worker's side of the Station pipe. The server URL only names the Station; the pipe comes
/// from the constructor. The connection ends when the owner process ends.
/// </summary>
public sealed class DesktopPipeClient : IDesktopMessageClient
{
    private readonly string _pipeName;
    private readonly int _ownerPid;
    private readonly IAppLogger _logger;
    private EnvelopeStream? _stream;
    private CancellationTokenSource? _cts;

    public DesktopPipeClient(string pipeName, int ownerPid, IAppLogger logger)
    {
        _pipeName = pipeName;
        _ownerPid = ownerPid;
        _logger = logger;
    }

    public bool IsConnected => _stream?.IsConnected == true;
    public event EventHandler<DesktopMessageEnvelope>? MessageReceived;
    public event EventHandler<string>? Disconnected;

    public async Task ConnectAsync(string serverUrl, CancellationToken cancellationToken = default)
    {
        // A second ConnectAsync drops the previous connection first.
        await DisconnectAsync();
        // The owner is looked up before the pipe opens, so an owner that has already exited fails
        // the connect up front.
        var owner = Process.GetProcessById(_ownerPid);
        var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            // Gives up after 10 seconds with a TimeoutException.
            await pipe.ConnectAsync(10000, cancellationToken);
        }
        catch
        {
            await pipe.DisposeAsync();
            owner.Dispose();
            throw;
        }

        // The background task works on these locals, so a later reconnect that replaces the fields
        // does not redirect it.
        var stream = _stream = new EnvelopeStream(pipe);
        var cts = _cts = new CancellationTokenSource();
        _logger.Log(AppLogLevel.Info, $"Connected to the Station pipe {_pipeName}.");
        _ = Task.Run(async () =>
        {
            var reason = "The Station closed the connection.";
            try
            {
                var read = stream.ReadAllAsync(envelope => MessageReceived?.Invoke(this, envelope),
                    line => _logger.Log(AppLogLevel.Warning, $"Ignored a malformed message: {line}"), cts.Token);
                // Whichever ends first wins: the pipe reaching its end, or the owner process
                // exiting. Both also end when cts is cancelled.
                if (await Task.WhenAny(read, owner.WaitForExitAsync(cts.Token)) != read) reason = "The Station process ended.";
                else await read;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
            }
            finally
            {
                owner.Dispose();
            }

            // A cancelled token means DisconnectAsync or a reconnect already closed this
            // connection, so no Disconnected event is raised.
            if (cts.IsCancellationRequested) return;
            await CloseAsync(stream);
            Disconnected?.Invoke(this, reason);
        });
    }

    /// <summary>
    /// Throws when no connection is open, including after the Station side closed it.
    /// </summary>
    public Task SendAsync(string type, object? payload, CancellationToken cancellationToken = default)
        => (_stream ?? throw new InvalidOperationException("The Station pipe is not connected.")).WriteAsync(type, payload, cancellationToken);

    public async Task DisconnectAsync()
    {
        _cts?.Cancel();
        if (_stream is { } stream) await CloseAsync(stream);
    }

    private async Task CloseAsync(EnvelopeStream stream)
    {
        // The stream is disposed only if it is still the current one. This way DisconnectAsync and
        // the reader task dispose it once between them, and a newer connection is never closed by
        // an older task.
        if (Interlocked.CompareExchange(ref _stream, null, stream) == stream) await stream.DisposeAsync();
    }

    public async ValueTask DisposeAsync() => await DisconnectAsync();
}

/// <summary>A WebSocket to the settings' server URL, one envelope a text message.</summary>
public sealed class DesktopSocketClient : IDesktopMessageClient
{
    private readonly IAppLogger _logger;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private ClientWebSocket? _socket;
    private CancellationTokenSource? _cts;

    public DesktopSocketClient(IAppLogger logger) => _logger = logger;

    public bool IsConnected => _socket?.State == WebSocketState.Open;
    public event EventHandler<DesktopMessageEnvelope>? MessageReceived;
    public event EventHandler<string>? Disconnected;

    public async Task ConnectAsync(string serverUrl, CancellationToken cancellationToken = default)
    {
        await DisconnectAsync();
        var socket = new ClientWebSocket();
        try
        {
            await socket.ConnectAsync(new Uri(serverUrl), cancellationToken);
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        _socket = socket;
        var cts = _cts = new CancellationTokenSource();
        _logger.Log(AppLogLevel.Info, $"Connected to {serverUrl}.");
        _ = Task.Run(() => ReceiveAsync(socket, cts.Token));
    }

    private async Task ReceiveAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        var reason = "The server closed the connection.";
        // Messages larger than 16 KB arrive over several receives and are assembled in the memory
        // stream.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, cancellationToken);
                // A Close frame ends the loop and keeps the default reason.
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                // GetBuffer avoids a copy; its array can be longer than the data, so only Length
                // bytes are decoded.
                var json = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                // Resets the stream for the next message while keeping its capacity.
                message.SetLength(0);
                if (DesktopJsonProtocol.TryDeserializeEnvelope(json, out var envelope)) MessageReceived?.Invoke(this, envelope!);
                else _logger.Log(AppLogLevel.Warning, "Ignored a malformed message from the server.");
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Cancellation comes only from DisconnectAsync, which disposes the socket itself and
            // raises no event.
            return;
        }
        catch (Exception ex)
        {
            reason = ex.Message;
        }

        // If DisconnectAsync or a reconnect already took this socket, the receiver leaves quietly.
        // Otherwise it alone disposes the socket and reports the disconnect.
        if (Interlocked.CompareExchange(ref _socket, null, socket) != socket) return;
        socket.Dispose();
        Disconnected?.Invoke(this, reason);
    }

    public async Task SendAsync(string type, object? payload, CancellationToken cancellationToken = default)
    {
        var socket = _socket ?? throw new InvalidOperationException("The server connection is not open.");
        var bytes = Encoding.UTF8.GetBytes(DesktopJsonProtocol.Serialize(type, payload));
        // ClientWebSocket allows only one send in flight at a time.
        await _sendGate.WaitAsync(cancellationToken);
        try
        {
            // endOfMessage true: each envelope is exactly one text message.
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    public async Task DisconnectAsync()
    {
        _cts?.Cancel();
        // Taking the socket atomically means only one caller closes and disposes it, and the
        // receiver then skips its own disposal.
        var socket = Interlocked.Exchange(ref _socket, null);
        if (socket is null) return;
        try
        {
            // The close handshake is attempted only on an open socket and is bounded at 2 seconds.
            // Failure is ignored because the socket is disposed either way.
            if (socket.State == WebSocketState.Open)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Disconnected", timeout.Token);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            socket.Dispose();
        }
    }

    public async ValueTask DisposeAsync() => await DisconnectAsync();
}

using System.Net;
using System.Text.Json;

namespace EvdeTix.Desktop.Automation;

/// <summary>
/// The legacy bridge: serves the internal automation API on 127.0.0.1 to callers that present the
/// bridge token as a bearer token. Routes: GET /capabilities, POST /actions, POST /state/query and
/// POST /state/wait. A Selenium proof run opens its base URL in session <see cref="ProofSessionId"/>.
/// </summary>
public sealed class StationAutomationServices : IAsyncDisposable
{
    public const string ProofSessionId = "selenium-proof";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _stopping = new();
    private readonly AutomationChannelRegistry _registry;
    private readonly IInternalAutomationApi _api;
    private readonly string _authorization;
    private Task _serving = Task.CompletedTask;

    private StationAutomationServices(AutomationChannelRegistry registry, IInternalAutomationApi api, string token)
    {
        _registry = registry;
        _api = api;
        _authorization = "Bearer " + token;
    }

    public static async Task<StationAutomationServices> StartAsync(string stationAppDataRoot, int bridgePort, Uri? seleniumProofBase)
    {
        var credential = BridgeCredentialStore.LoadOrCreate(stationAppDataRoot);
        var registry = new AutomationChannelRegistry();
        var selenium = new SeleniumAutomationChannel();
        registry.Register(selenium);
        // The states that /state/query and /state/wait answer are listed beside the token, in
        // states.json (a JSON array of StateProbeDefinition); without it no state is registered.
        var catalog = new StateProbeCatalog();
        var statesPath = Path.Combine(Path.GetDirectoryName(credential.Path)!, "states.json");
        foreach (var state in File.Exists(statesPath) ? JsonSerializer.Deserialize<StateProbeDefinition[]>(File.ReadAllText(statesPath), Json) ?? [] : [])
        {
            catalog.Register(state);
        }

        var services = new StationAutomationServices(registry, new InternalAutomationApi(registry, catalog), credential.Token);
        try
        {
            services._listener.Prefixes.Add($"http://127.0.0.1:{bridgePort}/");
            services._listener.Start();
            services._serving = services.ServeAsync();
            if (seleniumProofBase is not null)
            {
                await selenium.StartSessionAsync(new SeleniumSessionOptions(
                    ProofSessionId,
                    Path.Combine(stationAppDataRoot, "ZenbeLia", "selenium", "profiles")));
                await services._api.ExecuteAsync(new AutomationActionRequest("navigate", selenium.Channel, ProofSessionId, Value: seleniumProofBase.AbsoluteUri));
            }

            return services;
        }
        catch
        {
            await services.DisposeAsync();
            throw;
        }
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (_stopping.IsCancellationRequested)
            {
                return;
            }

            // Requests run side by side, so a long state wait does not hold up other callers.
            _ = HandleAsync(context);
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        try
        {
            if (request.Headers["Authorization"] != _authorization)
            {
                await WriteAsync(context.Response, 401, new { error = "A valid bridge token is required." });
                return;
            }

            var token = _stopping.Token;
            object? result = (request.HttpMethod, request.Url?.AbsolutePath) switch
            {
                ("GET", "/capabilities") => _api.GetCapabilities(),
                ("POST", "/actions") => await _api.ExecuteAsync(await ReadAsync<AutomationActionRequest>(request, token), token),
                ("POST", "/state/query") => await _api.QueryStateAsync((await ReadAsync<StateProbeRequest>(request, token)).State, token),
                ("POST", "/state/wait") => await WaitAsync(await ReadAsync<StateWaitRequest>(request, token), token),
                _ => null
            };
            await WriteAsync(context.Response, result is null ? 404 : 200, result ?? new { error = "Unknown bridge route." });
        }
        catch (Exception exception) when (exception is ArgumentException or KeyNotFoundException or NotSupportedException or InvalidOperationException or JsonException)
        {
            await TryWriteAsync(context.Response, 400, new { error = exception.Message });
        }
        catch (Exception exception)
        {
            await TryWriteAsync(context.Response, 500, new { error = exception.GetType().Name });
        }
    }

    private Task<StateProbeResult> WaitAsync(StateWaitRequest wait, CancellationToken cancellationToken) =>
        _api.WaitForStateAsync(wait.State, TimeSpan.FromMilliseconds(wait.TimeoutMs), TimeSpan.FromMilliseconds(wait.PollIntervalMs), cancellationToken);

    private static async Task<T> ReadAsync<T>(HttpListenerRequest request, CancellationToken cancellationToken) =>
        await JsonSerializer.DeserializeAsync<T>(request.InputStream, Json, cancellationToken)
            ?? throw new JsonException("The request body is empty.");

    private static async Task WriteAsync(HttpListenerResponse response, int status, object body)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), Json);
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    private static async Task TryWriteAsync(HttpListenerResponse response, int status, object body)
    {
        try
        {
            await WriteAsync(response, status, body);
        }
        catch
        {
            // The caller has gone or the bridge is stopping.
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_stopping.IsCancellationRequested)
        {
            return;
        }

        _stopping.Cancel();
        if (_listener.IsListening)
        {
            _listener.Stop();
        }

        await _serving;
        _listener.Close();
        await _registry.DisposeAsync();
    }
}

using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using EvdeTix.Desktop.Automation;
using EvdeTix.Tests.Runtime;

namespace EvdeTix.Tests.Automation;

public class AutomationBridgeTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own temporary root, deleted in DisposeAsync.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("evdetix-bridge-").FullName;
    private readonly HttpClient _client = new();
    private StationAutomationServices? _services;

    public async Task InitializeAsync()
    {
        var port = RuntimeHarness.FreePort();
        // The state catalog file must exist before the services start, since they are started over
        // this root.
        Directory.CreateDirectory(Path.Combine(_root, "ZenbeLia", "bridge"));
        File.WriteAllText(Path.Combine(_root, "ZenbeLia", "bridge", "states.json"),
            """[{"name":"checkout_done","channel":"browser_selenium","sessionId":"s1","conditions":[{"kind":"element_present","name":"receipt","locator":{"strategy":"css","value":"#receipt"}}],"matchedSummary":"Done.","notMatchedSummary":"Not done."}]""");
        _services = await StationAutomationServices.StartAsync(_root, port, null);
        _client.BaseAddress = new Uri($"http://127.0.0.1:{port}/");
    }

    public async Task DisposeAsync()
    {
        _client.Dispose();
        await _services!.DisposeAsync();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// The token is loaded from the same root, so the header carries the value the bridge reads.
    /// </summary>
    private void Authorize() =>
        _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BridgeCredentialStore.LoadOrCreate(_root).Token);

    [Fact]
    public void Token_is_created_once_reused_and_a_short_file_is_replaced()
    {
        var first = BridgeCredentialStore.LoadOrCreate(_root);
        // A token is 43 characters long. The second call must return the same value, not a new
        // one.
        Assert.Equal(43, first.Token.Length);
        Assert.Equal(first.Token, BridgeCredentialStore.LoadOrCreate(_root).Token);

        // A file whose content is too short is not taken as a token. A fresh one is written over
        // it.
        File.WriteAllText(first.Path, "short");
        var replaced = BridgeCredentialStore.LoadOrCreate(_root);
        Assert.Equal(43, replaced.Token.Length);
        Assert.Equal(replaced.Token, File.ReadAllText(first.Path));
    }

    [Fact]
    public async Task Bridge_refuses_a_missing_token_and_lists_capabilities_with_it()
    {
        // A request without the bearer header is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _client.GetAsync("capabilities")).StatusCode);

        Authorize();
        var capabilities = await _client.GetFromJsonAsync<AutomationCapability[]>("capabilities");
        var selenium = Assert.Single(capabilities!);
        Assert.Equal("browser_selenium", selenium.Channel);
        // The channel is listed from the state file but is expected to be unavailable here.
        Assert.False(selenium.Available);
    }

    [Fact]
    public async Task Listed_state_is_queried_through_its_channel_and_unregistered_ones_are_client_errors()
    {
        Authorize();
        var action = await _client.PostAsJsonAsync("actions", new AutomationActionRequest("click", "desktop_uia", "s1"));
        // An action on a channel the bridge does not offer is a 400 that names the channel.
        Assert.Equal(HttpStatusCode.BadRequest, action.StatusCode);
        Assert.Contains("desktop_uia", await action.Content.ReadAsStringAsync());

        var listed = await _client.PostAsJsonAsync("state/query", new StateProbeRequest("checkout_done"));
        Assert.Equal(HttpStatusCode.OK, listed.StatusCode);
        // A registered state still answers with 200. Its status reports that the channel is
        // unavailable.
        Assert.Equal("unavailable", (await listed.Content.ReadFromJsonAsync<StateProbeResult>())!.Status);

        var query = await _client.PostAsJsonAsync("state/query", new StateProbeRequest("order_paid"));
        // An unregistered state name is a client error, not a failed probe.
        Assert.Equal(HttpStatusCode.BadRequest, query.StatusCode);
        Assert.Contains("not registered", await query.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// A timeout of 60,001 ms and a poll interval of 49 ms are each refused, with the other value
    /// kept in range.
    /// </summary>
    [Theory]
    [InlineData(60_001, 200, "timeout")]
    [InlineData(1_000, 49, "poll interval")]
    public async Task State_wait_outside_its_bounds_is_refused(int timeoutMs, int pollMs, string message)
    {
        Authorize();
        var wait = await _client.PostAsJsonAsync("state/wait", new StateWaitRequest("checkout_done", timeoutMs, pollMs));
        Assert.Equal(HttpStatusCode.BadRequest, wait.StatusCode);
        Assert.Contains(message, await wait.Content.ReadAsStringAsync());
    }

    [Fact]
    public void Catalog_refuses_a_state_without_conditions()
    {
        var catalog = new StateProbeCatalog();
        // A definition with no conditions throws and leaves the catalog empty.
        Assert.Throws<ArgumentException>(() => catalog.Register(new StateProbeDefinition("done", "browser_selenium", "s1", [], "Done.", "Not done.")));
        Assert.Empty(catalog.Names);
    }
}

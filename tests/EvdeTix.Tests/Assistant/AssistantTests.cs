using System.Text.Json;
using EvdeTix.Desktop.Assistant;
using EvdeTix.Desktop.Runtime;
using EvdeTix.Desktop.Selectors;

namespace EvdeTix.Tests.Assistant;

public class AssistantTests
{
    private static RuntimeActivityDescriptor Activity(string type, string json) => new(type, "Write log", "", "", "uia:auto_id=ok", [],
        SelectorPolicyMode.Balanced, new ScreenPoint(0, 0), false, JsonSerializer.Deserialize<JsonElement>(json), default, []);

    [Fact]
    public void Notification_maps_to_execution_status()
    {
        var trace = JsonSerializer.SerializeToElement(new { path = "uia" });
        var pause = new DebugPause("p1", new Dictionary<string, string> { ["total"] = "3" }, 2);
        var payload = RuntimeNotificationMapper.Map(new RuntimeExecutionNotification("completed", 0, 4, Activity("log", """{"id":"a1"}"""),
            SelectorTrace: trace, VariableWrite: new RuntimeVariableWrite("total", "3"), ResultText: new string('x', 4100), Debug: pause));

        // The notification index is zero-based and the payload index is one-based: 0 becomes 1.
        Assert.Equal(("completed", 1, 4), (payload.Status, payload.Index, payload.Total));
        Assert.Equal(("Write log", "log", "a1"), (payload.Activity, payload.ActivityType, payload.ActivityId));
        Assert.Equal("uia", payload.SelectorTrace!.Value.GetProperty("path").GetString());
        // A 4100-character result is cut to 4000 characters plus the truncation marker.
        Assert.Equal(4000 + "… [truncated]".Length, payload.LogMessage!.Length);
        Assert.Equal(("p1", "3", 2), (payload.Debug!.PauseId, payload.Debug.Variables["total"], payload.Debug.OmittedVariables));
    }

    [Fact]
    public void Only_a_completed_log_carries_its_result_and_only_a_string_id_is_taken()
    {
        // A running step carries no log message. A numeric id such as 7 is not taken, and a null
        // index stays null.
        var payload = RuntimeNotificationMapper.Map(new RuntimeExecutionNotification("running", null, null, Activity("click", """{"id":7}"""), ResultText: "done"));
        Assert.Null(payload.LogMessage);
        Assert.Null(payload.ActivityId);
        Assert.Null(payload.Index);
    }

    [Fact]
    public async Task Worker_input_ends_on_a_line_or_at_end_of_input()
    {
        // Only the first line is returned. The rest stays unread.
        Assert.Equal("stop", await InternalWorkerInputMonitor.ReadCommandAsync(new StringReader("stop\nmore\n")));
        // Empty input gives null rather than an empty command.
        Assert.Null(await InternalWorkerInputMonitor.ReadCommandAsync(new StringReader("")));
    }
}

using System.Text.Json;
using EvdeTix.Desktop.Contracts;

namespace EvdeTix.Tests.Contracts;

public class DesktopProtocolTests
{
    [Fact]
    public void Envelope_round_trips_an_execute_workflow_payload()
    {
        // The workflow and project travel as raw JSON elements, so the nested activity list must
        // come back unchanged and still be readable by path.
        using var workflow = JsonDocument.Parse("{\"activities\":[{\"type\":\"delay\"}]}");
        using var project = JsonDocument.Parse("{\"name\":\"Demo\"}");
        var json = DesktopJsonProtocol.Serialize(DesktopMessageTypes.ExecuteWorkflow,
            new ExecuteWorkflowPayload(project.RootElement, workflow.RootElement, StartIndex: 2));

        Assert.True(DesktopJsonProtocol.TryDeserializeEnvelope(json, out var envelope));
        // The wire type is the snake_case string, and the other side of the channel matches on
        // that exact text.
        Assert.Equal("execute_workflow", envelope!.Type);
        var payload = DesktopJsonProtocol.DeserializePayload<ExecuteWorkflowPayload>(envelope);
        Assert.Equal("delay", payload!.WorkflowData.GetProperty("activities")[0].GetProperty("type").GetString());
        Assert.Equal("Demo", payload.Project.GetProperty("name").GetString());
        Assert.Equal(2, payload.StartIndex);
        // A payload member left out of the constructor comes back null, not as an empty object.
        Assert.Null(payload.VariablesOverride);
    }

    /// <summary>
    /// "null" is valid JSON but carries no envelope, so it must fail like unparseable text.
    /// </summary>
    [Theory]
    [InlineData("{not json")]
    [InlineData("null")]
    public void Malformed_envelope_gives_false(string json)
    {
        Assert.False(DesktopJsonProtocol.TryDeserializeEnvelope(json, out var envelope));
        Assert.Null(envelope);
    }

    [Fact]
    public void Keyboard_policy_recognises_system_chords_and_shell_dismiss()
    {
        Assert.True(KeyboardTargetPolicy.IsSystemChord([0x5B, 0x52]));
        Assert.True(KeyboardTargetPolicy.IsSystemChord([0x09, 0x12]));
        // The same two keys plus a third no longer count as a system chord.
        Assert.False(KeyboardTargetPolicy.IsSystemChord([0x12, 0x09, 0x10]));
        // The process name is matched without regard to case, but only for a single key press,
        // never a repeated one.
        Assert.True(KeyboardTargetPolicy.IsShellDismiss([0x1B], "searchhost"));
        Assert.False(KeyboardTargetPolicy.IsShellDismiss([0x1B], "notepad"));
        Assert.False(KeyboardTargetPolicy.IsShellDismiss([0x1B, 0x1B], "SearchHost"));
    }
}

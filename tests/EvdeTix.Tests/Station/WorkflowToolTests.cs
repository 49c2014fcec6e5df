using System.IO;
using System.Text.Json.Nodes;
using EvdeTix.Station.Native;

namespace EvdeTix.Tests.Station;

public class WorkflowToolTests
{
    static JsonObject Step(string id, string type, JsonObject properties, bool recordedPause = false)
    {
        var step = new JsonObject { ["id"] = id, ["type"] = type, ["properties"] = properties };
        if (recordedPause) step["recordedPause"] = true;
        return step;
    }

    /// <summary>
    /// A plain "order" variable and a secure "token" variable.
    /// </summary>
    static JsonObject Bridge()
    {
        var document = WorkspaceStore.Empty();
        var variables = document["variables"]!.AsArray();
        variables.Add(new JsonObject { ["id"] = "1", ["name"] = "order", ["type"] = "string", ["value"] = "" });
        variables.Add(new JsonObject { ["id"] = "2", ["name"] = "token", ["type"] = "string", ["value"] = "x", ["isSecure"] = true });
        return document;
    }

    [Fact]
    public void Bridge_input_fills_the_input_variable_and_lists_the_outputs()
    {
        var document = Bridge();
        // Outputs are split on commas and trimmed, and empty or repeated names are dropped:
        // "total, status,,total" gives total and status.
        var text = BridgeData.PrepareWorkflow(document, "line one", false, "customer", "total, status,,total");
        // "customer" is not declared, so it is added with the input as its value.
        Assert.Equal("line one", text["variables"]!.AsArray().Single(v => v!["name"]!.ToString() == "customer")!["value"]!.ToString());
        Assert.Equal(new[] { "total", "status" }, text["bridgeOutputVariables"]!.AsArray().Select(n => n!.ToString()));
        // The given document still has its two variables, so preparation works on a copy.
        Assert.Equal(2, document["variables"]!.AsArray().Count);

        // JSON input is stored compact: the spaces in the given text do not survive.
        var json = BridgeData.PrepareWorkflow(document, "{ \"id\": [1, 2] }", true, "order", "");
        Assert.Equal("{\"id\":[1,2]}", json["variables"]![0]!["value"]!.ToString());
        Assert.Empty(json["bridgeOutputVariables"]!.AsArray());
    }

    /// <summary>
    /// A secure variable, a name starting with a digit and an empty name are all refused.
    /// </summary>
    [Theory]
    [InlineData("token")]
    [InlineData("1st")]
    [InlineData("")]
    public void Bridge_refuses_a_secure_or_invalid_input_variable(string variable)
    {
        Assert.Throws<InvalidDataException>(() => BridgeData.PrepareWorkflow(Bridge(), "value", false, variable, ""));
    }

    /// <summary>
    /// Four values are pauses: 200 and 300 around the click, the recorded 500 and the nested 100,
    /// for a total of 1100. The plain 1000 delay is an explicit wait and counts only when included:
    /// 5 values, 2100.
    /// </summary>
    static JsonArray Paced() =>
    [
        Step("click", "click", new JsonObject { ["delayBefore"] = 200, ["delayAfter"] = 300 }),
        Step("wait", "delay", new JsonObject { ["duration"] = 1000 }),
        Step("pause", "delay", new JsonObject { ["duration"] = 500 }, recordedPause: true),
        new JsonObject { ["id"] = "loop", ["type"] = "loop", ["properties"] = new JsonObject(), ["children"] = new JsonArray(Step("inner", "type", new JsonObject { ["delayAfter"] = 100 })) }
    ];

    [Fact]
    public void Timing_counts_and_changes_pauses_and_leaves_explicit_waits_unless_included()
    {
        var items = Paced();
        Assert.Equal((4, 1100d), WorkflowTiming.Summary(items, false));
        Assert.Equal((5, 2100d), WorkflowTiming.Summary(items, true));

        // Scaling by 50 halves the pauses to 550 and leaves the explicit wait at 1000.
        WorkflowTiming.Change(items, "scale", 50, false);
        Assert.Equal((4, 550d), WorkflowTiming.Summary(items, false));
        Assert.Equal(1000, items[1]!["properties"]!["duration"]!.GetValue<int>());

        // Uniform sets each of the five values to 40: 5 × 40 = 200.
        WorkflowTiming.Change(items, "uniform", 40, true);
        Assert.Equal((5, 200d), WorkflowTiming.Summary(items, true));
        WorkflowTiming.Change(items, "remove", 0, true);
        Assert.False(WorkflowTiming.HasPauses(items, true));
    }

    /// <summary>
    /// A scale of 150, uniform values of 60001 or -1, and an unknown mode are all refused.
    /// </summary>
    [Theory]
    [InlineData("scale", 150)]
    [InlineData("uniform", 60001)]
    [InlineData("uniform", -1)]
    [InlineData("stretch", 10)]
    public void Timing_refuses_values_out_of_range(string mode, double value)
    {
        var items = Paced();
        Assert.Throws<ArgumentOutOfRangeException>(() => WorkflowTiming.Change(items, mode, value, true));
        // A refused change leaves every value as it was.
        Assert.Equal((5, 2100d), WorkflowTiming.Summary(items, true));
    }

    static JsonObject Typed(string id, string text, double delayBefore, double delayAfter) =>
        Step(id, "type", new JsonObject { ["text"] = text, ["selector"] = "#name", ["delayBefore"] = delayBefore, ["delayAfter"] = delayAfter });

    [Fact]
    public void Recorded_text_steps_combine_into_the_first_with_their_pauses()
    {
        // t1 and t2 are selected. The recorded pause between them is absorbed even though it is
        // not selected, and t3 stays separate.
        var scope = new JsonArray(Typed("t1", "Hel", 0, 1), Step("p", "delay", new JsonObject { ["duration"] = 2 }, recordedPause: true), Typed("t2", "lo", 0.5, 3), Typed("t3", "!", 0, 0));
        var combined = RecordedTextTools.Combine(scope, new HashSet<string> { "t1", "t2" });
        // The combined step keeps t1's id and place.
        Assert.Equal(new[] { "t1", "t3" }, scope.Select(s => s!["id"]!.ToString()));
        Assert.Equal("Hello", combined["properties"]!["text"]!.ToString());
        // 1 + 2 + 0.5 + 3 = 6.5, rounded to even.
        Assert.Equal(6, combined["properties"]!["delayAfter"]!.GetValue<int>());
        Assert.True(combined["combinedRecording"]!.GetValue<bool>());
    }

    [Fact]
    public void Recorded_text_steps_with_a_click_between_or_another_field_stay_separate()
    {
        var clicked = new JsonArray(Typed("t1", "a", 0, 0), Step("c", "click", new JsonObject()), Typed("t2", "b", 0, 0));
        // A click between the steps stops the combine, and the array is left as it was.
        Assert.Throws<InvalidOperationException>(() => RecordedTextTools.Combine(clicked, new HashSet<string> { "t1", "c", "t2" }));
        Assert.Equal(3, clicked.Count);

        var other = Typed("t2", "b", 0, 0);
        other["properties"]!["selector"] = "#email";
        var fields = new JsonArray(Typed("t1", "a", 0, 0), other);
        // Text for different selectors is never merged; the first step keeps its own text.
        Assert.Throws<InvalidOperationException>(() => RecordedTextTools.Combine(fields, new HashSet<string> { "t1", "t2" }));
        Assert.Equal("a", fields[0]!["properties"]!["text"]!.ToString());
    }
}

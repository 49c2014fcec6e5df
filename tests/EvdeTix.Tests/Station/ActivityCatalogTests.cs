using System.Text.Json.Nodes;
using EvdeTix.Station.Native;
using EvdeTix.Tests.Runtime;

namespace EvdeTix.Tests.Station;

public class ActivityCatalogTests
{
    /// <summary>
    /// Starts from the catalog's default activity and overrides only the given properties.
    /// </summary>
    static JsonObject Create(string type, params (string Key, JsonNode Value)[] values)
    {
        var activity = ActivityCatalog.Create(type);
        foreach (var (key, value) in values) activity["properties"]![key] = value;
        return activity;
    }

    [Fact]
    public async Task Catalog_activities_are_accepted_and_run_by_the_runtime()
    {
        // Every activity as the catalog creates it, inside a loop that runs zero times: the runtime
        // validates the whole tree before it runs anything. Validating a hotkey parses its keys
        // through Windows Forms, which the test host does not load.
        var everything = Create("loop", ("count", 0));
        // Browser activities go inside this open_browser step, not at the top level.
        var browser = Create("open_browser");
        foreach (var definition in ActivityCatalog.PickerGroups(new HashSet<string>(), "").SelectMany(group => group.Activities))
        {
            var type = definition["type"]!.ToString();
            if (type == "hotkey") continue;
            (definition["category"]!.ToString() == "Browser" && type != "open_browser" ? browser : everything)["children"]!.AsArray().Add(ActivityCatalog.Create(type));
        }
        everything["children"]!.AsArray().Add(browser);

        // total starts at 0 and the loop adds 2 three times: 0 + 2 + 2 + 2 = 6, which the if then
        // checks.
        var loop = Create("loop", ("count", 3));
        loop["children"]!.AsArray().Add(Create("math_operation", ("operand1", "total"), ("operand2", "2"), ("saveToVariable", "total")));
        var check = Create("if", ("variable", "total"), ("value", "6"));
        check["thenBranch"]!.AsArray().Add(Create("set_variable", ("variableName", "result"), ("value", "six")));
        // "loud" is not a log level. The try block's failure message is expected in the "error"
        // variable.
        var guarded = Create("try_catch");
        guarded["tryBlock"]!.AsArray().Add(Create("log", ("level", "loud")));
        var workflow = WorkspaceStore.Empty();
        // Order matters: total is set to 0 after the catalog block and before the loop reads it.
        foreach (var step in new[] { everything, Create("set_variable", ("variableName", "total"), ("value", "0")), loop, check, guarded })
            workflow["activities"]!.AsArray().Add(step);

        var result = await RuntimeHarness.RunAsync(workflow);
        Assert.Equal("6", result["total"]);
        Assert.Equal("six", result["result"]);
        Assert.Equal("Unknown log level.", result["error"]);
    }
}

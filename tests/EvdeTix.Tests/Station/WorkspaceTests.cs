using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using EvdeTix.Station.Native;

namespace EvdeTix.Tests.Station;

public class WorkspaceTests : IDisposable
{
    readonly string _profile = Directory.CreateTempSubdirectory("evdetix-workspace-").FullName;

    public void Dispose() => Directory.Delete(_profile, true);

    /// <summary>
    /// Shared with other tests. Every step gets its id as its name and starts with empty
    /// properties.
    /// </summary>
    internal static JsonObject Step(string id, string type = "click", string? group = null)
    {
        var step = new JsonObject { ["id"] = id, ["type"] = type, ["name"] = id, ["properties"] = new JsonObject() };
        if (group is not null) step["visualGroupId"] = group;
        return step;
    }

    /// <summary>
    /// Each project carries a secure variable with a non-empty value, to check that it is blanked
    /// wherever the project is written.
    /// </summary>
    static JsonObject Project(params JsonObject[] steps)
    {
        var project = WorkspaceStore.Empty("Invoices");
        foreach (var step in steps) project["activities"]!.AsArray().Add(step);
        project["variables"]!.AsArray().Add(new JsonObject { ["id"] = "v1", ["name"] = "token", ["type"] = "string", ["value"] = "s3cret", ["isSecure"] = true });
        return project;
    }

    [Fact]
    public async Task Draft_is_saved_without_secrets_and_read_back()
    {
        var store = new WorkspaceStore(_profile);
        // No draft has been saved yet.
        Assert.Null(store.LoadDraft());
        var project = Project(Step("a"));
        await store.SaveDraftAsync(project);

        var draft = store.LoadDraft()!;
        Assert.Equal("a", draft["activities"]![0]!["id"]!.ToString());
        // The saved draft has the secure value blanked, while the project in memory keeps it, so
        // saving leaves the caller's object unchanged.
        Assert.Equal("", draft["variables"]![0]!["value"]!.ToString());
        Assert.Equal("s3cret", project["variables"]![0]!["value"]!.ToString());
    }

    [Fact]
    public async Task Automation_is_saved_listed_archived_with_its_draft_and_duplicated_as_a_new_project()
    {
        var store = new WorkspaceStore(_profile);
        var project = Project(Step("a"));
        var path = await store.SaveAutomationAsync(project);
        var id = WorkspaceStore.ProjectId(project);
        // Library files are named after the project id in "N" format, with a ".station.json"
        // extension.
        Assert.Equal(Path.Combine(store.LibraryDirectory, $"{id:N}.station.json"), path);
        Assert.Equal(new[] { path }, store.AutomationFiles());
        await store.SaveDraftAsync(project);

        // Files are named by project id, so a duplicate needs a new id or it would share the
        // original's file. Its name gets " (copy)".
        var copy = WorkspaceStore.DuplicateProject(project);
        Assert.NotEqual(id, WorkspaceStore.ProjectId(copy));
        Assert.Equal("Invoices (copy)", copy["name"]!.ToString());

        // Removal is refused when the given id is not the project's.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.RemoveAutomationAsync(path, Guid.NewGuid(), true));
        await store.RemoveAutomationAsync(path, id, archive: true);
        Assert.Empty(store.AutomationFiles());
        Assert.Single(Directory.GetFiles(store.ArchiveDirectory, "*.station.json"));
        // Archiving the project also removes its draft.
        Assert.Null(store.LoadDraft());
    }

    [Fact]
    public void Bookmark_read_from_a_file_is_removed_by_the_first_toggle()
    {
        // Random ids are used because the bookmark set lives in static WorkspaceStore members
        // shared by every test.
        var (saved, fresh) = (Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N"));
        var project = Project(Step(saved), Step(fresh));
        project["activities"]![0]!["isBookmarked"] = true;
        // Parsing loads the "isBookmarked" flag into the bookmark set, so the first toggle removes
        // it.
        WorkspaceStore.Parse(project.ToJsonString());
        Assert.DoesNotContain(saved, WorkspaceStore.ToggleBookmark(saved).Bookmarks);
        Assert.Contains(fresh, WorkspaceStore.ToggleBookmark(fresh).Bookmarks);
    }

    [Theory]
    [InlineData("size")]
    [InlineData("count")]
    [InlineData("duplicate")]
    [InlineData("version")]
    public void Workflow_files_over_the_limits_or_malformed_are_refused(string fault)
    {
        var project = Project();
        var steps = project["activities"]!.AsArray();
        switch (fault)
        {
            // A single 5 MiB name pushes the file over the size limit.
            case "size": steps.Add(Step("a")); steps[0]!["name"] = new string('x', 5 * 1024 * 1024); break;
            // i runs from 0 to 10000 inclusive, which gives 10001 steps.
            case "count": for (var i = 0; i <= 10_000; i++) steps.Add(Step("s" + i)); break;
            // Id "a" appears at the top level and again inside the loop, so duplicates are found
            // across nesting.
            case "duplicate": steps.Add(Step("a")); steps.Add(Step("b", "loop")); steps[1]!["children"] = new JsonArray(Step("a")); break;
            case "version": project["version"] = 2; break;
        }
        Assert.Throws<InvalidDataException>(() => WorkspaceStore.Parse(project.ToJsonString()));
    }

    [Fact]
    public void Visual_group_is_exported_with_its_variables_and_imported_under_new_ids()
    {
        var source = Project(Step("a"), Step("b"), Step("c"));
        // Variables are referenced as {{name}}, both in plain text and inside arrays.
        source["activities"]![1]!["properties"]!["text"] = "{{token}}";
        source["activities"]![0]!["properties"]!["cells"] = new JsonArray("{{sheet}}!A1");
        source["variables"]!.AsArray().Add(new JsonObject { ["id"] = "v2", ["name"] = "sheet", ["value"] = "Jan" });
        // The first group in a project is named "Group 1". a and b join it; c stays ungrouped.
        var group = VisualGroups.Create(source, source["activities"]!.AsArray(), new HashSet<string> { "a", "b" });
        var groupId = group["id"]!.ToString();
        Assert.Equal("Group 1", group["name"]!.ToString());
        Assert.Equal(groupId, VisualGroups.RootId(source, (JsonObject)source["activities"]![0]!, null));
        Assert.Null(VisualGroups.RootId(source, (JsonObject)source["activities"]![2]!, null));

        // The export goes through JSON text, as it would be read from a file.
        var exported = JsonNode.Parse(VisualGroups.Export(source, groupId).ToJsonString())!.AsObject();
        Assert.Equal(new[] { "a", "b" }, exported["activities"]!.AsArray().Select(a => a!["id"]!.ToString()));
        // token is secure, so its value is exported blank.
        Assert.Equal("", exported["variables"]![0]!["value"]!.ToString());

        var target = WorkspaceStore.Empty();
        // Both variables are missing from the empty target and are listed in the order found.
        Assert.Equal(new[] { "token", "sheet" }, VisualGroups.MissingVariables(target, exported));
        // Import gives the steps and the group new ids; none of a, b or the old group id remain.
        VisualGroups.Import(target, target["activities"]!.AsArray(), exported);
        var imported = target["activities"]!.AsArray().OfType<JsonObject>().ToArray();
        var newGroup = target["visualGroups"]![0]!["id"]!.ToString();
        Assert.NotEqual(groupId, newGroup);
        Assert.All(imported, a => Assert.Equal(newGroup, a["visualGroupId"]!.ToString()));
        Assert.DoesNotContain(imported, a => a["id"]!.ToString() is "a" or "b");
        Assert.Equal("token", target["variables"]![0]!["name"]!.ToString());
    }

    [Fact]
    public void Nested_groups_resolve_to_the_group_under_the_parent_and_stop_at_the_maximum_depth()
    {
        var project = Project(Step("a"), Step("b"));
        var steps = project["activities"]!.AsArray();
        var outer = VisualGroups.Create(project, steps, new HashSet<string> { "a", "b" })["id"]!.ToString();
        // inner holds only a and sits under outer.
        var inner = VisualGroups.Create(project, steps, new HashSet<string> { "a" }, outer)["id"]!.ToString();
        // With no parent the topmost group is returned; with outer as parent, the group directly
        // under it. b is in no group below outer.
        Assert.Equal(outer, VisualGroups.RootId(project, (JsonObject)steps[0]!, null));
        Assert.Equal(inner, VisualGroups.RootId(project, (JsonObject)steps[0]!, outer));
        Assert.Null(VisualGroups.RootId(project, (JsonObject)steps[1]!, outer));
        // Depth counts groups from the top: outer is 1, inner is 2. A third level is refused when
        // the maximum is 2.
        Assert.Equal(2, VisualGroups.Depth(project, inner));
        Assert.Throws<InvalidDataException>(() => VisualGroups.Create(project, steps, new HashSet<string> { "a" }, inner, maximumDepth: 2));
    }

    [Fact]
    public async Task Run_history_keeps_runs_newest_first_with_their_result()
    {
        // A fresh store reads the same profile, so the results come from disk.
        var history = new RunHistoryStore(_profile);
        var first = await history.BeginAsync(Project(Step("a")), "lite");
        var second = await history.BeginAsync(Project(Step("b")), "scheduled");
        // Only the first run is completed; the second stays open with no result.
        await history.CompleteAsync(first, true);

        var runs = new RunHistoryStore(_profile).Recent(10);
        Assert.Equal(new[] { second, first }, runs.Select(r => r.Id));
        Assert.Null(runs[0].Success);
        Assert.Equal("scheduled", runs[0].Source);
        Assert.True(runs[1].Success);
        Assert.NotNull(runs[1].EndedAt);
        Assert.Equal("Invoices", runs[1].Name);
        // The stored workflow copy has the secure value blanked.
        Assert.Equal("", runs[1].Workflow["variables"]![0]!["value"]!.ToString());
    }
}

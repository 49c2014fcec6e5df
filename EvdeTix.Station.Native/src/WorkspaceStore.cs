/*
 * Reads, checks, saves and removes Station workflow documents kept as JSON under a profile folder:
 * a draft file, a library of automations named by project ID, and an archive subfolder inside the
 * library. Parse checks size, depth, format version and the whole activity tree before a document
 * is used, and it adds bookmarked activity IDs to a static set that ToggleBookmark also changes.
 * The save and remove methods write through PublicSnapshot, so secure and credential variable
 * values are blanked on disk, and then through SaveAtomicAsync. One semaphore per store keeps
 * those writes from interleaving.
 */
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;

namespace EvdeTix.Station.Native;

public sealed class WorkspaceStore
{
    /// <summary>
    /// Parse compares this with the UTF-8 byte count rather than the character count, so text with
    /// many multi-byte characters reaches the 5,242,880-byte limit sooner.
    /// </summary>
    const int MaxFileBytes = 5 * 1024 * 1024;
    /// <summary>
    /// Counted across every nesting level of one document, not per branch.
    /// </summary>
    const int MaxActivities = 10000;

    /// <summary>
    /// Single permit held by SaveDraftAsync, SaveAutomationAsync and RemoveAutomationAsync; it only
    /// orders writes made through this instance.
    /// </summary>
    readonly SemaphoreSlim _writes = new(1, 1);
    /// <summary>
    /// The absolute form matters because RemoveAutomationAsync compares a file's folder string
    /// against LibraryDirectory.
    /// </summary>
    public WorkspaceStore(string profile) => Profile = Path.GetFullPath(profile);

    /// <summary>
    /// The Station's profile under the user's local application data.
    /// </summary>
    public static string DefaultProfile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvdeTix Station");
    public string Profile { get; }
    public string LibraryDirectory => Path.Combine(Profile, "automations");

    public string ArchiveDirectory => Path.Combine(LibraryDirectory, "archive");

    /// <summary>
    /// Invariant culture fixes the dot and colon whatever the user's locale, e.g. 5 March 14:07
    /// gives "New project 05.03 14:07".
    /// </summary>
    public static string NewProjectName(DateTime local) =>
        $"New project {local.ToString("dd.MM HH:mm", CultureInfo.InvariantCulture)}";

    public static JsonObject Empty(string name = "New Workflow") => new()
    {
        ["format"] = "evdetix-station-workflow",
        ["version"] = 1,
        ["name"] = name,
        ["activities"] = new JsonArray(),
        ["variables"] = new JsonArray()
    };
    public static JsonObject Parse(string content)
    {
        if (System.Text.Encoding.UTF8.GetByteCount(content) > MaxFileBytes)
            throw new InvalidDataException("Workflow exceeds 5 MiB.");
        // MaxDepth 128 bounds nesting; a root that is an array, a value or JSON null fails the
        // cast and throws.
        var document = JsonNode.Parse(
            content,
            new JsonNodeOptions(),
            new System.Text.Json.JsonDocumentOptions { MaxDepth = 128 }) as JsonObject
            ?? throw new InvalidDataException("Workflow must be an object.");
        // A missing version gives null and is rejected; a version that is not an integer makes
        // GetValue throw InvalidOperationException instead.
        if (document["version"]?.GetValue<int>() != 1 || document["activities"] is not JsonArray activities
            || document["variables"] is not JsonArray)
            throw new InvalidDataException("Unsupported workflow file.");
        // One set for the whole tree, so an ID used in a thenBranch and again at top level is
        // rejected as a duplicate.
        var ids = new HashSet<string>();
        int count = 0;
        void Validate(JsonArray items)
        {
            foreach (var node in items)
            {
                // The count rises only after the other checks pass, so the 10,001st valid activity
                // is the one that throws.
                if (node is not JsonObject item
                    || string.IsNullOrWhiteSpace(item["id"]?.GetValue<string>())
                    || !ids.Add(item["id"]!.GetValue<string>())
                    || string.IsNullOrWhiteSpace(item["type"]?.GetValue<string>())
                    || item["properties"] is not JsonObject
                    || ++count > MaxActivities)
                    throw new InvalidDataException("Invalid activity graph or duplicate IDs.");
                // A bookmark saved in the file joins this session's bookmarks, so toggling it removes it.
                if (item["isBookmarked"] is JsonValue flag && flag.TryGetValue<bool>(out var bookmarked) && bookmarked)
                    lock (Bookmarks) Bookmarks.Add(item["id"]!.GetValue<string>());
                // Only keys holding arrays are walked; other values under these keys are left
                // unchecked.
                foreach (var key in BranchKeys)
                    if (item[key] is JsonArray child) Validate(child);
            }
        }
        Validate(activities);
        return document;
    }

    public static readonly string[] BranchKeys = ["children", "thenBranch", "elseBranch", "tryBlock", "catchBlock"];

    /// <summary>
    /// Static, so it is shared by every store for the life of the process; each access locks on the
    /// set itself.
    /// </summary>
    static readonly HashSet<string> Bookmarks = new(StringComparer.Ordinal);

    /// <summary>
    /// Adds the activity to this session's bookmarks, or removes it, and returns them all. Activities
    /// read with a bookmark through Parse are already among them.
    /// </summary>
    public static BookmarkState ToggleBookmark(string activityId)
    {
        lock (Bookmarks)
        {
            // Remove returns false when the ID was absent, which turns the call into an add.
            if (!Bookmarks.Remove(activityId)) Bookmarks.Add(activityId);
            // The copy made by ToHashSet is what leaves the lock, so later toggles do not change
            // it.
            return new BookmarkState(Bookmarks.ToHashSet());
        }
    }

    /// <summary>
    /// Null when the project, the key or a parsable GUID is missing.
    /// </summary>
    internal static Guid? ProjectId(JsonObject? project) =>
        Guid.TryParse(project?["projectId"]?.ToString(), out var id) ? id : null;

    public JsonObject? LoadDraft() => Load(Path.Combine(Profile, "draft.station.json"));
    /// <summary>
    /// A missing file gives null, but a file that fails Parse throws.
    /// </summary>
    static JsonObject? Load(string path) => File.Exists(path) ? Parse(File.ReadAllText(path)) : null;

    public static JsonObject PublicSnapshot(JsonObject document)
    {
        // Works on a deep clone, so the caller's document keeps its secret values.
        var clean = (JsonObject)document.DeepClone();
        if (clean["variables"] is JsonArray vars)
            foreach (var variable in vars.OfType<JsonObject>())
                if ((variable["isSecure"]?.GetValue<bool>() == true)
                    || variable["type"]?.ToString() == "credential")
                {
                    variable["value"] = "";
                    variable.Remove("defaultValue");
                }
        return clean;
    }

    public async Task SaveDraftAsync(JsonObject document)
    {
        // Taken before waiting for the semaphore, so edits made to the document during the wait
        // are not written.
        var snapshot = PublicSnapshot(document);
        await _writes.WaitAsync();
        try
        {
            // The draft is written first; a document with a parsable projectId is also copied into
            // the library under that ID.
            await SaveAtomicAsync(Path.Combine(Profile, "draft.station.json"), snapshot);
            if (Guid.TryParse(snapshot["projectId"]?.ToString(), out var id))
                await SaveAtomicAsync(Path.Combine(LibraryDirectory, $"{id:N}.station.json"), snapshot);
        }
        finally { _writes.Release(); }
    }

    public async Task<string> SaveAutomationAsync(JsonObject document, string? path = null)
    {
        // The new ID is written into the caller's document, so later saves of it reuse the same
        // library file.
        if (!Guid.TryParse(document["projectId"]?.ToString(), out var id))
        {
            id = Guid.NewGuid();
            document["projectId"] = id.ToString("N");
        }
        var snapshot = PublicSnapshot(document);
        path ??= Path.Combine(LibraryDirectory, $"{id:N}.station.json");
        await _writes.WaitAsync();
        try { await SaveAtomicAsync(path, snapshot); return path; }
        finally { _writes.Release(); }
    }

    public static JsonObject DuplicateProject(JsonObject document, string? name = null)
    {
        var clean = PublicSnapshot(document);
        clean["projectId"] = Guid.NewGuid().ToString("N");
        // e.g. "Invoice" becomes "Invoice (copy)", and a document without a name gives "Project
        // (copy)".
        clean["name"] = name ?? ((document["name"]?.ToString() ?? "Project") + " (copy)");
        return clean;
    }

    /// <summary>
    /// Newest first by last write time; nothing is returned when the library folder does not exist.
    /// </summary>
    public IEnumerable<string> AutomationFiles() =>
        !Directory.Exists(LibraryDirectory)
            ? Array.Empty<string>()
            : Directory.EnumerateFiles(LibraryDirectory, "*.station.json").OrderByDescending(File.GetLastWriteTimeUtc);

    public async Task RemoveAutomationAsync(string path, Guid? expectedId, bool archive, JsonObject? current = null)
    {
        path = Path.GetFullPath(path);
        // The file must sit directly in the library folder, so files in the archive subfolder are
        // refused here.
        if (!string.Equals(Path.GetDirectoryName(path), LibraryDirectory, StringComparison.OrdinalIgnoreCase)
            || !Path.GetFileName(path).EndsWith(".station.json", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Only projects in this Station library can be removed.");
        await _writes.WaitAsync();
        try
        {
            CheckProjectPath(path);
            var saved = Load(path) ?? throw new FileNotFoundException("The project is no longer in the library.");
            // A null expectedId matches only a saved file without a readable projectId; when
            // current is given, its ID must also equal a non-null expectedId.
            if (ProjectId(saved) != expectedId
                || (current != null && (expectedId == null || ProjectId(current) != expectedId)))
                throw new InvalidOperationException("The project changed. Refresh Home and try again.");
            string? archivePath = null;
            if (archive)
            {
                CheckProjectPath(ArchiveDirectory);
                Directory.CreateDirectory(ArchiveDirectory);
                archivePath = Path.Combine(ArchiveDirectory, Path.GetFileName(path));
                // A taken name gets a dash and the first 8 hex digits of a new GUID before the
                // suffix.
                if (File.Exists(archivePath) || Directory.Exists(archivePath))
                    archivePath = Path.Combine(ArchiveDirectory,
                        $"{Path.GetFileName(path)[..^".station.json".Length]}-{Guid.NewGuid().ToString("N")[..8]}" + ".station.json");
                // Writing current into the project file first means the archive receives the
                // latest content.
                if (current != null) await SaveAtomicAsync(path, PublicSnapshot(current));
            }
            var draft = Path.Combine(Profile, "draft.station.json");
            CheckProjectPath(draft);
            bool draftBelongs = false;
            // A draft that cannot be read leaves draftBelongs false, so the draft is then left
            // untouched.
            if (expectedId != null)
                try { draftBelongs = ProjectId(Load(draft)) == expectedId; }
                catch (System.Text.Json.JsonException) { }
                catch (InvalidDataException) { }
                catch (InvalidOperationException) { }
            var retiredDraft = $"{draft}.{Guid.NewGuid():N}.retired";
            // The draft is moved aside rather than deleted so it can be put back if removing the
            // project fails.
            if (draftBelongs) File.Move(draft, retiredDraft);
            try
            {
                if (archivePath != null) File.Move(path, archivePath);
                else File.Delete(path);
            }
            catch { if (draftBelongs) File.Move(retiredDraft, draft); throw; }
            if (draftBelongs)
                try { File.Delete(retiredDraft); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        finally { _writes.Release(); }
    }

    static void CheckProjectPath(string path)
    {
        // Walks from the path up to the root and throws on any existing entry that is a reparse
        // point; entries that do not exist yet are skipped.
        for (var item = path; item != null; item = Path.GetDirectoryName(item))
            try
            {
                if (File.GetAttributes(item).HasFlag(FileAttributes.ReparsePoint))
                    throw new InvalidOperationException("Station cannot remove projects through a folder or file link.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
    }

    public static async Task SaveAtomicAsync(string path, JsonNode document)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The temporary file sits beside the target, and a failed write or move leaves the
        // previous file in place while finally deletes the leftover.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(tmp,
                document.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, path, true);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}

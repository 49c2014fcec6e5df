using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using Microsoft.Data.Sqlite;
using MimeKit;
using EvdeTix.Desktop.Selectors;
using EvdeTix.Desktop.Transport;

namespace EvdeTix.Desktop.Runtime;

public sealed partial class WorkflowRuntimeHost
{
    private readonly SelectorParser _selectorParser = new();
    private readonly AsyncLocal<IReadOnlyList<string>?> _invocations = new();

    /// <summary>
    /// The host makes what no argument covers: UI Automation focus (unless given), semantic element
    /// actions and the Selenium browser factory. A missing OCR module refuses OCR steps.
    /// </summary>
    public WorkflowRuntimeHost(SelectorTargetingService targetingService, IInputDispatcher inputDispatcher, IWindowManager windowManager, IAppLogger logger, ITargetFocusService? targetFocusService = null, IOfflineOcrModule? ocrModule = null)
    {
        _targetingService = targetingService;
        _inputDispatcher = inputDispatcher;
        _windowManager = windowManager;
        _logger = logger;
        _targetFocusService = targetFocusService ?? new UiAutomationTargetFocusService();
        _ocrModule = ocrModule!;
        _elementActions = new UiAutomationElementActionService();
        _browserFactory = new SeleniumWorkflowBrowserFactory();
    }

    /// <summary>
    /// Pauses before a breakpoint, on request or while stepping; the Station resumes it by pause id.
    /// </summary>
    public RuntimeDebugger Debugger { get; } = new();

    public async Task ExecuteAsync(JsonElement workflow, Func<RuntimeExecutionNotification, Task>? notify, CancellationToken cancellationToken)
        => await ExecuteWithResultAsync(workflow, notify, cancellationToken);

    /// <summary>
    /// Validates the whole tree before the first activity runs and returns the run's final
    /// variables by name. minimumStepGapMs spaces the activities apart.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> ExecuteWithResultAsync(JsonElement workflow, Func<RuntimeExecutionNotification, Task>? notify, CancellationToken cancellationToken)
    {
        var activities = ExtractActivities(workflow);
        ValidateSupportedActivities(activities);
        var scope = RuntimeExecutionScope.CreateRoot(ExtractVariables(workflow), TryGetInt(workflow, "minimumStepGapMs") ?? 0);
        if (TryGetArray(workflow, "variables", out var declared))
            foreach (var variable in declared)
                if (GetBoolean(variable, "isSecure") && TryGetString(variable, "name") is { } name) scope.SensitiveVariables.Add(name);
        Debugger.Reset();
        await ExecuteActivitiesAsync(activities, scope, notify, cancellationToken);
        return scope.Variables;
    }

    private async Task ExecuteActivitiesAsync(IReadOnlyList<JsonElement> activities, RuntimeExecutionScope scope, Func<RuntimeExecutionNotification, Task>? notify, CancellationToken cancellationToken)
    {
        for (var index = 0; index < activities.Count; index++)
        {
            var element = activities[index];
            // Disabled activities are skipped with their children, as validation skips them.
            if (GetBoolean(element, "isDisabled") || (element.TryGetProperty("enabled", out var enabled) && enabled.ValueKind == JsonValueKind.False)) continue;
            var activity = DescribeActivity(element, scope);
            var position = index;
            // A pause needs someone to resume it, so runs without notifications never pause.
            if (notify is not null && Debugger.ShouldPause(activity.Type == "breakpoint" || GetBoolean(activity, "breakpoint")))
                await Debugger.WaitAsync(scope.Variables, pause => notify(new("paused", position, activities.Count, activity, Debug: pause)), cancellationToken, null, scope.SensitiveVariables);
            await scope.Timing.WaitAsync(cancellationToken);
            var started = DateTimeOffset.UtcNow;
            await NotifyAsync(notify, new("running", index, activities.Count, activity, StartedAt: started), cancellationToken);
            ActivityExecutionResult result;
            try
            {
                // Validation has checked the range; zero or none means no limit.
                var limit = TryGetInt(activity.Properties, "executionTimeoutMs") ?? 0;
                using var budget = new ActivityExecutionBudget(limit, cancellationToken);
                try { result = await ExecuteActivityAsync(activity, scope, notify, budget.Token); }
                catch (OperationCanceledException) when (budget.Token.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException($"{activity.DisplayName} did not finish within {limit} ms.");
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException and not LoopSignal)
            {
                var failed = DateTimeOffset.UtcNow;
                await NotifyAsync(notify, new("failed", index, activities.Count, activity, exception.Message, SerializeSelectorTrace((exception as RuntimeTargetResolutionException)?.Resolution),
                    started, failed, (int)(failed - started).TotalMilliseconds), cancellationToken);
                throw;
            }
            scope.Timing.MarkCompleted();
            var ended = DateTimeOffset.UtcNow;
            await NotifyAsync(notify, new("completed", index, activities.Count, activity, null, null, started, ended, (int)(ended - started).TotalMilliseconds, result.VariableWrite, result.ResultText), cancellationToken);
        }
    }

    /// <summary>
    /// A table variable holds {"columns":[...],"rows":[{column: value}]}, as csv_operation,
    /// excel_read and database_query write it. A bare array of row objects (a Station datatable
    /// variable) is read as a table whose columns are its rows' keys.
    /// </summary>
    private static (JsonObject Envelope, JsonArray Rows, string[] Columns) ReadTable(string variableName, RuntimeExecutionScope scope)
    {
        if (!scope.Variables.TryGetValue(variableName, out var text) || string.IsNullOrWhiteSpace(text)) throw new ArgumentException($"Table variable '{variableName}' does not exist or is empty.");
        var node = JsonNode.Parse(text, default, new JsonDocumentOptions { MaxDepth = 32 });
        if (node is JsonArray bare)
            node = new JsonObject { ["columns"] = JsonSerializer.SerializeToNode(bare.OfType<JsonObject>().SelectMany(row => row.Select(cell => cell.Key)).Distinct(StringComparer.Ordinal).ToArray()), ["rows"] = bare };
        if (node is not JsonObject envelope || envelope["columns"] is not JsonArray names || envelope["rows"] is not JsonArray rows) throw new ArgumentException("A table needs columns and rows.");
        var columns = names.Select(name => name is JsonValue value && value.TryGetValue<string>(out var column) ? column : "").ToArray();
        if (columns.Any(string.IsNullOrWhiteSpace) || columns.Distinct(StringComparer.Ordinal).Count() != columns.Length) throw new ArgumentException("Table columns must be nonempty and unique.");
        if (rows.Any(row => row is not JsonObject)) throw new ArgumentException("Table rows must be JSON objects.");
        return (envelope, rows, columns);
    }

    private static ActivityExecutionResult ExecuteTable(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var name = RequiredValue(activity, scope, "tableVariable");
        if (activity.Type == "datatable_create")
        {
            var names = Value(activity, scope, "columns").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (names.Length == 0 || names.Distinct(StringComparer.Ordinal).Count() != names.Length) throw new ArgumentException("Table columns must be nonempty and unique.");
            return DataOutput(name, new JsonObject { ["columns"] = JsonSerializer.SerializeToNode(names), ["rows"] = new JsonArray() }.ToJsonString(), scope);
        }
        var (envelope, rows, columns) = ReadTable(name, scope);
        int Row()
        {
            var row = IntegerValue(activity, scope, "rowIndex");
            if (row < 0 || row >= rows.Count) throw new ArgumentOutOfRangeException("rowIndex", "Row index is outside the table.");
            return row;
        }
        string Column()
        {
            var column = RequiredValue(activity, scope, "columnName");
            return columns.Contains(column, StringComparer.Ordinal) ? column : throw new ArgumentException($"Table has no column '{column}'.");
        }
        switch (activity.Type)
        {
            case "datatable_add_row":
                // Every row carries every column; a column the data leaves out is null.
                var values = JsonNode.Parse(Value(activity, scope, "rowData", "{}")) as JsonObject ?? throw new ArgumentException("Row data must be a JSON object.");
                if (values.FirstOrDefault(cell => !columns.Contains(cell.Key, StringComparer.Ordinal)) is { Key: { } unknown }) throw new ArgumentException($"Table has no column '{unknown}'.");
                var added = new JsonObject();
                foreach (var column in columns) added[column] = values[column]?.DeepClone();
                rows.Add(added);
                break;
            case "datatable_get_row":
                return WriteVariableIfRequested(activity, scope, rows[Row()]!.ToJsonString());
            case "datatable_get_cell":
                return WriteVariableIfRequested(activity, scope, CellText(rows[Row()]![Column()]));
            case "datatable_set_cell":
                rows[Row()]![Column()] = Value(activity, scope, "value");
                break;
            case "datatable_filter":
            case "datatable_sort":
                {
                    // The result replaces the table unless outputVariable names another one.
                    var column = Column();
                    var (operation, wanted) = (Value(activity, scope, "operator", "equals"), Value(activity, scope, "value"));
                    IEnumerable<JsonNode?> kept = activity.Type == "datatable_filter"
                        ? rows.Where(row => Compare(CellText(row![column]), operation, wanted))
                        : Value(activity, scope, "order", "ascending") == "descending"
                            ? rows.OrderByDescending(row => CellText(row![column]), CellComparer.Instance)
                            : rows.OrderBy(row => CellText(row![column]), CellComparer.Instance);
                    var result = new JsonObject { ["columns"] = JsonSerializer.SerializeToNode(columns), ["rows"] = new JsonArray(kept.Select(row => row!.DeepClone()).ToArray()) };
                    return DataOutput(Value(activity, scope, "outputVariable", name), result.ToJsonString(), scope);
                }
            default:
                throw new NotSupportedException("Unknown datatable activity.");
        }
        return DataOutput(name, envelope.ToJsonString(), scope);
    }

    /// <summary>
    /// Sorts numbers by value and everything else ordinally; numbers come before text.
    /// </summary>
    private sealed class CellComparer : IComparer<string>
    {
        public static CellComparer Instance { get; } = new();
        public int Compare(string? left, string? right)
        {
            var leftNumber = double.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out var leftValue);
            var rightNumber = double.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out var rightValue);
            return leftNumber && rightNumber ? leftValue.CompareTo(rightValue) : leftNumber != rightNumber ? (leftNumber ? -1 : 1) : string.CompareOrdinal(left, right);
        }
    }

    /// <summary>
    /// Runs the children once per row with the row, as a JSON object, in rowVariable (default
    /// "row"). Rows are taken when the loop starts, so the body may change the table.
    /// </summary>
    private async Task<ActivityExecutionResult> ExecuteForEachRowAsync(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, Func<RuntimeExecutionNotification, Task>? notify, CancellationToken token)
    {
        var (_, rows, _) = ReadTable(RequiredValue(activity, scope, "tableVariable"), scope);
        var rowVariable = Value(activity, scope, "rowVariable", "row");
        var childScope = scope.WithLoop();
        foreach (var row in rows.Select(row => row!.ToJsonString()).ToArray())
        {
            token.ThrowIfCancellationRequested();
            scope.Variables[rowVariable] = row;
            try { await ExecuteActivitiesAsync(activity.Children, childScope, notify, token); }
            catch (LoopSignal signal) when (signal.IsContinue) { }
            catch (LoopSignal) { break; }
            await Task.Delay(1, token);
        }
        return ActivityExecutionResult.None;
    }

    /// <summary>
    /// Runs query on the SQLite file at databasePath. The query text is used exactly as written:
    /// variables reach it only through parameters, a JSON object of names and values whose string
    /// values take {{variable}} substitution. Rows come back as a table, other statements as the
    /// number of rows changed.
    /// </summary>
    private static async Task<ActivityExecutionResult> ExecuteDatabaseAsync(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, CancellationToken token)
    {
        var path = Path.GetFullPath(RequiredValue(activity, scope, "databasePath"));
        var query = GetString(activity, "query");
        if (string.IsNullOrWhiteSpace(query)) throw new InvalidOperationException("database_query: query is required.");
        var parameters = JsonNode.Parse(GetString(activity, "parameters") ?? "{}") as JsonObject ?? throw new ArgumentException("Query parameters must be a JSON object.");
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate }.ToString());
        await connection.OpenAsync(token);
        await using var command = connection.CreateCommand();
        command.CommandText = query;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name[0] is '@' or ':' or '$' ? name : "@" + name,
                value is null ? DBNull.Value : value is JsonValue text && text.TryGetValue<string>(out var template) ? ResolveVariables(template, scope.Variables) : value.ToJsonString());
        await using var reader = await command.ExecuteReaderAsync(token);
        if (reader.FieldCount == 0) return WriteVariableIfRequested(activity, scope, reader.RecordsAffected.ToString(CultureInfo.InvariantCulture));
        var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
        var rows = new JsonArray();
        while (await reader.ReadAsync(token))
        {
            var row = new JsonObject();
            for (var i = 0; i < columns.Length; i++) row[columns[i]] = reader.IsDBNull(i) ? null : JsonSerializer.SerializeToNode(reader.GetValue(i));
            rows.Add(row);
        }
        return WriteVariableIfRequested(activity, scope, new JsonObject { ["columns"] = JsonSerializer.SerializeToNode(columns), ["rows"] = rows }.ToJsonString());
    }

    /// <summary>
    /// send_email sends over SMTP; read_email reads the newest maxMessages messages over IMAP (from
    /// folder, default INBOX) or POP3 and returns them as a JSON array of from, to, subject, date and
    /// body. Without a username no login is made.
    /// </summary>
    private static async Task<ActivityExecutionResult> ExecuteMailAsync(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, CancellationToken token)
    {
        var server = RequiredValue(activity, scope, "server");
        var security = Value(activity, scope, "security", "auto") switch
        {
            "auto" => SecureSocketOptions.Auto,
            "ssl" => SecureSocketOptions.SslOnConnect,
            "starttls" => SecureSocketOptions.StartTls,
            "none" => SecureSocketOptions.None,
            _ => throw new ArgumentException("Unknown mail security."),
        };
        var username = Value(activity, scope, "username");
        var password = Value(activity, scope, "password");
        if (activity.Type == "send_email")
        {
            var message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(RequiredValue(activity, scope, "from")));
            message.To.AddRange(InternetAddressList.Parse(RequiredValue(activity, scope, "to")));
            if (Value(activity, scope, "cc") is { Length: > 0 } cc) message.Cc.AddRange(InternetAddressList.Parse(cc));
            message.Subject = Value(activity, scope, "subject");
            var body = new BodyBuilder();
            if (GetBoolean(activity, "isHtml")) body.HtmlBody = Value(activity, scope, "body"); else body.TextBody = Value(activity, scope, "body");
            message.Body = body.ToMessageBody();
            using var smtp = new SmtpClient();
            await smtp.ConnectAsync(server, IntegerValue(activity, scope, "port", 587), security, token);
            if (username.Length > 0) await smtp.AuthenticateAsync(username, password, token);
            await smtp.SendAsync(message, token);
            await smtp.DisconnectAsync(true, token);
            return ActivityExecutionResult.None;
        }
        var count = IntegerValue(activity, scope, "maxMessages", 10);
        if (count is < 1 or > 1000) throw new ArgumentException("maxMessages must be between 1 and 1,000.");
        var messages = new JsonArray();
        switch (Value(activity, scope, "protocol", "imap"))
        {
            case "imap":
                using (var imap = new ImapClient())
                {
                    await imap.ConnectAsync(server, IntegerValue(activity, scope, "port", 993), security, token);
                    if (username.Length > 0) await imap.AuthenticateAsync(username, password, token);
                    var folderName = Value(activity, scope, "folder", "INBOX");
                    var folder = folderName.Equals("INBOX", StringComparison.OrdinalIgnoreCase) ? imap.Inbox : await imap.GetFolderAsync(folderName, token);
                    await folder.OpenAsync(FolderAccess.ReadOnly, token);
                    var ids = await folder.SearchAsync(GetBoolean(activity, "unreadOnly") ? SearchQuery.NotSeen : SearchQuery.All, token);
                    foreach (var id in ids.Reverse().Take(count)) messages.Add(Describe(await folder.GetMessageAsync(id, token)));
                    await imap.DisconnectAsync(true, token);
                }
                break;
            case "pop3":
                using (var pop3 = new Pop3Client())
                {
                    await pop3.ConnectAsync(server, IntegerValue(activity, scope, "port", 995), security, token);
                    if (username.Length > 0) await pop3.AuthenticateAsync(username, password, token);
                    for (var index = pop3.Count - 1; index >= Math.Max(0, pop3.Count - count); index--) messages.Add(Describe(await pop3.GetMessageAsync(index, token)));
                    await pop3.DisconnectAsync(true, token);
                }
                break;
            default:
                throw new ArgumentException("Mail protocol must be imap or pop3.");
        }
        return WriteVariableIfRequested(activity, scope, messages.ToJsonString());

        static JsonObject Describe(MimeMessage message) => new()
        {
            ["from"] = message.From.ToString(),
            ["to"] = message.To.ToString(),
            ["subject"] = message.Subject ?? "",
            ["date"] = message.Date.ToString("O", CultureInfo.InvariantCulture),
            ["body"] = message.TextBody ?? message.HtmlBody ?? "",
        };
    }

    /// <summary>
    /// run_command starts command with arguments; run_script writes script to a temporary file for
    /// PowerShell (default) or cmd. Standard output goes to saveToVariable; a nonzero exit code
    /// throws ProcessExecutionException with standard error. A cancelled run kills the process tree.
    /// </summary>
    private static async Task<ActivityExecutionResult> ExecuteProcessAsync(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, CancellationToken token)
    {
        string? script = null;
        ProcessStartInfo start;
        if (activity.Type == "run_command")
            start = new ProcessStartInfo(RequiredValue(activity, scope, "command"), Value(activity, scope, "arguments"));
        else
        {
            var language = Value(activity, scope, "language", "powershell");
            if (language is not ("powershell" or "cmd")) throw new ArgumentException("Script language must be powershell or cmd.");
            script = Path.Combine(Path.GetTempPath(), "evdetix-" + Guid.NewGuid().ToString("N") + (language == "cmd" ? ".cmd" : ".ps1"));
            await File.WriteAllTextAsync(script, RequiredValue(activity, scope, "script"), token);
            start = language == "cmd" ? new ProcessStartInfo("cmd.exe", ["/d", "/c", script]) : new ProcessStartInfo("powershell.exe", ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script]);
        }
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardOutput = true;
        start.RedirectStandardError = true;
        if (Value(activity, scope, "workingDir") is { Length: > 0 } directory) start.WorkingDirectory = directory;
        try
        {
            using var process = Process.Start(start) ?? throw new InvalidOperationException("The process did not start.");
            var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
            var error = process.StandardError.ReadToEndAsync(CancellationToken.None);
            try { await process.WaitForExitAsync(token); }
            catch (OperationCanceledException) { try { process.Kill(true); } catch (InvalidOperationException) { } throw; }
            var (standardOutput, standardError) = (await output, await error);
            if (process.ExitCode != 0)
                throw new ProcessExecutionException($"{activity.Type} exited with code {process.ExitCode}. {standardError.Trim()[..Math.Min(500, standardError.Trim().Length)]}".TrimEnd(), standardError);
            return WriteVariableIfRequested(activity, scope, standardOutput.TrimEnd('\r', '\n'));
        }
        finally { if (script is not null) File.Delete(script); }
    }
}

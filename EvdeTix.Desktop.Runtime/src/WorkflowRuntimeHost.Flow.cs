/*
 * Runs the date, dialog, control-flow and Excel activities of a workflow, reading each setting
 * through Value or RequiredValue and storing results in the scope's variables. If, loop and
 * try/catch activities take their nested activity lists from the activity's raw JSON and run them
 * again through ExecuteActivitiesAsync. Loops rely on LoopSignal exceptions for break and
 * continue, and try/catch deliberately lets those signals and cancellation pass through. Dialogs
 * are filled in by the Station interface via Debugger.WaitAsync. Both file writers save to a
 * temporary file in the target directory and then move it over the target, so the target is only
 * replaced once a complete file exists.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Search;
using MailKit.Security;
using MimeKit;
using MimeKit.Cryptography;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.DevTools;
using OpenQA.Selenium.Edge;
using OpenQA.Selenium.Firefox;
using OpenQA.Selenium.Interactions;
using OpenQA.Selenium.Support.UI;
using EvdeTix.Desktop.Contracts;
using EvdeTix.Desktop.Transport;
using EvdeTix.Desktop.Runtime;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading.Channels;
namespace EvdeTix.Desktop.Runtime;

public sealed partial class WorkflowRuntimeHost
{
    /// <summary>
    /// Produces one string result per date activity and stores it through WriteVariableIfRequested;
    /// every timestamp it returns uses the invariant round-trip "O" format.
    /// </summary>
    private static ActivityExecutionResult ExecuteDate(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope)
    {
        string V(string key, string fallback) => Value(activity, scope, key, fallback);
        // Timezone accepts only "local" or "utc". Parsing uses DateTimeStyles.AssumeUniversal, so
        // a string without an offset is treated as UTC. Format patterns are passed through
        // DateFormat before .NET uses them.
        string result = activity.Type switch
        {
            "datetime_now" => (V("timezone", "local") switch { "local" => DateTimeOffset.Now, "utc" => DateTimeOffset.UtcNow, _ => throw new ArgumentException("Unknown timezone.") }).ToString("O", CultureInfo.InvariantCulture),
            "datetime_format" => DateValue(activity, scope, "datetimeVariable").ToString(DateFormat(V("format", "YYYY-MM-DD HH:mm:ss")), CultureInfo.InvariantCulture),
            "datetime_parse" => DateTimeOffset.TryParseExact(V("dateString", ""), DateFormat(V("format", "YYYY-MM-DD")), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset parsed) ? parsed.ToString("O", CultureInfo.InvariantCulture) : throw new ArgumentException("Date string does not match the supplied format or is not a valid date."),
            "datetime_add" => Date(),
            "datetime_diff" => Span(),
            _ => throw new ArgumentException("Unknown datetime activity."),
        };
        return WriteVariableIfRequested(activity, scope, result);

        // Fractional amounts are allowed for seconds through weeks; weeks become days, so amount 2
        // adds 14 days.
        string Date()
        {
            if (!double.TryParse(V("amount", "1"), NumberStyles.Float, CultureInfo.InvariantCulture, out double amount) || !double.IsFinite(amount)) throw new ArgumentException("Amount must be finite.");
            DateTimeOffset value = DateValue(activity, scope, "datetimeVariable");
            return (V("unit", "days") switch
            {
                "seconds" => value.AddSeconds(amount), "minutes" => value.AddMinutes(amount), "hours" => value.AddHours(amount), "days" => value.AddDays(amount), "weeks" => value.AddDays(amount * 7d), "months" => value.AddMonths(Whole()), "years" => value.AddYears(Whole()), _ => throw new ArgumentException("Unknown date unit.")
            }).ToString("O", CultureInfo.InvariantCulture);
            // Months and years need a whole number that fits in an int: 3 gives AddMonths(3),
            // while 2.5 throws.
            int Whole() => amount == Math.Truncate(amount) && amount is >= int.MinValue and <= int.MaxValue ? (int)amount : throw new ArgumentException("Months and years require an integer amount.");
        }
        // Returns datetime2 minus datetime1, so a later datetime1 gives a negative value. For
        // example, 10:00 to 12:30 in hours gives 2.5, written with "R" so it round-trips.
        string Span()
        {
            TimeSpan difference = DateValue(activity, scope, "datetime2") - DateValue(activity, scope, "datetime1");
            return (V("unit", "days") switch { "seconds" => difference.TotalSeconds, "minutes" => difference.TotalMinutes, "hours" => difference.TotalHours, "days" => difference.TotalDays, _ => throw new ArgumentException("Unknown difference unit.") }).ToString("R", CultureInfo.InvariantCulture);
        }
    }
    /// <summary>
    /// Shows a message box or input prompt through the connected interface and waits until the user
    /// answers, the timeout expires or the run is cancelled.
    /// </summary>
    private async Task<ActivityExecutionResult> ExecuteDialogAsync(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, Func<RuntimeExecutionNotification, Task> notify, CancellationToken token)
    {
        string V(string key, string fallback) => Value(activity, scope, key, fallback);
        // A missing notify callback means there is nothing that could show the dialog, so the
        // activity fails immediately.
        if (notify is null) throw new InvalidOperationException("Interactive activities need a connected Station interface.");
        bool message = activity.Type == "message_box"; bool prompt = activity.Type == "wait_for_input";
        // Prompts fall back to "wait_result". When no target name results, a unique hidden
        // variable is used just for the exchange, and nothing is returned.
        string target = V(prompt ? "outputVar" : "saveToVariable", prompt ? "wait_result" : ""); bool temporary = target.Length == 0;
        if (temporary) target = "__dialog_" + Guid.NewGuid().ToString("N");
        string kind = message ? "message" : V("inputType", "text");
        if (kind is not ("message" or "text" or "number" or "password" or "dropdown")) throw new ArgumentException("Unknown dialog input type.");
        // Dropdown options come one per line, trimmed, with blanks and exact duplicates removed:
        // "a\n a \n\nb" gives ["a","b"].
        string[] options = kind == "dropdown" ? V("options", "").Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.Ordinal).ToArray() : [];
        if (kind == "dropdown" && options.Length == 0) throw new ArgumentException("Dropdown needs at least one option.");
        // Each button style maps to the fixed choice strings the answer is later checked against;
        // input dialogs only have "submit".
        string[] buttons = message ? V("buttons", "ok") switch { "ok" => new[] { "ok" }, "ok_cancel" => new[] { "ok", "cancel" }, "yes_no" => new[] { "yes", "no" }, "yes_no_cancel" => new[] { "yes", "no", "cancel" }, _ => throw new ArgumentException("Unknown message buttons.") } : ["submit"];
        // A dropdown without a defaultValue defaults to its first option.
        string defaultValue = V("defaultValue", options.FirstOrDefault() ?? ""); if (defaultValue.Length > 65536) throw new ArgumentException("Dialog default exceeds 64 KiB.");
        // The target is seeded with the default before waiting, so the value read back afterwards
        // falls back to the default.
        scope.Variables[target] = defaultValue;
        ExecutionDialogPayload dialog = new(V("title", message ? "Message" : "Input"), V(message ? "message" : "prompt", ""), kind, options, buttons, target, V("icon", "info"));
        // Zero means wait without a limit; the maximum, 3,600,000 ms, is one hour.
        int milliseconds = IntegerValue(activity, scope, "timeoutMs", 0); if (milliseconds is < 0 or > 3_600_000) throw new ArgumentException("Input timeout must be between zero (no timeout) and one hour.");
        using CancellationTokenSource? deadline = CancellationTokenSource.CreateLinkedTokenSource(token); try
        {
            // The deadline is linked to the run token, so either one cancels the wait.
            if (milliseconds > 0) deadline.CancelAfter(milliseconds);
            // The dialog payload names the target variable, and the answer is read from
            // scope.Variables after this returns.
            await Debugger.WaitAsync(scope.Variables, pause => notify(new("paused", null, null, Debug: pause)), deadline.Token, dialog);
            string value = scope.Variables[target] ?? "";
            // Password answers are marked sensitive even when validation below then fails.
            if (kind == "password") scope.SensitiveVariables.Add(target);
            // Answers are checked against what was offered, with exact ordinal matching, so an
            // unknown button or option string is rejected.
            if (kind == "message" && !buttons.Contains(value, StringComparer.Ordinal)) throw new ArgumentException("Invalid dialog choice.");
            if (kind == "dropdown" && !options.Contains(value, StringComparer.Ordinal)) throw new ArgumentException("Select a declared dropdown option.");
            if (kind == "number" && (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) || !double.IsFinite(number))) throw new ArgumentException("Input must be a finite number.");
            // A hidden temporary target returns None, so nothing is saved as a named variable.
            return temporary ? ActivityExecutionResult.None : new(new(target, value), value);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new TimeoutException("Waiting for input timed out."); }
        finally { if (temporary) scope.Variables.Remove(target); }
    }

    /// <summary>
    /// Sets the variable in scope and also returns the name and value as the activity result.
    /// </summary>
    private static ActivityExecutionResult DataOutput(string name, string value, RuntimeExecutionScope scope)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Output variable is required.");
        scope.Variables[name] = value;
        return new(new(name, value), value);
    }
    /// <summary>
    /// Writes UTF-8 text without a BOM. The temporary file sits in the same directory as the
    /// target, so the final File.Move replaces the target in one step.
    /// </summary>
    private static async Task AtomicWriteAsync(string path, string content, CancellationToken token)
    {
        path = Path.GetFullPath(path); string directory = Path.GetDirectoryName(path)!;
        string temporary = Path.Combine(directory, ".evdetix-" + Guid.NewGuid().ToString("N") + ".tmp");
        // Cancellation is checked after writing and before the move, so a cancelled write leaves
        // the old file unchanged.
        try { await File.WriteAllTextAsync(temporary, content, new UTF8Encoding(false), token); token.ThrowIfCancellationRequested(); File.Move(temporary, path, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>
    /// A missing or non-array branch is treated as an empty list, so that branch simply does
    /// nothing.
    /// </summary>
    private static IReadOnlyList<JsonElement> Branch(RuntimeActivityDescriptor activity, string name) => TryGetArray(activity.Raw, name, out IReadOnlyList<JsonElement> items) ? items : [];
    /// <summary>
    /// Runs the then or else branch in the same scope and returns "True" or "False" as the result
    /// text.
    /// </summary>
    private async Task<ActivityExecutionResult> ExecuteIfAsync(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, Func<RuntimeExecutionNotification, Task>? notify, CancellationToken token)
    {
        // The condition variable must already exist; a missing variable is an error rather than an
        // empty string.
        string name = RequiredValue(activity, scope, "variable"); if (!scope.Variables.TryGetValue(name, out string? left)) throw new InvalidOperationException($"Unknown condition variable '{name}'.");
        bool result = Compare(left ?? "", Value(activity, scope, "operator", "equals"), Value(activity, scope, "value", ""));
        await ExecuteActivitiesAsync(Branch(activity, result ? "thenBranch" : "elseBranch"), scope, notify, token);
        return new(null, result.ToString());
    }
    /// <summary>
    /// Text operators compare ordinally and are case-sensitive. Ordering operators parse both sides
    /// as numbers, so "10" &gt; "9" is true.
    /// </summary>
    private static bool Compare(string left, string operation, string right)
    {
        return operation switch
        {
            "equals" or "==" => left == right,
            "!=" or "not_equals" => left != right,
            "contains" => left.Contains(right, StringComparison.Ordinal),
            "starts_with" => left.StartsWith(right, StringComparison.Ordinal),
            "ends_with" => left.EndsWith(right, StringComparison.Ordinal),
            "is_empty" => left.Length == 0,
            "is_not_empty" => left.Length > 0,
            "greater_than" or ">" => Numeric(left) > Numeric(right),
            "less_than" or "<" => Numeric(left) < Numeric(right),
            ">=" => Numeric(left) >= Numeric(right),
            "<=" => Numeric(left) <= Numeric(right),
            _ => throw new InvalidOperationException($"Unknown condition operator '{operation}'.")
        };
    }
    /// <summary>
    /// Rejects NaN and infinity as well as text that cannot be parsed.
    /// </summary>
    private static double Numeric(string text)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) || !double.IsFinite(value)) throw new InvalidOperationException("A numeric comparison needs finite numbers.");
        return value;
    }
    /// <summary>
    /// Parses a simple "name op value" expression; the regex lists two-character operators first,
    /// so "&gt;=" is never read as "&gt;" followed by "=".
    /// </summary>
    private static bool WhileCondition(string expression, RuntimeExecutionScope scope)
    {
        // The lazy value group plus the trailing \s* trims spaces at the end; the one-second
        // timeout limits time spent on a hostile input.
        Match match = Regex.Match(expression, "^\\s*(?<name>[\\w.-]+)\\s*(?<op>==|!=|>=|<=|>|<)\\s*(?<value>.+?)\\s*$", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
        if (!match.Success) throw new InvalidOperationException("Use a condition such as count < 10 or status == \"ready\".");
        if (!scope.Variables.TryGetValue(match.Groups["name"].Value, out string? left)) throw new InvalidOperationException("Condition variable does not exist.");
        // The right side is taken literally unless it is quoted or names a variable. With status
        // == "ready", the quoted text is JSON-decoded to ready. With count < limit, the value of
        // the variable limit is used.
        string rightValue = ResolveVariables(match.Groups["value"].Value, scope.Variables);
        if (rightValue.StartsWith('"')) rightValue = JsonSerializer.Deserialize<string>(rightValue) ?? "";
        else if (scope.Variables.TryGetValue(rightValue, out string? rightVariable)) rightValue = rightVariable ?? "";
        return Compare(left ?? "", match.Groups["op"].Value, rightValue);
    }
    /// <summary>
    /// Count and collection loops have a fixed number of iterations. Condition and infinite loops
    /// run up to int.MaxValue times unless a condition, break or cancellation stops them first.
    /// </summary>
    private async Task<ActivityExecutionResult> ExecuteLoopAsync(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, Func<RuntimeExecutionNotification, Task>? notify, CancellationToken token)
    {
        string kind = Value(activity, scope, "loopType", "count"); int count = int.MaxValue; JsonElement[]? items = null;
        if (kind == "count")
        {
            // Defaults to 5 iterations; zero runs no iterations and negative values are rejected.
            if (!int.TryParse(Value(activity, scope, "count", "5"), out count) || count < 0) throw new InvalidOperationException("Loop count must be a nonnegative integer.");
        }
        else if (kind == "collection")
        {
            string source = RequiredValue(activity, scope, "collection");
            // The collection may name a variable that holds JSON or be the JSON text itself.
            string? text = scope.Variables.TryGetValue(source, out string? value) ? value : source;
            items = JsonSerializer.Deserialize<JsonElement[]>(text ?? "") ?? throw new InvalidOperationException("Collection must be a JSON array.");
            count = items.Length;
        }
        else if (kind is not ("condition" or "infinite")) throw new InvalidOperationException("Unknown loop type.");
        // One loop scope is created and reused for every iteration; the loop condition and the
        // item variable use the outer scope.
        RuntimeExecutionScope childScope = scope.WithLoop();
        for (int iteration = 0; iteration < count; iteration++)
        {
            token.ThrowIfCancellationRequested();
            // The condition is checked before each iteration, so a condition that is false at the
            // start runs nothing.
            if (kind == "condition" && !WhileCondition(RequiredValue(activity, scope, "condition"), scope)) break;
            // String items are stored unquoted and other items as raw JSON: ["a",1] sets item to
            // a, then to 1.
            if (items is not null) scope.Variables[Value(activity,scope,"itemVariable","item")] = items[iteration].ValueKind == JsonValueKind.String ? items[iteration].GetString()! : items[iteration].GetRawText();
            // A continue signal just ends the current iteration; any other LoopSignal ends the
            // loop.
            try { await ExecuteActivitiesAsync(activity.Children, childScope, notify, token); }
            catch (LoopSignal signal) when (signal.IsContinue) { }
            catch (LoopSignal) { break; }
            // Briefly yields between iterations and stops the loop with an exception if the run is
            // cancelled.
            await Task.Delay(1, token);
        }
        return ActivityExecutionResult.None;
    }
    /// <summary>
    /// Runs the try block. On failure it stores the message, runs the catch block and then
    /// continues, retries or rethrows depending on catchAction.
    /// </summary>
    private async Task<ActivityExecutionResult> ExecuteTryCatchAsync(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, Func<RuntimeExecutionNotification, Task>? notify, CancellationToken token)
    {
        string action = Value(activity, scope, "catchAction", "continue"); if (action is not ("continue" or "retry" or "stop")) throw new InvalidOperationException("Unknown catch action.");
        // Only retry reads maxRetries, defaulting to 3; other actions never retry.
        int retries = action == "retry" ? GetInt(activity, "maxRetries") ?? 3 : 0; if (retries is < 0 or > 100) throw new InvalidOperationException("Max retries must be between 0 and 100.");
        for (int attempt = 0; ; attempt++)
        {
            token.ThrowIfCancellationRequested();
            try { await ExecuteActivitiesAsync(Branch(activity,"tryBlock"), scope, notify, token); return ActivityExecutionResult.None; }
            catch (Exception ex) when (ex is not OperationCanceledException and not LoopSignal)
            {
                string variable = Value(activity, scope, "errorVariable", ""); if (!string.IsNullOrWhiteSpace(variable)) scope.Variables[variable] = ex.Message;
                await ExecuteActivitiesAsync(Branch(activity, "catchBlock"), scope, notify, token);
                // With maxRetries 3, the try block runs at most four times; the catch block runs
                // after each failure, including the last before rethrowing.
                if (action == "stop" || (action == "retry" && attempt >= retries)) throw;
                if (action == "continue") return ActivityExecutionResult.None;
            }
        }
    }

    /// <summary>
    /// Checks an existing workbook's size before ClosedXML loads it; a missing path passes so
    /// excel_write can create the file.
    /// </summary>
    private static void ValidateWorkbook(string path)
    {
        if (!path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Excel activities support .xlsx workbooks.");
        if (!File.Exists(path)) return;
        const long maxCompressed = 25L * 1024 * 1024, maxExpanded = 100L * 1024 * 1024, maxEntries = 10_000;
        if (new FileInfo(path).Length > maxCompressed) throw new IOException("Workbook exceeds the 25 MiB input limit.");
        using ZipArchive archive = ZipFile.OpenRead(path);
        // Adds up the uncompressed length of every zip entry to catch a workbook that expands far
        // beyond its file size.
        if (archive.Entries.Count > maxEntries || archive.Entries.Sum(entry => entry.Length) > maxExpanded) throw new IOException("Expanded workbook exceeds its size limit.");
    }
    /// <summary>
    /// Blank cells become JSON null; dates and durations become invariant strings; text and any
    /// other type fall back to their invariant text.
    /// </summary>
    private static JsonNode? ExcelValue(XLCellValue value) => value.Type switch
    {
        XLDataType.Boolean => JsonValue.Create(value.GetBoolean()),
        XLDataType.Number => JsonValue.Create(value.GetNumber()),
        XLDataType.DateTime => JsonValue.Create(value.GetDateTime().ToString("O", CultureInfo.InvariantCulture)),
        XLDataType.TimeSpan => JsonValue.Create(value.GetTimeSpan().ToString("c", CultureInfo.InvariantCulture)),
        XLDataType.Blank => null,
        _ => JsonValue.Create(value.ToString(CultureInfo.InvariantCulture))
    };
    /// <summary>
    /// The ClosedXML work is synchronous, so it runs on the thread pool, checking the token at each
    /// step.
    /// </summary>
    private static async Task<ActivityExecutionResult> ExecuteExcelAsync(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, CancellationToken token)
    {
        string path = Path.GetFullPath(RequiredValue(activity, scope, "filePath")); ValidateWorkbook(path); string sheetName = Value(activity, scope, "sheetName", "Sheet1");
        return await Task.Run(() =>
        {
            // Reading needs an existing workbook; writing to a missing file starts with an empty
            // workbook.
            token.ThrowIfCancellationRequested(); using XLWorkbook workbook = File.Exists(path) ? new(path) : activity.Type == "excel_write" ? new() : throw new FileNotFoundException("Workbook not found.");
            if (activity.Type == "excel_read")
            {
                if (!workbook.TryGetWorksheet(sheetName, out IXLWorksheet sheet)) throw new ArgumentException("Worksheet not found.");
                // Without an explicit range the used range is read; the cell limit counts header
                // and data rows together.
                string rangeText=Value(activity,scope,"range",""); IXLRange? range = rangeText.Length>0 ? sheet.Range(rangeText) : sheet.RangeUsed(); if(range is null) throw new ArgumentException("Worksheet is empty; a header row is required."); if((long)range.RowCount()*range.ColumnCount()>1_000_000) throw new ArgumentException("Excel range exceeds one million cells.");
                string[] names = range.FirstRow().Cells().Select(cell=>CellText(ExcelValue(cell.CachedValue))).ToArray(); if(names.Any(string.IsNullOrWhiteSpace) || names.Distinct(StringComparer.Ordinal).Count()!=names.Length) throw new ArgumentException("Header cells must be nonempty and unique.");
                // Each data row becomes an object keyed by header. With A1 Name, B1 Age, A2 Ann
                // and B2 30, the output is
                // {"columns":["Name","Age"],"rows":[{"Name":"Ann","Age":30}]}.
                JsonArray records=[]; foreach(IXLRangeRow row in range.Rows().Skip(1)){token.ThrowIfCancellationRequested();JsonObject item=[];for(int i=0;i<names.Length;i++)item[names[i]]=ExcelValue(row.Cell(i+1).CachedValue);records.Add(item);}
                return WriteVariableIfRequested(activity,scope,new JsonObject{["columns"]=JsonSerializer.SerializeToNode(names),["rows"]=records}.ToJsonString());
            }
            (JsonObject envelope, JsonArray rows, string[] columns) = ReadTable(RequiredValue(activity, scope, "dataVariable"), scope);
            // The +1 counts the header row written above the data.
            if ((long)(rows.Count + 1) * columns.Length > 1_000_000) throw new ArgumentException("Excel output exceeds one million cells.");
            IXLWorksheet output = workbook.TryGetWorksheet(sheetName, out IXLWorksheet existing) ? existing : workbook.Worksheets.Add(sheetName); IXLCell start = output.Cell(Value(activity, scope, "startCell", "A1"));
            // The header goes on the start row and data below it, so starting at A1 with 3 rows
            // ends on row 4 = 1 + 3.
            if (start.Address.RowNumber + rows.Count > XLHelper.MaxRowNumber || start.Address.ColumnNumber + columns.Length - 1 > XLHelper.MaxColumnNumber) throw new ArgumentException("Output exceeds Excel worksheet bounds.");
            for (int c = 0; c < columns.Length; c++) start.CellRight(c).Value = columns[c];
            for (int r = 0; r < rows.Count; r++)
            {
                token.ThrowIfCancellationRequested(); for (int c = 0; c < columns.Length; c++)
                {
                    IXLCell cell = start.CellBelow(r + 1).CellRight(c); JsonNode? value = rows[r]![columns[c]];
                    // A key missing from a row or set to null clears the cell. Numeric JSON values
                    // are written as numbers and booleans as booleans; anything else is written as
                    // text via CellText.
                    if (value is null) cell.Clear(XLClearOptions.Contents); else if (value is JsonValue json && json.TryGetValue(out double number)) cell.Value = number; else if (value is JsonValue boolean && boolean.TryGetValue(out bool truth)) cell.Value = truth; else cell.Value = CellText(value);
                }
            }
            // The workbook is saved to a temporary file in the same directory and moved over the
            // target, the same way AtomicWriteAsync does for text.
            string directory = Path.GetDirectoryName(path)!; string temporary = Path.Combine(directory, ".evdetix-" + Guid.NewGuid().ToString("N") + ".xlsx");
            try { token.ThrowIfCancellationRequested(); workbook.SaveAs(temporary); token.ThrowIfCancellationRequested(); File.Move(temporary, path, true); }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            return ActivityExecutionResult.None;
        }, token);
    }
}

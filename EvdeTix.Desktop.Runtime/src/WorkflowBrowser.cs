/*
 * Drives a Selenium WebDriver session for workflow activities, turning each WorkflowBrowserRequest
 * (a type string plus a string property bag) into browser operations and returning an optional
 * string result. ExecuteAsync dispatches on the request type, and every driver call goes through
 * RunAsync, which runs it on the thread pool and kills the driver process if the token is
 * cancelled. Element activities poll every 100 ms until the target reaches the required state or
 * the timeout runs out. Download waits compare the download folder with the file set captured at
 * construction. Driver must be assigned before ExecuteAsync is called, and DisposeAsync ends the
 * session and deletes its folders.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.ComponentModel;
using OpenQA.Selenium;
using OpenQA.Selenium.Interactions;
using Keys = OpenQA.Selenium.Keys;
namespace EvdeTix.Desktop.Runtime;

/// <summary>
/// One browser session with its driver service, profile folder and download folder; once
/// DisposeAsync has run, ExecuteAsync refuses further requests.
/// </summary>
public sealed class WorkflowBrowser : IWorkflowBrowser, IAsyncDisposable
{
    private DriverService _service;
    private string _profile;
    private bool _temporary;
    private string _downloads;
    private bool _stopped;
    /// <summary>
    /// Holds full paths, compared case-insensitively, of files present at construction plus every
    /// download already returned, so a later wait_download never reports the same file again.
    /// </summary>
    private readonly HashSet<string> _knownDownloads;

    public WorkflowBrowser(DriverService service, string profile, bool temporary, string downloads)
    {
        _service = service;
        _profile = profile;
        _temporary = temporary;
        _downloads = downloads;
        // The snapshot is taken once, so files that appear later count as new downloads;
        // Directory.GetFiles throws if the folder does not exist.
        _knownDownloads = Directory.GetFiles(_downloads).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Assigned by the code that creates the session; ExecuteAsync throws while it is null.
    /// </summary>
    internal IWebDriver Driver { get; set; }

    /// <summary>
    /// Kills the driver service process together with its child process tree so a pending driver
    /// call fails instead of running on. The listed exceptions cover a process that is already gone
    /// or cannot be killed. Called from the cancellation callback in RunAsync and from
    /// DisposeAsync.
    /// </summary>
    private void StopOwnedDriver()
    {
        try
        {
            // A process id of zero or less means the service has no running process, so there is
            // nothing to kill.
            int processId = _service.ProcessId;
            if (processId > 0)
            {
                using Process process = Process.GetProcessById(processId);
                if (!process.HasExited) process.Kill(true);
            }
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException or Win32Exception) { }
    }

    /// <summary>
    /// Runs one synchronous driver action on the thread pool and links cancellation to killing the
    /// driver. Any exception raised once the token is cancelled, usually the driver error caused by
    /// the kill, is reported as OperationCanceledException. Disposing the registration on return
    /// keeps a later cancellation of the same token from killing the driver between calls.
    /// </summary>
    internal async Task<string?> RunAsync(Func<string?> action, CancellationToken token)
    {
        // Checked before registering, because Register on an already cancelled token runs
        // StopOwnedDriver at once.
        token.ThrowIfCancellationRequested();
        using CancellationTokenRegistration _ = token.Register(StopOwnedDriver);
        try
        {
            // The token only prevents the action from starting; an action that is already running
            // is stopped only by the process kill.
            string? value = await Task.Run(action, token).ConfigureAwait(false);
            // A result that arrives after cancellation is discarded rather than returned.
            token.ThrowIfCancellationRequested();
            return value;
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            throw new OperationCanceledException(token);
        }
    }

    /// <summary>
    /// Returns the current URL for navigate_url and browser_action, the file's full path for
    /// wait_download, null for scroll and hotkey, and for element activities either the extracted
    /// text or null on plain success.
    /// </summary>
    public async Task<string?> ExecuteAsync(WorkflowBrowserRequest request, CancellationToken token)
    {
        if (_stopped || Driver is null)
        {
            throw new InvalidOperationException("The Station browser session is closed.");
        }
        IWebDriver driver = Driver;
        // A missing key yields the fallback; a key that is present but empty is returned as the
        // empty string.
        string Prop(string key, string fallback = "") =>
            request.Properties.TryGetValue(key, out string? value) ? value : fallback;
        // Parses with the invariant culture. An absent key uses the fallback, for example timeout
        // → 10000, while a present non-integer such as "abc" throws instead of falling back.
        int Int(string key, int fallback) => int.TryParse(
            Prop(key, fallback.ToString(CultureInfo.InvariantCulture)), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int value) ? value : throw new ArgumentException($"{key} must be an integer.");
        if (request.Type == "navigate_url")
            return await RunAsync(() =>
            {
                // Only absolute http or https URLs pass, and any URL with a user-info part is
                // rejected, so file: or javascript: targets never reach the driver.
                if (!Uri.TryCreate(Prop("url"), UriKind.Absolute, out Uri? uri)
                    || uri.Scheme is not ("http" or "https") || uri.UserInfo.Length > 0)
                    throw new ArgumentException("Browser navigation requires an HTTP(S) URL without embedded credentials.");
                driver.Navigate().GoToUrl(uri);
                return driver.Url;
            }, token);
        if (request.Type == "browser_action")
            return await RunAsync(() =>
            {
                // With no action property the page is refreshed.
                string action = Prop("action", "refresh");
                switch (action)
                {
                    case "default_content":
                        driver.SwitchTo().DefaultContent();
                        break;
                    case "switch_frame":
                        string frame = Prop("frameSelector");
                        // A leading "xpath=" selects XPath, a leading "css=" is stripped, and
                        // anything else is used as a CSS selector.
                        IReadOnlyCollection<IWebElement> frames = driver.FindElements(frame.StartsWith("xpath=")
                            ? By.XPath(frame[6..]) : By.CssSelector(frame.StartsWith("css=") ? frame[4..] : frame));
                        // Exactly one match is required, and it must be an iframe or frame
                        // element.
                        if (frames.Count != 1 || frames.Single().TagName is not ("iframe" or "frame"))
                            throw new InvalidOperationException("Frame selector must match exactly one frame.");
                        driver.SwitchTo().Frame(frames.Single());
                        break;
                    case "refresh":
                        driver.Navigate().Refresh();
                        break;
                    case "back":
                        driver.Navigate().Back();
                        break;
                    case "forward":
                        driver.Navigate().Forward();
                        break;
                    case "new_tab":
                        driver.SwitchTo().NewWindow(WindowType.Tab);
                        break;
                    case "switch_tab":
                        // The index counts into WindowHandles in the order the driver returns
                        // them; the default 0 is the first handle.
                        int tab = Int("tabIndex", 0);
                        if (tab < 0 || tab >= driver.WindowHandles.Count) throw new ArgumentOutOfRangeException("tabIndex");
                        driver.SwitchTo().Window(driver.WindowHandles[tab]);
                        break;
                    case "close_tab":
                        if (driver.WindowHandles.Count <= 1) throw new InvalidOperationException(
                            "Cannot close the last tab; the browser scope closes it when finished.");
                        driver.Close();
                        // After Close the driver has no current window, so focus moves to the
                        // first remaining handle before the URL is read.
                        driver.SwitchTo().Window(driver.WindowHandles[0]);
                        break;
                    default: throw new ArgumentException("Unknown browser action.");
                }
                // The URL is read from whichever window and frame are current after the action.
                return driver.Url;
            }, token);
        if (request.Type == "scroll")
            return await RunAsync(() =>
            {
                string direction = Prop("direction", "down");
                long wheel = Int("wheelDelta", 0);
                // A nonzero wheelDelta wins and only its magnitude is used; otherwise amount
                // counts notches of 120 pixels. Example: amount 3 gives 360 px, wheelDelta -240
                // gives 240 px. The long cast keeps Math.Abs and the multiplication from
                // overflowing.
                long pixels = wheel != 0 ? Math.Abs(wheel) : Math.Abs((long)Int("amount", 3)) * 120;
                if (pixels > 1_000_000) throw new ArgumentException("Browser scroll amount is too large.");
                if (direction is not ("up" or "down" or "left" or "right")) throw new ArgumentException("Unknown scroll direction.");
                ((IJavaScriptExecutor)driver).ExecuteScript("window.scrollBy(arguments[0],arguments[1])",
                (direction == "left" ? -pixels : direction == "right" ? pixels : 0),
                (direction == "up" ? -pixels : direction == "down" ? pixels : 0));
                return null;
            }, token);
        if (request.Type == "hotkey")
            return await RunAsync(() =>
            {
                string keys = Prop("keys");
                // Keys arrive either as a JSON array such as ["ctrl","c"] or as plus-separated
                // text such as "ctrl+c"; a JSON null becomes an empty list and is rejected below.
                string[] parts = keys.StartsWith('[')
                    ? JsonSerializer.Deserialize<string[]>(keys) ?? Array.Empty<string>()
                    : keys.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts.Length == 0) throw new ArgumentException("Choose at least one browser shortcut key.");
                string chord = BrowserChord(parts);
                // Appending Keys.Null releases the modifiers pressed by the chord, so they do not
                // stay held for the next input.
                new Actions(driver).SendKeys(chord + Keys.Null).Perform();
                return null;
            }, token);
        if (request.Type == "wait_download")
        {
            // Runs directly rather than through RunAsync because it touches only the file system.
            // The pattern may hold wildcards but no directory part, and it is limited to 200
            // characters.
            string pattern = Prop("pattern", "*");
            if (Path.GetFileName(pattern) != pattern || pattern.Length > 200) throw new ArgumentException("Download pattern must be a filename pattern.");
            int limit = Int("timeout", 10000);
            // A timeout of 0 still allows one full scan of the folder.
            if (limit < 0 || limit > 300000) throw new ArgumentException("Download timeout must be 0..300000 ms.");
            Stopwatch clock = Stopwatch.StartNew();
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // Skips known files and the .crdownload, .part and .tmp extensions, which mark
                // downloads still in progress.
                string[] files = Directory.GetFiles(_downloads, pattern).Where(
                    path => !_knownDownloads.Contains(path) &&
                        !new[] { ".crdownload", ".part", ".tmp" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
                    .ToArray();
                // Several new matches are an error rather than a choice, so the caller must narrow
                // the pattern.
                if (files.Length > 1) throw new InvalidOperationException("Multiple downloads match. Specify a narrower filename pattern.");
                if (files.Length == 1)
                {
                    FileInfo file = new(files[0]);
                    long length = file.Length;
                    await Task.Delay(200, token).ConfigureAwait(false);
                    file.Refresh();
                    // The size is compared across a 200 ms pause; a changed length means the file
                    // is still being written, so the loop scans again.
                    if (file.Exists && file.Length == length)
                    {
                        try
                        {
                            using FileStream stream = File.Open(file.FullName, FileMode.Open, FileAccess.Read, FileShare.None);
                            _knownDownloads.Add(file.FullName);
                            return file.FullName;
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
                // The timeout is checked after each scan, so the 200 ms stability pause can extend
                // the wait beyond the limit.
                if (clock.ElapsedMilliseconds >= limit) throw new TimeoutException("No completed new download matched the pattern.");
                await Task.Delay(100, token).ConfigureAwait(false);
            }
        }
        string selector = Prop("selector");
        if (selector.Length == 0) throw new ArgumentException("Browser action requires a CSS selector or xpath= expression.");
        // Same prefix rules as frame selectors, but matched ordinally.
        By by = selector.StartsWith("xpath=", StringComparison.Ordinal) ? By.XPath(selector[6..])
            : By.CssSelector(selector.StartsWith("css=", StringComparison.Ordinal) ? selector[4..] : selector);
        int timeout = Int("timeout", 10_000);
        if (timeout < 0 || timeout > 300_000) throw new ArgumentException("Browser target timeout must be between zero and 300,000 ms.");
        Stopwatch timer = Stopwatch.StartNew();
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // Each poll makes one driver pass. Null means not ready yet, so the loop retries; a
            // "value:" prefix carries data; any other string is plain success. An exception ends
            // the whole request instead of being retried.
            string? attempt = await RunAsync(() =>
            {
                IReadOnlyCollection<IWebElement> matches = driver.FindElements(by);
                if (request.Type == "find_elements")
                {
                    // find_elements returns on the first pass even with no matches, giving an
                    // empty JSON array, and password inputs report a null value.
                    if (matches.Count > 10_000) throw new InvalidOperationException("Element result exceeds 10,000 rows.");
                    string list = JsonSerializer.Serialize(matches.Select((match, index) => new
                    {
                        index, match.TagName, Text = match.Text, Value = match.GetDomAttribute("type") == "password" ? null : match.GetDomProperty("value"),
                        match.Enabled, match.Selected
                    }));
                    if (Encoding.UTF8.GetByteCount(list) > 1_048_576) throw new InvalidOperationException("Element result exceeds 1 MiB.");
                    return "value:" + list;
                }
                // An ambiguous selector fails immediately instead of waiting for the page to
                // settle.
                if (matches.Count > 1) throw new InvalidOperationException("Browser selector is ambiguous. No element was chosen.");
                IWebElement? element = matches.SingleOrDefault();
                string state = Prop("waitFor", "visible");
                if (request.Type == "wait_element")
                {
                    // hidden also counts an absent element as ready, so with no match hidden
                    // succeeds while visible keeps polling. An unknown state throws on the first
                    // pass.
                    bool ready = state switch
                    {
                        "hidden" => element?.Displayed != true,
                        "exists" => element is not null,
                        "enabled" => element?.Enabled == true,
                        "visible" => element?.Displayed == true,
                        _ => throw new ArgumentException("Unknown browser wait state.")
                    };
                    return ready ? "ready" : null;
                }
                // Checked before the visibility gate, so a hidden file input can still receive a
                // file. The path is resolved against the process's current directory, and an
                // absent element falls through to return null and retry.
                if (request.Type == "upload_file" && element is not null)
                {
                    string path = Path.GetFullPath(Prop("filePath"));
                    if (!File.Exists(path)) throw new FileNotFoundException("Upload file does not exist.");
                    if (element.TagName != "input" || element.GetDomAttribute("type") != "file")
                        throw new ArgumentException("Upload requires one file input element.");
                    element.SendKeys(path);
                    return "done";
                }
                // Every remaining activity waits for exactly one displayed element; the disabled
                // checks below also return null so the poll retries.
                if (element is null || !element.Displayed) return null;
                switch (request.Type)
                {
                    case "set_value":
                        if (!element.Enabled) return null;
                        element.Clear(); element.SendKeys(Prop("value")); return "done";
                    case "set_checked":
                        if (!element.Enabled) return null;
                        if (element.TagName != "input" || element.GetDomAttribute("type") != "checkbox")
                            throw new NotSupportedException("Browser Set Checked requires a checkbox input.");
                        // Only the exact string "true" requests a checked box. The box is clicked
                        // at most once and then verified.
                        bool checkedState = Prop("checked", "true") == "true";
                        if (element.Selected != checkedState) element.Click();
                        if (element.Selected != checkedState) throw new InvalidOperationException("Checkbox state did not change.");
                        return "done";
                    case "select_item":
                        if (element.TagName != "select") throw new NotSupportedException("Browser Select Item requires a select element.");
                        // matchBy "value" compares the option's value attribute; any other setting
                        // compares the visible text.
                        IWebElement[] options = element.FindElements(By.TagName("option")).Where(option =>
                            Prop("matchBy", "text") == "value" ? option.GetDomAttribute("value") == Prop("value") : option.Text == Prop("value")).ToArray();
                        if (options.Length != 1) throw new InvalidOperationException("Selection must match exactly one option.");
                        options[0].Click();
                        if (!options[0].Selected) throw new InvalidOperationException("Option was not selected.");
                        return "done";
                    case "extract_table":
                        // Rows come from rowSelector inside the element and cells from
                        // cellSelector inside each row; rows without cells are dropped, and the
                        // first remaining row is the header.
                        string[][] rows = element.FindElements(By.CssSelector(Prop("rowSelector", "tr"))).Select(
                            row => row.FindElements(By.CssSelector(Prop("cellSelector", "th,td"))).Select(cell => cell.Text).ToArray())
                            .Where(row => row.Length > 0).ToArray();
                        // 10001 allows one header row plus 10000 data rows.
                        if (rows.Length == 0 || rows.Length > 10_001) throw new InvalidOperationException("Table must contain 1..10001 rows including its header.");
                        string[] headers = rows[0];
                        // Unique header names are required because each data row becomes a
                        // dictionary keyed by header, and ToDictionary throws on duplicate keys.
                        if (headers.Any(string.IsNullOrWhiteSpace) || headers.Distinct(StringComparer.Ordinal).Count() != headers.Length)
                            throw new InvalidOperationException("Table header names must be unique and nonempty.");
                        if (rows.Any(row => row.Length != headers.Length))
                            throw new InvalidOperationException("Table rows have inconsistent widths (merged cells are not supported).");
                        // Produces {"headers":[...],"rows":[...]}; header ["Name","Qty"] with row
                        // ["A","2"] becomes {"Name":"A","Qty":"2"}.
                        string table = JsonSerializer.Serialize(new { headers, rows = rows.Skip(1).Select(row =>
                            headers.Select((name, i) => new KeyValuePair<string, string>(name, row[i])).ToDictionary(pair => pair.Key, pair => pair.Value)) });
                        if (Encoding.UTF8.GetByteCount(table) > 1_048_576) throw new InvalidOperationException("Table result exceeds 1 MiB.");
                        return "value:" + table;
                    case "click":
                        if (!element.Enabled) return null;
                        Actions action = new(driver);
                        action.MoveToElement(element, Int("offsetX", 0), Int("offsetY", 0));
                        // A button property takes precedence over clickType, and left is the
                        // default.
                        switch (Prop("button", Prop("clickType", "left")))
                        {
                            case "left": action.Click(); break;
                            case "double": action.DoubleClick(); break;
                            case "right": action.ContextClick(); break;
                            default: throw new NotSupportedException("Browser clicks support left, double and right buttons.");
                        }
                        action.Perform();
                        return "done";
                    case "type":
                        if (!element.Enabled) return null;
                        // Clipboard mode is rejected, bulk mode sends the whole text in one call,
                        // and every other mode sends it rune by rune with a delay between
                        // characters.
                        string mode = WorkflowRuntimeHost.TextEntryMode(Prop("typingMode"));
                        if (mode == "clipboard")
                            throw new NotSupportedException("Traditional paste needs a focused Windows desktop field. For Browser DOM use Type or Paste text.");
                        // The after-typing chord is built before the field is cleared, so an
                        // unsupported key name throws before the field is changed.
                        string afterChord = BrowserChord(Prop("hotkeyAfter").Split(new[] { '+', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                        if (Prop("clearBefore") == "true" || Prop("clearBeforeType") == "true" ||
                            Prop("emptyField") == "true") element.Clear();
                        // Text is taken from text, then value, then keys, and is empty when none
                        // is set.
                        string typed = Prop("text", Prop("value", Prop("keys")));
                        // The requested delay defaults to 200 ms in slow mode and 20 ms otherwise
                        // before TextEntryDelay adjusts it.
                        int delay = WorkflowRuntimeHost.TextEntryDelay(Prop("typingMode"), Int("keyDelay", Prop("typingMode") == "slow" ? 200 : 20));
                        if (mode == "bulk") element.SendKeys(typed);
                        else
                        {
                            bool first = true;
                            // A rune is one user character; surrogate pairs cannot split across SendKeys.
                            foreach (System.Text.Rune rune in typed.EnumerateRunes())
                            {
                                token.ThrowIfCancellationRequested();
                                // The pause comes between characters, not before the first, and
                                // blocks this pool thread; cancellation interrupts it with an
                                // exception.
                                if (!first) Task.Delay(delay, token).GetAwaiter().GetResult();
                                element.SendKeys(rune.ToString()); first = false;
                            }
                        }
                        if (afterChord.Length > 0) element.SendKeys(afterChord + Keys.Null);
                        if (Prop("deselectAfter") == "true")
                            new Actions(driver).SendKeys(Keys.Escape).Perform();
                        return "done";
                    case "hover":
                        new Actions(driver).MoveToElement(element).Perform();
                        return "done";
                    case "read_text":
                    case "get_element":
                        // text and value read the rendered text and the DOM value property,
                        // enabled returns "true" or "false", and any other name reads that DOM
                        // attribute; a missing value becomes the empty string.
                        string attribute = Prop("attribute", "text");
                        return "value:" + (attribute switch
                        {
                            "text" => element.Text,
                            "value" => element.GetDomProperty("value") ?? "",
                            "enabled" => element.Enabled ? "true" : "false",
                            _ => element.GetDomAttribute(attribute) ?? ""
                        });
                    default: throw new NotSupportedException("Activity is not connected to the browser channel.");
                }
            }, token);
            // The "value:" prefix is stripped; "done" and "ready" become null.
            if (attempt is not null) return attempt.StartsWith("value:", StringComparison.Ordinal) ? attempt[6..] : null;
            // Like the download wait, the timeout is checked only after an attempt, so a timeout
            // of 0 still makes one attempt.
            if (timer.ElapsedMilliseconds >= timeout) throw new TimeoutException("Browser target did not reach the requested state.");
            await Task.Delay(100, token).ConfigureAwait(false);
        }
    }
    /// <summary>
    /// Maps key names, case-insensitively, to Selenium key codes and concatenates them in order; a
    /// single character passes through lowercased. Example: ["Ctrl","Shift","T"] gives Control,
    /// Shift, "t". An empty list yields an empty string, and any other name throws.
    /// </summary>
    private static string BrowserChord(IEnumerable<string> keys) => string.Concat(keys.Select(key => key.ToLowerInvariant() switch
    {
        "ctrl" or "control" or "lcontrolkey" or "rcontrolkey" => OpenQA.Selenium.Keys.Control, "shift" or "lshiftkey" or "rshiftkey" => OpenQA.Selenium.Keys.Shift,
        "lmenu" or "rmenu" or "alt" => OpenQA.Selenium.Keys.Alt, "enter" => OpenQA.Selenium.Keys.Enter, "tab" => OpenQA.Selenium.Keys.Tab,
        "esc" or "escape" => OpenQA.Selenium.Keys.Escape, "space" => OpenQA.Selenium.Keys.Space, "backspace" => OpenQA.Selenium.Keys.Backspace,
        "delete" => OpenQA.Selenium.Keys.Delete, "up" => OpenQA.Selenium.Keys.ArrowUp, "down" => OpenQA.Selenium.Keys.ArrowDown,
        "left" => OpenQA.Selenium.Keys.ArrowLeft, "right" => OpenQA.Selenium.Keys.ArrowRight, "home" => OpenQA.Selenium.Keys.Home,
        "end" => OpenQA.Selenium.Keys.End, "pageup" => OpenQA.Selenium.Keys.PageUp, "pagedown" => OpenQA.Selenium.Keys.PageDown,
        _ when key.Length == 1 => key.ToLowerInvariant(),
    _ => throw new NotSupportedException("Unsupported browser shortcut key.")
}));

    /// <summary>
    /// Marks the session stopped first so ExecuteAsync rejects new requests while teardown runs.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _stopped = true;
        // The driver is stopped before deletion so the browser no longer holds files in the
        // profile; the session and the driver service are then released.
        StopOwnedDriver();
        Driver?.Dispose();
        _service.Dispose();
        // Records a temporary profile that could not be deleted so the error is raised only after
        // the download folder has been attempted.
        bool profileLeft = false;
        if (_profile.Length > 0)
        {
            bool deleted = false;
            // Up to six deletion attempts, 250 ms apart; the browser may release its files a
            // little after the kill.
            for (int attempt = 1; attempt <= 6 && !deleted; attempt++)
            {
                try { Directory.Delete(_profile, true); deleted = true; }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    if (attempt < 6) await Task.Delay(250);
                }
            }
            // Failing to delete raises an error only for temporary sessions, once the download
            // folder has been removed too.
            profileLeft = !deleted && _temporary;
        }
        // Downloads are removed only for temporary sessions; a persistent session keeps its
        // download folder.
        if (_temporary && _downloads.Length > 0)
        {
            bool deleted = false;
            for (int attempt = 1; attempt <= 6 && !deleted; attempt++)
            {
                try { Directory.Delete(_downloads, true); deleted = true; }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    if (attempt < 6) await Task.Delay(250);
                }
            }
            // This error takes precedence over a profile error when both deletions fail.
            if (!deleted) throw new InvalidOperationException("Temporary download directory could not be deleted.");
        }
        if (profileLeft) throw new InvalidOperationException("Temporary browser profile could not be deleted.");
    }
}

/*
 * Runs one group of workflow activities for the runtime host: invoking a child workflow file in
 * its own variable scope, validating and resolving OCR targets, saving screenshots as PNG, UI
 * Automation semantic actions, reading Windows Credential Manager entries, and desktop actions
 * such as drag, window control, clipboard and launching applications. Each executor reads its
 * settings through Value, RequiredValue or IntegerValue against the current scope's variables. It
 * finishes with ActivityExecutionResult.None, or with WriteVariableIfRequested when it produces a
 * value. Secrets are tracked by adding variable names to scope.SensitiveVariables, and nested
 * activities run back through ExecuteActivitiesAsync with a derived or new scope.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Automation;
using System.Windows.Forms;
using ClosedXML.Excel;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using Microsoft.Data.Sqlite;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Edge;
using OpenQA.Selenium.Firefox;
using EvdeTix.Desktop.Contracts;
using EvdeTix.Desktop.Selectors;

namespace EvdeTix.Desktop.Runtime;

public sealed partial class WorkflowRuntimeHost
{
    /// <summary>
    /// Runs another workflow file as a child, passing named inputs in and copying named outputs
    /// back. The file must be at most 5 MiB and version 1 if a version is given. It must also have
    /// activities, and every argument key must already be declared as a child variable.
    /// </summary>
    private async Task<ActivityExecutionResult> ExecuteInvokeWorkflowAsync(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, Func<RuntimeExecutionNotification, Task> notify, CancellationToken token)
    {
        var path = Path.GetFullPath(RequiredValue(activity, scope, "workflowPath"));
        var chain = _invocations.Value ?? Array.Empty<string>();
        // _invocations holds the full paths of the workflows currently being invoked along this
        // call. Depth stops at 16, and any path already in the chain is rejected, compared
        // case-insensitively; for example A invoking B invoking A fails because the chain [A, B]
        // already contains A.
        if (chain.Count >= 16 || chain.Contains(path, StringComparer.OrdinalIgnoreCase))
            throw new InvalidOperationException("Workflow invocation cycle or nesting limit (16).");
        // The size is checked before the text is read, so an oversized file is never loaded or
        // parsed.
        if (new FileInfo(path).Length > 5 * 1024 * 1024) throw new ArgumentException("Invoked workflow exceeds 5 MiB.");
        using var file = JsonDocument.Parse(await File.ReadAllTextAsync(path, token));
        // GetInt32 throws if the version property is not an integer, so a non-numeric version also
        // fails here.
        if (file.RootElement.TryGetProperty("version", out var version) && version.GetInt32() != 1) throw new ArgumentException("Unsupported workflow version.");
        var activities = ExtractActivities(file.RootElement);
        if (activities.Count == 0) throw new ArgumentException("Invoked file has no activities.");
        ValidateSupportedActivities(activities, 0, 0);
        // Declared child variables are the boundary; parent variables never leak in.
        var values = new Dictionary<string, string>(ExtractVariables(file.RootElement), StringComparer.OrdinalIgnoreCase);
        var sensitive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in JsonNode.Parse(GetString(activity, "arguments") ?? "{}") as JsonObject ?? throw new ArgumentException("Arguments must be a JSON object."))
        {
            if (!values.ContainsKey(pair.Key)) throw new ArgumentException($"Declare child input '{pair.Key}' in its workflow first.");
            // String arguments are resolved against the parent's variables. Any other JSON value
            // is stored as its JSON text, so {"count": 3} stores "3", and a JSON null stores a
            // null string.
            var text = pair.Value is JsonValue json && json.TryGetValue<string>(out var argument) ? argument : null;
            values[pair.Key] = text is not null ? ResolveVariables(text, scope.Variables) : pair.Value?.ToJsonString();
            // An input that takes a sensitive parent variable is sensitive in the child too.
            if (text is not null && NamesSensitiveVariable(text, scope)) sensitive.Add(pair.Key);
        }
        var mappings = JsonNode.Parse(GetString(activity, "outputMappings") ?? "{}") as JsonObject ?? throw new ArgumentException("Output mappings must be a JSON object.");
        // At most 100 mappings are allowed, and each value must be a non-blank string naming the
        // parent variable that receives the child variable named by the key.
        if (mappings.Count > 100 || mappings.Any(mapping => mapping.Value is not JsonValue json || !json.TryGetValue<string>(out var parentName) || string.IsNullOrWhiteSpace(parentName))) throw new ArgumentException("Output mappings must map child variable names to parent variable names.");
        // Destinations are compared case-insensitively, so mapping two child variables to "Result"
        // and "result" is rejected before anything runs.
        if (mappings.Select(mapping => mapping.Value!.GetValue<string>()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != mappings.Count) throw new ArgumentException("Output destination names must be unique.");
        // The path is pushed only after all input and mapping checks pass, and the finally block
        // restores the previous chain whether the child succeeds or throws.
        _invocations.Value = chain.Append(path).ToArray();
        try
        {
            // The child scope starts with no window title and is built from the values dictionary,
            // which is also where outputs are read back after the child finishes.
            var child = new RuntimeExecutionScope("", values, 0, scope.Timing, sensitiveVariables: sensitive);
            // Declared secure variables are marked sensitive in the child scope, beside the inputs
            // that carry sensitive parent values.
            if (file.RootElement.TryGetProperty("variables", out var childVars))
                foreach (var variable in childVars.EnumerateArray())
                    if (GetBoolean(variable, "isSecure") is true && TryGetString(variable, "name") is { } name) child.SensitiveVariables.Add(name);
            await ExecuteActivitiesAsync(activities, child, notify, token);
            // Every mapped output is checked before any is copied, so a missing output leaves the
            // parent's variables untouched rather than partly updated.
            foreach (var mapping in mappings) if (!values.ContainsKey(mapping.Key)) throw new InvalidOperationException($"Invoked workflow did not produce '{mapping.Key}'. No outputs were copied.");
            foreach (var mapping in mappings)
            {
                var parent = mapping.Value!.GetValue<string>();
                scope.Variables[parent] = values[mapping.Key];
                // Sensitivity follows the value: a child variable marked sensitive makes its
                // parent destination sensitive as well.
                if (child.SensitiveVariables.Contains(mapping.Key)) scope.SensitiveVariables.Add(parent);
            }
            return ActivityExecutionResult.None;
        }
        finally { _invocations.Value = chain; }
    }
    /// <summary>
    /// Checks OCR settings from raw activity JSON. Each property is looked up first in the
    /// properties object and then on the activity itself, and the language defaults to "eng". Click
    /// activities also need a live region rather than an image path, non-blank target text of at
    /// most 512 characters, and a confidence from 0 to 100, defaulting to 70.
    /// </summary>
    private void ValidateOcrConfiguration(JsonElement raw, string type)
    {
        var props = GetProperties(raw); var request = new OcrRequest(PropertyInt(props,raw,"x"),PropertyInt(props,raw,"y"),PropertyInt(props,raw,"width"),PropertyInt(props,raw,"height"),PropertyString(props,raw,"ocrLanguage")??"eng",PropertyString(props,raw,"imagePath"));
        GetOcrModule().ValidateRequest(request);
        if (type == "click")
        {
            if (!string.IsNullOrWhiteSpace(request.ImagePath)) throw new ArgumentException("OCR clicks need a live screen region. No activities were executed.");
            if (string.IsNullOrWhiteSpace(PropertyString(props,raw,"ocrText"))) throw new ArgumentException("OCR target text is required. No activities were executed.");
            if (PropertyString(props,raw,"ocrText")!.Length > 512) throw new ArgumentException("OCR click text is limited to 512 characters. No activities were executed.");
            if ((TryGetInt(props,"ocrMinConfidence")??TryGetInt(raw,"ocrMinConfidence")??70) is <0 or >100) throw new ArgumentException("OCR confidence must be between 0 and 100. No activities were executed.");
        }
    }
    /// <summary>
    /// Every OCR path goes through here, so a missing module fails with the same message at
    /// validation and at run time.
    /// </summary>
    private IOfflineOcrModule GetOcrModule() => _ocrModule ?? throw new InvalidOperationException("Offline OCR add-on is not installed or activated. No activities were executed.");

    /// <summary>
    /// Reads the activity's raw properties without resolving scope variables; missing coordinates
    /// become 0 and the language defaults to "eng".
    /// </summary>
    private static OcrRequest BuildOcrRequest(RuntimeActivityDescriptor activity) =>
        new OcrRequest(GetInt(activity,"x")??0,GetInt(activity,"y")??0,GetInt(activity,"width")??0,GetInt(activity,"height")??0,GetString(activity,"ocrLanguage")??"eng",GetString(activity,"imagePath"));

    /// <summary>
    /// Reads the OCR result, then asks OcrTextTargetMatcher for a single match of ocrText at or
    /// above ocrMinConfidence (default 70) within the request's region, and returns that screen
    /// point.
    /// </summary>
    private async Task<ScreenPoint> ResolveOcrPointAsync(RuntimeActivityDescriptor activity, CancellationToken token)
    {
        var request = BuildOcrRequest(activity);
        if (!string.IsNullOrWhiteSpace(request.ImagePath)) throw new InvalidOperationException("OCR clicks require a live screen region, not an image file.");
        var result = await ReadOcrAsync(activity, token);
        return OcrTextTargetMatcher.FindUnique(result.Words,GetString(activity,"ocrText")??"",GetInt(activity,"ocrMinConfidence")??70,request.X,request.Y,request.Width,request.Height);
    }

    private async Task<OcrResult> ReadOcrAsync(RuntimeActivityDescriptor activity, CancellationToken token)
    {
        var request = BuildOcrRequest(activity);
        // The named window is activated only for live screen reads; when an image path is given,
        // the window title is ignored.
        if (string.IsNullOrWhiteSpace(request.ImagePath) && !string.IsNullOrWhiteSpace(activity.WindowTitle))
        {
            var activation = await _windowManager.ActivateWindowAsync(activity.WindowTitle, token);
            if (!activation.Success)
                throw new InvalidOperationException("OCR target window could not be activated. Review its title before running.");
        }
        return await GetOcrModule().ReadAsync(request, token);
    }

    /// <summary>
    /// Captures the full virtual desktop, a given region, the foreground window or a resolved
    /// element. It writes a PNG to savePath and can store the final path in a variable.
    /// </summary>
    private async Task<ActivityExecutionResult> ExecuteScreenshotAsync(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var desktop=SystemInformation.VirtualScreen;
        var mode=Value(activity,scope,"region","fullscreen");
        Rectangle bounds;
        if (mode=="element")
        {
            var resolved=await ResolveTargetAsync(activity,true,token);
            // Password fields and offscreen elements yield no bounds, so they are refused rather
            // than captured.
            var elementBounds=resolved.Element is { IsPassword: false, IsOffscreen: false } ? resolved.Element.Bounds : null;
            if (elementBounds is null || elementBounds.IsEmpty) throw new InvalidOperationException("Element cannot be captured safely or is off screen.");
            bounds=Rectangle.FromLTRB(elementBounds.Left,elementBounds.Top,elementBounds.Right,elementBounds.Bottom);
        }
        else bounds=mode switch
        {
            "fullscreen"=>desktop,
            "region"=>new Rectangle(IntegerValue(activity,scope,"x",0),IntegerValue(activity,scope,"y",0),IntegerValue(activity,scope,"width",800),IntegerValue(activity,scope,"height",600)),
            "window"=>CaptureNative.GetWindowRect(CaptureNative.GetForegroundWindow(),out var window)?Rectangle.FromLTRB(window.Left,window.Top,window.Right,window.Bottom):throw new InvalidOperationException("Active window bounds are unavailable."),
            _=>throw new ArgumentException("Unknown screenshot region.")
        };
        // The checks use long arithmetic so huge sizes cannot overflow. An 8000 x 8000 capture is
        // exactly 64,000,000 pixels and passes, while 8001 x 8000 fails.
        if (bounds.Width<1 || bounds.Height<1 || (long)bounds.Width*bounds.Height>64_000_000 || (long)bounds.X+bounds.Width>int.MaxValue || (long)bounds.Y+bounds.Height>int.MaxValue) throw new ArgumentException("Screenshot region must fit inside the desktop and stay below 64 million pixels.");
        // The region must lie wholly inside the virtual screen, which can have negative origins on
        // multi-monitor setups.
        if (!desktop.Contains(bounds)) throw new ArgumentException("Screenshot region must fit inside the desktop and stay below 64 million pixels.");
        var path=Path.GetFullPath(RequiredValue(activity,scope,"savePath"));
        if (!path.EndsWith(".png",StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Screenshot Save Path must end in .png.");
        // The image is written to a uniquely named temp file beside the target and then moved over
        // it, so a partly written PNG never appears at savePath.
        var temp=$"{path}.evdetix-{Guid.NewGuid():N}.tmp";
        try
        {
            using var bitmap=new Bitmap(bounds.Width,bounds.Height,PixelFormat.Format32bppArgb);
            using (var graphics=Graphics.FromImage(bitmap)) graphics.CopyFromScreen(bounds.Location,Point.Empty,bounds.Size);
            token.ThrowIfCancellationRequested(); bitmap.Save(temp,ImageFormat.Png);
            // After a successful move the temp file no longer exists, so the finally block deletes
            // only leftovers from failure or cancellation.
            token.ThrowIfCancellationRequested(); File.Move(temp,path,true);
            return WriteVariableIfRequested(activity,scope,path);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    private async Task<ActivityExecutionResult> ExecuteSemanticAsync(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, CancellationToken token)
    {
        var resolved=await ResolveTargetAsync(activity,true,token);
        // A coordinate fallback has no control to act on, so the action is refused instead of
        // clicking a point.
        if (resolved.Element is null || resolved.UsedCoordinateFallback) throw new InvalidOperationException("Semantic actions require a resolved UIA control, not coordinate fallback.");
        // For set_checked the value is "false" only when checked is the JSON literal false; a
        // missing property or any other value gives "true". Other types pass the resolved value
        // property, defaulting to empty.
        var value=activity.Type=="set_checked"?(activity.Properties.TryGetProperty("checked",out var checkedProp)&&checkedProp.ValueKind==JsonValueKind.False?"false":"true"):Value(activity,scope,"value","");
        await _elementActions.ApplyAsync(resolved.Element,activity.Type,value,token);
        return ActivityExecutionResult.None;
    }
    /// <summary>
    /// Reads the credential named by credentialName and stores its password and user name in two
    /// distinct scope variables. The password variable is marked sensitive.
    /// </summary>
    private ActivityExecutionResult ExecuteCredential(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var target=RequiredValue(activity,scope,"credentialName");
        var passwordName=RequiredValue(activity,scope,"passwordVariable");
        var usernameName=RequiredValue(activity,scope,"usernameVariable");
        if (passwordName.Equals(usernameName,StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Credential output variables must differ.");
        if (!CredentialNative.CredRead(target,1,0,out var credential)) throw new InvalidOperationException("Generic credential was not found in Windows Credential Manager.");
        try
        {
            var native=Marshal.PtrToStructure<CredentialNative.Credential>(credential);
            // The blob is decoded as UTF-16, so its size must be even and at most 65536 bytes; for
            // example a 10-byte blob yields 5 characters.
            if (native.Size>65536 || native.Size%2!=0) throw new InvalidOperationException("Credential blob is not supported Unicode text.");
            var blob=new byte[(int)native.Size];
            Marshal.Copy(native.Blob,blob,0,blob.Length);
            try
            {
                // The name is marked sensitive before the password is written, so the value is
                // never present while still unmarked.
                scope.SensitiveVariables.Add(passwordName);
                scope.Variables[passwordName]=Encoding.Unicode.GetString(blob);
                scope.Variables[usernameName]=Marshal.PtrToStringUni(native.Username)??"";
            }
            finally { Array.Clear(blob); }
            return ActivityExecutionResult.None;
        }
        finally { CredentialNative.CredFree(credential); }
    }

    /// <summary>
    /// A missing value with no fallback resolves to an empty string, which fails to parse, so
    /// required coordinates such as startX throw "startX must be an integer." Parsing uses the
    /// invariant culture.
    /// </summary>
    private static int IntegerValue(RuntimeActivityDescriptor activity,RuntimeExecutionScope scope,string key,int? fallback=null)=>int.TryParse(Value(activity,scope,key,fallback?.ToString(CultureInfo.InvariantCulture)??""),NumberStyles.Integer,CultureInfo.InvariantCulture,out var result)?result:throw new ArgumentException($"{key} must be an integer.");
    /// <summary>
    /// Dispatches desktop activities by type; unknown types throw NotSupportedException.
    /// </summary>
    private async Task<ActivityExecutionResult> ExecuteDesktopAsync(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, Func<RuntimeExecutionNotification, Task> notify, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        switch (activity.Type)
        {
            case "drag_drop":
                // Duration defaults to 500 ms and must fall in the 0 to 60,000 ms range before any
                // input is sent.
                var duration=IntegerValue(activity,scope,"duration",500); if (duration is<0 or>60_000) throw new ArgumentException("Drag duration must be between 0 and 60,000 ms.");
                await _inputDispatcher.DragAsync(new ScreenPoint(IntegerValue(activity,scope,"startX"),IntegerValue(activity,scope,"startY")),new ScreenPoint(IntegerValue(activity,scope,"endX"),IntegerValue(activity,scope,"endY")),duration,token);
                return ActivityExecutionResult.None;
            case "focus_window": var focus=await _windowManager.ActivateWindowAsync(RequiredValue(activity,scope,"windowTitle"),token); if (!focus.Success) throw new InvalidOperationException(focus.FailureReason??"Window could not be focused."); return ActivityExecutionResult.None;
            case "wait_window":
                var title=RequiredValue(activity,scope,"windowTitle"); var timeout=IntegerValue(activity,scope,"timeout",30_000); if (timeout is<0 or>300_000) throw new ArgumentException("Window timeout must be between 0 and 300,000 ms.");
                var timer=Stopwatch.StartNew();
                // Polls every 100 ms. With a timeout of 0 the window is checked once, and the
                // activity throws at once if the window is absent.
                while (!await _windowManager.ExistsAsync(title,Value(activity,scope,"matchType","contains"),token)) { if (timer.ElapsedMilliseconds>=timeout) throw new TimeoutException("Window did not appear within the timeout."); await Task.Delay(100,token); }
                return ActivityExecutionResult.None;
            case "window_action":
                await _windowManager.ChangeAsync(RequiredValue(activity,scope,"windowTitle"),Value(activity,scope,"action","maximize"),IntegerValue(activity,scope,"x",0),IntegerValue(activity,scope,"y",0),IntegerValue(activity,scope,"width",800),IntegerValue(activity,scope,"height",600),token);
                return ActivityExecutionResult.None;
            case "close_application":
                var close=Value(activity,scope,"closeMethod","graceful"); if (close is not "graceful" and not "force") throw new ArgumentException("Unknown close method.");
                await _windowManager.CloseAsync(RequiredValue(activity,scope,"windowTitle"),Value(activity,scope,"processName",""),close=="force",token);
                return ActivityExecutionResult.None;
            case "clipboard":
                var clipboardAction=Value(activity,scope,"action","get"); var clipboardText=Value(activity,scope,"text","");
                // The clipboard is accessed on a dedicated STA thread through RunStaAsync, because
                // Windows Forms clipboard calls need a single-threaded apartment. The set call
                // keeps the data after exit and retries 3 times 50 ms apart.
                var clipboardValue=await RunStaAsync(() =>
                {
                    switch (clipboardAction)
                    {
                        case "get": return Clipboard.ContainsText()?Clipboard.GetText():"";
                        case "set": Clipboard.SetDataObject(clipboardText,true,3,50); return "";
                        case "clear": Clipboard.Clear(); return "";
                        default: throw new ArgumentException("Unknown clipboard action.");
                    }
                }, token);
                // Only the get action produces a value; set and clear leave variables unchanged.
                return clipboardAction=="get"?WriteVariableIfRequested(activity,scope,clipboardValue):ActivityExecutionResult.None;
            case "open_application":
                // The path is made absolute and must name an existing .exe. Without workingDir,
                // the executable's own folder becomes the working directory.
                var executable=Path.GetFullPath(RequiredValue(activity,scope,"path"));
                if (!File.Exists(executable) || !executable.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Open App requires an existing executable (.exe) path.");
                var workingDirectory=Value(activity,scope,"workingDir",""); var startInfo=new ProcessStartInfo(executable,Value(activity,scope,"arguments","")){UseShellExecute=false}; startInfo.WorkingDirectory=workingDirectory.Length>0?workingDirectory:Path.GetDirectoryName(executable)!;
                using (var process=Process.Start(startInfo) ?? throw new InvalidOperationException("Application did not start."))
                {
                    var windowTitle=Value(activity,scope,"windowTitle","");
                    // Only when child activities exist and no window title is given does the code
                    // poll the process's main window title. It checks every 100 ms for up to 30
                    // seconds and stops early if the process exits.
                    if (activity.Children.Count>0 && windowTitle.Length==0)
                    {
                        var wait=Stopwatch.StartNew();
                        while (wait.ElapsedMilliseconds<30_000) { token.ThrowIfCancellationRequested(); process.Refresh(); windowTitle=process.MainWindowTitle; if (windowTitle.Length>0 || process.HasExited) break; await Task.Delay(100,token); }
                        if (windowTitle.Length==0) throw new InvalidOperationException("Launched process did not expose a window. Set Window Title for applications that hand off to another process.");
                    }
                    // Children run scoped to the launched window and with the browser context
                    // removed, using the same variables.
                    await ExecuteActivitiesAsync(activity.Children,scope.WithWindowTitle(windowTitle).WithoutBrowser(),notify,token);
                    // Waiting for exit happens only after the children finish, and it can still be
                    // cancelled through the token.
                    if (GetBoolean(activity,"waitForExit")) await process.WaitForExitAsync(token);
                }
                return ActivityExecutionResult.None;
            case "run_command": case "run_script": return await ExecuteProcessAsync(activity,scope,token);
            default: throw new NotSupportedException("Unknown desktop activity.");
        }
    }
    /// <summary>
    /// Runs the action on a new background STA thread and hands its result or exception to the
    /// task. The returned task throws TimeoutException after 3 seconds, but the thread itself is
    /// not stopped and may keep running. Cancellation is checked once before the thread starts.
    /// </summary>
    internal static Task<string> RunStaAsync(Func<string> action, CancellationToken token)
    {
        var completion=new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread=new Thread(() => { try { completion.TrySetResult(action()); } catch (Exception error) { completion.TrySetException(error); } }) { IsBackground=true }; thread.SetApartmentState(ApartmentState.STA);
        token.ThrowIfCancellationRequested(); thread.Start();
        return completion.Task.WaitAsync(TimeSpan.FromSeconds(3),token);
    }
}

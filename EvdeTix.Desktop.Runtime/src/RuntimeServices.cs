using EvdeTix.Desktop.Selectors;

namespace EvdeTix.Desktop.Runtime;

public enum MouseButton
{
    Left,
    Right,
    Middle
}

public interface ITargetFocusService
{
    Task<TargetFocusResult> FocusAsync(ScreenPoint point, CancellationToken cancellationToken = default);
}

public interface IElementActionService
{
    Task ApplyAsync(ElementSnapshot snapshot, string action, string value, CancellationToken token);
}

public interface IWorkflowBrowser : IAsyncDisposable
{
    Task<string?> ExecuteAsync(WorkflowBrowserRequest request, CancellationToken token);
}

public sealed record WorkflowBrowserRequest(string Type, IReadOnlyDictionary<string, string> Properties);

public sealed record WorkflowBrowserOptions(string Browser, bool Incognito, string DriverPath, string BrowserPath, string ProfileName, bool Headless, string DownloadDirectory);

public interface IWorkflowBrowserFactory
{
    Task<IWorkflowBrowser> StartAsync(WorkflowBrowserOptions options, CancellationToken token);
}

/*
 * Records that carry automation requests, targets, results and capability reports between callers
 * and channel adapters. A target can carry a semantic name, a browser DOM locator or both, along
 * with optional metadata.
 */
namespace EvdeTix.Desktop.Automation;

public sealed record AutomationTarget(
    string Kind,
    string? SemanticName = null,
    BrowserDomTarget? BrowserDom = null,
    IReadOnlyDictionary<string, string>? Metadata = null);

public sealed record BrowserDomTarget(
    DomLocator Locator,
    string? PageUrl = null,
    string? Frame = null);

public sealed record DomLocator(
    string Strategy,
    string Value);

/// <summary>
/// Channel selects the adapter through the registry, and Value is an optional input to the action.
/// </summary>
public sealed record AutomationActionRequest(
    string Action,
    string Channel,
    string SessionId,
    AutomationTarget? Target = null,
    string? Value = null);

public sealed record AutomationActionResult(
    bool Success,
    string Channel,
    string Summary,
    string? Value = null,
    string? SanitizedTechnicalDetail = null);

public sealed record AutomationCapability(
    string Channel,
    IReadOnlyList<string> Actions,
    bool Available,
    string Summary);

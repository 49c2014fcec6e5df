/*
 * Records that carry the result of a selector lookup. ElementSnapshot holds the properties read
 * from one element, and SelectorResolutionResult combines that snapshot with the matched
 * definition, confidence, candidate variants and diagnostics.
 */
using System.Collections.Generic;
using EvdeTix.Desktop.Contracts;

namespace EvdeTix.Desktop.Selectors;

/// <summary>
/// Parameters after Handle have defaults (null bounds, enabled, not offscreen, empty strings, zero
/// window handle), so callers can pass only the core fields.
/// </summary>
public sealed record ElementSnapshot(
    string AutomationId,
    string ControlType,
    string ClassName,
    string Name,
    string FrameworkId,
    string ProcessId,
    string HelpText,
    string WindowTitle,
    nint Handle,
    ElementBounds? Bounds = null,
    bool IsEnabled = true,
    string ValueText = "",
    string ProcessName = "",
    string WindowClass = "",
    string AncestorName = "",
    string AncestorAutomationId = "",
    bool IsOffscreen = false,
    bool IsPassword = false,
    long WindowHandle = 0,
    string WindowSession = "");

/// <summary>
/// Record equality compares all nine values, and the list member compares by reference.
/// </summary>
public sealed record SelectorResolutionResult(
    bool Success,
    SelectorDefinition? Definition,
    SelectorResolutionPath ResolutionPath,
    ElementSnapshot? Element,
    SelectorConfidenceResult Confidence,
    IReadOnlyList<SelectorCandidateVariant> CandidateVariants,
    SelectorDiagnostics Diagnostics,
    bool UsedCoordinateFallback,
    int CandidateCount);

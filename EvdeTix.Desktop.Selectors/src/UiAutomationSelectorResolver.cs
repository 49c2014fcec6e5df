/*
 * Resolves a selector definition to one live UI Automation element. ResolveAsync lets one search
 * run at a time and runs the synchronous Resolve on a thread-pool task, with 8-second limits on
 * getting the gate and on the result. Resolve turns the definition into criteria and variants and
 * scans top-level windows that pass the title, process and window-class filters. It snapshots
 * their enabled, visible descendants and passes them to SelectorCandidateChooser. A chosen element
 * is re-read from its live AutomationElement and dropped if it changed; otherwise its current
 * value text is attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;

namespace EvdeTix.Desktop.Selectors;

public sealed class UiAutomationSelectorResolver : ISelectorResolver
{
    /// <summary>
    /// One-slot gate shared by every call on this instance, so only one desktop scan runs at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _searchGate = new(1, 1);

    public async Task<SelectorResolutionResult> ResolveAsync(SelectorDefinition definition, SelectorPolicyMode policyMode, CancellationToken cancellationToken = default)
    {
        // A caller that cannot get the gate within 8 seconds gets a TimeoutException instead of
        // waiting in line.
        if (!await _searchGate.WaitAsync(TimeSpan.FromSeconds(8), cancellationToken))
            throw new TimeoutException("UI Automation provider is still busy. No input was sent.");
        // CancellationToken.None makes sure the task starts, so the release continuation below
        // always runs; cancellation is still checked inside Resolve.
        var work = Task.Run(() => Resolve(definition, policyMode, cancellationToken), CancellationToken.None);
        // The gate is freed when the scan actually ends, not when this method returns, so a caller
        // that times out does not let a second scan start while the first is still running.
        _ = work.ContinueWith(_ => _searchGate.Release(), CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        // A timeout or cancellation here abandons the result, but the scan keeps running and holds
        // the gate until it finishes.
        return await work.WaitAsync(TimeSpan.FromSeconds(8), cancellationToken);
    }

    private static SelectorResolutionResult Resolve(SelectorDefinition definition, SelectorPolicyMode policyMode, CancellationToken token)
    {
        var parser = new SelectorParser();
        var matcher = new SelectorMatcher();
        var scorer = new SelectorConfidenceScorer();
        var diagnostics = new SelectorDiagnostics();
        var criteria = parser.ToCriteria(definition);
        var variants = new SelectorVariantBuilder().Build(criteria, policyMode);
        var confidence = scorer.Score(criteria, definition.WindowTitle, policyMode);
        var snapshots = new List<ElementSnapshot>();
        var automationElements = new Dictionary<ElementSnapshot, AutomationElement>();
        // Without a UIA source or an identifying key nothing is scanned, and the chooser then
        // reports that no target was found.
        if (definition.Source == SelectorSourceKind.Uia && criteria.Keys.Any(key => key is "auto_id" or "title" or "name"))
        {
            // Label keys from all variants are pooled so that one desktop query covers every
            // variant.
            var desktopConditions = variants.SelectMany(variant => variant.Criteria)
                .Where(pair => pair.Key is "auto_id" or "title" or "name")
                .ToArray();
            var desktopQuery = desktopConditions.Where(pair => !pair.Value.Contains('*'))
                .Select(pair => new PropertyCondition(pair.Key == "auto_id" ? AutomationElement.AutomationIdProperty : AutomationElement.NameProperty, pair.Value, PropertyConditionFlags.IgnoreCase))
                .ToArray();
            // A PropertyCondition cannot express wildcards, so any '*' value falls back to
            // TrueCondition. Otherwise exact values are ORed case-insensitively; for example,
            // auto_id "Ok" plus name "Save" gives an OrCondition of two.
            var condition = desktopConditions.Any(pair => pair.Value.Contains('*')) ? Condition.TrueCondition
                : desktopQuery.Length switch { 0 => Condition.TrueCondition, 1 => desktopQuery[0], _ => new OrCondition(desktopQuery) };
            // Only direct children of the desktop root are treated as candidate windows.
            foreach (AutomationElement desktopChild in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition))
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    var windowContext = DesktopElementContext.Capture(desktopChild);
                    var nestedShell = DesktopElementContext.MayContainNestedShellRoot(windowContext, criteria);
                    // Handle scoping needs a matching nonzero handle, a matching non-empty
                    // session, and both process_name and window_class present in the criteria.
                    var handleScoped = criteria.TryGetValue("window_handle", out var scopedHandle) && long.TryParse(scopedHandle, out var expectedWindowHandle)
                        && expectedWindowHandle != 0 && windowContext.WindowHandle == expectedWindowHandle
                        && criteria.TryGetValue("window_session", out var expectedWindowSession) && !string.IsNullOrEmpty(expectedWindowSession)
                        && windowContext.WindowSession == expectedWindowSession
                        && criteria.ContainsKey("process_name") && criteria.ContainsKey("window_class");
                    // Nested-shell and handle-scoped windows skip the title filter, and nested
                    // shells also skip the process and class filters below.
                    if (!nestedShell && !handleScoped && !string.IsNullOrWhiteSpace(definition.WindowTitle)
                        && !SelectorNormalizer.WildcardMatch(windowContext.WindowTitle, definition.WindowTitle))
                        continue;
                    if (!nestedShell && criteria.TryGetValue("process_name", out var expectedProcess)
                        && !SelectorNormalizer.WildcardMatch(windowContext.ProcessName, expectedProcess))
                        continue;
                    if (!nestedShell && criteria.TryGetValue("window_class", out var expectedWindowClass)
                        && !SelectorNormalizer.WildcardMatch(windowContext.WindowClass, expectedWindowClass))
                        continue;
                    diagnostics.Add("root", $"Searching scoped window class={windowContext.WindowClass}, process={windowContext.ProcessName}.");
                    // The condition only narrows the query; the matcher still checks every
                    // criterion on each snapshot.
                    var matches = desktopChild.FindAll(TreeScope.Element | TreeScope.Children | TreeScope.Descendants, condition);
                    // This exception is not an ElementNotAvailableException, so it aborts the
                    // whole resolve, not just this window.
                    if (matches.Count > 5000)
                        throw new InvalidOperationException("Selector search is too broad. Add a name, automation ID or ancestor anchor.");
                    foreach (AutomationElement descendant in matches)
                    {
                        token.ThrowIfCancellationRequested();
                        try
                        {
                            var descendantSnapshot = ToSnapshot(descendant);
                            // When the expected window class is a desktop class, the snapshot is
                            // rewritten using the enclosing window's context.
                            if (criteria.TryGetValue("window_class", out var expectedLegacyShell) && DesktopElementContext.IsDesktopClass(expectedLegacyShell))
                                descendantSnapshot = DesktopElementContext.ForLegacyDesktopScope(descendantSnapshot, windowContext);
                            if (!handleScoped && !matcher.WindowScopeMatches(descendantSnapshot, definition.WindowTitle)) continue;
                            if (!descendantSnapshot.IsEnabled || descendantSnapshot.IsOffscreen || descendantSnapshot.Bounds is null || descendantSnapshot.Bounds.IsEmpty) continue;
                            snapshots.Add(descendantSnapshot);
                            // TryAdd keeps the first live element when an equal snapshot is
                            // already a key.
                            automationElements.TryAdd(descendantSnapshot, descendant);
                        }
                        catch (ElementNotAvailableException) { /* The app changed while we were scanning; skip that element. */ }
                    }
                }
                catch (ElementNotAvailableException) { /* A top-level window closed between enumeration and inspection. */ }
            }
        }
        var choice = SelectorCandidateChooser.Choose(snapshots, variants, definition.WindowTitle, policyMode);
        diagnostics.Add("resolve", choice.Reason);
        var resolved = choice.Element;
        // The chosen element is read again from the live tree, because the UI may have changed
        // since the scan.
        if (resolved is not null && automationElements.TryGetValue(resolved, out var resolvedElement))
        {
            try
            {
                var current = ToSnapshot(resolvedElement);
                // Identity fields and visibility are compared, but bounds are not, so a moved
                // control still counts as the same target.
                if (current.AutomationId != resolved.AutomationId || current.Name != resolved.Name || current.ClassName != resolved.ClassName
                    || current.ProcessId != resolved.ProcessId || current.IsOffscreen || !current.IsEnabled)
                {
                    choice = new SelectorChoice(null, 0, "Target changed before input. No input was sent.");
                }
                else
                {
                    // The value is read only after the target is confirmed unchanged.
                    choice = choice with { Element = current with { ValueText = ReadValue(resolvedElement) } };
                }
            }
            catch (ElementNotAvailableException)
            {
                diagnostics.Add("resolve", "Target changed before it could be read. No input was sent.");
                choice = new SelectorChoice(null, 0, "Target changed before it could be read.");
            }
        }
        // The whole-selector confidence stands in when the choice carries none.
        return new SelectorResolutionResult(choice.Element is not null, definition, choice.Element is null ? SelectorResolutionPath.None : SelectorResolutionPath.Uia,
            choice.Element, choice.Confidence ?? confidence, variants, diagnostics, false, choice.Count);
    }

    /// <summary>
    /// The control type keeps the last dot-separated segment of the programmatic name, so
    /// "ControlType.Button" becomes "Button". Null strings become empty, an empty rectangle gives
    /// null bounds, and the value-text slot starts empty.
    /// </summary>
    public static ElementSnapshot ToSnapshot(AutomationElement element)
    {
        var current = element.Current;
        var rect = current.BoundingRectangle;
        var context = DesktopElementContext.Capture(element);
        return new ElementSnapshot
        (
            current.AutomationId ?? string.Empty,
            current.ControlType.ProgrammaticName.Split('.').Last(),
            current.ClassName ?? string.Empty,
            current.Name ?? string.Empty,
            current.FrameworkId ?? string.Empty,
            current.ProcessId.ToString(),
            current.HelpText ?? string.Empty,
            context.WindowTitle,
            new IntPtr(current.NativeWindowHandle),
            rect.IsEmpty ? null : new ElementBounds((int)rect.Left, (int)rect.Top, (int)rect.Right, (int)rect.Bottom),
            current.IsEnabled,
            string.Empty,
            context.ProcessName,
            context.WindowClass,
            context.AncestorName,
            context.AncestorAutomationId,
            current.IsOffscreen,
            current.IsPassword,
            context.WindowHandle,
            context.WindowSession
        );
    }

    private static string ReadValue(AutomationElement element)
    {
        // Password fields are never read, and their value is always empty.
        if (element.Current.IsPassword) return string.Empty;
        if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var valueObject) && valueObject is ValuePattern value) return value.Current.Value ?? string.Empty;
        // Text-pattern reads are capped at 1,000,000 characters.
        if (element.TryGetCurrentPattern(TextPattern.Pattern, out var textObject) && textObject is TextPattern text) return text.DocumentRange.GetText(1_000_000) ?? string.Empty;
        return string.Empty;
    }
}

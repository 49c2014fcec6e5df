using System;
using System.Collections.Generic;

namespace EvdeTix.Desktop.Selectors;

/// <summary>Frozen desktop container context used while resolving application children.</summary>
public sealed record DesktopElementContext(
    string WindowTitle,
    string WindowClass,
    string ProcessName,
    string AncestorName,
    string AncestorAutomationId,
    long WindowHandle,
    string WindowSession)
{
    /// <summary>True for the shell parent boundary that belongs to another Explorer desktop.</summary>
    /// <remarks>
    /// Explorer's desktop and taskbar containers carry the non-UIA
    /// <c>Progman</c> and <c>WorkerW</c> window classes. A <c>Progman</c>
    /// container belonging to another Explorer process may expose the target
    /// taskbar as a sibling, but it is not an ancestor of that taskbar. Parenting
    /// the walk on such a boundary iterates the full taskbar layout in an unrelated
    /// tree. Same-process containers remain traversable for ancestry checks.
    /// </remarks>
    public static bool IsForeignDesktopBoundary(
        string className,
        int parentProcessId,
        int targetProcessId)
    {
        return IsDesktopClass(className) && parentProcessId != targetProcessId;
    }

    /// <summary>True for Explorer's unqualified desktop or taskbar container classes.</summary>
    public static bool IsDesktopClass(string className)
    {
        // Ordinal, case-sensitive comparison.
        return className == "Progman" || className == "WorkerW";
    }

    /// <summary>True for short-lived shell micro-application roots hosted below Explorer.</summary>
    /// <remarks>
    /// Windows keeps several Bing, weather, and settings surfaces below the
    /// desktop container briefly after their public launcher has already closed.
    /// They must not satisfy an action once Explorer is the selected target scope.
    /// </remarks>
    public static bool IsTransientShellProcess(string processName)
    {
        return processName.Equals("SearchApp", StringComparison.OrdinalIgnoreCase) ||
            processName.Equals("SearchUI", StringComparison.OrdinalIgnoreCase) ||
            processName.Equals("SearchHost", StringComparison.OrdinalIgnoreCase) ||
            processName.Equals("StartMenuExperienceHost", StringComparison.OrdinalIgnoreCase) ||
            processName.Equals("ShellExperienceHost", StringComparison.OrdinalIgnoreCase) ||
            processName.Equals("ShellHost", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies the identity of an already resolved desktop container to a taskbar
    /// candidate when the legacy provider lacked native identity on that branch.
    /// </summary>
    public static ElementSnapshot ForLegacyDesktopScope(
        ElementSnapshot element,
        DesktopElementContext scope)
    {
        // Only an Explorer Progman or WorkerW scope is applied, and never to an element that is
        // itself one of those classes.
        if (!IsDesktopClass(scope.WindowClass) ||
            !string.Equals(scope.ProcessName, "explorer", StringComparison.OrdinalIgnoreCase) ||
            IsDesktopClass(element.WindowClass))
            return element;

        // Replaces only the window identity fields; all other snapshot values stay the element's
        // own.
        return element with
        {
            WindowTitle = scope.WindowTitle,
            WindowClass = scope.WindowClass,
            ProcessName = scope.ProcessName,
            WindowHandle = scope.WindowHandle,
            WindowSession = scope.WindowSession
        };
    }

    /// <summary>
    /// True when a desktop root's own class must not hide a nested shell micro-app.
    /// </summary>
    /// <remarks>
    /// Explorer can return from a launcher request with its shell container at the
    /// temporal candidate tail. Changing that root-only classification lets the
    /// normal ancestor walk continue; taskbar selectors still ignore SearchApp as a
    /// real result, and explicit searchapp selectors keep matching normally.
    /// </remarks>
    public static bool MayContainNestedShellRoot(
        DesktopElementContext root,
        IReadOnlyDictionary<string, string> criteria)
    {
        // False when the criteria have no "process_name" key.
        return IsDesktopClass(root.WindowClass) &&
            string.Equals(root.ProcessName, "explorer", StringComparison.OrdinalIgnoreCase) &&
            criteria.TryGetValue("process_name", out var process) &&
            IsTransientShellProcess(process);
    }

    /// <summary>Captures the closest Explorer desktop container, or a neutral context when none exists.</summary>
    public static DesktopElementContext Capture(System.Windows.Automation.AutomationElement element)
    {
        var cursor = element;
        var processId = element.Current.ProcessId;
        var ancestorName = "";
        var ancestorAutomationId = "";
        // Walks raw-view parents for at most 48 levels. Afterwards cursor is the top-level window
        // below the desktop root, the last element before a foreign shell boundary, or the 48th
        // ancestor if the cap is hit.
        for (var depth = 0; depth < 48; depth++)
        {
            var parent = System.Windows.Automation.TreeWalker.RawViewWalker.GetParent(cursor);
            // Stops before the desktop root itself, so the root is never captured as the
            // container.
            if (parent is null ||
                System.Windows.Automation.Automation.Compare(
                    parent,
                    System.Windows.Automation.AutomationElement.RootElement))
                break;

            var info = parent.Current;
            // A Progman or WorkerW from another process ends the walk with cursor left on its
            // child. A same-process one is walked through.
            if (IsForeignDesktopBoundary(info.ClassName ?? "", info.ProcessId, processId))
                break;

            // Keeps only the closest qualifying ancestor; later ancestors are ignored once either
            // value is set. Window and Text parents are skipped even when named.
            if (string.IsNullOrEmpty(ancestorName) &&
                string.IsNullOrEmpty(ancestorAutomationId) &&
                info.ControlType != System.Windows.Automation.ControlType.Window &&
                info.ControlType != System.Windows.Automation.ControlType.Text &&
                (!string.IsNullOrWhiteSpace(info.Name) || !string.IsNullOrWhiteSpace(info.AutomationId)))
            {
                ancestorName = info.Name ?? "";
                ancestorAutomationId = info.AutomationId ?? "";
            }

            cursor = parent;
        }

        var processName = "";
        var windowSession = "";
        // The process may have exited or be inaccessible. Then processName and windowSession stay
        // empty but the window fields are still filled.
        try
        {
            var info = cursor.Current;
            using var process = System.Diagnostics.Process.GetProcessById(info.ProcessId);
            processName = process.ProcessName;
            // Format is process id, UTC start ticks, native handle, e.g.
            // "1234:638400000000000000:65552". A restarted process that reuses the id gets a
            // different session.
            windowSession = $"{process.Id}:{process.StartTime.ToUniversalTime().Ticks}:{cursor.Current.NativeWindowHandle}";
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or ArgumentException)
        {
        }

        return new DesktopElementContext(
            cursor.Current.Name ?? "",
            cursor.Current.ClassName ?? "",
            processName,
            ancestorName,
            ancestorAutomationId,
            cursor.Current.NativeWindowHandle,
            windowSession);
    }
}

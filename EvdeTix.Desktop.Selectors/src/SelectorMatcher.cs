/*
 * Scores how well one element snapshot satisfies a set of selector criteria. Every key must match
 * or the result is null, and the score is the sum of a fixed weight for each matched key. auto_id
 * carries the most weight at 80, and a title or name adds 50, 45 or 20 depending on how it
 * matched. Unknown keys and an empty criteria set also give null. WindowScopeMatches is a separate
 * check of the snapshot's window title against an expected pattern, and the private helpers
 * compare automation IDs, control types and labels after normalization.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Automation;

namespace EvdeTix.Desktop.Selectors;

public sealed class SelectorMatcher
{
    /// <summary>
    /// Worked example: criteria {process_name, control_type, name with an exact label} score 20 +
    /// 30 + 50 = 100, while a single failing key makes the whole result null rather than a lower
    /// score.
    /// </summary>
    public int? Score(ElementSnapshot snapshot, IReadOnlyDictionary<string, string> criteria)
    {
        if (criteria.Count == 0) return null;
        var score = 0;
        foreach (var pair in criteria)
        {
            // Only the key is lowercased; values are compared as given or through the normalizer.
            switch (pair.Key.ToLowerInvariant())
            {
                case "window_session":
                    // A snapshot with no session never matches, even when the expected value is
                    // also empty.
                    if (string.IsNullOrEmpty(snapshot.WindowSession) || snapshot.WindowSession != pair.Value)
                        return null;
                    score += 10;
                    break;
                case "window_handle":
                    // A value of "0" or one that does not parse as a number rejects every
                    // snapshot.
                    if (!long.TryParse(pair.Value, out var handle) || handle == 0 || snapshot.WindowHandle != handle)
                        return null;
                    score += 10;
                    break;
                case "process_name":
                    if (!SelectorNormalizer.WildcardMatch(snapshot.ProcessName, pair.Value)) return null;
                    score += 20;
                    break;
                case "window_class":
                    if (!SelectorNormalizer.WildcardMatch(snapshot.WindowClass, pair.Value)) return null;
                    score += 15;
                    break;
                case "ancestor_name":
                    if (!SelectorNormalizer.WildcardMatch(snapshot.AncestorName, pair.Value)) return null;
                    score += 25;
                    break;
                case "ancestor_auto_id":
                    if (!AutoIdMatches(snapshot.AncestorAutomationId, pair.Value)) return null;
                    score += 25;
                    break;
                case "auto_id":
                    if (!AutoIdMatches(snapshot.AutomationId, pair.Value)) return null;
                    score += 80;
                    break;
                case "control_type":
                    if (!ControlTypeMatches(snapshot.ControlType, pair.Value)) return null;
                    score += 30;
                    break;
                case "class_name":
                    // An empty class name is rejected before the wildcard test, so a pattern like
                    // "*" cannot match it.
                    if (string.IsNullOrEmpty(snapshot.ClassName) || !SelectorNormalizer.WildcardMatch(snapshot.ClassName, pair.Value)) return null;
                    score += 20;
                    break;
                case "framework_id":
                    if (!Exact(snapshot.FrameworkId, pair.Value)) return null;
                    score += 12;
                    break;
                case "process_id":
                    if (!Exact(snapshot.ProcessId, pair.Value)) return null;
                    score += 12;
                    break;
                case "help_text":
                    if (!Exact(snapshot.HelpText, pair.Value)) return null;
                    score += 10;
                    break;
                case "title":
                case "name":
                    // Both title and name are compared against the snapshot's Name, since the
                    // snapshot holds no separate title for the element.
                    var labelScore = TitleScore(snapshot.Name, pair.Value);
                    if (labelScore < 0) return null;
                    score += labelScore;
                    break;
                // An unrecognised key rejects the candidate, so a misspelt key makes the selector
                // match nothing.
                default: return null;
            }
        }
        return score;
    }

    public bool WindowScopeMatches(ElementSnapshot snapshot, string? expectedWindow)
    {
        var expected = SelectorNormalizer.NormalizeText(expectedWindow);
        // A blank expected window means the check does not narrow the search, and every snapshot
        // passes.
        if (string.IsNullOrWhiteSpace(expected)) return true;
        if (SelectorNormalizer.WildcardMatch(SelectorNormalizer.NormalizeText(snapshot.WindowTitle), expected)) return true;
        return false;
    }

    private static bool AutoIdMatches(string? actual, string? expected)
    {
        // An exact ordinal match is accepted before any normalization.
        if (string.Equals(actual, expected, System.StringComparison.Ordinal)) return true;
        var actualNormalized = SelectorNormalizer.NormalizeText(actual);
        var expectedNormalized = SelectorNormalizer.NormalizeText(expected);
        // The app-ID form is used when either normalized side starts with "appid:", and then only
        // the NormalizeAppId results are compared, not wildcards.
        if (actualNormalized.StartsWith("appid:", System.StringComparison.Ordinal)
            || expectedNormalized.StartsWith("appid:", System.StringComparison.Ordinal))
        {
            return SelectorNormalizer.NormalizeAppId(actual) == SelectorNormalizer.NormalizeAppId(expected);
        }
        // Otherwise the expected value is used as a wildcard pattern, and a blank actual ID always
        // fails.
        return !string.IsNullOrWhiteSpace(actual) && SelectorNormalizer.WildcardMatch(actual!, expected);
    }

    private static bool ControlTypeMatches(string? actual, string expected)
    {
        // Every "control" substring is removed from both normalized sides so that forms differing
        // only by that word compare equal; a side that ends up empty fails the match.
        var left = SelectorNormalizer.NormalizeText(actual).Replace("control", string.Empty, System.StringComparison.Ordinal);
        var right = SelectorNormalizer.NormalizeText(expected).Replace("control", string.Empty, System.StringComparison.Ordinal);
        return left.Length > 0 && right.Length > 0 && left == right;
    }

    private static bool LooseContains(string? actual, string expected)
    {
        var left = SelectorNormalizer.NormalizeText(actual);
        var right = SelectorNormalizer.NormalizeText(expected);
        return left == right || left.Contains(right, System.StringComparison.Ordinal) || right.Contains(left, System.StringComparison.Ordinal);
    }

    private static bool Exact(string? actual, string expected) => string.Equals(actual, expected, System.StringComparison.Ordinal);

    /// <summary>
    /// Returns a weight, or -1 to reject: 0 for a blank expected label, which neither adds nor
    /// rejects, then 50 for an equal label, 45 for a wildcard match, and 20 when the
    /// taskbar-normalized forms agree.
    /// </summary>
    private static int TitleScore(string? actual, string expected)
    {
        var left = SelectorNormalizer.NormalizeText(actual);
        var right = SelectorNormalizer.NormalizeText(expected);
        if (string.IsNullOrWhiteSpace(right)) return 0;
        if (left == right) return 50;
        // The wildcard test runs before the blank-name rejection, so a pattern is still tried
        // against an empty name.
        if (right.Contains('*') && SelectorNormalizer.WildcardMatch(left, right)) return 45;
        if (string.IsNullOrWhiteSpace(left)) return -1;
        var taskbarExpected = SelectorNormalizer.NormalizeTaskbarTitle(right);
        var taskbarActual = SelectorNormalizer.NormalizeTaskbarTitle(left);
        if (!string.IsNullOrWhiteSpace(taskbarExpected) && !string.IsNullOrWhiteSpace(taskbarActual) && taskbarExpected == taskbarActual)
            return 20;
        return -1;
    }
}

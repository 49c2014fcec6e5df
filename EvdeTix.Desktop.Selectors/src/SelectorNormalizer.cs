/*
 * Prepares element text for selector comparison by removing the U+200E and U+200F direction marks,
 * trimming, lowercasing and collapsing whitespace. Taskbar titles also drop a trailing "running
 * windows" suffix, and app IDs lose all whitespace. WildcardMatch and IsTaskbarLike normalize
 * their inputs through NormalizeText first, so both sides of every comparison share one form.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace EvdeTix.Desktop.Selectors;

public static partial class SelectorNormalizer
{
    [GeneratedRegex(@"\s+")]
    private static partial Regex MultiWhitespace();

    /// <summary>
    /// Strips a counted suffix, e.g. "notepad - 2 running windows" becomes "notepad"; the next
    /// pattern handles the same suffix without a number.
    /// </summary>
    [GeneratedRegex(@"\s*-\s*\d+\s+running\s+windows?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex TaskbarCountSuffix();

    [GeneratedRegex(@"\s*-\s*running\s+windows?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex TaskbarRunningSuffix();

    public static string NormalizeText(string? value)
    {
        // A null value becomes empty, so every public method here returns or compares a non-null
        // string.
        var text = (value ?? string.Empty)
            .Replace("\u200E", string.Empty, StringComparison.Ordinal)
            .Replace("\u200F", string.Empty, StringComparison.Ordinal)
            .Trim()
            .ToLowerInvariant();

        return MultiWhitespace().Replace(text, " ");
    }

    public static string NormalizeTaskbarTitle(string? value)
    {
        var normalized = NormalizeText(value);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        normalized = TaskbarCountSuffix().Replace(normalized, string.Empty);
        normalized = TaskbarRunningSuffix().Replace(normalized, string.Empty);
        return normalized.Trim();
    }

    /// <summary>
    /// NormalizeText leaves single spaces, and this removes them too, e.g. " Microsoft  Edge "
    /// becomes "microsoftedge".
    /// </summary>
    public static string NormalizeAppId(string? value)
        => MultiWhitespace().Replace(NormalizeText(value), string.Empty);

    public static bool WildcardMatch(string? text, string? pattern)
    {
        var normalizedText = NormalizeText(text);
        var normalizedPattern = NormalizeText(pattern);

        // An empty pattern matches only text that also normalizes to empty, such as null, blanks
        // or bare direction marks.
        if (string.IsNullOrEmpty(normalizedPattern))
        {
            return string.IsNullOrEmpty(normalizedText);
        }

        if (!normalizedPattern.Contains('*'))
        {
            return normalizedText == normalizedPattern;
        }

        // Regex.Escape turns "*" into "\*", which becomes ".*", and the anchors require a whole
        // match: "note*" matches "notepad" but not "my notepad".
        var escaped = Regex.Escape(normalizedPattern).Replace("\\*", ".*", StringComparison.Ordinal);
        return Regex.IsMatch(normalizedText, $"^{escaped}$", RegexOptions.IgnoreCase);
    }

    public static bool IsTaskbarLike(IReadOnlyDictionary<string, string> criteria)
    {
        criteria.TryGetValue("auto_id", out var automationId);
        criteria.TryGetValue("class_name", out var className);
        criteria.TryGetValue("title", out var title);

        var normalizedAutomationId = NormalizeText(automationId);
        var normalizedClassName = NormalizeText(className);
        var normalizedTitle = NormalizeText(title);

        // Missing keys leave null values that normalize to empty strings, so those checks simply
        // fail.
        return normalizedAutomationId.StartsWith("appid:", StringComparison.Ordinal)
            || normalizedClassName.Contains("taskbar", StringComparison.Ordinal)
            || normalizedClassName.Contains("tasklistbutton", StringComparison.Ordinal)
            || normalizedTitle.Contains("running window", StringComparison.Ordinal)
            || normalizedTitle.Contains("running windows", StringComparison.Ordinal);
    }
}

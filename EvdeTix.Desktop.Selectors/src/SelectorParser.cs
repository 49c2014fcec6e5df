/*
 * Turns a selector string and optional structured parts into a SelectorDefinition plus warnings.
 * The source kind comes from the string's prefix. When usable structured parts are given, they
 * alone supply the criteria and window anchor, and the "uia:" body is ignored. Otherwise a "uia:"
 * body is split into comma-separated key=value criteria with an optional "@window=" suffix.
 * Afterwards, criteria that SelectorNormalizer judges taskbar-like lose their process and
 * framework ids and any window anchor that does not name a shell area. SelectorText supplies the
 * backslash-escape handling used on the string body.
 */
using EvdeTix.Desktop.Contracts;

namespace EvdeTix.Desktop.Selectors;

public sealed class SelectorParser
{
    public SelectorParseResult Parse(string rawSelector, IReadOnlyList<SelectorPart>? selectorParts = null)
    {
        var warnings = new List<string>();
        var source = DetectSource(rawSelector);
        var windowValue = string.Empty;
        var criteria = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var parts = new List<SelectorPart>();
        // An empty list counts as absent, so the string body is parsed instead.
        var hasStructuredParts = selectorParts is not null && selectorParts.Count > 0;

        // A selector with no recognised prefix but with structured parts is treated as UIA.
        if (source == SelectorSourceKind.Unknown && hasStructuredParts)
        {
            source = SelectorSourceKind.Uia;
        }

        if (hasStructuredParts)
        {
            foreach (var part in selectorParts!)
            {
                // Disabled parts and parts with a blank key or value are dropped entirely, not
                // just left out of the criteria.
                if (!part.Enabled || string.IsNullOrWhiteSpace(part.Key) || string.IsNullOrWhiteSpace(part.Value))
                {
                    continue;
                }

                parts.Add(part);
                // The switch compares keys exactly, while the criteria dictionary ignores case, so
                // "Name" falls to the default branch and is stored under "Name".
                switch (part.Key)
                {
                    case "window_title":
                        windowValue = part.Value;
                        break;
                    case "title":
                    case "name":
                        // "title" and "name" share one criteria slot, so the later part wins. The
                        // part itself keeps its original key in the list.
                        criteria["title"] = part.Value;
                        break;
                    default:
                        criteria[part.Key] = part.Value;
                        break;
                }
            }
        }

        // The null-conditional guards a null raw selector. Only the "uia:" prefix has a parsed
        // body.
        if (rawSelector?.StartsWith("uia:", StringComparison.OrdinalIgnoreCase) == true)
        {
            var body = rawSelector[4..];
            const string windowToken = "@window=";
            // Everything after the first "@window=" is the window anchor, and everything before it
            // is criteria. Example: "uia:auto_id=ok,control_type=Button@window=Save As" gives
            // criteria "auto_id=ok,control_type=Button" and window "Save As".
            var windowIndex = body.IndexOf(windowToken, StringComparison.Ordinal);
            var criteriaBody = windowIndex >= 0 ? body[..windowIndex] : body;

            if (windowIndex >= 0 && !hasStructuredParts && string.IsNullOrWhiteSpace(windowValue))
            {
                body = body[(windowIndex + windowToken.Length)..];
                windowValue = SelectorText.Unescape(body.Trim());
            }

            if (!hasStructuredParts)
            {
                // SplitEscaped splits on unescaped commas and removes the escapes at the same
                // time, so "a=x\,y" yields the single segment "a=x,y".
                foreach (var segment in SelectorText.SplitEscaped(criteriaBody, ','))
                {
                    if (string.IsNullOrWhiteSpace(segment) || !segment.Contains('=', StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var (rawKey, rawValue) = SelectorText.SplitFirstEscaped(segment, '=');
                    var key = rawKey.Trim();
                    // The split above has already consumed the escapes, so the value is taken as is.
                    var value = rawValue.Trim();
                    if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
                    {
                        continue;
                    }

                    // A "name" key is renamed to "title", matching the structured path's criteria
                    // slot. The match is case-sensitive, and parsed parts carry no label.
                    var part = key == "name" ? new SelectorPart("title", value, true, null) : new SelectorPart(key, value, true, null);
                    parts.Add(part);
                    // A repeated key overwrites its criterion, but every parsed part stays in the
                    // list.
                    criteria[part.Key] = part.Value;
                }
            }
        }

        // Only the parts list reaches the definition, so the id keys are filtered out of it as
        // well as out of the criteria.
        if (SelectorNormalizer.IsTaskbarLike(criteria))
        {
            if (!string.IsNullOrWhiteSpace(windowValue))
            {
                var normalizedWindow = SelectorNormalizer.NormalizeText(windowValue);
                // The anchor is kept when its normalized text contains any of these tokens. A
                // window such as "Notepad" would be dropped with a warning.
                var isTaskbarAnchor = new[] { "taskbar", "shell", "start", "tray", "notification area" }
                    .Any(token => normalizedWindow.Contains(token, StringComparison.Ordinal));
                if (!isTaskbarAnchor)
                {
                    warnings.Add("Dropped unstable window anchor for taskbar-like selector.");
                    windowValue = string.Empty;
                }
            }

            criteria.Remove("framework_id");
            criteria.Remove("process_id");
            // The filter ignores case, so "Process_Id" parts are removed too.
            parts = parts
                .Where(part => !string.Equals(part.Key, "framework_id", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(part.Key, "process_id", StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // A null raw selector is stored as an empty string.
        return new SelectorParseResult(new SelectorDefinition(source, rawSelector ?? string.Empty, windowValue, parts), warnings);
    }

    /// <summary>
    /// Maps contract parts to domain parts one for one, then delegates. A null list stays null, so
    /// it counts as having no structured parts.
    /// </summary>
    public SelectorParseResult Parse(string rawSelector, IReadOnlyList<SelectorPartContract>? selectorParts)
    {
        var domainParts = selectorParts?.Select(part => new SelectorPart(part.Key, part.Value, part.Enabled, part.Label)).ToArray();
        return Parse(rawSelector, domainParts);
    }

    /// <summary>
    /// Prefix checks ignore case, so "Win32:..." returns Win32. Null or whitespace input returns
    /// Unknown.
    /// </summary>
    public static SelectorSourceKind DetectSource(string selector)
    {
        if (string.IsNullOrWhiteSpace(selector))
        {
            return SelectorSourceKind.Unknown;
        }

        if (selector.StartsWith("uia:", StringComparison.OrdinalIgnoreCase))
        {
            return SelectorSourceKind.Uia;
        }

        if (selector.StartsWith("win32:", StringComparison.OrdinalIgnoreCase))
        {
            return SelectorSourceKind.Win32;
        }

        if (selector.StartsWith("coordinates:", StringComparison.OrdinalIgnoreCase))
        {
            return SelectorSourceKind.Coordinates;
        }

        return SelectorSourceKind.Unknown;
    }

    /// <summary>
    /// Rebuilds criteria from the enabled parts other than the window anchor. Later duplicate keys
    /// win, and structured "name" parts keep the key "name" here.
    /// </summary>
    public IReadOnlyDictionary<string, string> ToCriteria(SelectorDefinition definition)
    {
        var criteria = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in definition.Parts.Where(part => part.Enabled && !part.Key.Equals("window_title", StringComparison.OrdinalIgnoreCase)))
        {
            criteria[part.Key] = part.Value;
        }

        return criteria;
    }
}

/// <summary>
/// A backslash escapes the character after it, including another backslash.
/// </summary>
internal static class SelectorText
{
    /// <summary>
    /// Drops each unescaped backslash and keeps the next character. "a\,b" becomes "a,b", and a
    /// trailing lone backslash vanishes.
    /// </summary>
    public static string Unescape(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder(value.Length);
        var escaping = false;
        foreach (var character in value)
        {
            if (escaping)
            {
                builder.Append(character);
                escaping = false;
                continue;
            }

            if (character == '\\')
            {
                escaping = true;
                continue;
            }

            builder.Append(character);
        }

        return builder.ToString();
    }

    /// <summary>
    /// The last piece is always added, so "a," gives ["a", ""], while empty input gives no pieces.
    /// </summary>
    public static IReadOnlyList<string> SplitEscaped(string value, char separator)
    {
        if (string.IsNullOrEmpty(value))
        {
            return [];
        }

        var parts = new List<string>();
        var builder = new System.Text.StringBuilder();
        var escaping = false;
        foreach (var character in value)
        {
            if (escaping)
            {
                builder.Append(character);
                escaping = false;
                continue;
            }

            if (character == '\\')
            {
                escaping = true;
                continue;
            }

            if (character == separator)
            {
                parts.Add(builder.ToString());
                builder.Clear();
                continue;
            }

            builder.Append(character);
        }

        parts.Add(builder.ToString());
        return parts;
    }

    /// <summary>
    /// Unlike SplitEscaped, the escapes stay in both halves: "a\=b=c" gives ("a\=b", "c"). With no
    /// unescaped separator it returns the whole string and an empty right side.
    /// </summary>
    public static (string Left, string Right) SplitFirstEscaped(string value, char separator)
    {
        var escaping = false;
        for (var index = 0; index < value.Length; index++)
        {
            var character = value[index];
            if (escaping)
            {
                escaping = false;
                continue;
            }

            if (character == '\\')
            {
                escaping = true;
                continue;
            }

            if (character == separator)
            {
                return (value[..index], value[(index + 1)..]);
            }
        }

        return (value, string.Empty);
    }
}

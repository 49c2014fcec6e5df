namespace EvdeTix.Desktop.Runtime;

/// <summary>
/// Text input diagnostics without exposing user text.
/// </summary>
/// <param name="Length">Text length.</param>
/// <param name="WhitespaceCount">Whitespace count.</param>
/// <param name="PrintableCount">Non-whitespace count.</param>
/// <param name="Categories">Character category counts.</param>
internal sealed record TextInputDiagnostics(
    int Length,
    int WhitespaceCount,
    int PrintableCount,
    IReadOnlyDictionary<System.Globalization.UnicodeCategory, int> Categories)
{
    /// <summary>
    /// Creates sanitized character diagnostics from text.
    /// </summary>
    /// <param name="text">Text to inspect.</param>
    /// <returns>Input diagnostics.</returns>
    public static TextInputDiagnostics FromText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var categories = text
            .GroupBy(char.GetUnicodeCategory)
            .ToDictionary(group => group.Key, group => group.Count());
        // Counts are per UTF-16 code unit, so a surrogate pair adds 2 to Length and 2 to
        // printable. Control characters that are not whitespace count in neither total.
        return new TextInputDiagnostics(
            text.Length,
            text.Count(char.IsWhiteSpace),
            text.Count(character => !char.IsWhiteSpace(character) && !char.IsControl(character)),
            categories);
    }

    /// <summary>
    /// Converts diagnostics to a compact log string without exposing the original text.
    /// </summary>
    /// <returns>Sanitized diagnostics text.</returns>
    public string ToSanitizedString()
    {
        // Ordering by category key keeps the output stable for equal inputs. Empty text yields
        // "categories=[]".
        var categories = string.Join(",", Categories.OrderBy(pair => pair.Key).Select(pair => $"{pair.Key}:{pair.Value}"));
        return $"length={Length}, whitespace={WhitespaceCount}, printable={PrintableCount}, categories=[{categories}]";
    }
}

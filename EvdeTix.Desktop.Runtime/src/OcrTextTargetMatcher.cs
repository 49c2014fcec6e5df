namespace EvdeTix.Desktop.Runtime;

/// <summary>
/// Finds the one place where OCR read the target text. Word boxes are relative to the captured
/// area, which starts at (x, y) on screen. Text of several words matches consecutive words; every
/// word must reach the confidence and the whole box must lie inside the area.
/// </summary>
public static class OcrTextTargetMatcher
{
    public static ScreenPoint FindUnique(IReadOnlyList<OcrWord> words, string text, int minConfidence, int x, int y, int width, int height)
    {
        var parts = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) throw new ArgumentException("OCR target text is required.");
        var matches = new List<ScreenPoint>();
        for (var first = 0; first + parts.Length <= words.Count; first++)
        {
            var run = words.Skip(first).Take(parts.Length).ToArray();
            if (run.Where((word, i) => word.Text == parts[i] && word.Confidence >= minConfidence).Count() != parts.Length) continue;
            int left = run.Min(word => word.Left), top = run.Min(word => word.Top);
            int right = run.Max(word => word.Left + word.Width), bottom = run.Max(word => word.Top + word.Height);
            if (left < 0 || top < 0 || right > width || bottom > height) continue;
            matches.Add(new ScreenPoint(x + (left + right) / 2, y + (top + bottom) / 2));
        }
        return matches.Count switch
        {
            1 => matches[0],
            0 => throw new InvalidOperationException($"OCR did not find '{text}' at {minConfidence}% confidence or more inside the area."),
            _ => throw new InvalidOperationException($"OCR found '{text}' {matches.Count} times inside the area. Narrow the area so only one remains."),
        };
    }
}

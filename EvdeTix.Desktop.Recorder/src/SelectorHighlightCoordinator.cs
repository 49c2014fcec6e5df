using EvdeTix.Desktop.Selectors;

namespace EvdeTix.Desktop.Recorder;

/// <summary>
/// Resolves a highlight request's selector the way the runtime targets it and outlines the match.
/// The point is shown instead for a coordinates target, or as the fallback when the selector finds
/// nothing and the request carries one; an ambiguous selector never falls back.
/// </summary>
public sealed class SelectorHighlightCoordinator
{
    private const string Color = "#ef4444";
    private const int DurationMs = 2000;
    private readonly ISelectorResolver _resolver;
    private readonly IHighlightService _highlight;
    private readonly SelectorParser _parser = new();

    public SelectorHighlightCoordinator(ISelectorResolver resolver, IHighlightService highlight)
    {
        _resolver = resolver;
        _highlight = highlight;
    }

    public async Task<HighlightOutcome> HighlightAsync(HighlightRequest request)
    {
        var restore = request.HideAssistant ? AssistantWindow.Hide() : null;
        try
        {
            var parts = request.SelectorParts ?? Array.Empty<SelectorPart>();
            var selector = request.Selector ?? string.Empty;
            if (parts.Count == 0 && (string.IsNullOrWhiteSpace(selector) || SelectorParser.DetectSource(selector) == SelectorSourceKind.Coordinates))
            {
                if (request.X is not { } x || request.Y is not { } y) return new HighlightOutcome(0);
                await _highlight.ShowAsync(new HighlightPresentation(null, x, y, Color, DurationMs));
                return new HighlightOutcome(1, null, "coordinates", 0);
            }

            // As at run time, the request's window title wins unless the selector is taskbar-like.
            var parsed = _parser.Parse(selector, parts).Definition;
            var definition = parsed with
            {
                WindowTitle = SelectorNormalizer.IsTaskbarLike(_parser.ToCriteria(parsed)) || string.IsNullOrWhiteSpace(request.WindowTitle)
                    ? parsed.WindowTitle
                    : request.WindowTitle
            };
            // Without healing only the full criteria set may match.
            var resolution = await _resolver.ResolveAsync(definition, request.SelectorHealing ? request.Policy : SelectorPolicyMode.Strict);
            var quality = DesktopElementInspector.Quality(resolution.Confidence);
            if (resolution.Success && resolution.Element is { } element)
            {
                await _highlight.ShowAsync(new HighlightPresentation(element.Bounds, null, null, Color, DurationMs, false));
                return new HighlightOutcome(1, element.Name, quality, resolution.Confidence.Score);
            }

            if (request.X is { } fallbackX && request.Y is { } fallbackY && resolution.CandidateCount < 2)
            {
                await _highlight.ShowAsync(new HighlightPresentation(null, fallbackX, fallbackY, Color, DurationMs));
                return new HighlightOutcome(1, null, "coordinates", 0, true);
            }

            return new HighlightOutcome(0, null, quality, resolution.Confidence.Score);
        }
        finally
        {
            restore?.Invoke();
        }
    }
}

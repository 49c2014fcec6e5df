/*
 * Resolves an activity's target request, trying a selector first and then screen coordinates. A
 * selector, given as a string or as parts, is parsed, gets a window title, and is passed to the
 * resolver. Coordinates are used either as a fallback after a failed selector or as the only
 * target. Each failure that cannot fall back throws a RuntimeTargetResolutionException, which
 * carries the resolver's result when there is one.
 */
using EvdeTix.Desktop.Selectors;

namespace EvdeTix.Desktop.Runtime;

/// <summary>
/// Converts runtime target requests into resolved targets using selectors and optional coordinates.
/// </summary>
public sealed class SelectorTargetingService
{
    private readonly ISelectorResolver _resolver;
    /// <summary>
    /// The parser is created once per service and reused by every call.
    /// </summary>
    private readonly SelectorParser _parser = new();

    /// <summary>
    /// Initializes the service.
    /// </summary>
    /// <param name="resolver">Underlying selector resolver.</param>
    public SelectorTargetingService(ISelectorResolver resolver)
    {
        _resolver = resolver;
    }

    /// <summary>
    /// Resolves a target request.
    /// </summary>
    /// <param name="request">Request.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Resolved target.</returns>
    public async Task<ResolvedTarget> ResolveAsync(TargetRequest request, CancellationToken cancellationToken = default)
    {
        // The selector path is taken when the string is non-blank or at least one part is given,
        // so parts alone are enough.
        if (!string.IsNullOrWhiteSpace(request.Selector) || request.SelectorParts.Count > 0)
        {
            SelectorParseResult parsed = _parser.Parse(request.Selector, request.SelectorParts);
            // The request's window title replaces the parsed one only when the parsed criteria are
            // not taskbar-like and the request title is non-blank.
            SelectorDefinition definition = parsed.Definition with
            {
                WindowTitle = SelectorNormalizer.IsTaskbarLike(_parser.ToCriteria(parsed.Definition)) || string.IsNullOrWhiteSpace(request.WindowTitle)
                    ? parsed.Definition.WindowTitle
                    : request.WindowTitle
            };

            SelectorResolutionResult resolution = await _resolver.ResolveAsync(definition, request.PolicyMode, cancellationToken);
            if (resolution.Success)
            {
                return new ResolvedTarget(true, resolution.Element, request.Coordinates, resolution, false);
            }

            // Fallback needs coordinates, permission and fewer than two candidates: 0 or 1
            // candidate falls back, while 2 or more ambiguous matches throw.
            if (request.Coordinates is not null && request.AllowCoordinateFallback && resolution.CandidateCount < 2)
            {
                return new ResolvedTarget(
                    true,
                    null,
                    request.Coordinates,
                    resolution with
                    {
                        UsedCoordinateFallback = true,
                        ResolutionPath = SelectorResolutionPath.CoordinatesFallback
                    },
                    true);
            }

            // The message ends with the last diagnostic entry's text, or with nothing when there
            // are no entries.
            throw new RuntimeTargetResolutionException(
                $"Failed to resolve target for activity '{request.ActivityType}'. {resolution.Diagnostics.Entries.LastOrDefault()?.Message}",
                resolution);
        }

        // Without a selector, coordinates alone succeed and are not marked as a fallback.
        if (request.Coordinates is not null)
        {
            return new ResolvedTarget(true, null, request.Coordinates, null, false);
        }

        if (request.RequireTarget)
        {
            throw new RuntimeTargetResolutionException($"Activity '{request.ActivityType}' requires a selector or coordinates.");
        }

        // An optional target that is absent gives an unsuccessful result instead of an exception.
        return new ResolvedTarget(false, null, null, null, false);
    }
}

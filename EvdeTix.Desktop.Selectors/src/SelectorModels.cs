/*
 * Immutable records carry a parsed selector with its parts and warnings, candidate criteria,
 * confidence scores and screen bounds, while a small class collects diagnostic steps in the order
 * they are added.
 */
using System.Collections.Generic;

namespace EvdeTix.Desktop.Selectors;

public sealed record SelectorPart(string Key, string Value, bool Enabled = true, string? Label = null);
public sealed record SelectorDefinition(SelectorSourceKind Source, string? Raw, string? WindowTitle, IReadOnlyList<SelectorPart> Parts);
public sealed record SelectorParseResult(SelectorDefinition Definition, IReadOnlyList<string> Warnings);
public sealed record SelectorCandidateVariant(IReadOnlyDictionary<string,string> Criteria, string Reason);
public sealed record SelectorDiagnosticsEntry(string Step, string Message);
/// <summary>
/// Entries hands out the same list typed as read-only, so callers see later Add calls in insertion
/// order.
/// </summary>
public sealed class SelectorDiagnostics { private readonly List<SelectorDiagnosticsEntry> _entries = new(); public IReadOnlyList<SelectorDiagnosticsEntry> Entries => _entries; public void Add(string step, string message) => _entries.Add(new SelectorDiagnosticsEntry(step, message)); }
public sealed record SelectorConfidenceResult(int Score, SelectorPolicyMode PolicyMode, int Threshold, bool MeetsPolicy);
/// <summary>
/// IsEmpty is true for zero or negative width or height; the centers use integer division, so Left
/// 10 and Right 15 give CenterX 12.
/// </summary>
public sealed record ElementBounds(int Left, int Top, int Right, int Bottom) { public bool IsEmpty => Right <= Left || Bottom <= Top; public int CenterX => Left + (Right-Left)/2; public int CenterY => Top + (Bottom-Top)/2; }

/*
 * Enumerations naming a selector's prefix source, its policy mode and a resolution path; Unknown,
 * Strict and None are the zero defaults.
 */
namespace EvdeTix.Desktop.Selectors;

public enum SelectorSourceKind
{
    Unknown,
    Uia,
    Win32,
    Coordinates
}

public enum SelectorPolicyMode
{
    Strict,
    Balanced,
    Resilient,
    Legacy
}

public enum SelectorResolutionPath
{
    None,
    Uia,
    Win32,
    CoordinatesFallback
}

namespace VanillaInventoryPlus;

/// <summary>
/// Resolve which sort direction to use when clicking a header.
///
/// First click on a mode uses the requested default direction.
/// Repeated clicks on the same mode alternate:
/// default -> opposite -> default -> opposite
/// </summary>
internal static class SortState
{
    private static ContainerSortMode? _activeMode;
    private static bool _ascending;

    internal static bool GetNextDirection(ContainerSortMode mode, bool defaultAscending)
    {
        // Repeating the active mode flips the stored direction; callers must Set the chosen value
        // or the next click returns the same result.
        if (_activeMode == mode)
        {
            return !_ascending;
        }

        return defaultAscending;
    }

    internal static void Set(ContainerSortMode mode, bool ascending)
    {
        _activeMode = mode;
        _ascending = ascending;
    }

    internal static void Clear()
    {
        // Only the mode is cleared; the stale direction is ignored because no mode can match null.
        _activeMode = null;
    }
}

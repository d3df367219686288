namespace VanillaInventoryPlus;

/// <summary>
/// Alternation state for the player's own inventory sort headers,
/// separate from the container state so both inventory panels can be
/// sorted in either direction regardless of what the other one is doing.
/// </summary>
internal static class PlayerSortState
{
    private static ContainerSortMode? _activeMode;
    private static bool _ascending;

    internal static bool GetNextDirection(ContainerSortMode mode, bool defaultAscending)
    {
        // Same flip rule as the container state, kept in separate statics so the two panels never
        // affect each other.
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
        // Clearing leaves the direction unused until the next Set.
        _activeMode = null;
    }
}

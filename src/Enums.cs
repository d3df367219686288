namespace VanillaInventoryPlus
{
    internal enum ContainerSortMode
    {
        Name,
        Weight,
        Type
    }

    /// <summary>
    /// The values 0..5 are the settings window's slot indices, which it casts straight to this
    /// enum.
    /// </summary>
    internal enum PlayerToolbarSide
    {
        LeftTop,
        LeftDown,
        RightTop,
        RightDown,
        DownLeft,
        DownRight
    }

    /// <summary>
    /// Left* and Right* are vertical sides, Down* horizontal ones.
    /// </summary>
    internal enum ToolbarSide
    {
        LeftTop,
        LeftDown,
        RightTop,
        RightDown,
        DownLeft,
        DownRight
    }

    internal enum TakeAllDisplayMode
    {
        Text,
        /// <summary>
        /// Any value other than Text shows the take_all.png icon instead of the label.
        /// </summary>
        Icon
    }
}

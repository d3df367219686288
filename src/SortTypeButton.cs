/*
 * Adds a toolbar button that sorts the open container by item type, alternating direction through
 * SortState and starting ascending. The caller picks the regular or the thin icon; each is loaded
 * once into its own static field.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VanillaInventoryPlus
{
    internal static class SortTypeButton
    {
        private static Sprite _icon;
        private static Sprite _thinIcon;

        internal static void Create(GameObject template, Transform parent, float buttonWidth, float buttonHeight, float iconSize, bool useThinIcon)
        {
            if (_icon == null)
            {
                _icon = SpriteLoader.Load("sort_type.png");
            }

            // The thin sprite is loaded only when a caller asks for it, so callers that never do
            // never load that file.
            if (useThinIcon && _thinIcon == null)
            {
                _thinIcon = SpriteLoader.Load("sort_type_thin.png");
            }

            // Falls back to the regular icon when the thin one failed to load; for example,
            // useThinIcon true with _thinIcon null yields _icon.
            Sprite selectedIcon = useThinIcon && _thinIcon != null ? _thinIcon : _icon;
            ToolbarButtonView buttonView = ToolbarButtonFactory.Create(template, parent, "VIT_SortType", selectedIcon, buttonWidth, buttonHeight, iconSize);

            // Clears inherited listeners so only OnClick fires.
            buttonView.Button.onClick.RemoveAllListeners();
            buttonView.Button.onClick.AddListener(OnClick);

            TooltipUtility.Add(buttonView.GameObject, "$vit_sort_type", "$vit_sort_type_desc");
        }

        private static void OnClick()
        {
            InventoryGui gui = InventoryGui.instance;
            // Returns before touching SortState when no InventoryGui exists.
            if (gui == null) return;

            // Type defaults to ascending; saving after the sort lets the next click reverse it.
            bool ascending = SortState.GetNextDirection(ContainerSortMode.Type, defaultAscending: true);
            InventorySorter.SortOpenContainer(gui, ContainerSortMode.Type, ascending);
            SortState.Set(ContainerSortMode.Type, ascending);
        }
    }
}

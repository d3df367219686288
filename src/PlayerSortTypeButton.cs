/*
 * Adds a toolbar button that sorts the player's inventory by item type through
 * PlayerInventorySorter. The first click sorts ascending, and later clicks alternate through
 * PlayerSortState. It uses the thin type icon, which SortTypeButton loads only on request.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VanillaInventoryPlus
{
    internal static class PlayerSortTypeButton
    {
        private static Sprite _icon;

        internal static Sprite GetIconSprite()
        {
            // Loaded on the first call and cached; a null result is retried on the next call.
            if (_icon == null) _icon = SpriteLoader.Load("sort_type_thin.png");
            return _icon;
        }

        internal static void Create(GameObject template, Transform parent, float buttonWidth, float buttonHeight, float iconSize)
        {
            ToolbarButtonView buttonView = ToolbarButtonFactory.Create(template, parent, "VIT_PlayerSortType", GetIconSprite(), buttonWidth, buttonHeight, iconSize);
            // Removes listeners already present so only OnClick fires.
            buttonView.Button.onClick.RemoveAllListeners();
            buttonView.Button.onClick.AddListener(OnClick);

            TooltipUtility.Add(buttonView.GameObject, "$vit_sort_type", "$vit_sort_type_desc");
        }

        private static void OnClick()
        {
            InventoryGui gui = InventoryGui.instance;
            // If InventoryGui has no instance, the stored direction stays unchanged because
            // nothing below runs.
            if (gui == null) return;

            // Read the next direction before sorting and record it afterwards so repeated clicks
            // toggle; type defaults to ascending.
            bool ascending = PlayerSortState.GetNextDirection(ContainerSortMode.Type, defaultAscending: true);
            PlayerInventorySorter.Sort(gui, ContainerSortMode.Type, ascending);
            PlayerSortState.Set(ContainerSortMode.Type, ascending);
        }
    }
}

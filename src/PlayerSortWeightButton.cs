/*
 * Adds a toolbar button that sorts the player's inventory by weight through PlayerInventorySorter.
 * The first click sorts descending, and later clicks reverse it through PlayerSortState. The icon
 * is cached in a static field after its first load.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VanillaInventoryPlus
{
    internal static class PlayerSortWeightButton
    {
        private static Sprite _icon;

        internal static Sprite GetIconSprite()
        {
            // Cached after the first load; a null sprite is loaded again on the next call.
            if (_icon == null) _icon = SpriteLoader.Load("sort_weight.png");
            return _icon;
        }

        internal static void Create(GameObject template, Transform parent, float buttonWidth, float buttonHeight, float iconSize)
        {
            ToolbarButtonView buttonView = ToolbarButtonFactory.Create(template, parent, "VIT_PlayerSortWeight", GetIconSprite(), buttonWidth, buttonHeight, iconSize);
            // Clears existing listeners so a click runs only OnClick.
            buttonView.Button.onClick.RemoveAllListeners();
            buttonView.Button.onClick.AddListener(OnClick);

            TooltipUtility.Add(buttonView.GameObject, "$vit_sort_weight", "$vit_sort_weight_desc");
        }

        private static void OnClick()
        {
            InventoryGui gui = InventoryGui.instance;
            // Without an InventoryGui instance, the click leaves both the inventory and
            // PlayerSortState untouched.
            if (gui == null) return;

            // Unlike name and type, weight starts descending (defaultAscending false); the state is
            // saved after the sort so the next click reverses it.
            bool ascending = PlayerSortState.GetNextDirection(ContainerSortMode.Weight, defaultAscending: false);
            PlayerInventorySorter.Sort(gui, ContainerSortMode.Weight, ascending);
            PlayerSortState.Set(ContainerSortMode.Weight, ascending);
        }
    }
}

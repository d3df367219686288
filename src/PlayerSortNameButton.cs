/*
 * Adds a toolbar button that sorts the player's own inventory by name through
 * PlayerInventorySorter. The direction flips on each click and is kept in PlayerSortState, which
 * is separate from the SortState used by the container sort buttons. The icon is loaded once and
 * cached in a static field.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VanillaInventoryPlus
{
    internal static class PlayerSortNameButton
    {
        private static Sprite _icon;

        internal static Sprite GetIconSprite()
        {
            // The sprite is cached after the first load; a null result is retried on the next
            // call.
            if (_icon == null) _icon = SpriteLoader.Load("sort_name.png");
            return _icon;
        }

        internal static void Create(GameObject template, Transform parent, float buttonWidth, float buttonHeight, float iconSize)
        {
            ToolbarButtonView buttonView = ToolbarButtonFactory.Create(template, parent, "VIT_PlayerSortName", GetIconSprite(), buttonWidth, buttonHeight, iconSize);
            // Clears existing listeners so a click runs only OnClick.
            buttonView.Button.onClick.RemoveAllListeners();
            buttonView.Button.onClick.AddListener(OnClick);

            TooltipUtility.Add(buttonView.GameObject, "$vit_sort_name", "$vit_sort_name_desc");
        }

        private static void OnClick()
        {
            InventoryGui gui = InventoryGui.instance;
            // With no InventoryGui instance, the click returns before sort state is read or
            // written.
            if (gui == null) return;

            // Direction is computed before sorting and stored only after, so the next click can
            // toggle from the last applied state; name defaults to ascending.
            bool ascending = PlayerSortState.GetNextDirection(ContainerSortMode.Name, defaultAscending: true);
            PlayerInventorySorter.Sort(gui, ContainerSortMode.Name, ascending);
            PlayerSortState.Set(ContainerSortMode.Name, ascending);
        }
    }
}

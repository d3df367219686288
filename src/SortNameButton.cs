/*
 * Adds a toolbar button that sorts the open container by name through
 * InventorySorter.SortOpenContainer. The direction alternates per click in SortState, the same
 * state that StackAllButton and TakeAllButton clear after their actions.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VanillaInventoryPlus
{
    internal static class SortNameButton
    {
        private static Sprite _icon;

        internal static void Create(GameObject template, Transform parent, float buttonWidth, float buttonHeight, float iconSize)
        {
            // The icon is loaded on the first Create and shared by later buttons; a failed load is
            // retried on the next Create.
            if (_icon == null)
            {
                _icon = SpriteLoader.Load("sort_name.png");
            }

            ToolbarButtonView buttonView = ToolbarButtonFactory.Create(template, parent, "VIT_SortName", _icon, buttonWidth, buttonHeight, iconSize);

            // Removes listeners already on the button so only OnClick runs.
            buttonView.Button.onClick.RemoveAllListeners();
            buttonView.Button.onClick.AddListener(OnClick);

            TooltipUtility.Add(buttonView.GameObject, "$vit_sort_name", "$vit_sort_name_desc");
        }

        private static void OnClick()
        {
            InventoryGui gui = InventoryGui.instance;
            // No GUI instance means there is no open container to sort, so the click is ignored.
            if (gui == null) return;

            // Next direction is read before sorting and saved after, so clicks alternate; name
            // defaults to ascending.
            bool ascending = SortState.GetNextDirection(ContainerSortMode.Name, defaultAscending: true);
            InventorySorter.SortOpenContainer(gui, ContainerSortMode.Name, ascending);
            SortState.Set(ContainerSortMode.Name, ascending);
        }
    }
}

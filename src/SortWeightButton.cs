/*
 * Adds a toolbar button that sorts the open container by weight through InventorySorter,
 * descending on the first click and alternating afterwards in SortState. The icon is loaded once
 * and cached.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VanillaInventoryPlus
{
    internal static class SortWeightButton
    {
        private static Sprite _icon;

        internal static void Create(GameObject template, Transform parent, float buttonWidth, float buttonHeight, float iconSize)
        {
            // Loaded on the first Create and reused; a null sprite is retried next time.
            if (_icon == null)
            {
                _icon = SpriteLoader.Load("sort_weight.png");
            }

            ToolbarButtonView buttonView = ToolbarButtonFactory.Create(template, parent, "VIT_SortWeight", _icon, buttonWidth, buttonHeight, iconSize);

            // Removes existing listeners so only OnClick handles clicks.
            buttonView.Button.onClick.RemoveAllListeners();
            buttonView.Button.onClick.AddListener(OnClick);

            TooltipUtility.Add(buttonView.GameObject, "$vit_sort_weight", "$vit_sort_weight_desc");
        }

        private static void OnClick()
        {
            InventoryGui gui = InventoryGui.instance;
            // The click does nothing if the GUI instance is missing.
            if (gui == null) return;

            // Weight starts descending, unlike name and type; state is stored after sorting so the
            // next click toggles.
            bool ascending = SortState.GetNextDirection(ContainerSortMode.Weight, defaultAscending: false);
            InventorySorter.SortOpenContainer(gui, ContainerSortMode.Weight, ascending);
            SortState.Set(ContainerSortMode.Weight, ascending);
        }
    }
}

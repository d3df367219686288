/*
 * Replaces the vanilla stack-all button with a toolbar clone. A click first runs the vanilla
 * handler, then merges the partial stacks left in the open container, then clears SortState. The
 * compaction reads the GUI's private current container through Harmony's Traverse. Only when some
 * stack actually changed does it call the inventory's Changed, the container's Save and the GUI's
 * UpdateContainer by reflection, in that order.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace VanillaInventoryPlus
{
    internal static class StackAllButton
    {
        private static Sprite _icon;

        internal static void Create(Transform source, Transform parent, float buttonWidth, float buttonHeight, float iconSize, bool useThinIcon)
        {
            // With no source or parent nothing is built, and the vanilla button stays visible.
            if (source == null || parent == null) return;

            Button vanillaButton = source.GetComponent<Button>();
            // The new handler needs the vanilla Button to invoke, so a source without one is left
            // as it is.
            if (vanillaButton == null)
            {
                return;
            }

            if (_icon == null)
            {
                _icon = SpriteLoader.Load("stack.png");
            }

            ToolbarButtonView buttonView = ToolbarButtonFactory.Create(source.gameObject, parent, "VIT_StackAll", _icon, buttonWidth, buttonHeight, iconSize);
            buttonView.Button.onClick.RemoveAllListeners();
            buttonView.Button.onClick.AddListener(() =>
            {
                // The vanilla action runs first, so compaction works on whatever stacks remain in
                // the container after it.
                vanillaButton.onClick.Invoke();
                CompactCurrentContainer();
                SortState.Clear();
            });
            TooltipUtility.AddDynamic(
                buttonView.GameObject,
                "$vit_stack_all",
                () => NearbyContainersTooltip.ForStackAll());

            // Vanilla-кнопку не удаляем, только делаем неактивной.
            source.gameObject.SetActive(false);
        }

        // Дозаполняет неполные стаки в открытом контейнере до максимального размера.
        private static void CompactCurrentContainer()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null) return;

            Container container = Traverse.Create(gui).Field<Container>("m_currentContainer").Value;
            if (container == null) return;

            Inventory inventory = container.GetInventory();
            if (inventory == null) return;

            // Works on a copy so that removed items can be nulled in the list without touching the
            // inventory's own collection during the loops.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(inventory.GetAllItems());
            bool changed = false;

            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData target = items[i];
                if (target == null || target.m_shared == null) continue;

                int maxStack = target.m_shared.m_maxStackSize;
                // Items that cannot stack (max 1) or are already full are never targets.
                if (maxStack <= 1 || target.m_stack >= maxStack) continue;

                // A greedy pass in which each non-full stack pulls from later matching stacks in
                // list order. For example, with a maximum of 50 and stacks of 30, 40 and 15: the
                // first takes 20 (giving 50, 20, 15), then the second takes 15 (giving 50, 35, 0),
                // and the empty third is removed.
                for (int j = i + 1; j < items.Count; j++)
                {
                    ItemDrop.ItemData source = items[j];
                    if (source == null || source.m_shared == null) continue;
                    if (!CanStackTogether(target, source)) continue;

                    int missing = maxStack - target.m_stack;
                    // Once the target is full, the remaining sources are not scanned.
                    if (missing <= 0) break;

                    int move = Mathf.Min(missing, source.m_stack);
                    if (move <= 0) continue;

                    target.m_stack += move;
                    source.m_stack -= move;
                    changed = true;

                    if (source.m_stack <= 0)
                    {
                        inventory.RemoveItem(source);
                        // Nulling the slot makes later passes skip the removed item both as a
                        // target and as a source.
                        items[j] = null;
                    }
                }
            }

            if (!changed) return;

            // These refresh calls run only after at least one transfer.
            Traverse.Create(inventory).Method("Changed", true, false).GetValue();
            Traverse.Create(container).Method("Save").GetValue();
            Traverse.Create(gui).Method("UpdateContainer").GetValue();
        }

        private static bool CanStackTogether(ItemDrop.ItemData first, ItemDrop.ItemData second)
        {
            // A null item or null shared data gives false. Otherwise items merge only when both
            // can hold more than one and they match in shared name, quality and variant.
            if (first == null || second == null || first.m_shared == null || second.m_shared == null) return false;

            // m_maxStackSize живёт в m_shared (SharedData), не на ItemData напрямую.
            if (first.m_shared.m_maxStackSize <= 1 || second.m_shared.m_maxStackSize <= 1) return false;
            return first.m_shared.m_name == second.m_shared.m_name
                   && first.m_quality == second.m_quality
                   && first.m_variant == second.m_variant;
        }
    }
}

/*
 * Replaces the vanilla take-all button with a clone anchored below the container panel, sized from
 * the original and shown as text or as an icon according to ModConfig.TakeAllMode. A click is
 * ignored while TakeAllButtonDock reports a held modifier or a drag, or while the clone's dock
 * suppresses clicks. Otherwise the vanilla handler runs and SortState is cleared. The original is
 * deactivated, not destroyed, so its Button stays available for the clone to invoke.
 */
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;

namespace VanillaInventoryPlus
{
    /// <summary>
    /// "Take all" button. Clones the vanilla take-all button, hides the original,
    /// and shows either the text or an icon depending on ModConfig.
    /// </summary>
    internal static class TakeAllButton
    {
        private static Sprite _icon;

        /// <summary>
        /// Gap below the parent's bottom edge; the clone's top edge sits at anchoredPosition y =
        /// -12.
        /// </summary>
        internal const float BottomMargin = 12f;
        /// <summary>
        /// Subtracted from the button height to size the icon; a height of 30 gives a 26 by 26
        /// icon.
        /// </summary>
        private const float IconPadding = 4f;

        /// <summary>
        /// Создаёт клон кнопки Take All под панелью контейнера.
        /// </summary>
        internal static void Create(Transform originalTakeAll)
        {
            if (originalTakeAll == null) return;

            RectTransform rect = originalTakeAll.GetComponent<RectTransform>();
            Button vanillaButton = originalTakeAll.GetComponent<Button>();
            if (rect == null || vanillaButton == null) return;

            if (_icon == null) _icon = SpriteLoader.Load("take_all.png");

            // Размеры из vanilla-кнопки: сначала rect.rect, затем sizeDelta,
            // иначе значения по умолчанию.
            float w = GetWidth(rect, 100f);
            float h = GetHeight(rect, 30f);

            GameObject clone = Object.Instantiate(originalTakeAll.gameObject, originalTakeAll.parent);
            clone.name = "VIT_TakeAll";

            RectTransform cloneRect = clone.GetComponent<RectTransform>();
            Button cloneButton = clone.GetComponent<Button>();

            // If the clone lacks either component, it is destroyed and the original stays active
            // and unchanged.
            if (cloneRect == null || cloneButton == null)
            {
                Object.Destroy(clone);
                return;
            }

            // Once the anchors below coincide, sizeDelta is the clone's full width and height.
            cloneRect.sizeDelta = new Vector2(w, h);

            // LayoutElement родителя переназначит размер — жёстко фиксируем.
            LayoutElement layout = clone.GetComponent<LayoutElement>();
            if (layout != null)
            {
                layout.minWidth = w;
                layout.preferredWidth = w;
                layout.minHeight = h;
                layout.preferredHeight = h;
                layout.flexibleWidth = 0f;
                layout.flexibleHeight = 0f;
            }

            // Позиционирование под панелью: якорь на нижнем центре родителя,
            // pivot по верхнему краю, отступ вниз.
            cloneRect.anchorMin = new Vector2(0.5f, 0f);
            cloneRect.anchorMax = new Vector2(0.5f, 0f);
            cloneRect.pivot = new Vector2(0.5f, 1f);
            cloneRect.anchoredPosition = new Vector2(0f, -BottomMargin);

            ApplyDisplayMode(clone, w, h);

            cloneButton.onClick.RemoveAllListeners();
            cloneButton.onClick.AddListener(() =>
            {
                // Клик не срабатывает при зажатом модификаторе, во время
                // перетаскивания или сразу после него.
                if (TakeAllButtonDock.ModifierHeld || TakeAllButtonDock.IsDragging) return;

                // The dock is looked up on each click and may be absent, in which case only the
                // static checks above apply.
                TakeAllButtonDock dock = clone.GetComponent<TakeAllButtonDock>();
                if (dock != null && dock.SuppressClick) return;

                // Unity's overloaded null check also skips the invoke if the original button has
                // been destroyed in the meantime.
                if (vanillaButton != null) vanillaButton.onClick.Invoke();
                SortState.Clear();
            });

            TooltipUtility.Add(clone, "$vit_take_all", "$vit_take_all_desc");

            // Being the last sibling draws the clone above its siblings.
            clone.transform.SetAsLastSibling();
            clone.SetActive(true);

            // Vanilla-кнопку скрываем, не уничтожаем.
            originalTakeAll.gameObject.SetActive(false);
        }

        private static void ApplyDisplayMode(GameObject buttonObject, float buttonWidth, float buttonHeight)
        {
            // Any mode other than Text takes the icon path below.
            TakeAllDisplayMode mode = ModConfig.TakeAllMode.Value;

            // Inactive children are included, so text objects hidden earlier are still found.
            TMPro.TMP_Text[] texts = buttonObject.GetComponentsInChildren<TMPro.TMP_Text>(true);
            if (mode == TakeAllDisplayMode.Text)
            {
                foreach (TMPro.TMP_Text text in texts) text.gameObject.SetActive(true);
                return;
            }

            foreach (TMPro.TMP_Text text in texts) text.gameObject.SetActive(false);

            // A new centered Icon child is added over the cloned background; the cloned text is
            // hidden instead of removed.
            GameObject iconObject = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconObject.transform.SetParent(buttonObject.transform, false);

            RectTransform iconRect = iconObject.GetComponent<RectTransform>();
            iconRect.anchorMin = new Vector2(0.5f, 0.5f);
            iconRect.anchorMax = new Vector2(0.5f, 0.5f);
            iconRect.pivot = new Vector2(0.5f, 0.5f);
            iconRect.anchoredPosition = Vector2.zero;

            // For example, a height of 30 gives 26, while a height of 10 would give 6 and is
            // raised to the minimum of 8.
            float size = Mathf.Max(8f, buttonHeight - IconPadding);
            iconRect.sizeDelta = new Vector2(size, size);

            Image image = iconObject.GetComponent<Image>();
            image.sprite = _icon;
            image.preserveAspect = true;
            image.raycastTarget = false;
            // Uses white when the IconColor config entry is missing.
            image.color = ModConfig.IconColor != null ? ModConfig.IconColor.Value : Color.white;
        }

        private static float GetWidth(RectTransform rect, float fallback)
        {
            // Prefers the laid-out rect width, then sizeDelta, and treats values of 1 or less as
            // unset. For example, a rect width of 0 with a sizeDelta.x of 120 returns 120; if both
            // are 0, the fallback of 100 from Create is returned.
            if (rect != null && rect.rect.width > 1f) return rect.rect.width;
            if (rect != null && rect.sizeDelta.x > 1f) return rect.sizeDelta.x;
            return fallback;
        }

        private static float GetHeight(RectTransform rect, float fallback)
        {
            // Same order as GetWidth for height; Create passes 30 as the fallback.
            if (rect != null && rect.rect.height > 1f) return rect.rect.height;
            if (rect != null && rect.sizeDelta.y > 1f) return rect.sizeDelta.y;
            return fallback;
        }
    }
}

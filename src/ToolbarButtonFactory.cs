using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace VanillaInventoryPlus
{
    internal sealed class ToolbarButtonView
    {
        internal Button Button;
        internal GameObject GameObject;
    }

    /// <summary>
    /// Makes a toolbar button from a copy of the vanilla StackAll button, so it keeps the game's
    /// look; the label is hidden and an icon shown instead. Callers replace the copied listeners.
    /// </summary>
    internal static class ToolbarButtonFactory
    {
        internal static ToolbarButtonView Create(GameObject template, Transform parent, string name, Sprite icon,
            float width, float height, float iconSize)
        {
            GameObject go = Object.Instantiate(template, parent);
            go.name = name;
            // The template may already be hidden (StackAllButton hides the vanilla one).
            go.SetActive(true);

            RectTransform rect = go.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(width, height);

            // The toolbar's layout group sizes its children from this; the drag controller reads it
            // too.
            LayoutElement layout = go.GetComponent<LayoutElement>();
            if (layout == null) layout = go.AddComponent<LayoutElement>();
            layout.minWidth = layout.preferredWidth = width;
            layout.minHeight = layout.preferredHeight = height;
            layout.flexibleWidth = layout.flexibleHeight = 0f;

            foreach (TMP_Text text in go.GetComponentsInChildren<TMP_Text>(true)) text.gameObject.SetActive(false);

            GameObject iconObject = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            iconObject.transform.SetParent(go.transform, false);
            RectTransform iconRect = iconObject.GetComponent<RectTransform>();
            iconRect.anchorMin = iconRect.anchorMax = iconRect.pivot = new Vector2(0.5f, 0.5f);
            iconRect.anchoredPosition = Vector2.zero;
            iconRect.sizeDelta = new Vector2(iconSize, iconSize);
            Image image = iconObject.GetComponent<Image>();
            image.sprite = icon;
            image.preserveAspect = true;
            // Clicks pass through the icon to the button beneath it.
            image.raycastTarget = false;
            image.color = ModConfig.IconColor != null ? ModConfig.IconColor.Value : Color.white;

            return new ToolbarButtonView { Button = go.GetComponent<Button>(), GameObject = go };
        }
    }
}

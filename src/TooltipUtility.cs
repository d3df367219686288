using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VanillaInventoryPlus
{
    /// <summary>
    /// Hover tooltips for the plugin's controls. Keys may come with or without "$"; texts are
    /// translated and built when the pointer enters, so they show the state of that moment.
    /// </summary>
    internal static class TooltipUtility
    {
        internal static void Add(GameObject target, string titleKey, string descKey, Func<string> hotkeyTextProvider = null)
        {
            AddDynamic(target, titleKey, null, null, descKey, null, hotkeyTextProvider);
        }

        /// <summary>
        /// A title provider wins over the title key. The description is the translated key, then
        /// the provider's text; the hotkey line follows when the provider returns a key.
        /// </summary>
        internal static void AddDynamic(GameObject target, string titleKey, Func<string> description,
            TMP_Text fontSource = null, string descKey = null, Func<string> title = null,
            Func<string> hotkeyTextProvider = null)
        {
            // Adding again to the same object replaces its tooltip instead of stacking a second one.
            TooltipTrigger trigger = target.GetComponent<TooltipTrigger>();
            if (trigger == null) trigger = target.AddComponent<TooltipTrigger>();
            trigger.TitleKey = titleKey;
            trigger.Title = title;
            trigger.DescKey = descKey;
            trigger.Description = description;
            trigger.Hotkey = hotkeyTextProvider;
            trigger.FontSource = fontSource;
        }
    }

    internal sealed class TooltipTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal string TitleKey, DescKey;
        internal Func<string> Title, Description, Hotkey;
        internal TMP_Text FontSource;

        public void OnPointerEnter(PointerEventData eventData)
        {
            string title = Title != null ? Title() : LocalizationManager.Translate(TitleKey);
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(DescKey)) lines.Add(LocalizationManager.Translate(DescKey));
            string description = Description != null ? Description() : null;
            if (!string.IsNullOrEmpty(description)) lines.Add(description);
            string hotkey = Hotkey != null ? Hotkey() : null;
            if (!string.IsNullOrEmpty(hotkey))
                lines.Add(string.Format(LocalizationManager.Translate("$vit_hotkey"), hotkey));
            TooltipManager.Show(this, title, string.Join("\n", lines));
        }

        // Only the control whose tooltip is shown hides it, whatever order enter and exit come in.
        public void OnPointerExit(PointerEventData eventData)
        {
            if (TooltipManager.Owner == this) TooltipManager.Hide();
        }

        // A control that goes away under the pointer takes its tooltip with it.
        private void OnDisable()
        {
            if (TooltipManager.Owner == this) TooltipManager.Hide();
        }
    }

    /// <summary>
    /// One tooltip for the whole plugin: "VIT_Tooltip" with "Title" and "Text" children, made under
    /// the hovered control's canvas, placed beside the control and deactivated on hide.
    /// </summary>
    internal static class TooltipManager
    {
        private const float Padding = 6f;
        private const float Offset = 8f;
        private const float MaxTextWidth = 320f;

        private static GameObject _tooltip;
        private static TextMeshProUGUI _title;
        private static TextMeshProUGUI _text;
        private static readonly Vector3[] Corners = new Vector3[4];

        internal static TooltipTrigger Owner { get; private set; }

        internal static void Show(TooltipTrigger owner, string title, string text)
        {
            if (owner == null || (string.IsNullOrEmpty(title) && string.IsNullOrEmpty(text)))
            {
                Hide();
                return;
            }
            Canvas canvas = owner.GetComponentInParent<Canvas>();
            Transform root = canvas != null ? canvas.transform : owner.transform.root;
            // The font comes from the given source, else from any text of the control (a cloned
            // button keeps its hidden label), else from any text on the canvas.
            TMP_Text fontSource = owner.FontSource != null ? owner.FontSource
                : owner.GetComponentInChildren<TMP_Text>(true) ?? root.GetComponentInChildren<TMP_Text>(true);
            if (_tooltip == null) Create(root, fontSource);
            else if (_tooltip.transform.parent != root) _tooltip.transform.SetParent(root, false);
            if (fontSource != null && fontSource.font != null) _title.font = _text.font = fontSource.font;

            _title.text = title ?? string.Empty;
            _text.text = text ?? string.Empty;
            _title.gameObject.SetActive(!string.IsNullOrEmpty(title));
            _text.gameObject.SetActive(!string.IsNullOrEmpty(text));
            Vector2 titleSize = string.IsNullOrEmpty(title) ? Vector2.zero : _title.GetPreferredValues(title);
            Vector2 textSize = string.IsNullOrEmpty(text) ? Vector2.zero
                : _text.GetPreferredValues(text, MaxTextWidth, 0f);
            float width = Mathf.Min(MaxTextWidth, Mathf.Max(titleSize.x, textSize.x));
            Place(_title.rectTransform, Padding, width, titleSize.y);
            Place(_text.rectTransform, Padding + titleSize.y, width, textSize.y);

            RectTransform rect = (RectTransform)_tooltip.transform;
            rect.sizeDelta = new Vector2(width + Padding * 2f, titleSize.y + textSize.y + Padding * 2f);
            // Beside the control's top-right corner, kept inside the canvas.
            RectTransform target = owner.transform as RectTransform;
            RectTransform space = root as RectTransform;
            Vector3 corner = owner.transform.position;
            if (target != null)
            {
                target.GetWorldCorners(Corners);
                corner = Corners[2];
            }
            Vector3 local = root.InverseTransformPoint(corner);
            float x = local.x + Offset, y = local.y + Offset;
            if (space != null)
            {
                x = Mathf.Min(x, space.rect.xMax - rect.sizeDelta.x);
                y = Mathf.Min(y, space.rect.yMax - rect.sizeDelta.y);
            }
            rect.localPosition = new Vector3(x, y, 0f);
            _tooltip.transform.SetAsLastSibling();
            _tooltip.SetActive(true);
            Owner = owner;
        }

        internal static void Hide()
        {
            Owner = null;
            if (_tooltip != null) _tooltip.SetActive(false);
        }

        private static void Create(Transform root, TMP_Text fontSource)
        {
            // Built inactive and shown once its texts have a font.
            _tooltip = new GameObject("VIT_Tooltip", typeof(RectTransform), typeof(Image));
            _tooltip.SetActive(false);
            _tooltip.transform.SetParent(root, false);
            RectTransform rect = (RectTransform)_tooltip.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = Vector2.zero;
            Image background = _tooltip.GetComponent<Image>();
            background.color = new Color(0f, 0f, 0f, 0.85f);
            background.raycastTarget = false;
            _title = CreateText("Title", fontSource, FontStyles.Bold);
            _text = CreateText("Text", fontSource, FontStyles.Normal);
        }

        private static TextMeshProUGUI CreateText(string name, TMP_Text fontSource, FontStyles style)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(_tooltip.transform, false);
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            if (fontSource != null) text.font = fontSource.font;
            text.fontSize = 16f;
            text.fontStyle = style;
            text.color = Color.white;
            text.alignment = TextAlignmentOptions.Left;
            text.raycastTarget = false;
            return text;
        }

        // Lays a text out from the tooltip's top-left corner, top down.
        private static void Place(RectTransform rect, float top, float width, float height)
        {
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(Padding, -top);
        }
    }
}

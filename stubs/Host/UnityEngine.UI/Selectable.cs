// Stand-in for UnityEngine.UI's Selectable, ColorBlock, Navigation and Button: a Button runs onClick on a left click
// while it is active and interactable (its own flag and every CanvasGroup above it). No colour transitions are drawn.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f), highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
            pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f), selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f)
        };
    }

    public struct Navigation
    {
        public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }
        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint }

        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };

        // Interactable unless an enabled CanvasGroup up the parent chain says no; a group that ignores its parents ends the walk.
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                bool ignoreParents = false;
                foreach (CanvasGroup group in t.GetComponents<CanvasGroup>())
                {
                    if (!group.enabled) continue;
                    if (!group.interactable) return false;
                    ignoreParents |= group.ignoreParentGroups;
                }
                if (ignoreParents) break;
            }
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }
}

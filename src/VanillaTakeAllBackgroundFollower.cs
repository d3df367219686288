/*
 * Moves the storage panel's Take All button so it mirrors the Stack All button: it sits as far in
 * from the panel background's left edge as Stack All sits from the right edge, with its top level
 * with Stack All's top. Install attaches the follower, saves the button's original anchors and
 * position, and places the button at once; Remove puts those values back and destroys the
 * follower.
 */
using UnityEngine;

namespace VanillaInventoryPlus;

/// <summary>
/// Runs after the toolbar follower, whose order is 900, so Stack All has already been placed when
/// this reads its corners.
/// </summary>
[DefaultExecutionOrder(1100)]
internal sealed class VanillaTakeAllBackgroundFollower : MonoBehaviour
{
    private readonly Vector3[] _corners = new Vector3[4];
    private readonly Vector3[] _referenceCorners = new Vector3[4];
    private readonly Vector3[] _buttonCorners = new Vector3[4];
    private RectTransform _button;
    private RectTransform _background;
    private RectTransform _reference;
    private RectTransform _parent;
    private Vector2 _anchorMin;
    private Vector2 _anchorMax;
    private Vector2 _anchoredPosition;

    internal static void Install(Transform button, Transform container, Transform stackAll)
    {
        var buttonRect = button as RectTransform;
        // Install does nothing if the button, its parent, the background or the reference button
        // is missing, so no follower is attached in that case.
        var parent = button != null ? button.parent as RectTransform : null;
        var background = InventoryUiBuilder.FindStorageBackground(container);
        var reference = stackAll as RectTransform;
        if (buttonRect == null || parent == null || background == null || reference == null) return;

        var follower = button.gameObject.AddComponent<VanillaTakeAllBackgroundFollower>();
        follower._button = buttonRect;
        follower._parent = parent;
        follower._background = background;
        follower._reference = reference;
        // Saved only so Remove can restore the button's original layout.
        follower._anchorMin = buttonRect.anchorMin;
        follower._anchorMax = buttonRect.anchorMax;
        follower._anchoredPosition = buttonRect.anchoredPosition;

        // Anchors are set to the parent's top-left before the first placement.
        buttonRect.anchorMax = buttonRect.anchorMin = new Vector2(0f, 1f);
        follower.LateUpdate();
    }

    private void LateUpdate()
    {
        if (_button == null || _parent == null || _background == null || _reference == null) return;

        _background.GetWorldCorners(_corners);
        _reference.GetWorldCorners(_referenceCorners);
        _button.GetWorldCorners(_buttonCorners);

        var panelLeft = _parent.InverseTransformPoint(_corners[1]);
        var panelRight = _parent.InverseTransformPoint(_corners[2]);
        var stackAllRight = _parent.InverseTransformPoint(_referenceCorners[2]);
        var currentTopLeft = _parent.InverseTransformPoint(_buttonCorners[1]);
        // For example, a panel spanning x 0 to 500 with Stack All's right edge at 480 puts Take
        // All's left edge at 20.
        var desiredTopLeft = new Vector3(
            panelLeft.x + (panelRight.x - stackAllRight.x),
            stackAllRight.y,
            currentTopLeft.z);

        // Moving by the difference between current and desired top-left corners works whatever the
        // button's pivot is.
        _button.localPosition += desiredTopLeft - currentTopLeft;
    }

    internal static void Remove(Transform button)
    {
        if (button == null) return;

        var follower = button.GetComponent<VanillaTakeAllBackgroundFollower>();
        if (follower == null) return;

        // Disabling first stops LateUpdate from running again before the deferred Destroy takes
        // effect and moving the button after it is restored.
        follower.enabled = false;
        if (follower._button != null)
        {
            follower._button.anchorMin = follower._anchorMin;
            follower._button.anchorMax = follower._anchorMax;
            follower._button.anchoredPosition = follower._anchoredPosition;
        }

        Destroy(follower);
    }
}

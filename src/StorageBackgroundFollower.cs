/*
 * Keeps a storage background RectTransform taller by a fixed extra height whenever something else
 * resizes it. Setup stores the target and the extra amount. LateUpdate runs late in the frame
 * because of the execution order, regrows the rect and pins its top-left corner in place. It turns
 * itself off after a run of rapid repeated changes.
 */
using UnityEngine;

namespace VanillaInventoryPlus
{
    [DefaultExecutionOrder(500)]
    internal sealed class StorageBackgroundFollower : MonoBehaviour
    {
        private readonly Vector3[] _corners = new Vector3[4];
        private RectTransform _background;
        private float _lastAppliedHeight;
        private float _addedHeight;
        private int _recentCorrections;
        private int _lastCorrectionFrame;

        internal void Setup(RectTransform background, float addedHeight)
        {
            _background = background;
            _addedHeight = Mathf.Max(0f, addedHeight);
            // Recording the starting height means no extension happens until the height moves at
            // least one unit away from this value.
            _lastAppliedHeight = background != null ? background.rect.height : 0f;
        }

        private void LateUpdate()
        {
            if (_background == null || _addedHeight < 0.01f || !gameObject.activeInHierarchy ||
                !_background.gameObject.activeInHierarchy || ModConfig.ExtendStorageBackground == null ||
                !ModConfig.ExtendStorageBackground.Value) return;
            var current = _background.rect.height;
            if (current <= 1f || Mathf.Abs(current - _lastAppliedHeight) < 1f) return;
            // A correction within five frames of the previous one extends the streak, and a slower
            // one resets it to zero, so the sixth chained correction trips the cutoff below.
            if (Time.frameCount - _lastCorrectionFrame < 5) _recentCorrections++; else _recentCorrections = 0;
            _lastCorrectionFrame = Time.frameCount;
            if (_recentCorrections > 5)
            {
                enabled = false;
                Plugin.Log.LogWarning("[VIP BOTTOM v2] Storage Bkg changes too frequently; dynamic extension disabled until next UI rebuild.");
                return;
            }
            _background.GetWorldCorners(_corners);
            var topLeft = _corners[1];
            _background.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, current + _addedHeight);
            _background.GetWorldCorners(_corners);
            // Shifting by the top-left corner's world displacement makes the extra height grow
            // downward whatever the pivot is.
            _background.position += topLeft - _corners[1];
            _lastAppliedHeight = _background.rect.height;
        }
    }
}

/*
 * Hides UI panels by driving a CanvasGroup on each root to zero alpha with raycasts and
 * interaction off, then restores the recorded values. A static table keeps one record per root for
 * all instances, so several owners can hold the same panel and only the last release restores it.
 * A release on destroy is deferred by frame count. A static willRenderCanvases hook re-applies the
 * hidden state before each render, performs deferred restores that are due, drops destroyed roots
 * and unsubscribes once the table is empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace VanillaInventoryPlus
{
    internal sealed class SourcePanelVisibility
    {
        /// <summary>
        /// Roots this instance currently holds hidden; a root stays in Shared until its last holder
        /// lets go.
        /// </summary>
        private readonly HashSet<Transform> _owned = new HashSet<Transform>();
        /// <summary>
        /// Original CanvasGroup values are captured once, by the Hide that creates the record, so
        /// later Hides never record the already-hidden state as original.
        /// </summary>
        private static readonly Dictionary<Transform, HiddenPanel> Shared = new Dictionary<Transform, HiddenPanel>();
        /// <summary>
        /// Collects entries during BeforeCanvasRender so they can be removed after enumeration,
        /// because Shared cannot change while it is iterated.
        /// </summary>
        private static readonly List<Transform> Stale = new List<Transform>();
        private static bool _subscribed;
        private sealed class HiddenPanel
        {
            internal CanvasGroup Group;
            internal float OriginalAlpha;
            internal bool OriginalBlocksRaycasts;
            internal bool OriginalInteractable;
            internal bool AddedByUs;
            internal readonly HashSet<SourcePanelVisibility> Owners = new HashSet<SourcePanelVisibility>();
            /// <summary>
            /// Frame at or after which an ownerless panel is restored; -1 means no deferred restore
            /// is pending, and Hide resets it to cancel one.
            /// </summary>
            internal int ReleaseAfterFrame = -1;
        }

        /// <summary>
        /// Runs action with the interactable flag of every hidden panel at or above source set back
        /// to its recorded value. If any such panel did not originally block raycasts, nothing is
        /// changed and action is not run.
        /// </summary>
        internal static void WithInteraction(Transform source, Action action)
        {
            var temporaryPanels = new List<KeyValuePair<Transform, HiddenPanel>>();
            foreach (var entry in Shared)
            {
                if (entry.Key != null && (source == entry.Key || source.IsChildOf(entry.Key)) && entry.Value.Group != null)
                {
                    // Never re-enable a panel that the original prefab intentionally left
                    // non-interactable. A source-owned interactable can be disabled while its
                    // off-screen mirror leases the row, so a timed release is not ownership.
                    if (!entry.Value.OriginalBlocksRaycasts) return;
                    temporaryPanels.Add(entry);
                }
            }

            try
            {
                foreach (var entry in temporaryPanels)
                    entry.Value.Group.interactable = entry.Value.OriginalInteractable;
                action();
            }
            finally
            {
                foreach (var entry in temporaryPanels)
                {
                    // Interaction is blocked again only if the record is unchanged and still
                    // owned; a panel released during action keeps the state its release set.
                    if (Shared.TryGetValue(entry.Key, out HiddenPanel current)
                        && ReferenceEquals(current, entry.Value)
                        && current.Group != null
                        && current.Owners.Count > 0)
                        current.Group.interactable = false;
                }
            }
        }

        internal void Hide(Transform root)
        {
            if (root == null) return;
            EnsureSubscribed();
            // A record whose CanvasGroup was destroyed is rebuilt, and the group's current values
            // become the new originals.
            if (!Shared.TryGetValue(root, out HiddenPanel panel) || panel.Group == null)
            {
                var group = root.GetComponent<CanvasGroup>();
                bool added = group == null;
                if (added) group = root.gameObject.AddComponent<CanvasGroup>();
                panel = new HiddenPanel
                {
                    Group = group,
                    OriginalAlpha = group.alpha,
                    OriginalBlocksRaycasts = group.blocksRaycasts,
                    OriginalInteractable = group.interactable,
                    AddedByUs = added
                };
                Shared[root] = panel;
            }
            _owned.Add(root);
            panel.Owners.Add(this);
            panel.ReleaseAfterFrame = -1;
            panel.Group.alpha = 0f;
            panel.Group.blocksRaycasts = false;
            panel.Group.interactable = false;
        }

        /// <summary>
        /// A null required releases every owned root. The roots are copied out first because
        /// Release removes them from _owned.
        /// </summary>
        internal void RestoreExcept(HashSet<Transform> required)
        {
            var releases = new List<Transform>();
            foreach (Transform root in _owned)
            {
                if (required == null || !required.Contains(root)) releases.Add(root);
            }
            foreach (Transform root in releases) Release(root, false);
        }

        internal void RestoreAll()
        {
            RestoreExcept(null);
        }

        /// <summary>
        /// Panels left without owners are not restored now; BeforeCanvasRender restores them a few
        /// frames later unless another instance hides them again first.
        /// </summary>
        internal void ReleaseOnDestroy()
        {
            var releases = new List<Transform>(_owned);
            foreach (Transform root in releases) Release(root, true);
        }

        private void Release(Transform root, bool defer)
        {
            _owned.Remove(root);
            if (!Shared.TryGetValue(root, out HiddenPanel panel)) return;
            panel.Owners.Remove(this);
            if (panel.Owners.Count != 0) return;
            // For example, a destroy on frame 100 sets 103, and the first canvas render on frame
            // 103 or later restores the panel if it is still ownerless.
            if (defer)
            {
                // Destroy is not a stable vanilla layout boundary: the next open can create
                // a fresh owner before the release runs, and toggling the source here
                // queues another rebuild. Keep the hidden source across the rapid rebuild
                // burst.
                panel.ReleaseAfterFrame = Time.frameCount + 3;
            }
            else
            {
                Restore(root, panel);
                Shared.Remove(root);
            }
        }

        private static void EnsureSubscribed()
        {
            if (_subscribed) return;
            Canvas.willRenderCanvases += BeforeCanvasRender;
            _subscribed = true;
        }

        /// <summary>
        /// Before each canvas render, destroyed roots or groups are dropped, ownerless panels whose
        /// frame has come are restored and dropped, and all others are forced hidden again.
        /// </summary>
        private static void BeforeCanvasRender()
        {
            Stale.Clear();
            foreach (var entry in Shared)
            {
                HiddenPanel panel = entry.Value;
                if (entry.Key == null || panel.Group == null)
                {
                    Stale.Add(entry.Key);
                    continue;
                }
                if (panel.Owners.Count == 0
                    && panel.ReleaseAfterFrame >= 0
                    && Time.frameCount >= panel.ReleaseAfterFrame)
                {
                    Restore(entry.Key, panel);
                    Stale.Add(entry.Key);
                    continue;
                }
                // Vanilla can rebuild the same graphic components with their serialized
                // alpha back to 1, so keep a narrowly-owned source invisible every frame.
                // CanvasGroup zero-alpha vertices are culled before the user can see them.
                if (!Mathf.Approximately(panel.Group.alpha, 0f)) panel.Group.alpha = 0f;
                panel.Group.blocksRaycasts = false;
                panel.Group.interactable = false;
            }
            foreach (Transform root in Stale) Shared.Remove(root);
            Stale.Clear();
            // The next Hide subscribes again through EnsureSubscribed.
            if (Shared.Count == 0 && _subscribed)
            {
                Canvas.willRenderCanvases -= BeforeCanvasRender;
                _subscribed = false;
            }
        }

        private static void Restore(Transform root, HiddenPanel panel)
        {
            if (panel.Group == null) return;
            panel.Group.alpha = panel.OriginalAlpha;
            panel.Group.blocksRaycasts = panel.OriginalBlocksRaycasts;
            panel.Group.interactable = panel.OriginalInteractable;
        }
    }
}

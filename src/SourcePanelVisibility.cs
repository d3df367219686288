namespace VanillaInventoryPlus;

/// <summary>
/// Shares source-panel hiding between mirror builds.
/// </summary>
internal sealed class SourcePanelVisibility {
  /// <summary>
  /// Keyed by source root and shared by every instance, so two mirror builds hiding the same panel
  /// keep one saved copy of its original CanvasGroup state.
  /// </summary>
  private static readonly Dictionary<Transform, HiddenPanel> Shared = [];
  private static readonly List<Transform> Stale = [];
  private static bool _subscribed;

  /// <summary>
  /// Makes the hidden panels that contain source interactable while action runs, then disables them
  /// again. If any such panel originally did not block raycasts, the action is not run at all.
  /// </summary>
  internal static void WithInteraction(Transform source, Action action) {
    // The matches are collected first, so action may change Shared without breaking enumeration,
    // and the finally block touches only these panels.
    List<KeyValuePair<Transform, HiddenPanel>> interactive = [];
    foreach (KeyValuePair<Transform, HiddenPanel> pair in Shared) {
      if (pair.Key == null || (source != pair.Key && !source.IsChildOf(pair.Key))) continue;
      if (pair.Value.Group == null) continue;
      if (!pair.Value.OriginalBlocksRaycasts) return;
      interactive.Add(pair);
    }
    try {
      foreach (KeyValuePair<Transform, HiddenPanel> pair in interactive) pair.Value.Group.interactable = pair.Value.OriginalInteractable;
      action();
    } finally {
      foreach (KeyValuePair<Transform, HiddenPanel> pair in interactive) {
        // Reapply only if the same panel is still registered and still owned. If action released
        // or replaced it, its restored state is left alone.
        if (Shared.TryGetValue(pair.Key, out HiddenPanel panel) && ReferenceEquals(panel, pair.Value) && panel.Group != null && panel.Owners.Count > 0) panel.Group.interactable = false;
      }
    }
  }

  /// <summary>Tracks source panels owned by the current mirror rebuild.</summary>
  private readonly HashSet<Transform> _owned = [];
  private sealed class HiddenPanel {
    internal CanvasGroup? Group;
    internal float OriginalAlpha;
    internal bool OriginalBlocksRaycasts;
    internal bool OriginalInteractable;
    internal bool AddedByUs;
    internal readonly HashSet<SourcePanelVisibility> Owners = [];
    /// <summary>
    /// -1 means no deferred restore is pending.
    /// </summary>
    internal int ReleaseAfterFrame = -1;
  }

  // ==========================
  // Source visibility
  // ==========================

  /// <summary>Hides a source panel without destroying its original controls.</summary>
  internal void Hide(Transform? root) {
    if (root == null) return;
    EnsureSubscribed();
    // The originals are captured only on the first hide. Capturing again would save alpha 0 as the
    // original. A destroyed group is captured afresh.
    if (!Shared.TryGetValue(root, out HiddenPanel panel) || panel.Group == null) {
      CanvasGroup? group = root.GetComponent<CanvasGroup>();
      bool addedByUs = group == null;
      if (group == null) group = root.gameObject.AddComponent<CanvasGroup>();
      panel = new HiddenPanel { Group = group, OriginalAlpha = group.alpha, OriginalBlocksRaycasts = group.blocksRaycasts, OriginalInteractable = group.interactable, AddedByUs = addedByUs };
      Shared[root] = panel;
    }
    _owned.Add(root);
    panel.Owners.Add(this);
    // Hiding again cancels a pending deferred restore, so the panel never reappears between a
    // release and the next rebuild.
    panel.ReleaseAfterFrame = -1;
    panel.Group.alpha = 0f;
    panel.Group.blocksRaycasts = false;
    panel.Group.interactable = false;
  }

  internal void RestoreExcept(HashSet<Transform>? required) {
    List<Transform> releases = [];
    foreach (Transform root in _owned) {
      if (required == null || !required.Contains(root)) releases.Add(root);
    }
    // Release removes from _owned, so the roots are collected before releasing.
    foreach (Transform root in releases) Release(root, false);
  }

  internal void RestoreAll() { RestoreExcept(null); }

  internal void ReleaseOnDestroy() {
    List<Transform> owned = new List<Transform>(_owned);
    foreach (Transform root in owned) Release(root, true);
  }

  private void Release(Transform root, bool defer) {
    _owned.Remove(root);
    if (!Shared.TryGetValue(root, out HiddenPanel panel)) return;
    panel.Owners.Remove(this);
    // Another owner still hides this panel, so it stays hidden.
    if (panel.Owners.Count > 0) return;
    if (defer) {
      // Restored by BeforeCanvasRender instead. A release at frame 100 shows the panel again at
      // frame 103 or later, unless a Hide claims it first.
      panel.ReleaseAfterFrame = Time.frameCount + 3;
    } else {
      Restore(root, panel);
      Shared.Remove(root);
    }
  }

  private static void EnsureSubscribed() {
    if (_subscribed) return;
    // Runs before every canvas render to restate the hidden state and apply deferred restores.
    Canvas.willRenderCanvases += BeforeCanvasRender;
    _subscribed = true;
  }

  private static void BeforeCanvasRender() {
    Stale.Clear();
    foreach (KeyValuePair<Transform, HiddenPanel> pair in Shared) {
      HiddenPanel panel = pair.Value;
      // Entries whose root or group was destroyed are dropped. They go through Stale because
      // Shared cannot change during enumeration.
      if (pair.Key == null || panel.Group == null) { Stale.Add(pair.Key); continue; }
      if (panel.Owners.Count == 0 && panel.ReleaseAfterFrame >= 0) {
        if (Time.frameCount < panel.ReleaseAfterFrame) continue;
        Restore(pair.Key, panel);
        Stale.Add(pair.Key);
        continue;
      }
      // Owned panels are forced hidden every frame, which overrides any changes made elsewhere.
      if (!Mathf.Approximately(panel.Group.alpha, 0f)) panel.Group.alpha = 0f;
      panel.Group.blocksRaycasts = false;
      panel.Group.interactable = false;
    }
    foreach (Transform root in Stale) Shared.Remove(root);
    Stale.Clear();
    // Unsubscribes once nothing is tracked. The next Hide subscribes again.
    if (Shared.Count == 0 && _subscribed) { Canvas.willRenderCanvases -= BeforeCanvasRender; _subscribed = false; }
  }

  private static void Restore(Transform root, HiddenPanel panel) {
      if (panel.Group == null) return;
      panel.Group.alpha = panel.OriginalAlpha;
      panel.Group.blocksRaycasts = panel.OriginalBlocksRaycasts;
      panel.Group.interactable = panel.OriginalInteractable;
  }
}

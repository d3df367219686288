namespace VanillaInventoryPlus;

/// <summary>
/// Mirrors native Valheim stat rows into the configurable side bar per
/// player/storage window settings. Host windows realign to stat content
/// instead of fixed primary stat slots.
/// </summary>
internal static class UniversalSideModuleMirror {
  private static int _openSequence;
  private static readonly InventoryPresentationState Presentation = new();
  /// <summary>
  /// Index 0 is the player side and index 1 the storage side. These owners keep sources hidden
  /// while followers are rebuilt.
  /// </summary>
  private static readonly SourcePanelVisibility[] RebuildVisibility = [new(), new()];
  private static bool _baseTooltipScanWarningLogged;

  /// <summary>
  /// Before a rebuild destroys the followers, their hidden sources are handed to the per-side
  /// owner. CompleteVisibilityHandoff releases them later.
  /// </summary>
  internal static void PreserveSourcesForRebuild(InventoryGui gui) {
    foreach (UniversalSideModuleFollower follower in gui.GetComponentsInChildren<UniversalSideModuleFollower>(true))
      follower.PreserveSourceVisibility(RebuildVisibility[follower.IsStorage ? 1 : 0]);
  }

  internal static void CompleteVisibilityHandoff(bool storage) {
    RebuildVisibility[storage ? 1 : 0].RestoreAll();
  }

  internal static bool IsInventoryOpen => Presentation.IsOpen;
  internal static bool IsInventoryClosing => Presentation.IsClosing;
  internal static bool IsInventoryPresentationVisible => Presentation.IsVisible;

  /// <summary>Monotonic id for the current inventory open.</summary>
  internal static int OpenSequence => _openSequence;

  internal static void NotifyInventoryOpened(InventoryGui gui) {
    if (gui == null) return;
    Presentation.RequestOpen();
    SetBackgroundToggleVisible(gui, true);
    // Each open gets a new id. Rebuilds pass the current id instead of incrementing it, so they
    // count as the same open.
    int sequence = ++_openSequence;

    UniversalSideModuleFollower[] followers = gui.GetComponentsInChildren<UniversalSideModuleFollower>(true);
    foreach (UniversalSideModuleFollower follower in followers) {
      if (follower != null) follower.OnInventoryOpened(sequence);
    }
    TryAttachBaseStatTooltips();
  }

  internal static void NotifyInventoryClosed(InventoryGui gui) {
    if (gui == null) return;
    Transform? player = gui.transform.Find("root/Player");
    // Closing is only entered while root/Player is still active. Otherwise no hide notification is
    // expected.
    Presentation.RequestClose(player != null && player.gameObject.activeInHierarchy);
    SetBackgroundToggleVisible(gui, false);

    UniversalSideModuleFollower[] followers = gui.GetComponentsInChildren<UniversalSideModuleFollower>(true);
    foreach (UniversalSideModuleFollower follower in followers) {
      if (follower != null) follower.BeginClosing();
    }
    // No window-hidden event will follow, so the handed-off sources are restored now.
    if (!Presentation.IsClosing) {
      CompleteVisibilityHandoff(false);
      CompleteVisibilityHandoff(true);
    }
  }

  internal static void NotifyWindowHidden(bool storage) {
    // A hide arriving after a reopen must not show the source panels again.
    if (Presentation.IsOpen) return;
    CompleteVisibilityHandoff(storage);
    // Only the player window ends the closing state.
    if (!storage) Presentation.WindowHidden();
  }

  internal static void NotifyInventoryRebuilt(InventoryGui gui) {
    if (gui == null) return;
    // With no mirror area on a side, no rebuilt follower will reclaim its sources, so they are
    // restored.
    if (!HasMirrorArea(storage: false)) CompleteVisibilityHandoff(storage: false);
    if (!HasMirrorArea(storage: true)) CompleteVisibilityHandoff(storage: true);
    SetBackgroundToggleVisible(gui, Presentation.IsOpen);

    UniversalSideModuleFollower[] followers = gui.GetComponentsInChildren<UniversalSideModuleFollower>(true);
    // The current state is replayed onto the freshly built followers.
    if (Presentation.IsOpen) {
      foreach (UniversalSideModuleFollower follower in followers) {
        if (follower != null) follower.OnInventoryOpened(_openSequence);
      }
    } else {
      if (Presentation.IsClosing) {
        foreach (UniversalSideModuleFollower follower in followers)
          if (follower != null) follower.BeginClosing();
      } else {
        foreach (UniversalSideModuleFollower follower in followers)
          if (follower != null) follower.OnInventoryClosed();
      }
    }
    TryAttachBaseStatTooltips();
  }

  private static void SetBackgroundToggleVisible(InventoryGui gui, bool visible) {
    PlayerBackgroundToggleControl[] controls = gui.GetComponentsInChildren<PlayerBackgroundToggleControl>(true);
    foreach (PlayerBackgroundToggleControl control in controls) if (control != null) control.SetWindowVisible(visible);
  }

  /// <summary>Gives visible source stats active tooltips, including module camouflage.</summary>
  private static void AttachBaseStatTooltips() {
    AttachBaseStatTooltips(storage: false);
    AttachBaseStatTooltips(storage: true);
  }

  /// <summary>
  /// A failure here is logged once and swallowed, so opening and rebuilding still finish.
  /// </summary>
  private static void TryAttachBaseStatTooltips() {
    try {
      using InventoryUiPreparation.Measurement _ = InventoryUiPreparation.Measure("BaseTooltips");
      AttachBaseStatTooltips();
    } catch (Exception exception) {
      if (_baseTooltipScanWarningLogged) return;
      _baseTooltipScanWarningLogged = true;
      Plugin.Log.LogWarning("[VIT Tooltip] Could not attach tooltips to the visible source stats; mirror startup will continue. " + exception);
    }
  }

  private static void AttachBaseStatTooltips(bool storage) {
    InventoryGui? gui = InventoryGui.instance;
    // Storage weight lives under root/Player/Container. Armor exists only on the player side.
    Transform? columns = gui != null ? gui.transform.Find(storage ? "root/Player/Container" : "root/Player") : null;
    if (columns == null) return;
    if (!storage) AttachBaseStatTooltip(columns.Find("Armor"), false);
    AttachBaseStatTooltip(columns.Find("Weight"), storage);
  }

  private static void AttachBaseStatTooltip(Transform? source, bool storage) {
    if (source == null || !source.gameObject.activeInHierarchy) return;
    bool visible = IsModuleEnabled(source, storage);
    // Mirrored stats get no tooltip here. Only stats still shown in place do.
    if (visible) return;
    Image? icon = UniversalSideModuleFollower.FindIcon(source);
    TMP_Text? text = UniversalSideModuleFollower.FindText(source);
    if (icon == null || text == null || text.font == null) return;
    // The icon must receive raycasts for the tooltip to detect hovering.
    icon.raycastTarget = true;
    TooltipUtility.AddDynamic(
        icon.gameObject,
        string.Equals(source.name, "Armor", StringComparison.OrdinalIgnoreCase) ? "$vit_settings_armor" : "$vit_settings_weight",
        string.Equals(source.name, "Armor", StringComparison.OrdinalIgnoreCase) ? ArmorBreakdownTooltip.BuildDescription : () => InventoryWeightTooltip.BuildDescription(storage),
        text,
        title: string.Equals(source.name, "Armor", StringComparison.OrdinalIgnoreCase) ? ArmorBreakdownTooltip.BuildTitle : null);
  }

  internal static void Build(Transform parent, bool storage, GameObject? playerTextTemplate = null) {
    if (parent == null) return;
    // Storage needs the extended background. The player bar is also built when
    // ExtraSlotsWindowDock is available.
    if (!IsExtended(storage) && (storage || !ExtraSlotsWindowDock.Available)) return;

    GameObject bar = new("VIT_UniversalSideBar", typeof(RectTransform), typeof(CanvasGroup), typeof(UniversalSideModuleFollower));
    bar.transform.SetParent(parent, false);
    RectTransform rect = bar.GetComponent<RectTransform>();
    rect.sizeDelta = new Vector2(1f, 24f);
    UniversalSideModuleFollower follower = bar.GetComponent<UniversalSideModuleFollower>();
    follower.Setup(rect, parent.GetComponent<RectTransform>(), storage);
    // Last sibling, so the bar draws above the other children of parent.
    bar.transform.SetAsLastSibling();
  }

  internal static void RefreshDisplayModes() {
    InventoryGui? gui = InventoryGui.instance;
    if (gui == null) return;
    UniversalSideModuleFollower[] followers = gui.GetComponentsInChildren<UniversalSideModuleFollower>(true);
    foreach (UniversalSideModuleFollower follower in followers) follower.RefreshDisplayModes();
    TryAttachBaseStatTooltips();
  }

  internal static bool IsExtended(bool storage) {
    ConfigEntry<bool>? entry = storage ? ModConfig.ExtendStorageBackground : ModConfig.ExtendPlayerBackground;
    return entry != null && entry.Value;
  }

  internal static bool HasMirrorArea(bool storage) => IsExtended(storage) || (!storage && ExtraSlotsWindowDock.IsAttached);

  internal static bool TryGetMirrorSurface(Transform source, out RectTransform? surface) {
    surface = null;
    StatModuleRegistry.Entry? entry = StatModuleRegistry.Find(source);
    Transform? window = entry?.Window != null ? entry!.Window.Find("VIT_UniversalSideBar") : null;
    UniversalSideModuleFollower? follower = window != null ? window.GetComponent<UniversalSideModuleFollower>() : null;
    return follower != null && follower.TryGetVisibleSurface(source, out surface);
  }

  internal static bool TryGetInsideRowCenter(Transform parent, bool storage, out float centerY) {
    centerY = 0f;
    Transform? bar = parent != null ? parent.Find("VIT_UniversalSideBar") : null;
    UniversalSideModuleFollower? follower = bar != null ? bar.GetComponent<UniversalSideModuleFollower>() : null;
    return follower != null && follower.IsStorage == storage && follower.TryGetInsideRowCenter(out centerY);
  }


  /// <summary>True when the storage window is open.</summary>
  internal static bool IsStorageWindowOpen() {
    try {
      InventoryGui? gui = InventoryGui.instance;
      if (gui == null) return false;
      // Reads a private field by reflection. Any failure counts as no open container.
      Container? container = HarmonyLib.Traverse.Create(gui).Field<Container>("m_currentContainer").Value;
      return container != null;
    } catch {
      return false;
    }
  }

  /// <summary>
  /// A registered module's mode wins over the config. Unknown names and storage armor fall back to
  /// Original.
  /// </summary>
  internal static StatDisplayMode GetDisplayMode(Transform? source, bool storage) {
    if (source == null) return StatDisplayMode.Original;
    StatModuleRegistry.Entry? module = StatModuleRegistry.Find(source);
    if (module != null) return module.Mode.Value;
    ConfigEntry<StatDisplayMode>? entry = null;
    if (string.Equals(source.name, "Weight", StringComparison.OrdinalIgnoreCase))
      entry = storage ? ModConfig.StorageWeightDisplay
          : ModConfig.PlayerWeightDisplay;
    else if (string.Equals(source.name, "Armor", StringComparison.OrdinalIgnoreCase) && !storage)
      entry = ModConfig.PlayerArmorDisplay;
    return entry != null ? entry.Value : StatDisplayMode.Original;
  }

  internal static bool IsModuleEnabled(Transform? source, bool storage) {
    StatModuleRegistry.Entry? module = StatModuleRegistry.Find(source);
    // Modules that do not support mirroring are never enabled, whatever the config says.
    if (module != null && !module.MirrorSupported) return false;
    // The player side can mirror without the extended background when the source uses the bridge.
    return source != null && (IsExtended(storage) || (!storage && StatModuleRegistry.UsesBridge(source)))
        && GetDisplayMode(source, storage) == StatDisplayMode.MirrorInside;
  }

  /// <summary>
  /// Midpoint of the gap plus bias. For example, bottom 10, gridBottom 50 and bias 2 give 32.
  /// </summary>
  internal static float GetPlayerInsideCenterY(float bottom, float gridBottom, float bias) {
    return bottom + ((gridBottom - bottom) * 0.5f) + bias;
  }

  /// <summary>
  /// Clamps preferredCenter so the row and its padding fit below both top and gridBottom. For
  /// example, bottom 0, top 100, gridBottom 80, height 20 and padding 5 allow 15 to 65, so 70
  /// becomes 65. Non-finite input, height ≤ 0, negative padding or too small a gap returns false.
  /// </summary>
  internal static bool TryGetInsideCenterY(float bottom, float top, float gridBottom, float height, float preferredCenter,
                                           float edgePadding, out float center) {
    center = 0f;
    if (float.IsNaN(bottom) || float.IsInfinity(bottom) || float.IsNaN(top) || float.IsInfinity(top)
        || float.IsNaN(gridBottom) || float.IsInfinity(gridBottom) || float.IsNaN(height) || float.IsInfinity(height)
        || height <= 0f || float.IsNaN(preferredCenter) || float.IsInfinity(preferredCenter)
        || float.IsNaN(edgePadding) || float.IsInfinity(edgePadding) || edgePadding < 0f) return false;
    float minimum = bottom + (height * 0.5f) + edgePadding;
    float maximum = Math.Min(top, gridBottom) - (height * 0.5f) - edgePadding;
    if (minimum > maximum) return false;
    center = Math.Max(minimum, Math.Min(maximum, preferredCenter));
    return true;
  }

}

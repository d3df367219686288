/*
 * Builds and runs a settings popup for the inventory toolbar, in either a player or a storage
 * variant chosen by a flag, out of uGUI objects created in code on an existing popup rect. Build
 * either reuses a component already on that rect, rebinding and refreshing it, or adds one and
 * runs Initialize, which lays out the controls, subscribes to config entries and then refreshes.
 * Click handlers change values through ModConfig and then call RefreshFromConfig.
 * RefreshFromConfig redraws the radio marks and icons, shows the placement section only for bottom
 * positions, and asks the owner to resize the popup. Config change events lead to the same
 * refresh, OnDestroy unsubscribes from them, and Escape asks the owner to close the popup.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace VanillaInventoryPlus;

/// <summary>
/// Lives as a component on the popup's own RectTransform, so its Update and OnDestroy follow that
/// popup's lifetime. All positions are in pixels measured from the top-left corner of their parent,
/// with y growing downward; code passes positive tops and negates them when it sets
/// anchoredPosition.
/// </summary>
internal sealed class PlayerInventorySettingsWindow : MonoBehaviour
{
    /// <summary>
    /// Both variants use the same width today. WindowWidth still picks between the two constants,
    /// so the storage layout can be widened on its own.
    /// </summary>
    private const float PlayerWindowWidth = 400f;
    private const float StorageWindowWidth = 400f;
    /// <summary>
    /// Left and right margin of every section frame. With a 400 window this gives SectionWidth =
    /// 400 - 2 * 16 = 368.
    /// </summary>
    private const float SectionLeft = 16f;
    private const float DiagramWidth = 174f;
    private const float DiagramHeight = 72f;
    /// <summary>
    /// Top of the inventory diagram in the player variant. The storage variant uses 161 in
    /// DiagramTop, and both have StatLayoutOffset added.
    /// </summary>
    private const float PlayerDiagramTop = 195f;
    private const float PositionSelectorInset = 15f;
    private const float VisibilitySectionHeight = 68f;
    /// <summary>
    /// Added to every section top and to the popup height requested from the owner, which moves the
    /// whole layout 8 pixels up together.
    /// </summary>
    private const float StatLayoutOffset = -8f;
    /// <summary>
    /// Height of one stat row, which is also the size of its module icon and of its two square icon
    /// buttons.
    /// </summary>
    private const float StatRowHeight = 22f;
    private const float StatRowGap = 10f;
    private const float StatControlGap = 8f;
    private const float StatContentInset = 12f;

    private RectTransform _windowRect;
    private PlayerToolbarPlacementQuickControl _owner;
    /// <summary>
    /// Chooses which config entries, icons, labels and layout offsets are used. Build can change it
    /// on a reused window through Rebind.
    /// </summary>
    private bool _storage;
    /// <summary>
    /// Indexed 0..5 in the order LeftTop, LeftDown, RightTop, RightDown, DownLeft, DownRight, the
    /// same order SelectSide and GetCurrentSideIndex use.
    /// </summary>
    private Button[] _sideButtons;
    private Image[] _sideMarks;
    private RectTransform _additionalSection;
    private Button[] _placementButtons;
    private Image[] _placementMarks;
    /// <summary>
    /// Parallel to _buttonVisibilityEntries, one CanvasGroup per toolbar-button toggle. Its alpha
    /// shows whether that entry is on.
    /// </summary>
    private CanvasGroup[] _buttonVisibilityGroups;
    private ConfigEntry<bool>[] _buttonVisibilityEntries;
    /// <summary>
    /// Gives the vanilla button look and, through DefaultButtonWidth, the size of the visibility
    /// buttons. It is also searched first for a font.
    /// </summary>
    private GameObject _buttonStyleTemplate;
    /// <summary>
    /// Static, so the sprites are loaded once in CreateStatOptions and shared by every window
    /// instance.
    /// </summary>
    private static Sprite _resetModuleIcon;
    private static Sprite _showModuleIcon;
    private static Sprite _hideModuleIcon;
    /// <summary>
    /// These four lists are parallel. CreateStatModeRow appends exactly one item to each per stat
    /// row, so index i refers to the same row in all of them.
    /// </summary>
    private readonly List<Image> _statVisibilityIcons = new List<Image>();
    private readonly List<Image> _statModuleIcons = new List<Image>();
    private readonly List<string> _statModuleNames = new List<string>();
    private readonly List<ConfigEntry<StatDisplayMode>> _statEntries = new List<ConfigEntry<StatDisplayMode>>();
    private TMP_Text _fontReference;
    /// <summary>
    /// Guards against subscribing or unsubscribing twice.
    /// </summary>
    private bool _subscribed;

    private float WindowWidth => _storage ? StorageWindowWidth : PlayerWindowWidth;
    /// <summary>
    /// Player: 195 - 8 = 187. Storage: 161 - 8 = 153. The storage variant has one fewer stat row,
    /// so its layout sits 34 pixels higher.
    /// </summary>
    private float DiagramTop => (_storage ? 161f : PlayerDiagramTop) + StatLayoutOffset;
    private float SectionWidth => WindowWidth - (SectionLeft * 2f);
    /// <summary>
    /// Returns the template's height, not its width, so the visibility buttons are sized from the
    /// vanilla button height. The rect height can still be 0 before layout has run, so sizeDelta.y
    /// comes next and 30 is the last fallback.
    /// </summary>
    private float DefaultButtonWidth
    {
        get
        {
            var rect = _buttonStyleTemplate != null ? _buttonStyleTemplate.GetComponent<RectTransform>() : null;
            if (rect != null && rect.rect.height > 1f) return rect.rect.height;
            if (rect != null && rect.sizeDelta.y > 1f) return rect.sizeDelta.y;
            return 30f;
        }
    }

    /// <summary>
    /// Returns null when the popup rect or owner is missing. A component already on the rect is
    /// reused: only its owner and flag are replaced, the controls it built earlier stay as they
    /// are, and it is refreshed from config.
    /// </summary>
    internal static PlayerInventorySettingsWindow Build(RectTransform popupRect, Transform styleSource, GameObject textTemplate, PlayerToolbarPlacementQuickControl owner, bool storage)
    {
        if (popupRect == null || owner == null) return null;

        var existing = popupRect.GetComponent<PlayerInventorySettingsWindow>();
        if (existing != null)
        {
            existing.Rebind(owner, storage);
            existing.RefreshFromConfig();
            return existing;
        }

        var window = popupRect.gameObject.AddComponent<PlayerInventorySettingsWindow>();
        window.Initialize(popupRect, styleSource, textTemplate, owner, storage);
        return window;
    }

    internal void Rebind(PlayerToolbarPlacementQuickControl owner, bool storage)
    {
        _owner = owner;
        _storage = storage;
    }

    /// <summary>
    /// Order matters. The font reference has to exist before CreateWindow, because CreateText reads
    /// it. Subscribing reads _buttonVisibilityEntries, which CreateWindow fills, so it has to come
    /// after. The final refresh makes the marks match the stored config.
    /// </summary>
    private void Initialize(RectTransform popupRect, Transform styleSource, GameObject textTemplate, PlayerToolbarPlacementQuickControl owner, bool storage)
    {
        _windowRect = popupRect;
        _owner = owner;
        _storage = storage;
        _buttonStyleTemplate = textTemplate;
        _fontReference = FindFontReference(textTemplate, styleSource);
        CreateWindow();
        SubscribeToConfig();
        RefreshFromConfig();
    }

    /// <summary>
    /// Player section tops after the offset are 48, 88, 162, 334 and 420. Storage tops are 34
    /// pixels smaller for every section after the stats.
    /// </summary>
    private void CreateWindow()
    {
        CreateText(_windowRect, "Title",
            LocalizationManager.Translate("vit_toolbar_placement_title"),
            18f, FontStyles.Bold, new Color(1f, 0.66f, 0.22f, 1f),
            TextAlignmentOptions.Center,
            new Vector2(SectionLeft, -8f),
            new Vector2(SectionWidth, 30f));
        // The stats frame is 54 high for storage, holding one row at 17, and 88 high for the
        // player, holding rows at 17 and 49, each 22 high.
        var statSection = CreateSectionOutline(_windowRect, "StatDisplay", "vit_settings_section_stats", 56f, (_storage ? 62f : 96f) + StatLayoutOffset, 280f);
        CreateStatOptions(statSection);

        // Only the frame is drawn here. The diagram and the position radios are parented to the
        // window itself, so their coordinates are relative to the window, not to this section.
        CreateSectionOutline(_windowRect, "ButtonPosition", "vit_settings_section_button_position", (_storage ? 136f : 170f) + StatLayoutOffset, 154f, 250f);
        CreateInventoryDiagram(_windowRect);

        var visibilitySection = CreateSectionOutline(_windowRect, "ButtonVisibility", "vit_settings_section_button_visibility", (_storage ? 308f : 342f) + StatLayoutOffset, VisibilitySectionHeight, 220f);
        CreateButtonVisibilityOptions(visibilitySection);

        // Kept in a field so RefreshFromConfig can hide it whenever the selected side is not one
        // of the two bottom positions.
        _additionalSection = CreateSectionOutline(_windowRect, "Additional", "vit_settings_section_additional", (_storage ? 394f : 428f) + StatLayoutOffset, VisibilitySectionHeight, 200f);
        CreateAdditionalOptions(_additionalSection);
    }

    /// <summary>
    /// Draws a framed box standing for the inventory panel and places six position radios around
    /// it: two on its left, two on its right and two side by side below it.
    /// </summary>
    private void CreateInventoryDiagram(RectTransform parent)
    {
        var diagram = new GameObject("InventoryDiagram", typeof(RectTransform), typeof(Image));
        diagram.transform.SetParent(parent, false);
        var rect = diagram.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(DiagramWidth, DiagramHeight);
        // Centers the box horizontally: (400 - 174) / 2 = 113.
        rect.anchoredPosition = new Vector2((WindowWidth - DiagramWidth) * 0.5f, -DiagramTop);
        var background = diagram.GetComponent<Image>();
        background.color = new Color(0.06f, 0.045f, 0.035f, 0.76f);
        background.raycastTarget = false;
        CreateRectBorder(rect, new Color(0.82f, 0.63f, 0.37f, 0.88f));
        CreateText(rect, "InventoryLabel",
            LocalizationManager.Translate(_storage ? "vit_settings_storage" : "vit_settings_inventory"),
            16f, FontStyles.Normal, Color.white, TextAlignmentOptions.Center,
            new Vector2(8f, -16f), new Vector2(158f, 40f));

        _sideButtons = new Button[6];
        _sideMarks = new Image[6];
        float diagramLeft = (WindowWidth - DiagramWidth) * 0.5f;
        float sideWidth = 87f;
        float leftX = 24f;
        // For the player variant: 16 + 368 - 8 - 87 = 289, which puts the right radios 8 pixels
        // inside the section's right edge.
        float rightX = SectionLeft + SectionWidth - StatControlGap - sideWidth;
        // The upper side radios start at DiagramTop and the lower ones 36 pixels further down,
        // splitting the 72-pixel diagram height. The bottom pair starts 4 pixels below the
        // diagram.
        float topY = DiagramTop + 36f;
        float bottomY = DiagramTop + DiagramHeight + 4f;
        // (87 / 2) - 15 = 28.5. This moves the ring of the left radios toward their right edge,
        // next to the diagram. rightRingOffset mirrors it to -28.5 for the right radios.
        float leftRingOffset = (sideWidth * 0.5f) - PositionSelectorInset;
        float rightRingOffset = PositionSelectorInset - (sideWidth * 0.5f);
        CreatePositionRadio(parent, 0, "LeftTop", leftX, DiagramTop, sideWidth, 36f, leftRingOffset);
        CreatePositionRadio(parent, 1, "LeftDown", leftX, topY, sideWidth, 36f, leftRingOffset);
        CreatePositionRadio(parent, 2, "RightTop", rightX, DiagramTop, sideWidth, 36f, rightRingOffset);
        CreatePositionRadio(parent, 3, "RightDown", rightX, topY, sideWidth, 36f, rightRingOffset);
        // The two bottom radios are each 87 wide, exactly splitting the 174-pixel diagram. Their
        // rings at -28.5 and +28.5 sit 15 pixels inside the outer edges, like the side radios.
        CreatePositionRadio(parent, 4, "DownLeft", diagramLeft, bottomY, 87f, 36f, -28.5f);
        CreatePositionRadio(parent, 5, "DownRight", diagramLeft + 87f, bottomY, 87f, 36f, 28.5f);
    }

    /// <summary>
    /// icons, titles and descriptions are parallel to _buttonVisibilityEntries and hold four items
    /// in both variants, so index i names the same toolbar button in all of them.
    /// </summary>
    private void CreateButtonVisibilityOptions(RectTransform section)
    {
        _buttonVisibilityEntries = _storage
            ? new[]
            {
                ModConfig.ShowSortNameButton,
                ModConfig.ShowSortWeightButton,
                ModConfig.ShowSortTypeButton,
                ModConfig.ShowStackAllButton
            }
            : new[]
            {
                ModConfig.ShowPlayerSortNameButton,
                ModConfig.ShowPlayerSortWeightButton,
                ModConfig.ShowPlayerSortTypeButton,
                ModConfig.ShowNearbyStashButton
            };
        _buttonVisibilityGroups = new CanvasGroup[_buttonVisibilityEntries.Length];
        var icons = _storage
            ? new[]
            {
                SpriteLoader.Load("sort_name.png"),
                SpriteLoader.Load("sort_weight.png"),
                SpriteLoader.Load("sort_type_thin.png"),
                SpriteLoader.Load("stack.png")
            }
            : new[]
            {
                PlayerSortNameButton.GetIconSprite(),
                PlayerSortWeightButton.GetIconSprite(),
                PlayerSortTypeButton.GetIconSprite(),
                NearbyStashButton.GetIconSprite()
            };
        var titles = _storage
            ? new[] { "$vit_sort_name", "$vit_sort_weight", "$vit_sort_type", "$vit_stack_all" }
            : new[] { "$vit_sort_name", "$vit_sort_weight", "$vit_sort_type", "$vit_stash_nearby" };
        var descriptions = _storage
            ? new[] { "$vit_sort_name_desc", "$vit_sort_weight_desc", "$vit_sort_type_desc", "$vit_stack_all_desc" }
            : new[] { "$vit_sort_name_desc", "$vit_sort_weight_desc", "$vit_sort_type_desc", "$vit_stash_nearby_desc" };
        float buttonWidth = DefaultButtonWidth;
        for (int i = 0; i < _buttonVisibilityEntries.Length; i++)
        {
            // Copies the loop variable so each click lambda keeps its own index, rather than
            // sharing i.
            int index = i;
            // Only the player's fourth button, nearby stash, gets a hotkey provider for its
            // tooltip. Every other button passes null.
            CreateButtonVisibilityControl(section, "ToolbarButtonVisibility_" + i,
                icons[i],
                new Vector2(VisibilityButtonX(i, _buttonVisibilityEntries.Length, buttonWidth, SectionWidth), -24f),
                () => ToggleButtonVisibility(index),
                titles[i], descriptions[i],
                _storage || i != 3 ? null : new Func<string>(NearbyStashButton.GetHotkeyText),
                out _buttonVisibilityGroups[i]);
        }
    }

    /// <summary>
    /// Spreads count buttons over the section with equal gaps, outer gaps included. For 368 wide, 4
    /// buttons of 30: gap = (368 - 120) / 5 = 49.6, index 0 sits at 49.6 and index 3 at 49.6 + 3 *
    /// 79.6 = 288.4. If the buttons are wider than the section, the gap clamps to 0 and they sit
    /// edge to edge from x = 0.
    /// </summary>
    internal static float VisibilityButtonX(int index, int count, float width, float sectionWidth)
    {
        float gap = Mathf.Max(0f, (sectionWidth - (count * width)) / (count + 1));
        return gap + (index * (width + gap));
    }

    /// <summary>
    /// Builds one toolbar-button toggle: a button in vanilla style with a centered icon, a tooltip
    /// and a CanvasGroup that RefreshFromConfig fades when the entry is off.
    /// </summary>
    private void CreateButtonVisibilityControl(RectTransform parent, string objectName,
        Sprite icon,
        Vector2 topLeft, Action onClick, string tooltipTitleKey, string tooltipDescriptionKey,
        Func<string> hotkeyProvider,
        out CanvasGroup canvasGroup)
    {
        var go = new GameObject(objectName, typeof(RectTransform), typeof(Image), typeof(Button), typeof(CanvasGroup));
        go.transform.SetParent(parent, false);
        float width = DefaultButtonWidth;
        // The button is three quarters as high as it is wide. With a width of 30 it is 22.5 high,
        // and the icon is max(9, 20.5) = 20.5 square.
        float height = width * 0.75f;
        var rect = go.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(width, height);
        rect.anchoredPosition = topLeft;

        var background = go.GetComponent<Image>();
        // The vanilla style is copied before ConfigureButton runs, because ConfigureButton takes
        // the image's current color as the button's normal tint.
        PlayerToolbarPlacementQuickControl.CopyVanillaButtonStyle(background, _buttonStyleTemplate);
        background.raycastTarget = true;
        ConfigureButton(go.GetComponent<Button>(), background, onClick);
        canvasGroup = go.GetComponent<CanvasGroup>();
        // Stays interactable even when the entry is off, so a faded button can still be clicked to
        // turn it back on.
        canvasGroup.interactable = true;
        canvasGroup.blocksRaycasts = true;

        var iconObject = new GameObject("Icon", typeof(RectTransform), typeof(Image));
        iconObject.transform.SetParent(go.transform, false);
        var iconRect = iconObject.GetComponent<RectTransform>();
        iconRect.anchorMin = iconRect.anchorMax = new Vector2(0.5f, 0.5f);
        iconRect.pivot = new Vector2(0.5f, 0.5f);
        float iconSize = Mathf.Max(9f, height - 2f);
        iconRect.sizeDelta = new Vector2(iconSize, iconSize);
        iconRect.anchoredPosition = Vector2.zero;
        var image = iconObject.GetComponent<Image>();
        image.sprite = icon;
        // Uses the configured icon color when that entry exists, otherwise white.
        image.color = ModConfig.IconColor != null ? ModConfig.IconColor.Value : Color.white;
        image.preserveAspect = true;
        image.raycastTarget = false;

        TooltipUtility.Add(go, tooltipTitleKey, tooltipDescriptionKey, hotkeyProvider);
    }

    /// <summary>
    /// y comes in as a distance down from the top and is negated here. Position radios always
    /// center their ring, shifted by ringOffsetX, and use the dark background.
    /// </summary>
    private void CreatePositionRadio(RectTransform parent, int index, string sideName, float x, float y, float width, float height, float ringOffsetX)
    {
        _sideButtons[index] = CreateRadio(parent, "Position_" + sideName,
            new Vector2(x, -y), new Vector2(width, height), () => SelectSide(index),
            out _sideMarks[index], true, true, ringOffsetX);
    }

    /// <summary>
    /// Three radios split the section width evenly inside a 12-pixel inset: (368 - 24) / 3 ≈ 114.7
    /// each. Index i is compared with (int)placement in RefreshFromConfig, so the index order has
    /// to match the numeric order of ToolbarPlacement for the marks to line up.
    /// </summary>
    private void CreateAdditionalOptions(RectTransform section)
    {
        _placementButtons = new Button[3];
        _placementMarks = new Image[3];
        string[] keys =
        {
            "vit_toolbar_placement_inside",
            "vit_toolbar_placement_border",
            "vit_toolbar_placement_outside"
        };
        for (int i = 0; i < keys.Length; i++)
        {
            int index = i;
            float width = (SectionWidth - (StatContentInset * 2f)) / 3f;
            _placementButtons[i] = CreateRadio(section, "Additional_" + i,
                new Vector2(StatContentInset + (i * width), -27f), new Vector2(width, 26f),
                () => SelectPlacement(index), out _placementMarks[i], false, false, 0f);
            // The label starts 27 pixels in, just past the left-aligned ring, which spans 7.5 to
            // 22.5 from the radio's left edge.
            var label = CreateText(_placementButtons[i].GetComponent<RectTransform>(), "Label",
                LocalizationManager.Translate(keys[i]), 16f, FontStyles.Normal, Color.white, TextAlignmentOptions.Left,
                new Vector2(27f, 0f), new Vector2(width - 29f, 26f));
            // Long translations shrink down to 10 pt instead of being cut off by the ellipsis at
            // 16 pt.
            label.enableAutoSizing = true;
            label.fontSizeMin = 10f;
            label.fontSizeMax = 16f;
        }
    }

    private void CreateStatOptions(RectTransform section)
    {
        if (_resetModuleIcon == null) _resetModuleIcon = SpriteLoader.Load("cancel.png");
        if (_showModuleIcon == null) _showModuleIcon = SpriteLoader.Load("show.png");
        if (_hideModuleIcon == null) _hideModuleIcon = SpriteLoader.Load("hide.png");
        // Only the player variant has an armor row. The weight row then moves down by 22 + 10 = 32
        // to a top of 49, while in storage it takes the first slot at 17.
        if (!_storage)
            CreateStatModeRow(section, "ArmorStat", "vit_settings_armor", 17f,
                ModConfig.PlayerArmorDisplay, ModConfig.PlayerArmorDock);
        CreateStatModeRow(section, "WeightStat", "vit_settings_weight",
            _storage ? 17f : 17f + StatRowHeight + StatRowGap,
            _storage ? ModConfig.StorageWeightDisplay : ModConfig.PlayerWeightDisplay,
            _storage ? ModConfig.StorageWeightDock : ModConfig.PlayerWeightDock);
    }

    /// <summary>
    /// Lays out one row from both ends: the module icon at x 12, then the title from x 42, with a
    /// visibility button at 304 and a reset button at 334 (368 - 12 - 22). The title is 304 - 42 -
    /// 8 = 254 wide. Both buttons call RefreshFromConfig after changing config.
    /// </summary>
    private void CreateStatModeRow(RectTransform section, string name, string title, float top, ConfigEntry<StatDisplayMode> entry, ConfigEntry<StatDockPosition> dock)
    {
        float iconX = SectionWidth - StatContentInset - StatRowHeight;
        float visibilityX = iconX - StatControlGap - StatRowHeight;
        var moduleIconObject = new GameObject(name + "ModuleIcon", typeof(RectTransform), typeof(Image));
        moduleIconObject.transform.SetParent(section, false);
        var moduleIconRect = moduleIconObject.GetComponent<RectTransform>();
        moduleIconRect.anchorMin = moduleIconRect.anchorMax = moduleIconRect.pivot = new Vector2(0f, 1f);
        moduleIconRect.anchoredPosition = new Vector2(StatContentInset, -top);
        moduleIconRect.sizeDelta = Vector2.one * StatRowHeight;
        var moduleIcon = moduleIconObject.GetComponent<Image>();
        moduleIcon.raycastTarget = false;
        moduleIcon.preserveAspect = true;
        _statModuleIcons.Add(moduleIcon);
        // Any row name other than "ArmorStat" maps to "Weight". This module name is used to find
        // the live stat icon in the game's inventory panel.
        _statModuleNames.Add(name == "ArmorStat" ? "Armor" : "Weight");
        float labelLeft = StatContentInset + StatRowHeight + StatControlGap;
        CreateText(section, name + "Title",
            LocalizationManager.Translate(title),
            16f, FontStyles.Normal, Color.white, TextAlignmentOptions.Left,
            new Vector2(labelLeft, -top), new Vector2(visibilityX - labelLeft - StatControlGap, StatRowHeight));
        var visibility = CreateStatIconButton(section, name + "Visibility",
            new Vector2(visibilityX, -top), _showModuleIcon,
            () => { ModConfig.ToggleModuleVisibility(entry); RefreshFromConfig(); },
            out var visibilityIcon);
        // The tooltip text is worked out each time it is shown, so it offers "show" while the
        // entry is Hidden and "hide" otherwise. A null entry counts as not hidden.
        TooltipUtility.AddDynamic(visibility.gameObject, string.Empty, () => string.Empty, _fontReference, null,
            () => LocalizationManager.Translate(entry?.Value == StatDisplayMode.Hidden
                ? "vit_module_show_tooltip" : "vit_module_hide_tooltip"));
        var reset = CreateStatIconButton(section, name + "Reset",
            new Vector2(iconX, -top), _resetModuleIcon,
            () => { ModConfig.ResetModulePosition(entry, dock); RefreshFromConfig(); },
            out _);
        TooltipUtility.Add(reset.gameObject, "$vit_module_reset_position_tooltip", null, null);
        _statVisibilityIcons.Add(visibilityIcon);
        _statEntries.Add(entry);
    }

    /// <summary>
    /// Copies the sprite and color of the game's own stat icon into each row's module icon. For the
    /// player weight row, for example, the path is root/Player, then Weight/weight_icon. If the
    /// lookup fails, the sprite from an earlier refresh is kept, and the image stays disabled until
    /// a sprite has been copied.
    /// </summary>
    private void RefreshStatModuleIcons()
    {
        var inventory = InventoryGui.instance;
        var panel = inventory != null ? inventory.transform.Find(_storage ? "root/Player/Container" : "root/Player") : null;
        for (int i = 0; i < _statModuleIcons.Count; i++)
        {
            var moduleName = _statModuleNames[i];
            var source = panel != null ? panel.Find(moduleName + "/" + moduleName.ToLowerInvariant() + "_icon") : null;
            var image = source != null ? source.GetComponent<Image>() : null;
            var target = _statModuleIcons[i];
            if (image != null && image.sprite != null) { target.sprite = image.sprite; target.color = image.color; }
            target.enabled = target.sprite != null;
        }
    }

    /// <summary>
    /// Makes a 22 x 22 vanilla-styled button holding a 16 x 16 icon and returns the icon through
    /// the out parameter, so the caller can swap its sprite later.
    /// </summary>
    private Button CreateStatIconButton(RectTransform parent, string name, Vector2 position, Sprite sprite, Action onClick, out Image icon)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);
        var rect = go.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = Vector2.one * StatRowHeight;
        rect.anchoredPosition = position;
        var image = go.GetComponent<Image>();
        PlayerToolbarPlacementQuickControl.CopyVanillaButtonStyle(image, _buttonStyleTemplate);
        image.raycastTarget = true;
        var button = go.GetComponent<Button>();
        ConfigureButton(button, image, onClick);
        // Navigation is turned off, so keyboard or controller navigation never moves focus onto
        // these small buttons.
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        var iconObject = new GameObject("Icon", typeof(RectTransform), typeof(Image));
        iconObject.transform.SetParent(rect, false);
        var iconRect = iconObject.GetComponent<RectTransform>();
        iconRect.anchorMin = iconRect.anchorMax = iconRect.pivot = new Vector2(0.5f, 0.5f);
        iconRect.anchoredPosition = Vector2.zero;
        iconRect.sizeDelta = Vector2.one * 16f;
        icon = iconObject.GetComponent<Image>();
        icon.sprite = sprite;
        icon.color = Color.white;
        icon.preserveAspect = true;
        icon.raycastTarget = false;
        return button;
    }

    /// <summary>
    /// Draws a frame of 1.2-pixel lines with a gap in its top edge for a centered title. It returns
    /// the section rect, and callers place the children inside it. The title width is clamped to
    /// SectionWidth - 20 = 348.
    /// </summary>
    private RectTransform CreateSectionOutline(
        RectTransform parent,
        string objectName,
        string titleKey,
        float top,
        float height,
        float titleWidth)
    {
        titleWidth = Mathf.Min(titleWidth, SectionWidth - 20f);
        var section = new GameObject(objectName, typeof(RectTransform));
        section.transform.SetParent(parent, false);
        var rect = section.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(SectionWidth, height);
        rect.anchoredPosition = new Vector2(SectionLeft, -top);

        var color = new Color(0.78f, 0.64f, 0.43f, 0.68f);
        // For a title width of 280: titleLeft = (368 - 280) / 2 = 44 and titleRight = 324, so the
        // top edge is drawn from 0 to 44 and from 324 to 368.
        var titleLeft = (SectionWidth - titleWidth) * 0.5f;
        var titleRight = titleLeft + titleWidth;
        CreateLine(rect, objectName + "TopLeft", color, new Vector2(0f, 0f), new Vector2(titleLeft, 1.2f));
        CreateLine(rect, objectName + "TopRight", color, new Vector2(titleRight, 0f), new Vector2(SectionWidth - titleRight, 1.2f));
        CreateLine(rect, objectName + "Bottom", color, new Vector2(0f, -height), new Vector2(SectionWidth, 1.2f));
        CreateLine(rect, objectName + "Left", color, new Vector2(0f, 0f), new Vector2(1.2f, height));
        CreateLine(rect, objectName + "Right", color, new Vector2(SectionWidth - 1.2f, 0f), new Vector2(1.2f, height));

        // The title sits at y +13 with a height of 26, so it is vertically centered on the frame's
        // top line.
        CreateText(rect, objectName + "Title",
            LocalizationManager.Translate(titleKey),
            15f, FontStyles.Normal,
            new Color(1f, 0.78f, 0.47f, 1f),
            TextAlignmentOptions.Center,
            new Vector2(titleLeft, 13f),
            new Vector2(titleWidth, 26f));

        return rect;
    }

    /// <summary>
    /// Returns a button with a 15-pixel ring and a 7-pixel selection dot. The dot is a child of the
    /// ring, so it follows any ring offset. SetSelected later shows or hides the dot and restyles
    /// the background.
    /// </summary>
    private Button CreateRadio(RectTransform parent, string objectName, Vector2 position, Vector2 size, Action onClick, out Image selectionMark, bool centerRing = true, bool darkenBackground = false, float ringOffsetX = 0f)
    {
        var go = new GameObject(objectName, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);
        var rect = go.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        var background = go.GetComponent<Image>();
        // Without darkening the background is fully transparent, but it is still a raycast target,
        // so the whole radio area stays clickable.
        background.color = darkenBackground
            ? new Color(0.08f, 0.06f, 0.045f, 0.36f)
            : new Color(1f, 1f, 1f, 0f);
        background.raycastTarget = true;
        var radioButton = go.GetComponent<Button>();
        ConfigureButton(radioButton, background, onClick);

        var ring = new GameObject("Ring", typeof(RectTransform), typeof(Image));
        ring.transform.SetParent(go.transform, false);
        var ringRect = ring.GetComponent<RectTransform>();
        ringRect.anchorMin = ringRect.anchorMax = new Vector2(0.5f, 0.5f);
        ringRect.pivot = new Vector2(0.5f, 0.5f);
        ringRect.sizeDelta = new Vector2(15f, 15f);
        // A centered ring moves only by ringOffsetX. Otherwise the ring center is placed 15 pixels
        // from the left edge, which is where the placement labels start their offset from.
        ringRect.anchoredPosition = centerRing ? new Vector2(ringOffsetX, 0f) : new Vector2(-size.x * 0.5f + PositionSelectorInset, 0f);
        var ringImage = ring.GetComponent<Image>();
        ringImage.sprite = PlayerToolbarPlacementQuickControl.GetRadioRingSprite();
        ringImage.color = new Color(0.98f, 0.91f, 0.77f, 1f);
        ringImage.raycastTarget = false;

        var selected = new GameObject("Selected", typeof(RectTransform), typeof(Image));
        selected.transform.SetParent(ring.transform, false);
        var selectedRect = selected.GetComponent<RectTransform>();
        selectedRect.anchorMin = selectedRect.anchorMax = new Vector2(0.5f, 0.5f);
        selectedRect.pivot = new Vector2(0.5f, 0.5f);
        selectedRect.sizeDelta = new Vector2(7f, 7f);
        var mark = selected.GetComponent<Image>();
        mark.sprite = PlayerToolbarPlacementQuickControl.GetDotSprite();
        mark.color = new Color(1f, 0.64f, 0.18f, 1f);
        mark.raycastTarget = false;
        selectionMark = mark;
        return radioButton;
    }

    /// <summary>
    /// The object stays inactive while the text component is added and set up, and is activated
    /// only once the font, size and style are assigned. The font and material come from the
    /// reference text when one was found; otherwise the component keeps its default font.
    /// </summary>
    private TMP_Text CreateText(RectTransform parent, string objectName, string value, float fontSize, FontStyles style, Color color, TextAlignmentOptions alignment, Vector2 topLeftPosition, Vector2 size)
    {
        var go = new GameObject(objectName, typeof(RectTransform));
        go.SetActive(false);
        go.transform.SetParent(parent, false);
        var rect = go.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = size;
        rect.anchoredPosition = topLeftPosition;
        var text = go.AddComponent<TextMeshProUGUI>();
        if (_fontReference != null && _fontReference.font != null)
        {
            text.font = _fontReference.font;
            text.fontSharedMaterial = _fontReference.fontSharedMaterial;
        }
        text.text = value;
        text.fontSize = fontSize;
        text.fontStyle = style;
        text.color = color;
        text.alignment = alignment;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.raycastTarget = false;
        go.SetActive(true);
        return text;
    }

    /// <summary>
    /// Draws a solid rectangle anchored at its top-left. The frames and borders are built from
    /// these lines.
    /// </summary>
    private void CreateLine(RectTransform parent, string objectName, Color color, Vector2 position, Vector2 size)
    {
        var go = new GameObject(objectName, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        var rect = go.GetComponent<RectTransform>();
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        var image = go.GetComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
    }

    /// <summary>
    /// Reads the parent's sizeDelta, so it has to be called after the parent's size is set, as
    /// CreateInventoryDiagram does. The lines are drawn inside the parent's edges.
    /// </summary>
    private void CreateRectBorder(RectTransform parent, Color color)
    {
        float width = parent.sizeDelta.x;
        float height = parent.sizeDelta.y;
        CreateLine(parent, "BorderTop", color, new Vector2(0f, 0f), new Vector2(width, 1.2f));
        CreateLine(parent, "BorderBottom", color, new Vector2(0f, -height), new Vector2(width, 1.2f));
        CreateLine(parent, "BorderLeft", color, new Vector2(0f, 0f), new Vector2(1.2f, height));
        CreateLine(parent, "BorderRight", color, new Vector2(width - 1.2f, 0f), new Vector2(1.2f, height));
    }

    /// <summary>
    /// The normal tint is taken from the target's color at the time of the call, and the hover,
    /// pressed and selected tints are fixed. SetSelected uses the same hover and pressed colors
    /// when it restyles radios.
    /// </summary>
    private void ConfigureButton(Button button, Image target, Action onClick)
    {
        button.targetGraphic = target;
        button.transition = Selectable.Transition.ColorTint;
        var colors = button.colors;
        colors.normalColor = target.color;
        colors.highlightedColor = new Color(0.47f, 0.3f, 0.17f, 0.72f);
        colors.pressedColor = new Color(0.7f, 0.42f, 0.2f, 0.9f);
        colors.selectedColor = colors.highlightedColor;
        button.colors = colors;
        button.onClick.AddListener(() => onClick());
    }

    /// <summary>
    /// Storage maps the index to ToolbarSide explicitly, with any index above 4 becoming DownRight.
    /// The player variant casts the index directly, so PlayerToolbarSide values 0..5 have to follow
    /// the radio order. Clicking the side that is already selected returns before anything is saved
    /// or refreshed.
    /// </summary>
    private void SelectSide(int index)
    {
        if (_storage)
        {
            if (ModConfig.ContainerToolbarSide == null) return;
            ToolbarSide side = index == 0 ? ToolbarSide.LeftTop :
                index == 1 ? ToolbarSide.LeftDown :
                index == 2 ? ToolbarSide.RightTop :
                index == 3 ? ToolbarSide.RightDown :
                index == 4 ? ToolbarSide.DownLeft : ToolbarSide.DownRight;
            if (ModConfig.ContainerToolbarSide.Value == side) return;
            ModConfig.ContainerToolbarSide.Value = side;
        }
        else
        {
            if (ModConfig.PlayerInventoryToolbarSide == null) return;
            PlayerToolbarSide side = (PlayerToolbarSide)index;
            if (ModConfig.PlayerInventoryToolbarSide.Value == side) return;
            ModConfig.PlayerInventoryToolbarSide.Value = side;
        }
        ModConfig.Save();
        RefreshFromConfig();
    }

    /// <summary>
    /// Ignored unless the current side is a bottom position (index 4 or 5), which is the only time
    /// the placement section is visible. Index 0, 1 and anything else map to Inside, OnBorder and
    /// Outside.
    /// </summary>
    private void SelectPlacement(int index)
    {
        var entry = GetPlacementEntry();
        if (!IsBottomPosition(GetCurrentSideIndex()) || entry == null) return;
        ToolbarPlacement placement = index == 0 ? ToolbarPlacement.Inside :
            index == 1 ? ToolbarPlacement.OnBorder : ToolbarPlacement.Outside;
        if (entry.Value == placement) return;
        entry.Value = placement;
        ModConfig.Save();
        RefreshFromConfig();
    }

    /// <summary>
    /// Flips the indexed toolbar-button entry, saves and refreshes. Out-of-range indexes and
    /// missing entries are ignored.
    /// </summary>
    private void ToggleButtonVisibility(int index)
    {
        if (_buttonVisibilityEntries == null || index < 0 || index >= _buttonVisibilityEntries.Length) return;
        var entry = _buttonVisibilityEntries[index];
        if (entry == null) return;
        entry.Value = !entry.Value;
        ModConfig.Save();
        RefreshFromConfig();
    }

    /// <summary>
    /// Called by Build, by every click handler and by config change events. It reads the control
    /// arrays built in CreateWindow, so it can only run after Initialize.
    /// </summary>
    internal void RefreshFromConfig()
    {
        int sideIndex = GetCurrentSideIndex();
        for (int i = 0; i < _sideMarks.Length; i++)
        {
            SetSelected(_sideButtons[i], _sideMarks[i], i == sideIndex, keepUnselectedShade: true);
        }

        bool bottomSelected = IsBottomPosition(sideIndex);
        if (_additionalSection != null) _additionalSection.gameObject.SetActive(bottomSelected);
        if (_owner != null)
        {
            // Asks for the full popup height when a bottom side is selected and the compact height
            // otherwise, each minus the 8-pixel layout offset.
            _owner.ResizeSettingsPopup((bottomSelected
                ? (_storage ? PlayerToolbarPlacementQuickControl.StoragePopupHeight : PlayerToolbarPlacementQuickControl.PopupHeight)
                : (_storage ? PlayerToolbarPlacementQuickControl.StorageCompactPopupHeight : PlayerToolbarPlacementQuickControl.CompactPopupHeight)) + StatLayoutOffset);
        }

        var placementEntry = GetPlacementEntry();
        // When there is no placement entry, the OnBorder radio is shown as selected.
        var placement = placementEntry != null ? placementEntry.Value : ToolbarPlacement.OnBorder;
        for (int i = 0; i < _placementMarks.Length; i++)
            SetSelected(_placementButtons[i], _placementMarks[i], i == (int)placement, keepUnselectedShade: false);
        RefreshStatModuleIcons();
        for (int i = 0; i < _statEntries.Count; i++)
        {
            // A null entry counts as shown. A hidden stat gets the hide sprite at half opacity.
            bool hidden = _statEntries[i]?.Value == StatDisplayMode.Hidden;
            var icon = _statVisibilityIcons[i];
            icon.sprite = hidden ? _hideModuleIcon : _showModuleIcon;
            icon.color = new Color(1f, 1f, 1f, hidden ? 0.5f : 1f);
        }
        for (int i = 0; i < _buttonVisibilityEntries.Length; i++)
        {
            bool enabled = _buttonVisibilityEntries[i] != null && _buttonVisibilityEntries[i].Value;
            SetButtonVisibility(enabled, _buttonVisibilityGroups[i]);
        }
    }

    /// <summary>
    /// Only the alpha changes: an off entry is drawn at half opacity but can still be clicked.
    /// </summary>
    private static void SetButtonVisibility(bool enabled, CanvasGroup canvasGroup)
    {
        if (canvasGroup != null) canvasGroup.alpha = enabled ? 1f : 0.5f;
    }

    /// <summary>
    /// A missing side entry reads as index 5 (DownRight). In the player variant, a stored value
    /// that is not defined in the enum also falls back to 5.
    /// </summary>
    private int GetCurrentSideIndex()
    {
        if (_storage)
        {
            if (ModConfig.ContainerToolbarSide == null) return 5;
            switch (ModConfig.ContainerToolbarSide.Value)
            {
                case ToolbarSide.LeftTop: return 0;
                case ToolbarSide.LeftDown: return 1;
                case ToolbarSide.RightTop: return 2;
                case ToolbarSide.RightDown: return 3;
                case ToolbarSide.DownLeft: return 4;
                default: return 5;
            }
        }

        if (ModConfig.PlayerInventoryToolbarSide == null) return 5;
        PlayerToolbarSide side = ModConfig.PlayerInventoryToolbarSide.Value;
        return Enum.IsDefined(typeof(PlayerToolbarSide), side) ? (int)side : 5;
    }

    private static bool IsBottomPosition(int sideIndex)
    {
        return sideIndex == 4 || sideIndex == 5;
    }

    private ConfigEntry<ToolbarPlacement> GetPlacementEntry()
    {
        return _storage ? ModConfig.StorageToolbarPlacement : ModConfig.PlayerToolbarPlacement;
    }

    /// <summary>
    /// Shows the dot only when selected. Side radios keep a dark shade when unselected and use a
    /// stronger highlight (alpha 0.58) when selected. Placement radios go transparent when
    /// unselected and use alpha 0.22 when selected. The background image's color is set to the same
    /// normal color.
    /// </summary>
    private static void SetSelected(Button button, Image mark, bool selected, bool keepUnselectedShade = false)
    {
        if (mark != null) mark.gameObject.SetActive(selected);
        if (button == null) return;
        var colors = button.colors;
        colors.normalColor = selected
            ? new Color(0.42f, 0.26f, 0.13f, keepUnselectedShade ? 0.58f : 0.22f)
            : keepUnselectedShade
                ? new Color(0.08f, 0.06f, 0.045f, 0.36f)
                : new Color(1f, 1f, 1f, 0f);
        colors.highlightedColor = new Color(0.47f, 0.3f, 0.17f, 0.72f);
        colors.pressedColor = new Color(0.7f, 0.42f, 0.2f, 0.9f);
        colors.selectedColor = colors.highlightedColor;
        button.colors = colors;
        var backgroundImage = button.targetGraphic as Image;
        if (backgroundImage != null) backgroundImage.color = colors.normalColor;
    }

    /// <summary>
    /// Which entries are subscribed depends on _storage at the time of the call. The toolbar-button
    /// entries are included only once CreateButtonVisibilityOptions has filled the array.
    /// </summary>
    private void SubscribeToConfig()
    {
        if (_subscribed) return;
        if (_storage)
        {
            Subscribe(ModConfig.ContainerToolbarSide);
            Subscribe(ModConfig.StorageToolbarPlacement);
            Subscribe(ModConfig.StorageWeightDisplay);
        }
        else
        {
            Subscribe(ModConfig.PlayerInventoryToolbarSide);
            Subscribe(ModConfig.PlayerToolbarPlacement);
            Subscribe(ModConfig.PlayerArmorDisplay);
            Subscribe(ModConfig.PlayerWeightDisplay);
        }
        if (_buttonVisibilityEntries != null)
        {
            foreach (var entry in _buttonVisibilityEntries) Subscribe(entry);
        }
        _subscribed = true;
    }

    /// <summary>
    /// Null entries are skipped, so a missing config entry never throws here.
    /// </summary>
    private void Subscribe<T>(ConfigEntry<T> entry)
    {
        if (entry != null) entry.SettingChanged += OnConfigChanged;
    }

    /// <summary>
    /// Mirrors SubscribeToConfig, choosing the entry set from the current _storage flag.
    /// </summary>
    private void UnsubscribeFromConfig()
    {
        if (!_subscribed) return;
        if (_storage)
        {
            Unsubscribe(ModConfig.ContainerToolbarSide);
            Unsubscribe(ModConfig.StorageToolbarPlacement);
            Unsubscribe(ModConfig.StorageWeightDisplay);
        }
        else
        {
            Unsubscribe(ModConfig.PlayerInventoryToolbarSide);
            Unsubscribe(ModConfig.PlayerToolbarPlacement);
            Unsubscribe(ModConfig.PlayerArmorDisplay);
            Unsubscribe(ModConfig.PlayerWeightDisplay);
        }
        if (_buttonVisibilityEntries != null)
        {
            foreach (var entry in _buttonVisibilityEntries) Unsubscribe(entry);
        }
        _subscribed = false;
    }

    private void Unsubscribe<T>(ConfigEntry<T> entry)
    {
        if (entry != null) entry.SettingChanged -= OnConfigChanged;
    }

    /// <summary>
    /// Any change to a subscribed entry redraws the window, including changes made outside this
    /// popup.
    /// </summary>
    private void OnConfigChanged(object sender, EventArgs args)
    {
        RefreshFromConfig();
    }

    /// <summary>
    /// Looks in the template first and then in the style source, including inactive children, and
    /// returns the first text that has a font. Returns null if neither has one.
    /// </summary>
    private static TMP_Text FindFontReference(GameObject template, Transform source)
    {
        if (template != null)
        {
            foreach (var text in template.GetComponentsInChildren<TMP_Text>(true))
                if (text != null && text.font != null) return text;
        }

        if (source != null)
        {
            foreach (var text in source.GetComponentsInChildren<TMP_Text>(true))
                if (text != null && text.font != null) return text;
        }

        return null;
    }

    /// <summary>
    /// Checked every frame while the component is active. Escape closes the popup only when an
    /// owner is bound.
    /// </summary>
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && _owner != null)
            _owner.CloseSettingsPopup();
    }

    /// <summary>
    /// Removes the handlers so config changes stop calling RefreshFromConfig on a destroyed window.
    /// </summary>
    private void OnDestroy()
    {
        UnsubscribeFromConfig();
    }
}

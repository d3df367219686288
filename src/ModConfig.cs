/*
 * Binds the plug-in's settings to a BepInEx config file and turns their changes into UI updates:
 * entries the toolbar builder reads request a rebuild, stat module entries refresh display modes.
 * Bind has to come first, since every entry field, the per-module lookups and Save use the file it
 * stores. Writes that belong together go through BatchModuleSettings, which holds back per-set
 * saving and both notifications, notes the one needed in a pending flag, then saves once and sends
 * one. Per-module entries are bound on first request under escaped keys and cached by section and
 * key until the next Bind.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace VanillaInventoryPlus
{
    /// <summary>
    /// All state is static, so one bound file serves the whole process until Bind is called again.
    /// </summary>
    internal static class ModConfig
    {
        /// <summary>
        /// Set by Bind; null until it has run.
        /// </summary>
        internal static ConfigEntry<bool> ShowSortNameButton, ShowSortWeightButton, ShowSortTypeButton, ShowStackAllButton,
            ShowTakeAllButton, HideVanillaStackAllButton, HideVanillaTakeAllButton, TakeAllInside, ExtendStorageBackground;
        internal static ConfigEntry<TakeAllDisplayMode> TakeAllMode;
        internal static ConfigEntry<ToolbarSide> ContainerToolbarSide;
        internal static ConfigEntry<ToolbarPlacement> StorageToolbarPlacement, PlayerToolbarPlacement;
        internal static ConfigEntry<float> ContainerToolbarSpacing, ContainerToolbarOffsetX, ContainerToolbarOffsetY;
        internal static ConfigEntry<bool> ShowPlayerSortNameButton, ShowPlayerSortWeightButton, ShowPlayerSortTypeButton,
            ShowNearbyStashButton, ExtendPlayerBackground;
        internal static ConfigEntry<PlayerToolbarSide> PlayerInventoryToolbarSide;
        internal static ConfigEntry<float> PlayerToolbarSpacing, PlayerToolbarOffsetX, PlayerToolbarOffsetY;
        internal static ConfigEntry<StatDisplayMode> PlayerArmorDisplay, PlayerWeightDisplay, StorageWeightDisplay;
        internal static ConfigEntry<StatDockPosition> PlayerArmorDock, PlayerWeightDock, StorageWeightDock;
        internal static ConfigEntry<KeyCode> ModuleDragModifier;
        internal static ConfigEntry<Color> IconColor;
        internal static ConfigEntry<float> NearbyStashRadius;
        internal static ConfigEntry<bool> NearbyStashPlayerBuiltOnly, NearbyStashProtectHotbar, NearbyStashEnableHotkey;
        internal static ConfigEntry<KeyboardShortcut> NearbyStashHotkey;
        internal static ConfigEntry<float> ExtraSlotsJoinedGap;
        internal static ConfigEntry<bool> LogInventoryOpenTiming;

        /// <summary>
        /// The file Bind stored; while null, Save does nothing and the module lookups return null.
        /// </summary>
        private static ConfigFile _config;
        /// <summary>
        /// Per-module entries by section and key, so the same id always gets the same entry.
        /// </summary>
        private static readonly Dictionary<string, object> ModuleEntries = new Dictionary<string, object>();
        /// <summary>
        /// _batching is true while a BatchModuleSettings action runs; the two pending flags record
        /// which change notification it held back.
        /// </summary>
        private static bool _batching, _rebuildPending, _modulesPending;

        /// <summary>
        /// Calling it again with another file rebinds every entry there and forgets the cached
        /// module entries of the old one.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            _config = config;
            // Per-module entries belong to the file they were bound to.
            ModuleEntries.Clear();
            // The dock entries are read and written in their readable form, so the converter must
            // exist before the first of them is bound.
            StatDockPositionCodec.Register();
            // Per-set saving is off while binding; the flag is restored and one Save at the end
            // writes every entry.
            bool saveOnSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            // Two handlers, one for entries the builder reads and one for module display entries.
            EventHandler rebuild = OnBuildSettingChanged, modules = OnModuleSettingChanged;

            ShowSortNameButton = Entry("Storage", "ShowSortNameButton", true, "Show the sort by name button on the storage toolbar.", rebuild);
            ShowSortWeightButton = Entry("Storage", "ShowSortWeightButton", true, "Show the sort by weight button on the storage toolbar.", rebuild);
            ShowSortTypeButton = Entry("Storage", "ShowSortTypeButton", true, "Show the sort by type button on the storage toolbar.", rebuild);
            ShowStackAllButton = Entry("Storage", "ShowStackAllButton", true, "Show the stack all button on the storage toolbar (it replaces the game's own).", rebuild);
            ShowTakeAllButton = Entry("Storage", "ShowTakeAllButton", true, "Show the take all button (it replaces the game's own).", rebuild);
            HideVanillaStackAllButton = Entry("Storage", "HideVanillaStackAllButton", false, "Hide the game's stack all button.", rebuild);
            HideVanillaTakeAllButton = Entry("Storage", "HideVanillaTakeAllButton", false, "Hide the game's take all button.", rebuild);
            TakeAllMode = Entry("Storage", "TakeAllMode", TakeAllDisplayMode.Text, "Show the take all button as text or as an icon.", rebuild);
            // Unlike the other storage entries, TakeAllInside refreshes display modes instead of
            // requesting a rebuild.
            TakeAllInside = Entry("Storage", "TakeAllInside", false, "Place the take all button inside the storage footer instead of outside.", modules);
            ExtendStorageBackground = Entry("Storage", "ExtendStorageBackground", false, "Make the storage background taller to give room for the compact module bar.", rebuild);
            ContainerToolbarSide = Entry("Storage", "ContainerToolbarSide", ToolbarSide.DownRight, "Side of the storage window the toolbar is placed on.", rebuild);
            StorageToolbarPlacement = Entry("Storage", "StorageToolbarPlacement", ToolbarPlacement.Outside, "Toolbar placement relative to the window edge: Inside, OnBorder or Outside.", rebuild);
            ContainerToolbarSpacing = Entry("Storage", "ContainerToolbarSpacing", 2f, "Space between the toolbar buttons.", rebuild);
            ContainerToolbarOffsetX = Entry("Storage", "ContainerToolbarOffsetX", 0f, "Extra horizontal offset of the toolbar.", rebuild);
            ContainerToolbarOffsetY = Entry("Storage", "ContainerToolbarOffsetY", 0f, "Extra vertical offset of the toolbar.", rebuild);

            ShowPlayerSortNameButton = Entry("Player", "ShowPlayerSortNameButton", true, "Show the sort by name button on the inventory toolbar.", rebuild);
            ShowPlayerSortWeightButton = Entry("Player", "ShowPlayerSortWeightButton", true, "Show the sort by weight button on the inventory toolbar.", rebuild);
            ShowPlayerSortTypeButton = Entry("Player", "ShowPlayerSortTypeButton", true, "Show the sort by type button on the inventory toolbar.", rebuild);
            ShowNearbyStashButton = Entry("Player", "ShowNearbyStashButton", true, "Show the stash into nearby chests button on the inventory toolbar.", rebuild);
            ExtendPlayerBackground = Entry("Player", "ExtendPlayerBackground", false, "Make the inventory background taller to give room for the compact module bar.", rebuild);
            PlayerInventoryToolbarSide = Entry("Player", "PlayerInventoryToolbarSide", PlayerToolbarSide.DownRight, "Side of the inventory window the toolbar is placed on.", rebuild);
            PlayerToolbarPlacement = Entry("Player", "PlayerToolbarPlacement", ToolbarPlacement.OnBorder, "Toolbar placement relative to the window edge: Inside, OnBorder or Outside.", rebuild);
            PlayerToolbarSpacing = Entry("Player", "PlayerToolbarSpacing", 2f, "Space between the toolbar buttons.", rebuild);
            PlayerToolbarOffsetX = Entry("Player", "PlayerToolbarOffsetX", 0f, "Extra horizontal offset of the toolbar.", rebuild);
            PlayerToolbarOffsetY = Entry("Player", "PlayerToolbarOffsetY", 0f, "Extra vertical offset of the toolbar.", rebuild);

            PlayerArmorDisplay = Entry("Stats", "PlayerArmorDisplay", StatDisplayMode.Original, "How the armor stat is shown: Original, MirrorInside or Hidden.", modules);
            PlayerWeightDisplay = Entry("Stats", "PlayerWeightDisplay", StatDisplayMode.Original, "How the inventory weight stat is shown: Original, MirrorInside or Hidden.", modules);
            StorageWeightDisplay = Entry("Stats", "StorageWeightDisplay", StatDisplayMode.Original, "How the storage weight stat is shown: Original, MirrorInside or Hidden.", modules);
            // The dock entries and the drag modifier get no change handler here.
            PlayerArmorDock = Entry("Stats", "PlayerArmorDock", StatDockPosition.Default, "Where the armor stat is docked: Default, Bottom1, Right2 or Free(x;y;anchor;edge).");
            PlayerWeightDock = Entry("Stats", "PlayerWeightDock", StatDockPosition.Default, "Where the inventory weight stat is docked: Default, Bottom1, Right2 or Free(x;y;anchor;edge).");
            StorageWeightDock = Entry("Stats", "StorageWeightDock", StatDockPosition.Default, "Where the storage weight stat is docked: Default, Bottom1, Right2 or Free(x;y;anchor;edge).");
            ModuleDragModifier = Entry("Stats", "ModuleDragModifier", KeyCode.LeftAlt, "Key to hold while dragging toolbars, stat modules and the take all button. None turns dragging off.");

            // The default is given as Color32 and converted to Color, the entry's type.
            IconColor = Entry("Appearance", "IconColor", (Color)new Color32(255, 161, 61, 255), "Colour of the button icons.", rebuild);

            NearbyStashRadius = Entry("NearbyStash", "NearbyStashRadius", 10f, "Radius in metres in which chests are used (at least 0.5).");
            NearbyStashPlayerBuiltOnly = Entry("NearbyStash", "NearbyStashPlayerBuiltOnly", true, "Use only chests built by a player.");
            NearbyStashProtectHotbar = Entry("NearbyStash", "NearbyStashProtectHotbar", true, "Never stash the items of the hotbar row.");
            NearbyStashEnableHotkey = Entry("NearbyStash", "NearbyStashEnableHotkey", false, "Stash into nearby chests with the hotkey, also with the inventory closed.");
            NearbyStashHotkey = Entry("NearbyStash", "NearbyStashHotkey", new KeyboardShortcut(KeyCode.K), "Hotkey that stashes into nearby chests.");

            ExtraSlotsJoinedGap = Entry("Compatibility", "ExtraSlotsJoinedGap", 30f, "Gap between the inventory and the joined extra slots panel.");
            LogInventoryOpenTiming = Entry("Diagnostics", "LogInventoryOpenTiming", false, "Log how long the inventory screen takes to open.");

            config.SaveOnConfigSet = saveOnSet;
            config.Save();
        }

        /// <summary>
        /// Before Bind, _config is null and nothing is saved.
        /// </summary>
        internal static void Save()
        {
            // Inside a batch the one save at its end covers this one.
            if (!_batching) _config?.Save();
        }

        /// <summary>
        /// Runs several writes with saving and notifications held back, then saves once and sends
        /// one notification: a rebuild when a written entry changes what the builder builds,
        /// otherwise a display mode refresh when a module entry changed.
        /// </summary>
        internal static void BatchModuleSettings(Action action)
        {
            // A nested call just runs its action; the outer batch saves and notifies once for
            // both.
            if (_batching) { action(); return; }
            // Per-set saving is off for the action and restored in finally even when it throws; a
            // throw skips the save and notification below, and the pending flags stay set until a
            // later batch ends.
            bool saveOnSet = _config != null && _config.SaveOnConfigSet;
            if (_config != null) _config.SaveOnConfigSet = false;
            _batching = true;
            try { action(); }
            finally
            {
                _batching = false;
                if (_config != null) _config.SaveOnConfigSet = saveOnSet;
            }
            Save();
            // Both flags are read and cleared before notifying.
            bool rebuild = _rebuildPending, modules = _modulesPending;
            _rebuildPending = _modulesPending = false;
            // A rebuild reads every display mode again, so it stands for both.
            if (rebuild) InventoryUiBuilder.RequestRefresh();
            else if (modules) UniversalSideModuleMirror.RefreshDisplayModes();
        }

        /// <summary>
        /// Side and placement are written in one batch, so the pair causes one save and one
        /// rebuild.
        /// </summary>
        internal static void SetToolbarDock(bool storage, ToolbarSide side, ToolbarPlacement placement)
        {
            BatchModuleSettings(() =>
            {
                if (storage)
                {
                    ContainerToolbarSide.Value = side;
                    StorageToolbarPlacement.Value = placement;
                }
                else
                {
                    // The player toolbar has its own side type, so the shared side is converted.
                    PlayerInventoryToolbarSide.Value = ToolbarLayout.ToPlayerToolbarSide(side);
                    PlayerToolbarPlacement.Value = placement;
                }
            });
        }

        /// <summary>
        /// A hidden module comes back at its own place; the compact bar is chosen again by
        /// dragging it there.
        /// </summary>
        internal static void ToggleModuleVisibility(ConfigEntry<StatDisplayMode> mode)
        {
            // Hidden becomes Original; Original or MirrorInside become Hidden.
            BatchModuleSettings(() => mode.Value = mode.Value == StatDisplayMode.Hidden ? StatDisplayMode.Original : StatDisplayMode.Hidden);
        }

        /// <summary>
        /// A mirrored module goes back to its own place as well; a hidden one stays hidden.
        /// </summary>
        internal static void ResetModulePosition(ConfigEntry<StatDisplayMode> mode, ConfigEntry<StatDockPosition> position)
        {
            // Either entry may be null and is then left alone; a given position always returns to
            // Default.
            BatchModuleSettings(() =>
            {
                if (position != null) position.Value = StatDockPosition.Default;
                if (mode != null && mode.Value == StatDisplayMode.MirrorInside) mode.Value = StatDisplayMode.Original;
            });
        }

        /// <summary>
        /// Mode entries refresh display modes on change; position, order and compact position
        /// entries have no handler.
        /// </summary>
        internal static ConfigEntry<StatDisplayMode> GetExternalModuleMode(bool storage, string id) =>
            ModuleEntry(storage, id, "Mode", StatDisplayMode.Original, "How this module is shown: Original, MirrorInside or Hidden.", OnModuleSettingChanged);

        internal static ConfigEntry<StatDockPosition> GetExternalModulePosition(bool storage, string id) =>
            ModuleEntry(storage, id, "Position", StatDockPosition.Default, "Where this module is docked: Default, Bottom1, Right2 or Free(x;y;anchor;edge).");

        /// <summary>
        /// defaultOrder applies only when the key isn't in the file yet.
        /// </summary>
        internal static ConfigEntry<int> GetModuleOrder(bool storage, string id, int defaultOrder) =>
            ModuleEntry(storage, id, "Order", defaultOrder, "Order of this module in the compact bar.");

        /// <summary>
        /// Bridge entries always live in the PlayerModules section.
        /// </summary>
        internal static ConfigEntry<bool> GetModuleBridge(string id) =>
            ModuleEntry(false, id, "Bridge", false, "Show this module in the lane beside the joined extra slots panel.", OnModuleSettingChanged);

        /// <summary>
        /// bridge chooses a separate key, so one module keeps one saved place per lane; -1 marks it
        /// unset.
        /// </summary>
        internal static ConfigEntry<float> GetCompactPosition(bool storage, string id, bool bridge = false) =>
            ModuleEntry(storage, id, bridge ? "BridgePosition" : "CompactPosition", -1f, "Saved place of this module along its lane; below 0 means unset.");

        private static ConfigEntry<T> ModuleEntry<T>(bool storage, string id, string kind, T value, string description, EventHandler changed = null)
        {
            // Returns null before Bind or for a null id.
            if (_config == null || id == null) return null;
            string section = storage ? "StorageModules" : "PlayerModules", key = SafeKey(id) + "." + kind;
            // Cached by section and key joined with a newline; an entry cached under another T
            // gives null from as, not a second binding.
            if (ModuleEntries.TryGetValue(section + "\n" + key, out object known)) return known as ConfigEntry<T>;
            // Bound only on the first request for this file; later requests return the cached
            // entry, so the handler is attached once per key.
            ConfigEntry<T> entry = Entry(section, key, value, description, changed);
            ModuleEntries[section + "\n" + key] = entry;
            return entry;
        }

        /// <summary>
        /// Config keys may not hold = \n \t \ " ' [ ]. Every character other than an ASCII letter,
        /// digit, '/', '.', '-' or '_' becomes %XX (%uXXXX above 255), '%' included, so distinct
        /// ids keep distinct keys: "Container/Foo#1" becomes "Container/Foo%231".
        /// </summary>
        private static string SafeKey(string id)
        {
            var key = new StringBuilder(id.Length);
            foreach (char c in id)
            {
                // Only ASCII letters and digits pass: char.IsLetterOrDigit alone would also let é
                // through.
                if (c < 128 && (char.IsLetterOrDigit(c) || c == '/' || c == '.' || c == '-' || c == '_')) key.Append(c);
                else key.Append(c < 256 ? "%" + ((int)c).ToString("X2") : "%u" + ((int)c).ToString("X4"));
            }
            return key.ToString();
        }

        private static ConfigEntry<T> Entry<T>(string section, string key, T value, string description, EventHandler changed = null)
        {
            ConfigEntry<T> entry = _config.Bind(section, key, value, description);
            if (changed != null) entry.SettingChanged += changed;
            return entry;
        }

        /// <summary>
        /// Entries read by InventoryUiBuilder.Build (buttons, sides, placements, spacing, offsets,
        /// backgrounds, take all mode, icon colour) rebuild the controls the next frame.
        /// </summary>
        private static void OnBuildSettingChanged(object sender, EventArgs args)
        {
            // Inside a batch only the need is recorded; BatchModuleSettings sends one request at
            // its end.
            if (_batching) _rebuildPending = true;
            else InventoryUiBuilder.RequestRefresh();
        }

        private static void OnModuleSettingChanged(object sender, EventArgs args)
        {
            // Same pattern for module display entries: recorded in a batch, otherwise refreshed at
            // once.
            if (_batching) _modulesPending = true;
            else UniversalSideModuleMirror.RefreshDisplayModes();
        }
    }
}

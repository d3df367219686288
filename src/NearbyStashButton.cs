/*
 * Builds a toolbar button that runs NearbyStashManager for the local player. Its tooltip gets its
 * container list and hotkey text from callbacks, so both are worked out when the tooltip asks for
 * them rather than fixed at creation. The icon is loaded once and cached in a static field that
 * Create reaches through GetIconSprite.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VanillaInventoryPlus
{
    /// <summary>
    /// Кнопка "Положить в ближайшие контейнеры": запускает NearbyStashManager
    /// для локального игрока.
    /// </summary>
    internal static class NearbyStashButton
    {
        private static Sprite _icon;

        /// <summary>
        /// Loads the sprite on the first call and reuses it later; a null result is retried on the
        /// next call because the null check runs again.
        /// </summary>
        internal static Sprite GetIconSprite()
        {
            if (_icon == null) _icon = SpriteLoader.Load("stash_nearby.png");
            return _icon;
        }

        internal static void Create(GameObject template, Transform parent, float buttonWidth, float buttonHeight, float iconSize)
        {
            ToolbarButtonView buttonView = ToolbarButtonFactory.Create(template, parent, "VIT_StashNearby", GetIconSprite(), buttonWidth, buttonHeight, iconSize);
            // Drops any listeners already on the button so that a click runs only the handler
            // added below.
            buttonView.Button.onClick.RemoveAllListeners();
            buttonView.Button.onClick.AddListener(() =>
            {
                Player player = Player.m_localPlayer;
                // Without a local player the click does nothing.
                if (player == null) return;
                NearbyStashManager.Run(player);
            });

            // Тултип: название + список ближайших контейнеров + хоткей (если задан).
            TooltipUtility.AddDynamic(
                buttonView.GameObject,
                "$vit_stash_nearby",
                () => NearbyContainersTooltip.ForStash(),
                descKey: null,
                hotkeyTextProvider: () => GetHotkeyText());
        }

        /// <summary>
        /// Текст хоткея для тултипа из ModConfig; null, если хоткей выключен или не задан.
        /// </summary>
        internal static string GetHotkeyText()
        {
            // Returns null unless both config entries exist, the enable toggle is on and a main
            // key is bound; for example, the toggle on with MainKey None still gives null.
            if (ModConfig.NearbyStashEnableHotkey == null || !ModConfig.NearbyStashEnableHotkey.Value) return null;
            if (ModConfig.NearbyStashHotkey == null) return null;
            var hotkey = ModConfig.NearbyStashHotkey.Value;
            if (hotkey.MainKey == KeyCode.None) return null;
            return hotkey.ToString();
        }
    }
}

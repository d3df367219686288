// Stand-in for an economy-info plug-in (its GUID contains "economyinfo"): a MoneyPanel beside the player's inventory
// showing how many coins (items named Coins) the player carries, and one beside the storage window for the open chest's
// coins: a coin icon, the count, and a bkg flag behind it.
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EconomyInfo
{
    [BepInPlugin("standin.economyinfo", "Economy Info", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        private Harmony _harmony;

        private void Awake()
        {
            _harmony = new Harmony("standin.economyinfo");
            _harmony.Patch(AccessTools.Method(typeof(InventoryGui), "Awake"), postfix: new HarmonyMethod(typeof(Plugin), nameof(AddPanel)));
        }

        private void OnDestroy() => _harmony?.UnpatchSelf();

        // Postfix of InventoryGui.Awake: a 64x64 panel right of the player panel and one right of the storage panel,
        // each above its window's Weight readout.
        private static void AddPanel(InventoryGui __instance)
        {
            AddPanelTo(__instance.transform.Find("root/Player"), false);
            AddPanelTo(__instance.transform.Find("root/Player/Container"), true);
        }

        private static void AddPanelTo(Transform window, bool storage)
        {
            RectTransform panel = Make("MoneyPanel", window, new Vector2(1f, 0f), new Vector2(1f, 0f), Vector2.zero, new Vector2(6f, 84f), new Vector2(64f, 64f));
            Image flag = Make("bkg", panel, Vector2.zero, new Vector2(1f, 0f), Vector2.zero, Vector2.zero, new Vector2(0f, 30f)).gameObject.AddComponent<Image>();
            flag.sprite = window.Find("Bkg").GetComponent<Image>().sprite;
            Image icon = Make("coins_icon", panel, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -2f), new Vector2(32f, 32f))
                .gameObject.AddComponent<Image>();
            icon.sprite = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false), new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f);
            icon.sprite.name = "coins";
            TextMeshProUGUI text = Make("coins_value", panel, Vector2.zero, new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 2f), new Vector2(0f, 26f))
                .gameObject.AddComponent<TextMeshProUGUI>();
            text.fontSize = 18f;
            text.alignment = TextAlignmentOptions.Center;
            text.text = "0";
            MoneyPanel money = panel.gameObject.AddComponent<MoneyPanel>();
            money.m_text = text;
            money.m_storage = storage;
        }

        private static RectTransform Make(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 position, Vector2 size)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = pivot;
            rect.sizeDelta = size;
            rect.anchoredPosition = position;
            return rect;
        }
    }

    /// <summary>Shows the coins in the local player's inventory, or in the open chest's.</summary>
    public class MoneyPanel : MonoBehaviour
    {
        public TMP_Text m_text;
        public bool m_storage;

        private void Update()
        {
            Inventory inventory = m_storage ? InventoryGui.instance?.m_currentContainer?.GetInventory() : Player.m_localPlayer?.GetInventory();
            if (inventory == null) return;
            int coins = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                if (item.m_shared.m_name == "Coins") coins += item.m_stack;
            m_text.text = coins.ToString();
        }
    }
}

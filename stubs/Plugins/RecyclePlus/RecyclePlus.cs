// Stand-in for the RecyclePlus plug-in (GUID TastyChickenLegs.RecyclePlus): a trash button beside the player's inventory
// (a copy of the Armor readout named Trash: its icon and an ac_text label). A press while the pointer is over the trash
// (IsPointerOverTrash) marks it clicked; the drag update that follows deletes the item held on the cursor (TrashItem).
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RecyclePlus
{
    [BepInPlugin("TastyChickenLegs.RecyclePlus", "RecyclePlus", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static GameObject trash;
        public static bool _clickedTrash;
        private Harmony _harmony;

        private void Awake()
        {
            _harmony = new Harmony("TastyChickenLegs.RecyclePlus");
            _harmony.Patch(AccessTools.Method(typeof(InventoryGui), "Awake"), postfix: new HarmonyMethod(typeof(Plugin), nameof(AddTrash)));
        }

        private void OnDestroy() => _harmony?.UnpatchSelf();

        // Postfix of InventoryGui.Awake: the trash goes below the Armor readout.
        private static void AddTrash(InventoryGui __instance)
        {
            Transform player = __instance.transform.Find("root/Player"), armor = player.Find("Armor");
            trash = Instantiate(armor.gameObject, player);
            trash.name = "Trash";
            var rect = (RectTransform)trash.transform;
            rect.anchoredPosition = ((RectTransform)armor).anchoredPosition + new Vector2(0f, -rect.rect.height - 10f);
            trash.transform.Find("ac_text").GetComponent<TMP_Text>().text = "Trash";
            trash.transform.Find("armor_icon").GetComponent<Image>().sprite = Sprite.Create(new Texture2D(4, 4, TextureFormat.RGBA32, false),
                new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f);
            trash.AddComponent<Button>().onClick.AddListener(() => _clickedTrash = true);
        }

        private void Update()
        {
            if (InventoryGui.instance == null || !InventoryGui.instance.IsVisible()) return;
            if (Input.GetMouseButtonDown(0) && IsPointerOverTrash()) _clickedTrash = true;
            UpdateItemDrag_Postfix();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsPointerOverTrash() => trash != null && trash.activeInHierarchy &&
            RectTransformUtility.RectangleContainsScreenPoint((RectTransform)trash.transform, Input.mousePosition, null);

        /// <summary>Each frame of the inventory screen: a click on the trash with an item held trashes it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateItemDrag_Postfix()
        {
            if (!_clickedTrash) return;
            _clickedTrash = false;
            if (InventoryGui.instance.m_dragItem != null && IsPointerOverTrash()) TrashItem();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TrashItem()
        {
            ItemDrop.ItemData item = InventoryGui.instance != null ? InventoryGui.instance.m_dragItem : null;
            Player player = Player.m_localPlayer;
            if (item == null || player == null) return;
            player.GetInventory().RemoveItem(item);
            InventoryGui.instance.m_dragItem = null;
            player.Message(MessageHud.MessageType.Center, "Trashed " + item.m_stack + " " + item.m_shared.m_name);
        }
    }
}

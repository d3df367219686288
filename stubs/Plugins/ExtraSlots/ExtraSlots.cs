// Stand-in for the Extra Slots plug-in (GUID shudnal.ExtraSlots): gives the local player's inventory extra rows below the
// regular ones, reports the regular height (API.GetInventoryHeightPlayer) and shows the extra rows' cells in its
// equipment panel (EquipmentPanel) beside the inventory. The panel's place and snapping are its config entries
// equipmentPanelOffset and equipmentPanelSticky.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ExtraSlots
{
    [BepInPlugin("shudnal.ExtraSlots", "Extra Slots", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal const int ExtraRows = 2;
        public static ConfigEntry<Vector2> equipmentPanelOffset;
        public static ConfigEntry<bool> equipmentPanelSticky;
        internal static Plugin instance;
        internal int regularHeight;
        internal Inventory extended;
        private Harmony _harmony;

        private void Awake()
        {
            instance = this;
            equipmentPanelOffset = Config.Bind("Equipment panel", "Offset", new Vector2(700f, 0f),
                "Place of the panel's top-left corner from the inventory's top-left corner (x right, y down).");
            equipmentPanelSticky = Config.Bind("Equipment panel", "Sticky", true, "A panel let go near the inventory's right edge snaps to it.");
            _harmony = new Harmony("shudnal.ExtraSlots");
            _harmony.Patch(AccessTools.Method(typeof(InventoryGui), "Awake"), postfix: new HarmonyMethod(typeof(EquipmentPanel), nameof(EquipmentPanel.Create)));
        }

        // The local player's inventory gets the extra rows once; what it had before is the regular height.
        private void Update()
        {
            Inventory inventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            if (inventory == null || inventory == extended) return;
            regularHeight = inventory.m_height;
            inventory.m_height += ExtraRows;
            extended = inventory;
            inventory.Changed();
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
            if (instance == this) instance = null;
        }
    }

    public static class API
    {
        /// <summary>The local player's rows without the extra ones (all of them until it has extra rows); 0 without a player.</summary>
        public static int GetInventoryHeightPlayer()
        {
            Inventory inventory = Player.m_localPlayer != null ? Player.m_localPlayer.GetInventory() : null;
            if (inventory == null) return 0;
            return Plugin.instance != null && Plugin.instance.extended == inventory ? Plugin.instance.regularHeight : inventory.GetHeight();
        }
    }

    /// <summary>On the panel's Bkg: lays the extra cells out in columns of four, and moves the panel when Bkg is dragged.</summary>
    public class EquipmentPanel : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private const float Margin = 23f, Top = 28f, Space = 70f, Cell = 64f, SnapDistance = 20f;
        private static EquipmentPanel s_current;
        private RectTransform _panel, _window;
        private Vector2 _from, _to, _pointer;

        private Vector2 Offset => new Vector2(_panel.anchoredPosition.x, -_panel.anchoredPosition.y);

        // Postfix of InventoryGui.Awake: ExtraSlotsEquipmentPanel (Darken, Bkg) under root/Player at the saved offset.
        internal static void Create(InventoryGui __instance)
        {
            var window = (RectTransform)__instance.transform.Find("root/Player");
            var panel = new GameObject("ExtraSlotsEquipmentPanel", typeof(RectTransform));
            panel.transform.SetParent(window, false);
            var rect = (RectTransform)panel.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(Margin * 2f + Cell, window.rect.height);
            Image source = window.Find("Bkg").GetComponent<Image>();
            Image darken = Stretch("Darken", rect, new Vector2(-6f, -10f), new Vector2(6f, 2f), source.sprite);
            darken.color = new Color(0f, 0f, 0f, 0.5f);
            Image bkg = Stretch("Bkg", rect, Vector2.zero, Vector2.zero, source.sprite);
            bkg.type = source.type;
            s_current = bkg.gameObject.AddComponent<EquipmentPanel>();
            s_current._panel = rect;
            s_current._window = window;
            Place(Plugin.equipmentPanelOffset.Value);
            Plugin.equipmentPanelOffset.SettingChanged += (sender, args) => Place(Plugin.equipmentPanelOffset.Value);
        }

        private static Image Stretch(string name, RectTransform parent, Vector2 offsetMin, Vector2 offsetMax, Sprite sprite)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform), typeof(Image)).transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = offsetMin;
            rect.offsetMax = offsetMax;
            Image image = rect.GetComponent<Image>();
            image.sprite = sprite;
            return image;
        }

        private static void Place(Vector2 offset)
        {
            if (s_current != null) s_current._panel.anchoredPosition = new Vector2(offset.x, -offset.y);
        }

        /// <summary>While sticky, an offset within 20 of the inventory's right edge (tops level) snaps onto it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Vector2 SnapPanelOffset(Vector2 offset)
        {
            if (s_current == null || !Plugin.equipmentPanelSticky.Value) return offset;
            float edge = s_current._window.rect.width;
            return Mathf.Abs(offset.x - edge) <= SnapDistance && Mathf.Abs(offset.y) <= SnapDistance ? new Vector2(edge, 0f) : offset;
        }

        /// <summary>The panel's rect at that offset, from the inventory's top-left corner (y up).</summary>
        public static Rect GetPredictedPanelRect(Vector2 offset)
        {
            Vector2 size = s_current != null ? s_current._panel.rect.size : Vector2.zero;
            return new Rect(offset.x, -offset.y - size.y, size.x, size.y);
        }

        public static void PreviewPanelOffset(Vector2 offset) => Place(offset);

        public static void CommitPanelOffset(Vector2 offset)
        {
            Place(offset);
            Plugin.equipmentPanelOffset.Value = offset;
        }

        public void OnBeginDrag(PointerEventData data)
        {
            _from = _to = Offset;
            _pointer = data.position;
        }

        public void OnDrag(PointerEventData data)
        {
            Vector2 moved = data.position - _pointer;
            _to = SnapPanelOffset(_from + new Vector2(moved.x, -moved.y));
            PreviewPanelOffset(_to);
        }

        public void OnEndDrag(PointerEventData data) => CommitPanelOffset(_to);

        // The player grid's cells of the extra rows go into the panel, row after row in columns of four.
        private void LateUpdate()
        {
            InventoryGrid grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
            Inventory inventory = grid != null ? grid.GetInventory() : null;
            int regular = API.GetInventoryHeightPlayer();
            if (inventory == null || regular <= 0 || inventory.GetHeight() <= regular) return;
            int columns = ((inventory.GetHeight() - regular) * inventory.GetWidth() + 3) / 4;
            _panel.sizeDelta = new Vector2(Margin * 2f + (columns - 1) * Space + Cell, _window.rect.height);
            RectTransform root = grid.m_gridRoot;
            foreach (InventoryElement cell in root.GetComponentsInChildren<InventoryElement>())
            {
                if (cell.Position.y < regular) continue;
                int i = (cell.Position.y - regular) * inventory.GetWidth() + cell.Position.x;
                Vector3 corner = root.InverseTransformPoint(_panel.TransformPoint(
                    new Vector3(_panel.rect.xMin + Margin + i / 4 * Space, _panel.rect.yMax - Top - i % 4 * Space, 0f)));
                ((RectTransform)cell.transform).anchoredPosition = new Vector2(corner.x - root.rect.xMin, corner.y - root.rect.yMax);
            }
        }

        private void OnDestroy()
        {
            if (s_current == this) s_current = null;
        }
    }
}

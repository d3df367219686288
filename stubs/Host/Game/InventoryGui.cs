// Stand-in for the game's InventoryGui (the inventory screen). Awake builds the screen's objects on a screen-space
// overlay canvas (1920x1080, units = pixels): root (full screen, hidden until Show) / Player (the player panel: Bkg,
// PlayerGrid, Armor, Weight) / Container (the storage panel below it: Bkg, name, TakeAll, StackAll, ContainerGrid,
// Weight). The vanilla buttons run the vanilla actions: StackAll asks the open chest to stack, TakeAll moves the chest's
// items into the player's inventory. Show(container) opens the screen (the storage panel only with a chest), Hide
// closes it; while open, the grids and the armor and weight texts are refreshed every frame.
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds the whole inventory screen in code when the component wakes, instead of loading the
/// game's ready-made screen with its art. Show and Hide only toggle the root and set or clear the
/// open chest; Update refreshes the player grid, the chest grid and their texts only while the root
/// is active and a local player exists. Both buttons act directly on the open chest: stack-all goes
/// through Container.StackAll, and take-all runs Inventory.MoveAll and then Container.Save, with no
/// further checks.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_player;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Button m_stackAllButton;
    public Button m_takeAllButton;
    public TextMeshProUGUI m_armor;
    public TextMeshProUGUI m_weight;
    public TextMeshProUGUI m_containerName;
    public TextMeshProUGUI m_containerWeight;
    public ItemDrop.ItemData m_dragItem;
    public Container m_currentContainer;
    private GameObject m_root;
    private GameObject m_elementPrefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        Canvas canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        gameObject.AddComponent<GraphicRaycaster>();

        Sprite panel = MakeSprite("panel_bkg"), slot = MakeSprite("slot_bkg"), button = MakeSprite("button_bkg");
        // One cell: 64x64 at the top-left of the grid root; cells are 70 apart.
        m_elementPrefab = new GameObject("Element", typeof(RectTransform), typeof(Image), typeof(InventoryElement));
        m_elementPrefab.SetActive(false);
        Place(m_elementPrefab.transform, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, new Vector2(64f, 64f));
        m_elementPrefab.GetComponent<Image>().sprite = slot;

        m_root = Make("root", transform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero).gameObject;
        // The player panel: 600x330 centred at (760, 740).
        m_player = Make("Player", m_root.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
            new Vector2(-200f, 200f), new Vector2(600f, 330f));
        MakeImage("Bkg", m_player, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, panel, Image.Type.Sliced);
        m_playerGrid = MakeGrid("PlayerGrid", m_player, new Vector2(23f, -28f));
        m_armor = MakeStat(m_player, "Armor", "armor_icon", "ac_text", new Vector2(1f, 1f), new Vector2(0f, 1f), new Vector2(6f, -10f), "0");
        m_weight = MakeStat(m_player, "Weight", "weight_icon", "weight_text", new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(6f, 10f), "0/300");

        // The storage panel: 600x340, its top 40 below the player panel's bottom.
        m_container = Make("Container", m_player, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 1f),
            new Vector2(0f, -40f), new Vector2(600f, 340f));
        MakeImage("Bkg", m_container, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, panel, Image.Type.Sliced);
        m_containerName = MakeText("container_name", m_container, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
            new Vector2(0f, -7f), new Vector2(300f, 30f), "", 20f);
        m_takeAllButton = MakeButton("TakeAll", m_container, new Vector2(0f, 1f), new Vector2(10f, -7f), "$ui_takeall", button);
        m_stackAllButton = MakeButton("StackAll", m_container, new Vector2(1f, 1f), new Vector2(-10f, -7f), "$ui_stackall", button);
        m_containerGrid = MakeGrid("ContainerGrid", m_container, new Vector2(23f, -44f));
        m_containerWeight = MakeStat(m_container, "Weight", "weight_icon", "weight_text", new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(6f, 10f), "0");
        m_stackAllButton.onClick.AddListener(OnStackAll);
        m_takeAllButton.onClick.AddListener(OnTakeAll);

        m_container.gameObject.SetActive(false);
        m_root.SetActive(false);
    }

    private void OnDestroy()
    {
        if (m_elementPrefab != null) Destroy(m_elementPrefab);
        if (instance == this) instance = null;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!IsVisible() || player == null) return;
        UpdateInventory(player);
        UpdateContainer(player);
    }

    public bool IsVisible() => m_root != null && m_root.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        m_root.SetActive(true);
        m_currentContainer = container;
        m_container.gameObject.SetActive(container != null);
        Player player = Player.m_localPlayer;
        if (player == null) return;
        UpdateInventory(player);
        UpdateContainer(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_root.SetActive(false);
        m_currentContainer = null;
        m_dragItem = null;
    }

    public void UpdateInventory(Player player)
    {
        Inventory inventory = player.GetInventory();
        m_playerGrid.UpdateInventory(inventory, player, m_dragItem);
        m_armor.text = Mathf.CeilToInt(player.GetBodyArmor()).ToString();
        m_weight.text = Mathf.CeilToInt(inventory.GetTotalWeight()) + "/" + Mathf.CeilToInt(player.GetMaxCarryWeight());
    }

    public void UpdateContainer(Player player)
    {
        if (m_currentContainer == null) return;
        Inventory inventory = m_currentContainer.GetInventory();
        m_containerGrid.UpdateInventory(inventory, null, m_dragItem);
        m_containerName.text = Localization.instance.Localize(m_currentContainer.m_name);
        m_containerWeight.text = Mathf.CeilToInt(inventory.GetTotalWeight()).ToString();
    }

    private void OnStackAll()
    {
        if (m_currentContainer != null) m_currentContainer.StackAll();
    }

    private void OnTakeAll()
    {
        Player player = Player.m_localPlayer;
        if (m_currentContainer == null || player == null) return;
        player.GetInventory().MoveAll(m_currentContainer.GetInventory());
        m_currentContainer.Save();
    }

    private static Sprite MakeSprite(string name)
    {
        // Every sprite is a blank 4x4 texture with no image data written, so panels, slots,
        // buttons and icons show no art. The game's screen uses real textures instead.
        var texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        return sprite;
    }

    private static void Place(Transform t, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 position, Vector2 size)
    {
        var rect = (RectTransform)t;
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = pivot;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
    }

    private static RectTransform Make(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot,
        Vector2 position, Vector2 size, params Type[] components)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Place(go.transform, anchorMin, anchorMax, pivot, position, size);
        foreach (Type type in components) go.AddComponent(type);
        return (RectTransform)go.transform;
    }

    private static Image MakeImage(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot,
        Vector2 position, Vector2 size, Sprite sprite, Image.Type type = Image.Type.Simple)
    {
        Image image = Make(name, parent, anchorMin, anchorMax, pivot, position, size, typeof(Image)).GetComponent<Image>();
        image.sprite = sprite;
        image.type = type;
        return image;
    }

    private static TextMeshProUGUI MakeText(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot,
        Vector2 position, Vector2 size, string text, float fontSize)
    {
        TextMeshProUGUI label = Make(name, parent, anchorMin, anchorMax, pivot, position, size, typeof(TextMeshProUGUI))
            .GetComponent<TextMeshProUGUI>();
        label.text = text;
        label.fontSize = fontSize;
        label.alignment = TextAlignmentOptions.Center;
        label.raycastTarget = false;
        return label;
    }

    // A 554x274 grid root (8x4 cells of 64, 70 apart) at the given offset from the panel's top-left corner.
    private InventoryGrid MakeGrid(string name, Transform parent, Vector2 topLeft)
    {
        RectTransform root = Make(name, parent, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), topLeft,
            new Vector2(554f, 274f), typeof(InventoryGrid));
        var grid = root.GetComponent<InventoryGrid>();
        grid.m_gridRoot = root;
        grid.m_elementPrefab = m_elementPrefab;
        grid.m_elementSpace = 70f;
        return grid;
    }

    // A 64x64 readout beside a panel: a 32x32 icon at its top and a value text below.
    private static TextMeshProUGUI MakeStat(Transform parent, string name, string iconName, string textName, Vector2 anchor,
        Vector2 pivot, Vector2 position, string value)
    {
        RectTransform stat = Make(name, parent, anchor, anchor, pivot, position, new Vector2(64f, 64f));
        MakeImage(iconName, stat, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -2f),
            new Vector2(32f, 32f), MakeSprite(iconName));
        // The value text spans the readout's width along its bottom, 26 high.
        TextMeshProUGUI text = MakeText(textName, stat, Vector2.zero, new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 2f),
            new Vector2(0f, 26f), value, 18f);
        return text;
    }

    // A 120x30 button (Image, Button and a label child "Text") at a top corner of the panel.
    private static Button MakeButton(string name, Transform parent, Vector2 corner, Vector2 position, string label, Sprite sprite)
    {
        Image image = MakeImage(name, parent, corner, corner, corner, position, new Vector2(120f, 30f), sprite, Image.Type.Sliced);
        Button button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        MakeText("Text", image.transform, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero,
            Localization.instance.Localize(label), 16f);
        return button;
    }
}

// Stand-in for the game's InventoryGrid and its slot element (InventoryElement): the grid shows an inventory as one
// element per cell, copied from m_elementPrefab under m_gridRoot, each at (x, -y) x m_elementSpace from the root's
// top-left corner; an element knows its cell (Position) and the stack in it.
using System.Collections.Generic;
using UnityEngine;

public class InventoryElement : MonoBehaviour
{
    public Vector2i Position;
    // Stand-in only: the stack shown in this cell, or null.
    public ItemDrop.ItemData m_item;
}

public class InventoryGrid : MonoBehaviour
{
    public RectTransform m_gridRoot;
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    private Inventory m_inventory;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();
    private int m_width = -1, m_height = -1;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        if (inventory == null || m_gridRoot == null || m_elementPrefab == null) return;
        if (inventory.GetWidth() != m_width || inventory.GetHeight() != m_height) Rebuild(inventory.GetWidth(), inventory.GetHeight());
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(element.Position.x, element.Position.y);
            element.m_item = item != dragItem ? item : null;
        }
    }

    private void Rebuild(int width, int height)
    {
        // Old cells leave the active hierarchy at once; their destruction takes effect at the end of the frame.
        foreach (InventoryElement element in m_elements)
        {
            element.gameObject.SetActive(false);
            Destroy(element.gameObject);
        }
        m_elements.Clear();
        m_width = width;
        m_height = height;
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                GameObject cell = Instantiate(m_elementPrefab, m_gridRoot);
                cell.name = "Element (" + x + "," + y + ")";
                cell.SetActive(true);
                ((RectTransform)cell.transform).anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                InventoryElement element = cell.GetComponent<InventoryElement>();
                element.Position = new Vector2i(x, y);
                m_elements.Add(element);
            }
    }
}

// Stand-in for the game's Character, Humanoid, Player and MessageHud: a character shows messages (printed to the
// console as "[Center] text" and kept in m_messageLog), a humanoid carries an inventory and equips items, and the
// player is the local player (set when created) with a body armor sum (of the armor slots) and a carry limit.
using System;
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }
}

public class Character : MonoBehaviour
{
    // Stand-in only: the messages shown, oldest first (the last 50).
    public readonly List<string> m_messageLog = new List<string>();

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        string line = "[" + type + "] " + msg + (amount > 0 ? " x" + amount : "");
        Console.WriteLine(line);
        m_messageLog.Add(line);
        if (m_messageLog.Count > 50) m_messageLog.RemoveAt(0);
    }
}

public class Humanoid : Character
{
    // Public so a host or another plug-in can swap in a resized inventory.
    public Inventory m_inventory;

    protected virtual void Awake()
    {
        m_inventory = new Inventory("Inventory", 8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && item.m_equipped && m_inventory.GetAllItems().Contains(item);

    // Equips an item of the inventory; another item of the same type is taken off first (one piece a slot).
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.GetAllItems().Contains(item)) return false;
        foreach (ItemDrop.ItemData other in m_inventory.GetAllItems())
            if (other != item && other.m_equipped && other.m_shared.m_itemType == item.m_shared.m_itemType) other.m_equipped = false;
        item.m_equipped = true;
        m_inventory.Changed();
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static long s_nextPlayerID = 1;

    public float m_maxCarryWeight = 300f;
    private long m_playerID;

    protected override void Awake()
    {
        base.Awake();
        m_playerID = s_nextPlayerID++;
        m_localPlayer = this;
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public long GetPlayerID() => m_playerID;

    public float GetBodyArmor()
    {
        float armor = 0f;
        // Only what is worn in the armor slots counts; a weapon's armor value doesn't.
        foreach (ItemDrop.ItemData item in m_inventory.GetEquippedItems())
            if (item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest
                or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Shoulder) armor += item.GetArmor();
        return armor;
    }

    public float GetMaxCarryWeight() => m_maxCarryWeight;
}

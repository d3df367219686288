// Stand-in for the game's Container (a chest): an inventory of m_width x m_height made on first use, a network view
// for ownership and saving, privacy (a private chest opens only for its builder), and the stack-all request. The
// request is answered at once as granted (RPC_StackResponse), which moves every stack of the local player's that the
// chest already holds into the chest: topping up its stacks first, then empty cells.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Public }

    public string m_name = "$ui_chest";
    public int m_width = 8;
    public int m_height = 4;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone = true;
    public Wagon m_wagon;
    private ZNetView m_nview;
    private Inventory m_inventory;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    // Made on first use, so the host can set the size and name after adding the component.
    public Inventory GetInventory() => m_inventory ??= new Inventory(m_name, m_width, m_height);

    public bool CheckAccess(long playerID)
    {
        if (m_privacy != PrivacySetting.Private) return true;
        Piece piece = GetComponent<Piece>();
        return piece != null && piece.m_creator == playerID;
    }

    // Writes the items into the chest's network record.
    public void Save()
    {
        ZNetView nview = m_nview != null ? m_nview : GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) return;
        var text = new StringBuilder();
        foreach (ItemDrop.ItemData item in GetInventory().GetAllItems())
            text.Append(item.m_shared.m_name).Append(" x").Append(item.m_stack)
                .Append(" @").Append(item.m_gridPos.x).Append(',').Append(item.m_gridPos.y).Append('\n');
        nview.GetZDO().m_savedItems = text.ToString();
    }

    // Asks the chest's owner to stack into it; nobody else takes part here, so the request is granted at once.
    public void StackAll()
    {
        RPC_StackResponse(0L, true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_StackResponse(long uid, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (!granted || player == null) return;
        Inventory chest = GetInventory(), inventory = player.GetInventory();
        int moved = 0;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
        {
            if (item.m_equipped || item.m_shared.m_maxStackSize <= 1 || !chest.ContainsItemByName(item.m_shared.m_name)) continue;
            int before = item.m_stack;
            foreach (ItemDrop.ItemData target in new List<ItemDrop.ItemData>(chest.GetAllItems()))
                if (item.m_stack > 0 && target.m_shared.m_name == item.m_shared.m_name)
                    chest.MoveItemToThis(inventory, item, item.m_stack, target.m_gridPos.x, target.m_gridPos.y);
            for (int y = 0; y < chest.GetHeight() && item.m_stack > 0; y++)
                for (int x = 0; x < chest.GetWidth() && item.m_stack > 0; x++)
                    if (chest.GetItemAt(x, y) == null) chest.MoveItemToThis(inventory, item, item.m_stack, x, y);
            moved += Math.Max(0, before - item.m_stack);
        }
        if (moved <= 0) return;
        Save();
        player.Message(MessageHud.MessageType.Center, string.Format(Localization.instance.Localize("$ui_stacked"), moved));
    }
}

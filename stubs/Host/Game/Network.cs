// Stand-in for the game's network objects ZDOID, ZDO and ZNetView: each networked object gets a unique id and a data
// record (the container's saved items are written into it); ownership is a plain flag, claimed by ClaimOwnership.
using UnityEngine;

public struct ZDOID
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    // Stand-in only: the inventory text a container saved last, one "name xstack @x,y" a line.
    public string m_savedItems = "";
}

public class ZNetView : MonoBehaviour
{
    private static uint s_nextID;

    // Stand-in only: whether this peer owns the object (the host may clear it to simulate another owner).
    public bool m_owner = true;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = new ZDO { m_uid = new ZDOID(1, ++s_nextID) };
    }

    private void OnDestroy() => m_zdo = null;

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_owner;
    public void ClaimOwnership() => m_owner = true;
    public ZDO GetZDO() => m_zdo;
}

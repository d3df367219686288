// Stand-in for the game's world pieces Piece, Ship, a wagon component and PrivateArea: a piece knows who built it (0 for
// the world's own), ships and wagons only mark what a container stands on, and a ward (PrivateArea) denies access to
// points within its radius to players it does not list as permitted.
using System.Collections.Generic;
using UnityEngine;

public class Piece : MonoBehaviour
{
    // The building player's ID; 0 for a piece the world generated.
    public long m_creator;

    public bool IsPlacedByPlayer() => m_creator != 0;
}

public class Ship : MonoBehaviour { }

public class Wagon : MonoBehaviour { }

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    // Stand-in only: the IDs of the players the ward lets in.
    public readonly List<long> m_permitted = new List<long>();

    // False when the point (widened by radius) lies inside an active ward that does not permit the local player.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long playerID = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
        foreach (PrivateArea area in FindObjectsByType<PrivateArea>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (Vector3.Distance(area.transform.position, point) > area.m_radius + radius) continue;
            if (!area.m_permitted.Contains(playerID)) return false;
        }
        return true;
    }
}

// Stand-in for the game's own classes: build pieces, their health and destroyed effect, piece
// tables, and the local player.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = string.Empty;
    public string m_description = string.Empty;
    public Sprite m_icon;
    private long m_creator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid) => m_creator = uid;
    public long GetCreator() => m_creator;
}

public class WearNTear : MonoBehaviour
{
    public EffectList m_destroyedEffect = new EffectList();
}

[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }
}

public class Gibber : MonoBehaviour
{
}

public class TimedDestruction : MonoBehaviour
{
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private readonly Inventory m_inventory = new Inventory(8, 4);

    private void Awake() => m_localPlayer = this;

    public long GetPlayerID() => 1001L;
    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Places a build piece as the game does: an instance in the scene, then its creator set.
    /// </summary>
    public GameObject PlacePiece(GameObject prefab, Vector3 position)
    {
        GameObject piece = Instantiate(prefab, position, Quaternion.identity);
        piece.GetComponent<Piece>().SetCreator(GetPlayerID());
        return piece;
    }

    /// <summary>
    /// Gives the player the item, topping up the stacks they hold first; returns the last stack of
    /// it that the player holds, or null when it does not fit.
    /// </summary>
    public ItemDrop.ItemData GiveItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return m_inventory.AddItem(item) ? m_inventory.GetAllItems().Last(held => held.m_shared.m_name == item.m_shared.m_name) : null;
    }
}

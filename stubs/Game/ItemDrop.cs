// Stand-in for the game's items: a dropped item and the item data that inventories hold.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    /// <summary>
    /// Shows only name and stack here, with no localisation or pickup prompt, unlike the game's own
    /// hover text.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_itemData.m_shared.m_name + " x" + m_itemData.m_stack;

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public Vector2i m_gridPos;
        public int m_quality = 1;
        public float m_durability = 100f;
        public int m_variant;
        public long m_crafterID;
        public string m_crafterName = string.Empty;

        internal ItemData Clone() => (ItemData)MemberwiseClone();

        [Serializable]
        public class SharedData
        {
            public string m_name = string.Empty;
            public int m_maxStackSize = 1;
        }
    }
}

// Stand-in for the game's container: it makes its inventory on Awake from its grid size, opens
// on Interact, and reports whether it is in use.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    private Inventory m_inventory;
    private bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_inventory = new Inventory(m_width, m_height);

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Player user)
    {
        m_inUse = true;
        return true;
    }

    /// <summary>
    /// The host's way to stop using the container, as closing its window does.
    /// </summary>
    public void SetInUse(bool inUse) => m_inUse = inUse;

    private bool IsInUse() => m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_name;
}

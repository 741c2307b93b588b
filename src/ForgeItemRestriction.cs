/*
 * Ties one container's inventory to a single allowed item prefab. It registers the inventory in
 * ForgeRestrictionRegistry while the component is enabled and removes that entry when the
 * component is disabled or destroyed. Setup must supply the prefab name before Register runs, or
 * nothing is registered.
 */
using UnityEngine;

namespace DynamicStorageForge;

/// <summary>
/// Runtime component that limits the inventory of the container it is attached
/// to so that it only accepts one item prefab.
/// </summary>
public sealed class ForgeItemRestriction : MonoBehaviour
{
    [SerializeField]
    private string allowedPrefabName;

    private Inventory inventory;

    internal void Setup(string prefabName)
    {
        allowedPrefabName = prefabName;
    }

    private void Start()
    {
        Register();
    }

    private void OnEnable()
    {
        Register();
    }

    private void OnDisable()
    {
        Unregister();
    }

    private void OnDestroy()
    {
        Unregister();
    }

    /// <summary>
    /// Called from both Start and OnEnable. A repeat call rewrites the same entry, and if the
    /// container's inventory object has changed, the old one is unregistered first so no stale
    /// entry remains.
    /// </summary>
    private void Register()
    {
        if (string.IsNullOrEmpty(allowedPrefabName))
        {
            return;
        }

        var container = GetComponent<Container>();
        if (!container)
        {
            return;
        }

        var currentInventory = container.GetInventory();
        if (currentInventory == null)
        {
            return;
        }

        if (inventory != null && inventory != currentInventory)
        {
            ForgeRestrictionRegistry.Unregister(inventory, this);
        }

        inventory = currentInventory;
        ForgeRestrictionRegistry.Register(inventory, this, allowedPrefabName);
    }

    /// <summary>
    /// Passes this as the owner, so an entry that another component has since written for the same
    /// inventory is left in place.
    /// </summary>
    private void Unregister()
    {
        if (inventory != null)
        {
            ForgeRestrictionRegistry.Unregister(inventory, this);
            inventory = null;
        }
    }
}

/*
 * Keeps a static table from inventory instances to the one item each accepts; ForgeItemRestriction
 * fills it and the Harmony prefixes read it. An item passes when its drop prefab name matches
 * exactly, or when its shared item name matches the name taken from the allowed prefab's ItemDrop
 * at registration time. Inventories not in the table, and null arguments, are always allowed.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using ItemData = ItemDrop.ItemData;

namespace DynamicStorageForge;

/// <summary>
/// Maps restricted inventories to the single item prefab they accept.
/// </summary>
internal static class ForgeRestrictionRegistry
{
    /// <summary>
    /// Keyed by the inventory object, so each restriction follows one Inventory instance rather
    /// than the container or its contents.
    /// </summary>
    private static readonly Dictionary<Inventory, Restriction> restrictions = new Dictionary<Inventory, Restriction>();

    /// <summary>
    /// Overwrites any existing entry for the inventory, so the last owner to register wins. If the
    /// prefab cannot be found or has no ItemDrop data, SharedName stays null and only an exact
    /// prefab name match is accepted.
    /// </summary>
    internal static void Register(Inventory inventory, ForgeItemRestriction owner, string prefabName)
    {
        if (inventory == null || !owner || string.IsNullOrEmpty(prefabName))
        {
            return;
        }

        string sharedName = null;
        var prefab = PrefabManager.Instance.GetPrefab(prefabName);
        var itemDrop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null)
        {
            sharedName = itemDrop.m_itemData.m_shared.m_name;
        }

        restrictions[inventory] = new Restriction
        {
            Owner = owner,
            PrefabName = prefabName,
            SharedName = sharedName
        };
    }

    /// <summary>
    /// Removes the entry only if it still belongs to this owner.
    /// </summary>
    internal static void Unregister(Inventory inventory, ForgeItemRestriction owner)
    {
        if (inventory == null)
        {
            return;
        }

        if (restrictions.TryGetValue(inventory, out var restriction) && restriction.Owner == owner)
        {
            restrictions.Remove(inventory);
        }
    }

    internal static bool Allows(Inventory inventory, ItemData item)
    {
        if (inventory == null || item == null)
        {
            return true;
        }

        if (!restrictions.TryGetValue(inventory, out var restriction))
        {
            return true;
        }

        // The comparison is ordinal and case-sensitive, so a drop prefab name that differs only in
        // case does not match.
        if (item.m_dropPrefab && string.Equals(item.m_dropPrefab.name, restriction.PrefabName, StringComparison.Ordinal))
        {
            return true;
        }

        // Fallback for items whose drop prefab is missing or named differently. An empty or null
        // SharedName never matches.
        return item.m_shared != null &&
            !string.IsNullOrEmpty(restriction.SharedName) &&
            string.Equals(item.m_shared.m_name, restriction.SharedName, StringComparison.Ordinal);
    }

    internal static bool Allows(Inventory inventory, GameObject prefab)
    {
        if (inventory == null || !prefab)
        {
            return true;
        }

        if (!restrictions.TryGetValue(inventory, out var restriction))
        {
            return true;
        }

        if (string.Equals(prefab.name, restriction.PrefabName, StringComparison.Ordinal))
        {
            return true;
        }

        // Checks the prefab's ItemDrop shared name the same way, for prefabs whose object name
        // differs from the registered one.
        var itemDrop = prefab.GetComponent<ItemDrop>();
        return itemDrop != null &&
            itemDrop.m_itemData != null &&
            itemDrop.m_itemData.m_shared != null &&
            !string.IsNullOrEmpty(restriction.SharedName) &&
            string.Equals(itemDrop.m_itemData.m_shared.m_name, restriction.SharedName, StringComparison.Ordinal);
    }

    private sealed class Restriction
    {
        internal ForgeItemRestriction Owner;
        internal string PrefabName;
        internal string SharedName;
    }
}

/*
 * Rejects items that a restricted inventory does not accept by putting Harmony prefixes in front
 * of six Inventory can-add, add and move methods. Install must run once with a Harmony instance,
 * and PatchPrefix resolves each target and prefix and logs any that cannot be patched. Every
 * prefix asks ForgeRestrictionRegistry.Allows. When the item passes, the original method runs
 * unchanged; when it fails, the prefix returns false so the original is skipped, and the bool
 * methods have their result forced to false. The move prefixes also hand the item to
 * RejectMoveAndRestore, which re-adds it to the source if the source no longer holds it.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Logger = Jotunn.Logger;
using ItemData = ItemDrop.ItemData;

namespace DynamicStorageForge;

/// <summary>
/// Central restricted-container enforcement. The Inventory add and move
/// methods are patched directly with prefixes that reject items a restricted
/// inventory does not accept. Only inventories registered through
/// ForgeItemRestriction are checked. A rejected move restores the item to its
/// source inventory when the source no longer holds it.
/// </summary>
internal static class ForgeInventoryRestrictionPatches
{
    /// <summary>
    /// Returns true only when all six patches were applied. A null Harmony instance patches nothing
    /// and returns false.
    /// </summary>
    internal static bool Install(Harmony harmony)
    {
        var installed = true;
        if (harmony == null)
        {
            return false;
        }

        // The &= operator does not short-circuit, so a failed hook does not stop the later ones
        // from being attempted, but the overall result still becomes false.
        installed &= PatchPrefix(harmony, "CanAddItem(ItemData,int)", AccessTools.Method(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemData), typeof(int) }), nameof(CanAddItemData));
        installed &= PatchPrefix(harmony, "CanAddItem(GameObject,int)", AccessTools.Method(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(GameObject), typeof(int) }), nameof(CanAddPrefab));
        installed &= PatchPrefix(harmony, "AddItem(ItemData)", AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemData) }), nameof(AddItemData));
        installed &= PatchPrefix(harmony, "AddItem(ItemData,int,int,int,bool)", AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) }), nameof(AddItemAt));
        // MoveItemToThis is the ItemData move/swap verb. It accepts the
        // source inventory, so the destination can restore a rejected item.
        installed &= PatchPrefix(harmony, "MoveItemToThis(Inventory,ItemData)", AccessTools.Method(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemData) }), nameof(MoveItemToThisSimple));
        installed &= PatchPrefix(harmony, "MoveItemToThis(Inventory,ItemData,int,int,int)", AccessTools.Method(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemData), typeof(int), typeof(int), typeof(int) }), nameof(MoveItemToThisAt));
        return installed;
    }

    /// <summary>
    /// Resolves the prefix by name on this class, so prefixName must match one of the private
    /// methods below, and nameof keeps that in step. A missing target, a missing prefix or an
    /// exception from Harmony is logged and reported as false rather than thrown.
    /// </summary>
    private static bool PatchPrefix(Harmony harmony, string description, MethodBase target, string prefixName)
    {
        if (target == null)
        {
            Logger.LogError("Forge item restriction hook missing Inventory." + description + ". Resource filtering may be incomplete.");
            return false;
        }

        var prefix = AccessTools.Method(typeof(ForgeInventoryRestrictionPatches), prefixName);
        if (prefix == null)
        {
            Logger.LogError("Forge item restriction prefix missing: " + prefixName);
            return false;
        }

        try
        {
            harmony.Patch(target, prefix: new HarmonyMethod(prefix));
            return true;
        }
        catch (Exception exception)
        {
            Logger.LogError("Forge item restriction hook failed for Inventory." + description + ": " + exception);
            return false;
        }
    }

    /// <summary>
    /// Harmony binds __instance, item and __result by parameter name. Returning true lets the
    /// original CanAddItem compute its own answer; returning false skips it and leaves __result at
    /// false.
    /// </summary>
    private static bool CanAddItemData(Inventory __instance, ItemData item, ref bool __result)
    {
        if (ForgeRestrictionRegistry.Allows(__instance, item))
        {
            return true;
        }

        __result = false;
        return false;
    }

    /// <summary>
    /// Applies the same rule to the prefab overload, where the registry matches on the prefab's
    /// name or its ItemDrop shared name.
    /// </summary>
    private static bool CanAddPrefab(Inventory __instance, GameObject prefab, ref bool __result)
    {
        if (ForgeRestrictionRegistry.Allows(__instance, prefab))
        {
            return true;
        }

        __result = false;
        return false;
    }

    private static bool AddItemData(Inventory __instance, ItemData item, ref bool __result)
    {
        if (ForgeRestrictionRegistry.Allows(__instance, item))
        {
            return true;
        }

        __result = false;
        return false;
    }

    /// <summary>
    /// Only the item parameter is bound. The grid position and the other arguments of this overload
    /// play no part in the check, so an allowed item is placed by the original method as requested.
    /// </summary>
    private static bool AddItemAt(Inventory __instance, ItemData item, ref bool __result)
    {
        if (ForgeRestrictionRegistry.Allows(__instance, item))
        {
            return true;
        }

        __result = false;
        return false;
    }

    /// <summary>
    /// A move within the same inventory is let through even when the item is not allowed, so
    /// restricted containers can still rearrange what they hold. A rejected move skips the original
    /// and tries to put the item back in fromInventory.
    /// </summary>
    private static bool MoveItemToThisSimple(Inventory __instance, Inventory fromInventory, ItemData item)
    {
        if (fromInventory == __instance || ForgeRestrictionRegistry.Allows(__instance, item))
        {
            return true;
        }

        RejectMoveAndRestore(fromInventory, item);
        return false;
    }

    /// <summary>
    /// Follows the same rule as MoveItemToThisSimple; the grid and amount arguments of this
    /// overload are not checked.
    /// </summary>
    private static bool MoveItemToThisAt(Inventory __instance, Inventory fromInventory, ItemData item)
    {
        if (fromInventory == __instance || ForgeRestrictionRegistry.Allows(__instance, item))
        {
            return true;
        }

        RejectMoveAndRestore(fromInventory, item);
        return false;
    }

    private static void RejectMoveAndRestore(Inventory fromInventory, ItemData item)
    {
        // Nothing can be restored without both a source and an item, so in that case the rejection
        // rests only on the skipped original.
        if (fromInventory == null || item == null)
        {
            return;
        }

        // If the source inventory still holds the item, nothing was removed
        // and there is nothing to restore.
        if (ContainsReference(fromInventory, item))
        {
            return;
        }

        try
        {
            // Read before re-adding so the log reports the slot the item occupied, because AddItem
            // may place it somewhere else.
            var originalPosition = item.m_gridPos;
            // Re-adding this exact ItemData keeps the rejected item in its
            // source instead of deleting it.
            var restored = fromInventory.AddItem(item);
            var name = GetItemName(item);
            if (restored)
            {
                Logger.LogInfo("Rejected incompatible Forge storage swap and restored '" + name + "' " +
                    "to the source inventory (previous grid " + originalPosition.x + "," + originalPosition.y + ").");
            }
            else
            {
                Logger.LogError("Rejected incompatible Forge storage swap but could not restore '" + name +
                    "' to the source inventory. Leave the inventories open and report this log before moving more items.");
            }
        }
        catch (Exception exception)
        {
            // Failures are logged instead of rethrown, because this code runs inside a prefix on a
            // core inventory method.
            Logger.LogError("Rejected incompatible Forge storage swap restoration failed: " + exception);
        }
    }

    /// <summary>
    /// Compares references, not names or stack sizes. A second stack of the same item does not
    /// count, so only the exact ItemData instance being moved stops RejectMoveAndRestore from
    /// re-adding it.
    /// </summary>
    private static bool ContainsReference(Inventory inventory, ItemData item)
    {
        if (inventory == null || item == null)
        {
            return false;
        }

        var items = inventory.GetAllItems();
        if (items == null)
        {
            return false;
        }

        foreach (var existing in items)
        {
            if (existing == item)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds a label used only in log messages: the drop prefab name first, then the shared item
    /// name, then a placeholder.
    /// </summary>
    private static string GetItemName(ItemData item)
    {
        if (item == null)
        {
            return "<null>";
        }

        if (item.m_dropPrefab)
        {
            return item.m_dropPrefab.name;
        }

        if (item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name))
        {
            return item.m_shared.m_name;
        }

        return "<unknown>";
    }
}

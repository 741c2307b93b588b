/*
 * Hooks the game's Container through Harmony prefixes. Before Awake, a container whose object
 * carries ForgeStorageCapacity gets its width and height set to that class's migration envelope,
 * so the inventory Awake builds has that size. Before each Interact overload, that container's
 * ForgeStorageCapacity is told of the interaction. Install patches at most once and records in
 * ProtectionAvailable whether it finished without a failure; later calls return that record
 * instead of patching again.
 */
using System;
using System.Reflection;
using HarmonyLib;

#pragma warning disable CS0618
namespace DynamicStorageForge
{
    internal static class ForgeStorageCapacityPatches
    {
        private static bool installed;
        internal static bool ProtectionAvailable { get; private set; }

        internal static bool Install(Harmony harmony)
        {
            // A null Harmony returns false without marking the patches installed, so a later call
            // with a real instance can still install them.
            if (installed) return ProtectionAvailable;
            if (harmony == null) return false;
            try
            {
                MethodInfo awake = AccessTools.Method(typeof(Container), "Awake");
                MethodInfo awakePrefix = AccessTools.Method(typeof(ForgeStorageCapacityPatches), nameof(ContainerAwakePrefix));
                if (awake == null || awakePrefix == null)
                {
                    Jotunn.Logger.LogError("Forge capacity safety could not resolve Container.Awake. Capacity changes will fail closed.");
                    // Marked installed so that later calls return false at once rather than retry.
                    installed = true; ProtectionAvailable = false; return false;
                }
                harmony.Patch(awake, prefix: new HarmonyMethod(awakePrefix));
                MethodInfo interactPrefix = AccessTools.Method(typeof(ForgeStorageCapacityPatches), nameof(ContainerInteractPrefix));
                int interactPatches = 0;
                if (interactPrefix != null)
                {
                    // Every instance Interact overload, public or not, gets the prefix; finding
                    // none still counts as installed, with 0 in the log.
                    foreach (MethodInfo method in typeof(Container).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (method == null || method.Name != "Interact") continue;
                        harmony.Patch(method, prefix: new HarmonyMethod(interactPrefix));
                        interactPatches++;
                    }
                }
                installed = true; ProtectionAvailable = true;
                Jotunn.Logger.LogInfo("Forge capacity safety installed. Container load envelope is 10x10" +
                    "; final player-facing grids are hard-capped at 8 columns. " +
                    interactPatches + " Container.Interact overload(s) observed.");
                return true;
            }
            catch (Exception exception)
            {
                // The failure may come after Awake was already patched; ProtectionAvailable is
                // false all the same.
                installed = true; ProtectionAvailable = false;
                Jotunn.Logger.LogError("Forge capacity safety patch installation failed; capacity changes will fail closed: " + exception.Message);
                return false;
            }
        }

        private static void ContainerAwakePrefix(Container __instance)
        {
            // The component must already be on the object when Awake runs; other containers keep
            // their own size.
            if (__instance == null || __instance.GetComponent<ForgeStorageCapacity>() == null) return;
            __instance.m_width = ForgeStorageCapacity.MigrationEnvelopeWidth;
            __instance.m_height = ForgeStorageCapacity.MigrationEnvelopeHeight;
        }

        private static void ContainerInteractPrefix(Container __instance)
        {
            if (__instance == null) return;
            ForgeStorageCapacity storage = __instance.GetComponent<ForgeStorageCapacity>();
            // The prefix returns void, so the original Interact still runs after the notification.
            if (storage != null) storage.NotifyContainerInteraction();
        }
    }
}

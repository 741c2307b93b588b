/*
 * Checks that destroying the plugin's game object unhooks it: the current instance clears, hooked
 * methods keep no Harmony owners, both registration events lose their handlers, and an ore pile
 * placed beforehand still takes iron ore and shows its storage hover text.
 */
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace DynamicStorageForge.Tests
{
    public sealed class UnloadTests
    {
        [Fact]
        public void DestroyingThePluginRemovesItsPatchesAndEventHandlers()
        {
            GameObject pile = TestHost.Place("DSF_CopperOrePile");
            Object.Destroy(TestHost.Plugin.gameObject);
            // Unity defers Object.Destroy, so a frame passes before anything is checked.
            TestHost.Frames(1);
            Assert.Null(DynamicStorageForgePlugin.Current);
            Assert.All(TestHost.HookedMethods, method => Assert.Empty(Harmony.GetPatchInfo(method).Owners));
            // The events' backing fields are read by reflection, where null means no handler is
            // subscribed.
            Assert.Null(typeof(PrefabManager).GetField(nameof(PrefabManager.OnPrefabsRegistered), BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
            Assert.Null(typeof(PieceManager).GetField(nameof(PieceManager.OnPiecesRegistered), BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
            Assert.True(TestHost.Inventory(pile).CanAddItem(PrefabManager.Instance.GetPrefab("IronOre")));
            Assert.Equal("Copper Ore Pile (Storage)", TestHost.Hover(pile));
        }
    }
}

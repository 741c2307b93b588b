/*
 * Sets up one booted plugin per test process. The static constructor runs on first use of any
 * member: it writes an older-format config into a new temp directory, captures console output,
 * boots the plugin's assembly and snapshots the config file it leaves. The field initializers,
 * HookedMethods included, run before the constructor body, so Output exists before the console is
 * redirected. The helpers advance frames, set config from strings, place pieces at separate spots
 * and drag items into them. Every test shares this one plugin, its config and the local player.
 * That is why parallel runs are turned off and the UnloadTests collection is ordered last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using DynamicStorageForge;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using ItemData = ItemDrop.ItemData;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("DynamicStorageForge.Tests.UnloadLast", "DynamicStorageForge.Tests")]

namespace DynamicStorageForge.Tests
{
    /// <summary>
    /// Boots the game stand-in with the plugin once per test process, over a config file that
    /// still holds older sections and keys, and drives it as a player would.
    /// </summary>
    internal static class TestHost
    {
        /// <summary>
        /// Holds the sections and keys that LoadTests expects to find carried over into their
        /// current names.
        /// </summary>
        private const string OldConfig =
            "[Storage Capacity]\nOre Pile Slots = 40\nIngot Stack Fill Based On = Stored Bar Count\n" +
            "[Build Menu]\nShow Forge Build Pieces = false\n" +
            "[Scrap Iron Pile (Storage)]\nMesh Shape = Flint\nSize = 1.5\nFinish = Shiny\nMaterial = Default\n" +
            "[Scrap Bronze Pile (Storage)]\nModel = Copper Ore\nMaterial = Iron Ore\nFinish = Matte\n" +
            "[Tin Stack (Storage)]\nBar Arrangement = Aligned\nColumns = 3\nRows = 4\n";

        /// <summary>
        /// Captures everything written to the console from boot onwards, formatted with the
        /// invariant culture.
        /// </summary>
        private static readonly StringWriter Output = new StringWriter(CultureInfo.InvariantCulture);
        /// <summary>
        /// A counter of placed pieces, so that each one is put further along the x axis.
        /// </summary>
        private static int placed;

        internal static readonly DynamicStorageForgePlugin Plugin;
        internal static readonly string BootLog;
        internal static readonly string ConfigAtBoot;

        static TestHost()
        {
            // A new temp directory keeps each run's config apart. It has to be set before boot,
            // since the plugin binds its entries on load.
            Paths.ConfigPath = Directory.CreateTempSubdirectory("dsf-tests-").FullName;
            // The plugin GUID plus ".cfg" is the file name BepInEx uses for a plugin's config, so
            // the boot reads this old text.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, DynamicStorageForgePlugin.PluginGuid + ".cfg"), OldConfig);
            // The console is redirected before boot so that the plugin's load messages land in
            // BootLog.
            Console.SetOut(Output);
            // Single fails unless booting the assembly yields exactly one plugin.
            Plugin = (DynamicStorageForgePlugin)Game.Boot(typeof(DynamicStorageForgePlugin).Assembly).Single();
            BootLog = Output.ToString();
            // This snapshot holds the file as the plugin left it after carrying old values over.
            ConfigAtBoot = File.ReadAllText(Plugin.Config.ConfigFilePath);
        }

        /// <summary>
        /// The game methods that the plugin hooks.
        /// </summary>
        internal static readonly MethodBase[] HookedMethods =
        {
            AccessTools.Method(typeof(Inventory), nameof(global::Inventory.AddItem), new[] { typeof(ItemData) }),
            AccessTools.Method(typeof(Inventory), nameof(global::Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemData) }),
            AccessTools.Method(typeof(Container), "Awake"),
            AccessTools.Method(typeof(Container), nameof(Container.GetHoverText)),
            AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.GetHoverText)),
            AccessTools.Method(typeof(Piece), nameof(Piece.SetCreator))
        };

        /// <summary>
        /// Each frame advances with a fixed 0.1 step.
        /// </summary>
        internal static void Frames(int count)
        {
            for (int frame = 0; frame < count; frame++)
                EngineLoop.RunFrame(0.1f);
        }

        internal static void Set(string section, string key, object value)
        {
            // Values go through the entry's own parsing from an invariant-culture string: 20
            // becomes "20" and true becomes "True".
            Plugin.Config[section, key].SetSerializedValue(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The cast throws if T is not the entry's own type.
        /// </summary>
        internal static T Value<T>(string section, string key) => ((ConfigEntry<T>)Plugin.Config[section, key]).Value;

        internal static GameObject Place(string prefab)
        {
            // The counter is incremented before multiplying, so pieces go to x = 4, 8, 12 and so
            // on.
            GameObject piece = Player.m_localPlayer.PlacePiece(PrefabManager.Instance.GetPrefab(prefab), new Vector3(4f * ++placed, 0f, 0f));
            // One frame lets the new piece run its initialisation.
            Frames(1);
            return piece;
        }

        /// <summary>
        /// Gives the player the items, then drags the stack into the piece.
        /// </summary>
        internal static ItemData Put(GameObject piece, string item, int count)
        {
            ItemData stack = Player.m_localPlayer.GiveItem(PrefabManager.Instance.GetPrefab(item), count);
            // Uses the move overload without a target cell. If the pile refuses the stack, it
            // stays with the player.
            Inventory(piece).MoveItemToThis(Player.m_localPlayer.GetInventory(), stack);
            return stack;
        }

        internal static Inventory Inventory(GameObject piece) => piece.GetComponent<Container>().GetInventory();
        internal static string Hover(GameObject piece) => piece.GetComponent<Container>().GetHoverText();

        /// <summary>
        /// Counts stages whose own active flag is set, whatever the state of their parents.
        /// </summary>
        internal static int VisibleStages(GameObject piece) => piece.GetComponent<ForgeVisualStack>().stackMeshes.Count(stage => stage.gameObject.activeSelf);

        /// <summary>
        /// The value saved under a section and key of a config file's text.
        /// </summary>
        internal static string Saved(string config, string section, string key)
        {
            // Multiline lets ^ and $ match at line ends, and Singleline lets the dot cross lines.
            // The tempered part stops at the next "[" header, so a key is matched only inside its
            // own section. For example, Saved(ConfigAtBoot, "Storage Capacity", "Ore Pile Slots")
            // returns "40".
            Match match = Regex.Match(config, @"^\[" + Regex.Escape(section) + @"\]\s*$(?:(?!^\[).)*?^" + Regex.Escape(key) + @" = (.*?)\s*$",
                RegexOptions.Multiline | RegexOptions.Singleline);
            // Returns null when the section or key is not present.
            return match.Success ? match.Groups[1].Value : null;
        }
    }

    /// <summary>
    /// Unloading removes the plugin's patches for the whole process, so its collection runs last.
    /// </summary>
    public sealed class UnloadLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            // OrderBy on a bool puts false first. Collections whose name contains UnloadTests
            // therefore sort last, and the others keep their order because the sort is stable.
            return testCollections.OrderBy(collection => collection.DisplayName.Contains(nameof(UnloadTests), StringComparison.Ordinal));
        }
    }
}

/*
 * These xUnit facts check what the plugin's one-time boot left behind: its log, its config entries
 * and their allowed values, values carried over from an older config file, its hammer pieces and
 * its Harmony hooks. They read TestHost.Plugin, BootLog and ConfigAtBoot, which TestHost's static
 * constructor fills in on first use. Config is shared with every other test class in the process.
 * That is why tests here set "Show Forge Build Pieces" to true before counting pieces: the older
 * file stored it as false.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace DynamicStorageForge.Tests
{
    public sealed class LoadTests
    {
        [Fact]
        public void LoadBindsGeneralSettingsCarriesOldValuesOverAndInstallsItsHooks()
        {
            // A substring check on the captured console output. It passes only if the plugin
            // finished loading during boot.
            Assert.Contains("Dynamic Storage Forge Piles 1.0.2 loaded; waiting for prefabs.", TestHost.BootLog);
            // No hook reported an install failure while the plugin booted.
            Assert.DoesNotContain("could not be installed", TestHost.BootLog);
            // The slot entry must use an AcceptableValueList of exactly these four values, in this
            // order; the cast throws if it uses another constraint type.
            Assert.Equal(new[] { 10, 20, 40, 60 }, ((AcceptableValueList<int>)TestHost.Plugin.Config["General Settings", "Ingot Stack Slots"].Description.AcceptableValues).AcceptableValues);
            var barCap = (AcceptableValueRange<int>)TestHost.Plugin.Config["General Settings", "Maximum Visual Bars Per Stack"].Description.AcceptableValues;
            // The bar cap is a range from 10 to 400; 400 is also the cap in RuleTests'
            // dimension-shrinking theory.
            Assert.Equal((10, 400), (barCap.MinValue, barCap.MaxValue));
            // The old "Storage Capacity" and "Build Menu" values carry over, and the old keys stay.
            Assert.Equal("40", TestHost.Saved(TestHost.ConfigAtBoot, "General Settings", "Ore Pile Slots"));
            // The old "[Build Menu]" value of false now appears under General Settings.
            Assert.Equal("false", TestHost.Saved(TestHost.ConfigAtBoot, "General Settings", "Show Forge Build Pieces"));
            // ConfigAtBoot is the file text read right after boot, so the old section is still
            // written alongside the new one.
            Assert.Equal("40", TestHost.Saved(TestHost.ConfigAtBoot, "Storage Capacity", "Ore Pile Slots"));
            // This key is not in the old file, so the value here is what the plugin wrote at boot.
            Assert.Equal("false", TestHost.Saved(TestHost.ConfigAtBoot, "Appearance Editor", "Pile Appearance Editor"));
            // Each listed game method must have at least one Harmony patch owner after boot.
            Assert.All(TestHost.HookedMethods, method => Assert.NotEmpty(Harmony.GetPatchInfo(method).Owners));
        }

        [Fact]
        public void RegistrationAddsNineteenPiecesEachCostingItsOwnResourceWithItsAppearanceSection()
        {
            // All nineteen registrations succeeded, and none was skipped.
            Assert.Contains("Dynamic Storage Forge Piles: registered 19 of 19 storage pieces.", TestHost.BootLog);
            Assert.DoesNotContain("skipping piece", TestHost.BootLog);
            // The carried-over false value hides the pieces from the hammer table, so this turns
            // them back on before counting.
            TestHost.Set("General Settings", "Show Forge Build Pieces", true);
            List<GameObject> pieces = PieceManager.Instance.GetPieceTable(PieceTables.Hammer).m_pieces.Where(piece => piece.name.StartsWith("DSF_")).ToList();
            Assert.Equal(19, pieces.Count);
            foreach (GameObject prefab in pieces)
            {
                // Assert.Single fails unless a piece has exactly one requirement.
                RequirementConfig cost = Assert.Single(PieceManager.Instance.GetPiece(prefab.name).PieceConfig.Requirements);
                // Names ending in "Pile" cost 10 of the item and all others cost 3:
                // DSF_CopperScrapPile gives 10, DSF_CopperStack gives 3.
                Assert.Equal(prefab.name.EndsWith("Pile") ? 10 : 3, cost.Amount);
                Assert.True(cost.Recover);
                // Each piece is placed and its inventory must accept the very item it costs, which
                // ties the cost to what the piece stores.
                Assert.True(TestHost.Inventory(TestHost.Place(prefab.name)).CanAddItem(PrefabManager.Instance.GetPrefab(cost.Item)));
                // Each piece's display name is also an appearance config section holding a Finish
                // key.
                Assert.NotNull(TestHost.Plugin.Config[prefab.GetComponent<Piece>().m_name, "Finish"]);
            }
            Assert.NotNull(TestHost.Plugin.Config["Debug", "Show Mesh Debug On Hover"]);
        }

        [Fact]
        public void BuildMenuPiecesHaveIconsAndFollowTheShowSettingLive()
        {
            // The same list object is read again after each toggle, so the setting must change
            // this hammer list itself.
            List<GameObject> hammer = PieceManager.Instance.GetPieceTable(PieceTables.Hammer).m_pieces;
            TestHost.Set("General Settings", "Show Forge Build Pieces", true);
            List<GameObject> forge = hammer.Where(piece => piece.name.StartsWith("DSF_")).ToList();
            Assert.Equal(19, forge.Count);
            // Each icon is named after its prefab.
            Assert.All(forge, piece => Assert.Equal(piece.name, piece.GetComponent<Piece>().m_icon.name));
            TestHost.Set("General Settings", "Show Forge Build Pieces", false);
            Assert.DoesNotContain(hammer, piece => piece.name.StartsWith("DSF_"));
            TestHost.Set("General Settings", "Show Forge Build Pieces", true);
            // Sequence equality: turning the setting back on restores the same 19 objects in the
            // same order.
            Assert.Equal(forge, hammer.Where(piece => piece.name.StartsWith("DSF_")));
        }

        [Fact]
        public void OldAppearanceKeysSectionsAndValueNamesCarryOver()
        {
            // This is the file as written right after boot, after the old keys were carried over.
            string config = TestHost.ConfigAtBoot;
            // [Scrap Iron Pile (Storage)] and [Scrap Bronze Pile (Storage)] are the old sections of the
            // Iron and Bronze Scrap piles.
            Assert.Equal("Flint - Experimental", TestHost.Saved(config, "Iron Scrap Pile (Storage)", "Layout"));
            // The old "Size = 1.5" became Layout Scale, and the old Mesh Shape "Flint" became the
            // Layout value above.
            Assert.Equal("1.5", TestHost.Saved(config, "Iron Scrap Pile (Storage)", "Layout Scale"));
            // The old finish "Shiny" maps to the current name "Glossy", and "Default" maps to
            // "Model Default".
            Assert.Equal("Glossy", TestHost.Saved(config, "Iron Scrap Pile (Storage)", "Finish"));
            Assert.Equal("Model Default", TestHost.Saved(config, "Iron Scrap Pile (Storage)", "Material"));
            // The section whose old values were carried over is saved with Preset "Custom".
            Assert.Equal("Custom", TestHost.Saved(config, "Iron Scrap Pile (Storage)", "Preset"));
            // Under the old section name, these three keys kept their names and values.
            Assert.Equal("Copper Ore", TestHost.Saved(config, "Bronze Scrap Pile (Storage)", "Model"));
            Assert.Equal("Iron Ore", TestHost.Saved(config, "Bronze Scrap Pile (Storage)", "Material"));
            Assert.Equal("Matte", TestHost.Saved(config, "Bronze Scrap Pile (Storage)", "Finish"));
            // The old arrangement "Aligned" is saved as "Parallel Rows", "Columns = 3" as Bars
            // Across and "Rows = 4" as Layers High.
            Assert.Equal("Parallel Rows", TestHost.Saved(config, "Tin Stack (Storage)", "Bar Arrangement"));
            Assert.Equal("3", TestHost.Saved(config, "Tin Stack (Storage)", "Bars Across"));
            Assert.Equal("4", TestHost.Saved(config, "Tin Stack (Storage)", "Layers High"));
            // This value came from "Ingot Stack Fill Based On" in the old [Storage Capacity]
            // section and now sits in the stack's own section.
            Assert.Equal("Stored Bar Count", TestHost.Saved(config, "Tin Stack (Storage)", "Fill Based On"));
        }
    }
}

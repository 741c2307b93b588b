/*
 * Checks how a placed piece writes its configured look into its ZDO under DSF.Appearance. keys at
 * snapshot version 14, how later ZDO writes are applied, how older snapshots are upgraded, and how
 * presets, the editor and the debug readouts behave. Each test drives TestHost: it sets config
 * entries by section and name, places or instantiates prefabs, advances frames so the pieces
 * react, then reads the ZDO, the ForgeVisualStack stage list or the hover text. SetOwner moves ZDO
 * ownership to check that only the owner writes or upgrades a snapshot. Tests that turn on editor
 * or debug readouts turn them off again in a finally block.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace DynamicStorageForge.Tests
{
    public sealed class AppearanceTests
    {
        /// <summary>
        /// Every appearance entry in a piece's ZDO is named with this prefix, so Key + "Version"
        /// reads DSF.Appearance.Version.
        /// </summary>
        private const string Key = "DSF.Appearance.";

        /// <summary>
        /// Reads the piece's ZDO through its ZNetView; the tests also write to it directly to act
        /// as a save made by another client.
        /// </summary>
        private static ZDO Zdo(GameObject piece) => piece.GetComponent<ZNetView>().GetZDO();

        /// <summary>
        /// Hovers the piece, as looking at it does, then holds the key down for a frame.
        /// </summary>
        private static void HoverAndPress(GameObject piece, KeyCode key)
        {
            TestHost.Hover(piece);
            EngineLoop.PressKey(key);
            TestHost.Frames(1);
        }

        [Fact]
        public void PlacementSavesTheConfiguredLookIntoTheZdoAndEveryClientAppliesIt()
        {
            // The section is set before placing, so the snapshot takes the Coal preset: layout
            // Coal, model still Tin Ore, offset 0.13 and 24 stage meshes, as the asserts below
            // check.
            TestHost.Set("Tin Ore Pile (Storage)", "Preset", "Coal");
            GameObject pile = TestHost.Place("DSF_TinOrePile");
            ZDO zdo = Zdo(pile);
            Assert.Equal(14, zdo.GetInt(Key + "Version"));
            Assert.Equal(("Coal", "Tin Ore", "Coal"), (zdo.GetString(Key + "Layout"), zdo.GetString(Key + "Model"), zdo.GetString(Key + "Preset")));
            Assert.Equal(0.13f, zdo.GetFloat(Key + "VisualVerticalOffset"));
            Assert.Equal(24, pile.GetComponent<ForgeVisualStack>().stackMeshes.Count);

            // A later config change leaves the placed pile alone; a change that another client
            // saves into the ZDO is applied here.
            TestHost.Set("Tin Ore Pile (Storage)", "Preset", "Stone");
            zdo.SetOwner(2);
            zdo.Set(Key + "Layout", "Stone");
            TestHost.Frames(6);
            // Sixteen stages is the Stone layout, against 24 for Coal, so six frames were enough
            // for the piece to rebuild from the ZDO.
            Assert.Equal(16, pile.GetComponent<ForgeVisualStack>().stackMeshes.Count);
            // Preset still reading Coal shows that the local Stone change was not written once
            // peer 2 owned the ZDO; only the Layout entry written above changed.
            Assert.Equal("Coal", zdo.GetString(Key + "Preset"));
            float[] heights = pile.GetComponent<ForgeVisualStack>().stackMeshes.Select(stage => stage.position.y).ToArray();
            zdo.Set(Key + "VisualVerticalOffset", 0.33f);
            TestHost.Frames(6);
            float[] raised = pile.GetComponent<ForgeVisualStack>().stackMeshes.Select(stage => stage.position.y).ToArray();
            // The offset goes from 0.13 to 0.33, so each stage must sit 0.2 higher, compared to
            // four decimal places.
            Assert.All(Enumerable.Range(0, heights.Length), index => Assert.Equal(heights[index] + 0.2f, raised[index], 4));
        }

        [Fact]
        public void APlacementSnapshotWaitsForOwnershipAndAPieceWithoutOneKeepsItsNativeLook()
        {
            // Both copies come from the same prefab, 4 apart on z; only placed gets a creator, the
            // local player.
            GameObject placed = Object.Instantiate(PrefabManager.Instance.GetPrefab("DSF_BronzeScrapPile"), new Vector3(0f, 0f, 52f), Quaternion.identity);
            Zdo(placed).SetOwner(2);
            placed.GetComponent<Piece>().SetCreator(Player.m_localPlayer.GetPlayerID());
            GameObject loaded = Object.Instantiate(PrefabManager.Instance.GetPrefab("DSF_BronzeScrapPile"), new Vector3(0f, 0f, 56f), Quaternion.identity);
            TestHost.Frames(6);
            // Version 0 means nothing was written yet: with peer 2 owning the ZDO the snapshot
            // waits, and it appears as version 14 within six frames of LocalPeer taking ownership.
            Assert.Equal(0, Zdo(placed).GetInt(Key + "Version"));
            Zdo(placed).SetOwner(ZDO.LocalPeer);
            TestHost.Frames(6);
            Assert.Equal(14, Zdo(placed).GetInt(Key + "Version"));

            // After 80 more frames the piece with no creator still has no snapshot, its
            // PlacedAppearance is disabled and its stage count matches the prefab's.
            TestHost.Frames(80);
            Assert.Equal(0, Zdo(loaded).GetInt(Key + "Version"));
            Assert.False(loaded.GetComponent<PlacedAppearance>().enabled);
            Assert.Equal(PrefabManager.Instance.GetPrefab("DSF_BronzeScrapPile").GetComponent<ForgeVisualStack>().stackMeshes.Count, loaded.GetComponent<ForgeVisualStack>().stackMeshes.Count);
        }

        [Fact]
        public void OlderSnapshotsAreReadAndTheOwnerUpgradesThem()
        {
            // Pieces loaded from an older save: their ZDOs hold an older snapshot before they start.
            GameObject pile = Object.Instantiate(PrefabManager.Instance.GetPrefab("DSF_IronOrePile"), new Vector3(0f, 0f, 40f), Quaternion.identity);
            ZDO zdo = Zdo(pile);
            // Version 5 names are Shape, Scale, Height, VisualYOffset, Finish and Material; the
            // asserts below expect Shape to become Layout, Scale 1.2 to fill both LayoutScale and
            // ModelScale, Shiny to become Glossy and Default to become Model Default.
            zdo.Set(Key + "Version", 5);
            zdo.Set(Key + "Shape", "Coal");
            zdo.Set(Key + "Scale", 1.2f);
            zdo.Set(Key + "Height", 0.9f);
            zdo.Set(Key + "VisualYOffset", 0.1f);
            zdo.Set(Key + "Finish", "Shiny");
            zdo.Set(Key + "Material", "Default");
            GameObject stack = Object.Instantiate(PrefabManager.Instance.GetPrefab("DSF_SilverStack"), new Vector3(0f, 0f, 44f), Quaternion.identity);
            ZDO barZdo = Zdo(stack);
            // For this version 6 bar snapshot, the asserts expect Vanilla to become Vanilla
            // Cross-Stacked and BarColumns 2 to become BarAcross 2, with BarDeep 2 and BarLayers 5
            // giving 10 stages.
            barZdo.Set(Key + "Version", 6);
            barZdo.Set(Key + "BarArrangement", "Vanilla");
            barZdo.Set(Key + "BarColumns", 2);
            barZdo.Set(Key + "BarDeep", 1);
            // The old entries are written before the first frame, so one frame of start-up reads
            // them as old snapshots and rewrites them at version 14.
            TestHost.Frames(1);

            Assert.Equal(14, zdo.GetInt(Key + "Version"));
            Assert.Equal(("Coal", "Glossy", "Model Default"), (zdo.GetString(Key + "Layout"), zdo.GetString(Key + "Finish"), zdo.GetString(Key + "Material")));
            Assert.Equal((1.2f, 0.9f, 1.2f, 0.1f), (zdo.GetFloat(Key + "LayoutScale"), zdo.GetFloat(Key + "LayoutHeight"), zdo.GetFloat(Key + "ModelScale"), zdo.GetFloat(Key + "VisualVerticalOffset")));
            Assert.Equal(24, pile.GetComponent<ForgeVisualStack>().stackMeshes.Count);
            Assert.Equal(14, barZdo.GetInt(Key + "Version"));
            Assert.Equal(("Vanilla Cross-Stacked", 2, 2, 5), (barZdo.GetString(Key + "BarArrangement"), barZdo.GetInt(Key + "BarAcross"), barZdo.GetInt(Key + "BarDeep"), barZdo.GetInt(Key + "BarLayers")));
            Assert.Equal(10, stack.GetComponent<ForgeVisualStack>().stackMeshes.Count);
        }

        [Fact]
        public void ChoosingAPresetFillsItsValuesAndEditingAValueTurnsItToCustom()
        {
            const string section = "Flametal Ore Pile (Storage)";
            // Choosing Grausten fills Layout, Model, Layout Scale 1.4, Layout Height 1.1 and
            // Visual Vertical Offset 0 in the same section.
            TestHost.Set(section, "Preset", "Grausten");
            Assert.Equal(("Grausten", "Flametal Ore", 1.4f, 1.1f, 0f), (TestHost.Value<string>(section, "Layout"), TestHost.Value<string>(section, "Model"),
                TestHost.Value<float>(section, "Layout Scale"), TestHost.Value<float>(section, "Layout Height"), TestHost.Value<float>(section, "Visual Vertical Offset")));
            TestHost.Set(section, "Layout Scale", 1.6f);
            // Moving Layout Scale off 1.4 turns Preset to Custom, and setting 1.4 back returns it
            // to Grausten, so the preset name follows the current values.
            Assert.Equal("Custom", TestHost.Value<string>(section, "Preset"));
            TestHost.Set(section, "Layout Scale", 1.4f);
            Assert.Equal("Grausten", TestHost.Value<string>(section, "Preset"));
        }

        [Fact]
        public void AppearanceEditorShowsTheSavedLookAndRAppliesTheCurrentConfigForTheOwnerOnly()
        {
            const string section = "Silver Ore Pile (Storage)";
            // The editor readout is on only inside this try; finally turns it off even when an
            // assert fails.
            TestHost.Set("Appearance Editor", "Pile Appearance Editor", true);
            try
            {
                TestHost.Set(section, "Preset", "Default (Black Marble)");
                GameObject pile = TestHost.Place("DSF_SilverOrePile");
                // The hover shows the preset saved at placement, Default (Black Marble), not the
                // config value set later.
                Assert.Contains("Preset:</color> <color=#FFFFFF>Default (Black Marble)</color>", TestHost.Hover(pile));
                TestHost.Set(section, "Preset", "Coal");
                // Pressing R while hovering writes the current config (Coal) into this piece's
                // snapshot and reports that in the hover text.
                HoverAndPress(pile, KeyCode.R);
                string hover = TestHost.Hover(pile);
                Assert.Contains("Preset:</color> <color=#FFFFFF>Coal</color>", hover);
                Assert.Contains("Applied current Silver Ore Pile (Storage) configuration.", hover);

                // With peer 2 owning the ZDO, R is refused with a message and the saved preset
                // stays Coal, although the config now says Default (Black Marble).
                Zdo(pile).SetOwner(2);
                TestHost.Set(section, "Preset", "Default (Black Marble)");
                HoverAndPress(pile, KeyCode.R);
                hover = TestHost.Hover(pile);
                Assert.Contains("Cannot apply: this client is not the ZDO owner.", hover);
                Assert.Equal("Coal", Zdo(pile).GetString(Key + "Preset"));
            }
            finally
            {
                TestHost.Set("Appearance Editor", "Pile Appearance Editor", false);
            }
        }

        [Fact]
        public void MeshDebugReadsOutStagesAndTheArrowsAndRightCtrlSelectShowHideAndLock()
        {
            TestHost.Set("Debug", "Show Mesh Debug On Hover", true);
            GameObject stack = TestHost.Place("DSF_BronzeStack");
            var stages = stack.GetComponent<ForgeVisualStack>().stackMeshes;
            try
            {
                // A newly placed Bronze stack shows stage 1 of 10 and no locked stage.
                Assert.Contains("Fill: Normal 1/10 | Locked stage: —", TestHost.Hover(stack));
                // RightArrow moves the selection to 2/10, which is hidden; UpArrow then forces it
                // on and DownArrow hides it, as activeSelf of stages[1] shows.
                HoverAndPress(stack, KeyCode.RightArrow);
                Assert.Contains("Selected: <color=#FFD166>2/10</color> <color=#AAB4BC>[OFF]</color>", TestHost.Hover(stack));
                HoverAndPress(stack, KeyCode.UpArrow);
                Assert.True(stages[1].gameObject.activeSelf);
                Assert.Contains("[FORCED ON]", TestHost.Hover(stack));
                HoverAndPress(stack, KeyCode.DownArrow);
                Assert.False(stages[1].gameObject.activeSelf);
                // Two LeftArrows go from 2 to 1 and then wrap round to 10, which RightControl
                // locks, leaving all 10 stages visible.
                HoverAndPress(stack, KeyCode.LeftArrow);
                HoverAndPress(stack, KeyCode.LeftArrow);
                HoverAndPress(stack, KeyCode.RightControl);
                Assert.Contains("Locked stage: <color=#FFD166>10/10</color>", TestHost.Hover(stack));
                Assert.Equal(10, TestHost.VisibleStages(stack));
            }
            finally
            {
                TestHost.Set("Debug", "Show Mesh Debug On Hover", false);
            }
            // Once the debug setting is off, one frame brings the stack back to a single visible
            // stage, so the lock does not outlast the setting.
            TestHost.Frames(1);
            Assert.Equal(1, TestHost.VisibleStages(stack));
        }

        [Fact]
        public void TechnicalAndStorageTooltipsAndTheDroppedModelReadout()
        {
            TestHost.Set("Debug", "Show Technical Debug On Hover", true);
            TestHost.Set("Advanced Debug", "Show Storage Debug Tooltip", true);
            TestHost.Set("Debug", "Show Dropped Model Debug On Hover", true);
            // Ten slots give the 5x2 inventory grid read out below; the Bloodgold stack also
            // reports a version 14 snapshot owned by this client, laid out 2x2x5 in 10 stages.
            TestHost.Set("General Settings", "Ingot Stack Slots", 10);
            try
            {
                string hover = TestHost.Hover(TestHost.Place("DSF_BloodgoldStack"));
                Assert.Contains("Snapshot: <color=#7CFC98>OK (v14)</color> | ZDO: <color=#7CFC98>Owner</color>", hover);
                Assert.Contains("Visual: Bars (Vanilla Cross-Stacked, 2x2x5, 10 stages)", hover);
                Assert.Contains("Inventory grid:</color> <color=#FFFFFF>5x2</color>", hover);
                // With dropped-model debug on, the Flint drop gets a size block after its name,
                // while the Gold drop checked below gets only its plain name.
                GameObject flint = Object.Instantiate(PrefabManager.Instance.GetPrefab("Flint"), new Vector3(0f, 0f, -4f), Quaternion.identity);
                hover = flint.GetComponent<ItemDrop>().GetHoverText();
                Assert.StartsWith("$item_flint x1\n<color=#8AD7FF>DSF DROPPED MODEL DEBUG — Flint</color>\nDropped rendered size: 0.3 × 0.2 × 0.25 m", hover);
                Assert.Contains("\nForge Model Scale 1.0: 0.3 × ", hover);
                GameObject bar = Object.Instantiate(PrefabManager.Instance.GetPrefab("Gold"), new Vector3(0f, 0f, -4f), Quaternion.identity);
                Assert.Equal("$item_gold x1", bar.GetComponent<ItemDrop>().GetHoverText());
            }
            finally
            {
                TestHost.Set("Debug", "Show Technical Debug On Hover", false);
                TestHost.Set("Advanced Debug", "Show Storage Debug Tooltip", false);
                TestHost.Set("Debug", "Show Dropped Model Debug On Hover", false);
            }
        }

        [Fact]
        public void LoweringTheVisualBarCapRelaysPlacedBarStacksWithinIt()
        {
            const string section = "Iron Stack (Storage)";
            TestHost.Set("General Settings", "Maximum Visual Bars Per Stack", 400);
            TestHost.Set(section, "Bar Arrangement", "Parallel Rows");
            TestHost.Set(section, "Bars Across", 6);
            TestHost.Set(section, "Bars Deep", 6);
            TestHost.Set(section, "Layers High", 10);
            GameObject stack = TestHost.Place("DSF_IronStack");
            // 6 × 6 × 10 = 360 bars fits under the cap of 400.
            Assert.Equal(360, stack.GetComponent<ForgeVisualStack>().stackMeshes.Count);
            TestHost.Set("General Settings", "Maximum Visual Bars Per Stack", 100);
            TestHost.Frames(1);
            // 72 is 6 × 6 × 2, the most whole layers of 36 that fit under the lowered cap of 100,
            // since three layers would be 108.
            Assert.Equal(72, stack.GetComponent<ForgeVisualStack>().stackMeshes.Count);
            TestHost.Set("General Settings", "Maximum Visual Bars Per Stack", 120);
        }
    }
}

/*
 * Theories call the plugin's static rules directly with inline data: slot normalisation and grid
 * shape, visible-stage counts, bar counts and the bar cap, and old-name and tint normalisation.
 * The facts work on real objects. They build restriction registrations over plain Inventory
 * objects, fill placed piles through TestHost to read fill percentages, or instantiate pile
 * prefabs. For instantiated piles, they write appearance keys into the pile's ZDO and advance
 * frames so the plugin rebuilds its stages, materials and colliders. The ZDO-driven facts set
 * "DSF.Appearance.Version" to 14 before the other appearance keys.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using ItemData = ItemDrop.ItemData;

namespace DynamicStorageForge.Tests
{
    public sealed class RuleTests
    {
        [Theory]
        [InlineData(10, 10, 5, 2)]
        [InlineData(20, 20, 5, 4)]
        [InlineData(40, 40, 8, 5)]
        [InlineData(60, 60, 6, 10)]
        [InlineData(30, 20, 8, 10)]
        [InlineData(70, 60, 8, 10)]
        public void SlotCountsNormaliseToTheListAndEachSafeGridHoldsItsCount(int slots, int normalised, int width, int height)
        {
            // Counts not on the list snap to a listed value: 30 becomes 20 and 70 becomes 60.
            Assert.Equal(normalised, DynamicStorageForgePlugin.NormalizeStorageCapacity(slots));
            // The safe grid for a listed count is exact, for example 60 gives 6x10. For 30 and 70
            // it is 8x10, whose 80 cells still hold the raw count rather than only the normalised
            // one.
            DynamicStorageForgePlugin.GetSafeStorageGrid(slots, out int safeWidth, out int safeHeight);
            Assert.Equal((width, height), (safeWidth, safeHeight));
        }

        [Fact]
        public void RestrictionMatchesThePrefabNameThenTheSharedNameAndOnlyItsOwnerLiftsIt()
        {
            // Both components sit on one object so that only ownership, not the host, tells them
            // apart.
            var host = new GameObject("restriction owners");
            ForgeItemRestriction owner = host.AddComponent<ForgeItemRestriction>();
            ForgeItemRestriction other = host.AddComponent<ForgeItemRestriction>();
            var inventory = new Inventory(5, 4);
            // This inventory is restricted to a name that matches no prefab.
            var unknown = new Inventory(5, 4);
            ForgeRestrictionRegistry.Register(inventory, owner, "CopperOre");
            ForgeRestrictionRegistry.Register(unknown, owner, "NoSuchItem");
            // This item matches through its drop prefab.
            var byPrefab = new ItemData { m_dropPrefab = PrefabManager.Instance.GetPrefab("CopperOre") };
            var bySharedName = new ItemData();
            // This item has no drop prefab, so it can match only through its shared name.
            bySharedName.m_shared.m_name = "$item_copperore";
            var iron = new ItemData { m_dropPrefab = PrefabManager.Instance.GetPrefab("IronOre") };

            Assert.True(ForgeRestrictionRegistry.Allows(inventory, byPrefab));
            Assert.True(ForgeRestrictionRegistry.Allows(inventory, bySharedName));
            Assert.False(ForgeRestrictionRegistry.Allows(inventory, iron));
            // When the allowed name resolves to no prefab, the shared name gives no match and the
            // item is refused.
            Assert.False(ForgeRestrictionRegistry.Allows(unknown, bySharedName));
            // An inventory with no registration allows anything.
            Assert.True(ForgeRestrictionRegistry.Allows(new Inventory(5, 4), iron));
            GameObject dropped = Object.Instantiate(PrefabManager.Instance.GetPrefab("CopperOre"), Vector3.zero, Quaternion.identity);
            // The GameObject overload matches a world instance as well, even though Unity adds
            // "(Clone)" to its name.
            Assert.True(ForgeRestrictionRegistry.Allows(inventory, dropped));
            Assert.False(ForgeRestrictionRegistry.Allows(inventory, PrefabManager.Instance.GetPrefab("IronOre")));

            // Unregistering with a component that is not the owner leaves the restriction in
            // force.
            ForgeRestrictionRegistry.Unregister(inventory, other);
            Assert.False(ForgeRestrictionRegistry.Allows(inventory, iron));
            // Only the registering owner lifts it; after that, iron is allowed.
            ForgeRestrictionRegistry.Unregister(inventory, owner);
            Assert.True(ForgeRestrictionRegistry.Allows(inventory, iron));
            Object.Destroy(host);
            Object.Destroy(dropped);
        }

        [Theory]
        [InlineData(50f, 0, true, 0)]
        [InlineData(120f, 5, true, 5)]
        [InlineData(0f, 1, true, 1)]
        [InlineData(60f, 5, true, 3)]
        [InlineData(0f, 5, false, 0)]
        public void VisibleStagesKeepOneShownBelowFullAndAllOnlyWhenFull(float fill, int stages, bool keepOneVisible, int visible)
        {
            // Worked cases: 60% of 5 stages shows 3. 120% is clamped to all 5. 0% still shows 1
            // when keepOneVisible is set and 0 when it is not. 50% of 0 stages shows 0.
            Assert.Equal(visible, ForgeVisualStack.CalculateVisibleStageCount(fill, stages, keepOneVisible));
        }

        [Fact]
        public void FillFollowsTheFillBasisAndTheLooksFullPoint()
        {
            // At 20 slots both pieces get a 5x4 grid, so their capacity is 20 slots.
            TestHost.Set("General Settings", "Ore Pile Slots", 20);
            TestHost.Set("General Settings", "Ingot Stack Slots", 20);
            GameObject pile = TestHost.Place("DSF_CopperScrapPile");
            GameObject stack = TestHost.Place("DSF_CopperStack");
            for (int count = 0; count < 5; count++)
                TestHost.Inventory(pile).MoveItemToThis(Player.m_localPlayer.GetInventory(), Player.m_localPlayer.GiveItem(PrefabManager.Instance.GetPrefab("CopperScrap"), 50), 50, count, 0);
            TestHost.Put(stack, "Copper", 40);
            TestHost.Put(stack, "Copper", 40);
            ForgeStorageCapacity pileCapacity = pile.GetComponent<ForgeStorageCapacity>();
            ForgeStorageCapacity stackCapacity = stack.GetComponent<ForgeStorageCapacity>();

            // "Always Full" reports 100 whatever the contents.
            Assert.Equal(100f, pileCapacity.GetVisualFillPercentage(TestHost.Inventory(pile), "Occupied Slots", "Always Full"));
            // "Match Storage Capacity" divides by the pile's own slots: 5 of 20 is 25%.
            Assert.Equal(25f, pileCapacity.GetVisualFillPercentage(TestHost.Inventory(pile), "Occupied Slots", "Match Storage Capacity"));
            // "10 slots" makes 10 occupied slots look full: 5 of 10 is 50%.
            Assert.Equal(50f, pileCapacity.GetVisualFillPercentage(TestHost.Inventory(pile), "Occupied Slots", "10 slots"));
            // 80 copper bars take two of twenty slots of fifty bars each.
            Assert.Equal(100f, stackCapacity.GetVisualFillPercentage(TestHost.Inventory(stack), "Stored Bar Count", "Always Full"));
            // Two of 20 slots is 10% of capacity. With "50%" as the full point, 10 / 50 gives 20%.
            // The last argument is the number of decimal places compared.
            Assert.Equal(20f, stackCapacity.GetVisualFillPercentage(TestHost.Inventory(stack), "Occupied Slots", "50%"), 3);
            // Counting bars, capacity is 20 × 50 = 1000 bars, so 80 bars at a full point of "100%"
            // is 8%.
            Assert.Equal(8f, stackCapacity.GetVisualFillPercentage(TestHost.Inventory(stack), "Stored Bar Count", "100%"), 3);
            // A full point of "10%" means 100 bars looks full, so 80 bars gives 80%.
            Assert.Equal(80f, stackCapacity.GetVisualFillPercentage(TestHost.Inventory(stack), "Stored Bar Count", "10%"), 3);
        }

        [Theory]
        [InlineData("Vanilla Cross-Stacked", 4, 4, 5, 40)]
        [InlineData("Misaligned Cross-Stacked", 3, 5, 5, 20)]
        [InlineData("Brick Stacked", 3, 4, 5, 62)]
        [InlineData("Brick Stacked Sideways", 3, 4, 5, 60)]
        [InlineData("Parallel Rows", 3, 2, 5, 30)]
        [InlineData("Aligned", 20, 20, 30, 2880)]
        public void BarVisualCountFollowsTheArrangement(string arrangement, int across, int deep, int layers, int bars)
        {
            // Parallel Rows and Brick Stacked Sideways give the plain product (3×2×5 = 30, 3×4×5 =
            // 60). The other arrangements do not, so each arrangement counts bars by its own
            // layout.
            Assert.Equal(bars, AppearanceSettings.CalculateBarVisualCount(arrangement, across, deep, layers));
        }

        [Theory]
        [InlineData("Parallel Rows", 400, 12, 12, 2)]
        [InlineData("Parallel Rows", 10, 10, 1, 1)]
        [InlineData("Vanilla Cross-Stacked", 10, 10, 2, 1)]
        [InlineData("Brick Stacked", 5, 5, 2, 1)]
        public void BarDimensionsShrinkLayersFirstThenDepthThenWidthUntilUnderTheCap(string arrangement, int cap, int across, int deep, int layers)
        {
            // Every case starts from 12 across, 12 deep and 20 layers.
            int sanitisedAcross = 12, sanitisedDeep = 12, sanitisedLayers = 20;
            // For Parallel Rows at cap 400, layers drop until 12×12×2 = 288 fits, since 3 layers
            // would be 432. At cap 10, layers fall to 1 (144) and depth to 1 (12), and only then
            // does width fall to 10.
            AppearanceSettings.SanitizeBarDimensionsToLimit(arrangement, ref sanitisedAcross, ref sanitisedDeep, ref sanitisedLayers, cap);
            Assert.Equal((across, deep, layers), (sanitisedAcross, sanitisedDeep, sanitisedLayers));
        }

        [Theory]
        [InlineData("Vanilla", "Vanilla Cross-Stacked")]
        [InlineData("Irregular", "Misaligned Parallel Rows")]
        [InlineData("Long Side by Side", "Parallel Rows")]
        [InlineData("Misaligned Brick Stacked Sideways", "Misaligned Brick Stacked Sideways")]
        [InlineData("Woven", "Vanilla Cross-Stacked")]
        [InlineData(null, "Vanilla Cross-Stacked")]
        public void OldAndUnknownBarArrangementsMapOntoTheList(string saved, string arrangement)
        {
            // Old names map to current ones, a current name maps to itself, and unknown or null
            // values fall back to "Vanilla Cross-Stacked".
            Assert.Equal(arrangement, AppearanceSettings.NormalizeBarArrangement(saved));
        }

        [Theory]
        [InlineData("ff8800cc", "#FF8800")]
        [InlineData(" #abc ", "#AABBCC")]
        [InlineData("orange", "#FFFFFF")]
        [InlineData(null, "#FFFFFF")]
        public void TintsNormaliseToUpperCaseRgb(string saved, string tint)
        {
            // An eight-digit value loses its trailing alpha pair, spaces and "#" are trimmed,
            // short forms like "abc" expand to AABBCC, and anything unparseable or null becomes
            // white.
            Assert.Equal(tint, AppearanceSnapshot.NormalizeTint(saved));
        }

        [Fact]
        public void MaterialFinishAndTintApplyToACopyOfTheChosenMaterial()
        {
            // Instantiated at z 60, away from the spots where TestHost.Place puts pieces along the
            // x axis.
            GameObject pile = Object.Instantiate(PrefabManager.Instance.GetPrefab("DSF_TinOrePile"), new Vector3(0f, 0f, 60f), Quaternion.identity);
            ZDO zdo = pile.GetComponent<ZNetView>().GetZDO();
            zdo.Set("DSF.Appearance.Version", 14);
            zdo.Set("DSF.Appearance.Material", "Iron Ore");
            zdo.Set("DSF.Appearance.Finish", "Polished Metal");
            zdo.Set("DSF.Appearance.Tint", "#FF0000");
            // One frame lets the pile read its ZDO appearance keys and rebuild its stage
            // materials.
            TestHost.Frames(1);
            Material ironOre = PrefabManager.Instance.GetPrefab("IronOre").GetComponentInChildren<MeshRenderer>(true).sharedMaterial;
            // This gathers the distinct shared materials of every stage renderer, inactive ones
            // included.
            Material[] used = pile.GetComponent<ForgeVisualStack>().stackMeshes.SelectMany(stage => stage.GetComponentsInChildren<MeshRenderer>(true))
                .Select(renderer => renderer.sharedMaterial).Distinct().ToArray();
            // All stages must share one material.
            Material copy = Assert.Single(used);
            // The material is not the IronOre prefab's own, so the finish and tint went onto a
            // copy.
            Assert.NotSame(ironOre, copy);
            // "Polished Metal" sets metallic to 1 and glossiness to 0.94 on the copy.
            Assert.Equal((1f, 0.94f), (copy.GetFloat("_Metallic"), copy.GetFloat("_Glossiness")));
            // A red tint keeps the base red channel and zeroes green and blue.
            Assert.Equal((ironOre.GetColor("_Color").r, 0f, 0f), (copy.GetColor("_Color").r, copy.GetColor("_Color").g, copy.GetColor("_Color").b));
            // The source material still has its own glossiness, so it was left unchanged.
            Assert.Equal(0.5f, ironOre.GetFloat("_Glossiness"));

            zdo.Set("DSF.Appearance.Finish", "Debug Emissive");
            // After the finish changes, the material is read again, since the renderer may now
            // hold a new copy.
            TestHost.Frames(6);
            copy = pile.GetComponent<ForgeVisualStack>().stackMeshes[0].GetComponentInChildren<MeshRenderer>().sharedMaterial;
            Assert.True(copy.IsKeywordEnabled("_EMISSION"));
            // The debug finish switches on emission with a white map, so the whole surface glows.
            Assert.Equal(Texture2D.whiteTexture, copy.GetTexture("_EmissionMap"));
            Assert.Equal(MaterialGlobalIlluminationFlags.RealtimeEmissive, copy.globalIlluminationFlags);
            Object.Destroy(pile);
        }

        [Fact]
        public void GameplayCollidersCoverEveryVisibleStageWithAtMostEightBoxes()
        {
            // Instantiated at z 64 so it does not overlap the other test objects.
            GameObject pile = Object.Instantiate(PrefabManager.Instance.GetPrefab("DSF_FlametalOrePile"), new Vector3(0f, 0f, 64f), Quaternion.identity);
            ZDO zdo = pile.GetComponent<ZNetView>().GetZDO();
            zdo.Set("DSF.Appearance.Version", 14);
            // "Always Full" makes every stage visible, so all of them need collider coverage.
            zdo.Set("DSF.Appearance.LooksFullAt", "Always Full");
            TestHost.Frames(1);
            // Only enabled boxes on the proxy child count; disabled ones stay attached but give no
            // collision.
            BoxCollider[] colliders = pile.transform.Find("DSF_pile_collision_proxy").GetComponents<BoxCollider>().Where(collider => collider.enabled).ToArray();
            // With every stage shown, exactly eight boxes are enabled.
            Assert.Equal(8, colliders.Length);
            foreach (Transform stage in pile.GetComponent<ForgeVisualStack>().stackMeshes)
            {
                Assert.True(stage.gameObject.activeInHierarchy);
                // The stage's world-space bounds centre is moved into the pile's local space. It
                // must then lie within some box's centre ± half its size on every axis.
                Vector3 center = pile.transform.InverseTransformPoint(stage.GetComponentInChildren<MeshRenderer>().bounds.center);
                Assert.Contains(colliders, collider => Mathf.Abs(center.x - collider.center.x) <= collider.size.x / 2f &&
                    Mathf.Abs(center.y - collider.center.y) <= collider.size.y / 2f && Mathf.Abs(center.z - collider.center.z) <= collider.size.z / 2f);
            }
            Object.Destroy(pile);
        }
    }
}

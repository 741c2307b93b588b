/*
 * Tests drive placed piles as a player would: they drag stacks out of the local player's
 * inventory, change the global "Ore Pile Slots" setting, open containers, move ZDO ownership and
 * advance frames. They then read the container grid from Inventory's private m_width and m_height.
 * They also read the private lastSafetyAction string that ForgeStorageCapacity keeps for its
 * latest capacity decision. A slot change applies live to piles that are already placed. Each test
 * therefore sets the slot count before placing and checks every grid right after each change.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using ItemData = ItemDrop.ItemData;

namespace DynamicStorageForge.Tests
{
    public sealed class StorageTests
    {
        private static string Grid(GameObject piece)
        {
            Inventory inventory = TestHost.Inventory(piece);
            // Builds a "WxH" string, for example "5x4", from the inventory's private width and
            // height fields.
            return AccessTools.Field(typeof(Inventory), "m_width").GetValue(inventory) + "x" + AccessTools.Field(typeof(Inventory), "m_height").GetValue(inventory);
        }

        /// <summary>
        /// The private status string records what the capacity logic did most recently, such as a
        /// deferral, a rollback or a commit.
        /// </summary>
        private static string LastSafetyAction(GameObject piece) => (string)AccessTools.Field(typeof(ForgeStorageCapacity), "lastSafetyAction").GetValue(piece.GetComponent<ForgeStorageCapacity>());

        /// <summary>
        /// A placed pile at the given slot setting, with full stacks of its ore dragged into the
        /// given cells.
        /// </summary>
        private static GameObject PileWithStacks(string prefab, string ore, int slots, params (int X, int Y)[] cells)
        {
            // The slot count is set before placing so that the pile starts with that grid.
            TestHost.Set("General Settings", "Ore Pile Slots", slots);
            GameObject pile = TestHost.Place(prefab);
            foreach ((int x, int y) in cells)
                Assert.True(PutAt(pile, ore, x, y));
            return pile;
        }

        private static bool PutAt(GameObject pile, string ore, int x, int y)
        {
            // Fifty items make the full stack that the cells are filled with.
            ItemData stack = Player.m_localPlayer.GiveItem(PrefabManager.Instance.GetPrefab(ore), 50);
            // Returns whether the pile accepted the move into that exact cell.
            return TestHost.Inventory(pile).MoveItemToThis(Player.m_localPlayer.GetInventory(), stack, 50, x, y);
        }

        private static GameObject PileWithStacks(int slots, params (int X, int Y)[] cells) => PileWithStacks("DSF_CopperOrePile", "CopperOre", slots, cells);

        [Fact]
        public void PileAcceptsOnlyItsOwnResourceAndReturnsARejectedDragToItsSource()
        {
            GameObject pile = PileWithStacks(20);
            Inventory inventory = TestHost.Inventory(pile);
            Inventory player = Player.m_localPlayer.GetInventory();
            // Twenty-five copper go in. The five iron are refused and stay with the player.
            ItemData ore = TestHost.Put(pile, "CopperOre", 25);
            ItemData iron = TestHost.Put(pile, "IronOre", 5);
            // The pile holds only the copper stack.
            Assert.Equal(new[] { ore }, inventory.GetAllItems());
            Assert.Contains(iron, player.GetAllItems());
            // Each Inventory entry point refuses the foreign item: by prefab, by item, and through
            // both AddItem overloads.
            Assert.False(inventory.CanAddItem(PrefabManager.Instance.GetPrefab("IronOre")));
            Assert.False(inventory.CanAddItem(iron));
            Assert.False(inventory.AddItem(iron));
            Assert.False(inventory.AddItem(iron, 5, 4, 3, true));
            // Moves inside the container stay free.
            Assert.True(inventory.MoveItemToThis(inventory, ore, 25, 4, 3));
            // A drag that took the item out of its source first gets it back there.
            player.GetAllItems().Remove(iron);
            // Iron was taken out of the player's list first, as a drag does. The refused move puts
            // it back into its source.
            Assert.False(inventory.MoveItemToThis(player, iron, 5, 0, 0));
            Assert.Contains(iron, player.GetAllItems());
        }

        [Fact]
        public void ContainerGridFollowsTheSlotSetting()
        {
            GameObject pile = PileWithStacks(20);
            Assert.Equal("5x4", Grid(pile));
            // Each live slot change must resize both the Inventory and the Container's own width
            // and height.
            foreach ((int slots, string grid) in new[] { (10, "5x2"), (40, "8x5"), (60, "6x10"), (20, "5x4") })
            {
                TestHost.Set("General Settings", "Ore Pile Slots", slots);
                Assert.Equal(grid, Grid(pile));
                Assert.Equal(grid, pile.GetComponent<Container>().m_width + "x" + pile.GetComponent<Container>().m_height);
            }
        }

        [Fact]
        public void ShrinkingRelocatesStacksIntoTheNewGridOrHoldsALargerOne()
        {
            // In an 8x5 grid, stacks sit at (7,4), (5,0) and (0,0). Shrinking to 10 slots makes
            // the grid 5x2.
            GameObject pile = PileWithStacks(40, (7, 4), (5, 0), (0, 0));
            TestHost.Set("General Settings", "Ore Pile Slots", 10);
            Assert.Equal("5x2", Grid(pile));
            // (0,0) fits as it is, while (5,0) and (7,4) fall outside 5x2 and move to the free
            // cells (1,0) and (2,0).
            Assert.Equal(new[] { (0, 0), (1, 0), (2, 0) }, TestHost.Inventory(pile).GetAllItems().Select(item => (item.m_gridPos.x, item.m_gridPos.y)).OrderBy(cell => cell));
            Assert.Equal("Restored 2 stack(s); committed 5x2", LastSafetyAction(pile));

            // Twenty-five stacks fill rows 0 to 2 of the 8-wide grid and cell (0,3).
            GameObject full = PileWithStacks(40, Enumerable.Range(0, 25).Select(index => (index % 8, index / 8)).ToArray());
            TestHost.Set("General Settings", "Ore Pile Slots", 20);
            Assert.Equal("8x5", Grid(full));
            // Twenty-five stacks cannot fit in 20 slots, so the 8x5 grid is kept.
            Assert.Equal("Holding larger grid because stack count exceeds requested capacity", LastSafetyAction(full));
        }

        [Fact]
        public void RelocationWaitsWhileOpenOrNotOwnerAndRollsBackWhenItCannotPersist()
        {
            GameObject pile = PileWithStacks(40, (7, 4));
            Container container = pile.GetComponent<Container>();
            // Interacting opens the container, and relocation waits while it is open.
            container.Interact(Player.m_localPlayer);
            TestHost.Set("General Settings", "Ore Pile Slots", 20);
            Assert.Equal("Deferred while container is open", LastSafetyAction(pile));
            Assert.Equal("8x5", Grid(pile));

            container.SetInUse(false);
            // Ownership moves to another peer, so this client must not move stacks.
            pile.GetComponent<ZNetView>().GetZDO().SetOwner(2);
            TestHost.Frames(4);
            Assert.Equal("Deferred relocation: waiting for authoritative owner", LastSafetyAction(pile));

            pile.GetComponent<ZNetView>().GetZDO().SetOwner(ZDO.LocalPeer);
            // The handler throws on every inventory change, so saving the relocated coordinates
            // fails.
            TestHost.Inventory(pile).m_onChanged += () => throw new System.InvalidOperationException("save failed");
            TestHost.Frames(4);
            Assert.Equal("Rollback: could not persist relocated coordinates", LastSafetyAction(pile));
            ItemData ore = Assert.Single(TestHost.Inventory(pile).GetAllItems());
            // The rollback leaves the stack at (7,4) and falls back to a 10x10 grid.
            Assert.Equal((7, 4), (ore.m_gridPos.x, ore.m_gridPos.y));
            Assert.Equal("10x10", Grid(pile));
            // The throwing handler is still attached, so the pile is destroyed before later frames
            // can run it.
            Object.Destroy(pile);
        }

        [Fact]
        public void WithoutTheLoadProtectionCapacityFailsClosedAndWarnsOfHiddenStacksUntilRecovered()
        {
            // A static, non-public property is toggled by reflection to simulate the load
            // protection being unavailable.
            PropertyInfo protection = typeof(ForgeStorageCapacityPatches).GetProperty(nameof(ForgeStorageCapacityPatches.ProtectionAvailable), BindingFlags.Static | BindingFlags.NonPublic);
            GameObject pile = PileWithStacks(20, (1, 1));
            protection.SetValue(null, false);
            try
            {
                TestHost.Set("General Settings", "Ore Pile Slots", 10);
                // Without the protection, the shrink to 10 slots is not applied; the grid opens to
                // 10x10 instead.
                Assert.Equal("10x10", Grid(pile));
                Assert.Equal("Fail-closed: capacity load protection unavailable", LastSafetyAction(pile));
                // Cell (9,0) exists in the 10x10 grid but lies outside the requested 5x2 grid.
                Assert.True(PutAt(pile, "CopperOre", 9, 0));
                // The hover text warns that this one stack would be out of reach at the requested
                // size.
                Assert.Contains("1 stored stack(s) are currently inaccessible", TestHost.Hover(pile));
            }
            finally
            {
                // Restored in finally so that later tests keep the protection even if an assertion
                // above fails.
                protection.SetValue(null, true);
            }
            TestHost.Frames(4);
            // Once the protection is back, a few frames are enough to commit 5x2, and the hover
            // warning disappears.
            Assert.Equal("5x2", Grid(pile));
            Assert.DoesNotContain("STORAGE SAFETY WARNING", TestHost.Hover(pile));
        }

        [Fact]
        public void ALoadedEmptyPileKeepsTheLoadEnvelopeUntilItIsUsed()
        {
            TestHost.Set("General Settings", "Ore Pile Slots", 20);
            // Instantiated directly rather than placed, like a pile loaded from the world with
            // nothing yet observed.
            GameObject pile = Object.Instantiate(PrefabManager.Instance.GetPrefab("DSF_TinOrePile"), new Vector3(0f, 0f, 48f), Quaternion.identity);
            TestHost.Frames(4);
            Assert.Equal("10x10", Grid(pile));
            // Until the inventory has been seen, the pile holds the 10x10 grid.
            Assert.Equal("Waiting for positive inventory observation", LastSafetyAction(pile));
            // Opening the container counts as an observation, so the 20-slot grid of 5x4 is
            // committed.
            pile.GetComponent<Container>().Interact(Player.m_localPlayer);
            Assert.Equal("5x4", Grid(pile));
            Object.Destroy(pile);
        }

        [Fact]
        public void StagesShownAndTheCollisionProxyFollowTheFillAndAPreviewShowsThemAll()
        {
            // With "10 slots" as the full point, 10 stacks show every stage.
            TestHost.Set("Silver Ore Pile (Storage)", "Looks Full At", "10 slots");
            GameObject pile = PileWithStacks("DSF_SilverOrePile", "SilverOre", 40);
            int stages = pile.GetComponent<ForgeVisualStack>().stackMeshes.Count;
            Transform proxy = pile.transform.Find("DSF_pile_collision_proxy");
            // The pairs are stacks and expected visible stages. An empty pile keeps one stage, 5
            // stacks show half of the rest, and 10 show all. With 9 stages, 5 stacks would give 1
            // + 8/2 = 5.
            foreach ((int stacks, int visible) in new[] { (0, 1), (5, 1 + (stages - 1) / 2), (10, stages) })
            {
                // Tops the pile up from its current count to the target, filling an 8-wide grid
                // row by row.
                for (int x = TestHost.Inventory(pile).GetAllItems().Count; x < stacks; x++)
                    Assert.True(PutAt(pile, "SilverOre", x % 8, x / 8));
                Assert.Equal(visible, TestHost.VisibleStages(pile));
                // One enabled collider box per visible stage, up to eight.
                Assert.Equal(System.Math.Min(visible, 8), proxy.GetComponents<BoxCollider>().Count(collider => collider.enabled));
            }

            FieldInfo forceDisableInit = AccessTools.Field(typeof(ZNetView), "m_forceDisableInit");
            // With the static flag set, this instance gets no network init, as a build preview
            // would. The flag is reset at once so that later instances initialise normally.
            forceDisableInit.SetValue(null, true);
            GameObject preview = Object.Instantiate(PrefabManager.Instance.GetPrefab("DSF_SilverOrePile"), Vector3.zero, Quaternion.identity);
            forceDisableInit.SetValue(null, false);
            TestHost.Frames(1);
            // A preview shows every stage and enables its placement footprint box.
            Assert.Equal(stages, TestHost.VisibleStages(preview));
            Assert.True(preview.transform.Find("DSF_placement_footprint").GetComponent<BoxCollider>().enabled);
            Object.Destroy(preview);
        }
    }
}

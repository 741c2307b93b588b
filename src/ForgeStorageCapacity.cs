/*
 * Keeps a container's storage grid in line with a configured slot count, and changes the grid only
 * when every stored stack can end up inside it. Each reconcile pass runs from Start, from a
 * throttled Update, from InitializeNewPlacement or NotifyContainerInteraction, or for every
 * registered instance through RefreshAll. A pass gates on plugin settings, reflection
 * availability, a positive inventory observation, container closure and ownership. It then
 * snapshots every stack and plans a destination for each inside the target grid. It moves the
 * stacks, validates them, and calls the inventory's Changed method through reflection, rolling
 * positions back on any failure. Only after that does it write the new width and height into both
 * the Container and the Inventory's private fields. The same component also computes the fill
 * percentage for the pile visual and builds the warning and debug tooltip text.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn;
using UnityEngine;

namespace DynamicStorageForge
{
    /// <summary>
    /// Applies persisted setting changes to a live inventory only after verifying that
    /// capacity relocation cannot discard a stack and persists through the owner's ZDO.
    /// </summary>
    public sealed class ForgeStorageCapacity : MonoBehaviour
    {
        /// <summary>
        /// Largest capacity a pass will commit. SmallestSupportedCapacityForStacks returns
        /// int.MaxValue above it, so a pile holding more than 80 stacks is left in the envelope
        /// instead of being resized.
        /// </summary>
        internal const int MaximumRecoveryCapacity = 80;
        /// <summary>
        /// Column limit for the container UI. CountInaccessibleStacks counts any stack at x of 8 or
        /// more as hidden, and ApplySafeCapacity refuses any target grid wider than this.
        /// </summary>
        internal const int UiSafeMaximumWidth = 8;
        /// <summary>
        /// EnsureAtLeastMigrationEnvelope grows each dimension to at least these values and never
        /// shrinks one, so stacks sitting outside a small grid stay addressable while a pass waits
        /// or relocates.
        /// </summary>
        internal const int MigrationEnvelopeWidth = 10;
        internal const int MigrationEnvelopeHeight = 10;

        /// <summary>
        /// Registry of enabled instances. OnEnable and OnDisable maintain it, and RefreshAll walks
        /// it after copying it into an array.
        /// </summary>
        private static readonly HashSet<ForgeStorageCapacity> Active = new HashSet<ForgeStorageCapacity>();
        /// <summary>
        /// Private grid fields read and written by reflection. If either lookup comes back null,
        /// ApplySafeCapacity takes the fail-closed envelope path on every pass.
        /// </summary>
        private static readonly FieldInfo InventoryWidth =
            AccessTools.Field(typeof(Inventory), "m_width");
        private static readonly FieldInfo InventoryHeight =
            AccessTools.Field(typeof(Inventory), "m_height");
        /// <summary>
        /// Parameterless IsInUse lookup. When it is null, IsContainerInUse reports the state as
        /// unknown, and any grid change that is not already stable is deferred.
        /// </summary>
        private static readonly MethodInfo ContainerIsInUse =
            AccessTools.Method(typeof(Container), "IsInUse", Type.EmptyTypes);
        /// <summary>
        /// Resolved once, when the type is initialised. A null value blocks only passes that need
        /// to move stacks; a pure resize still proceeds.
        /// </summary>
        private static readonly MethodInfo InventoryChangedMethod =
            ResolveInventoryChangedMethod();

        private Container container;
        private Inventory inventory;
        private ZNetView nview;
        /// <summary>
        /// Unscaled-time deadline for the next Update pass. Setting it to 0 makes the next Update
        /// reconcile at once.
        /// </summary>
        private float nextRefresh;
        /// <summary>
        /// This flag and the next two let ApplySafeCapacity act on an inventory that currently
        /// holds zero stacks. Without any of them, the pass waits in the envelope.
        /// </summary>
        private bool newPlacementConfirmed;
        private bool interactionConfirmed;
        private bool observedNonEmptyInventory;
        /// <summary>
        /// Ensures the missing-Changed error is logged only once per instance.
        /// </summary>
        private bool warnedMissingChanged;
        /// <summary>
        /// Last hidden-stack count that was actually observed. RefreshHiddenStackObservation keeps
        /// it until the grid is at most 8 columns wide.
        /// </summary>
        private int lastKnownInaccessibleStacks;
        /// <summary>
        /// Human-readable outcome of the latest pass, shown only in DebugStatus.
        /// </summary>
        private string lastSafetyAction = "None";

        /// <summary>
        /// Serialized so that a value set through Setup is carried into copies Unity instantiates.
        /// It selects the bar-or-pile capacity setting and the fill formula.
        /// </summary>
        [SerializeField] private bool isBarStack;

        internal bool IsBarStack => isBarStack;

        internal void Setup(bool barStack)
        {
            isBarStack = barStack;
        }

        /// <summary>
        /// For piles, the parsed slot count drives the result: a negative value means always full,
        /// zero uses the inventory's own slot percentage, and otherwise it is stacks divided by
        /// slots, so 5 stacks against 20 slots gives 25. For bars, the occupied percent comes
        /// either from stored items or from slot usage, and is then scaled against the parsed
        /// looks-full percent, with a negative value meaning always full.
        /// </summary>
        internal float GetVisualFillPercentage(Inventory targetInventory, string fillBasis, string looksFullAt)
        {
            if (targetInventory == null)
                return 0f;

            List<ItemDrop.ItemData> stacks = targetInventory.GetAllItems();
            int actualStackCount = stacks != null ? stacks.Count : 0;
            if (!isBarStack)
            {
                int slots = DynamicStorageForgePlugin.ParsePileLooksFullSlots(looksFullAt);
                if (slots < 0)
                    return 100f;
                if (slots == 0)
                    return targetInventory.SlotsUsedPercentage();
                return Mathf.Clamp01(actualStackCount / (float)slots) * 100f;
            }

            int percent = DynamicStorageForgePlugin.ParseBarLooksFullPercent(looksFullAt);
            if (percent < 0)
                return 100f;

            float occupiedPercent;
            if (DynamicStorageForgePlugin.NormalizeBarFillBasis(fillBasis) == "Stored Bar Count")
            {
                int storedItems = 0;
                // Starting at 1 keeps the capacity non-zero. It takes the largest max stack size
                // among the present stacks, so mixed items are all measured against that single
                // size.
                int largestStack = 1;
                if (stacks != null)
                {
                    foreach (ItemDrop.ItemData stack in stacks)
                    {
                        if (stack == null)
                            continue;
                        storedItems += Mathf.Max(0, stack.m_stack);
                        if (stack.m_shared != null)
                            largestStack = Mathf.Max(largestStack, stack.m_shared.m_maxStackSize);
                    }
                }
                // These 5x4 defaults are used only when the component has no container, and then
                // only if the reflected field read also fails.
                int fallbackWidth = container ? container.m_width : 5;
                int fallbackHeight = container ? container.m_height : 4;
                int width = ReadDimension(InventoryWidth, targetInventory, fallbackWidth);
                int height = ReadDimension(InventoryHeight, targetInventory, fallbackHeight);
                // For example, a 5x4 grid with a largest max stack of 50 holds 1000 items, so 250
                // stored bars give 25 percent.
                int capacityItems = Mathf.Max(1, width * height * largestStack);
                occupiedPercent = Mathf.Clamp01(storedItems / (float)capacityItems) * 100f;
            }
            else
            {
                occupiedPercent = targetInventory.SlotsUsedPercentage();
            }

            // Rescales so that reaching the looks-full percent shows as 100. Occupied 30 against a
            // looks-full of 50 gives 60. The Max(1) guard keeps a configured 0 from dividing by
            // zero.
            return Mathf.Clamp01(occupiedPercent / Mathf.Max(1f, percent)) * 100f;
        }

        /// <summary>
        /// Registers the instance and forces a reconcile on the next Update.
        /// </summary>
        private void OnEnable()
        {
            Active.Add(this);
            nextRefresh = 0f;
        }

        private void OnDisable()
        {
            Active.Remove(this);
        }

        private void OnDestroy()
        {
            Active.Remove(this);
        }

        /// <summary>
        /// References are cached before the first reconcile, because ReconcileCapacity returns
        /// early without a container and inventory.
        /// </summary>
        private void Start()
        {
            CacheReferences();
            ReconcileCapacity();
        }

        /// <summary>
        /// Runs a pass at most every 0.35 seconds of unscaled time, so a scaled-down time scale
        /// does not slow it.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < nextRefresh)
                return;
            nextRefresh = Time.unscaledTime + 0.35f;
            ReconcileCapacity();
        }

        /// <summary>
        /// Iterates a copy, because enabling or disabling a component during a pass would modify
        /// the set while it is being enumerated.
        /// </summary>
        internal static void RefreshAll()
        {
            ForgeStorageCapacity[] snapshot = new ForgeStorageCapacity[Active.Count];
            Active.CopyTo(snapshot);
            foreach (ForgeStorageCapacity capacity in snapshot)
            {
                // Unity's boolean check skips registered components whose objects were destroyed
                // but not yet removed.
                if (capacity)
                {
                    capacity.nextRefresh = 0f;
                    capacity.ReconcileCapacity();
                    capacity.RefreshVisualFill();
                }
            }
        }

        /// <summary>
        /// Marks a fresh placement, so a pile that starts empty may be resized instead of waiting
        /// for a non-empty observation.
        /// </summary>
        internal void InitializeNewPlacement()
        {
            CacheReferences();
            newPlacementConfirmed = true;
            nextRefresh = 0f;
            ReconcileCapacity();
        }

        /// <summary>
        /// Same as a placement: an interaction proves the inventory is live, so an empty pile is no
        /// longer treated as not yet loaded.
        /// </summary>
        internal void NotifyContainerInteraction()
        {
            CacheReferences();
            interactionConfirmed = true;
            nextRefresh = 0f;
            ReconcileCapacity();
        }

        /// <summary>
        /// Returns an empty string when RefreshHiddenStackObservation reports nothing hidden. That
        /// count can be a remembered one from an earlier pass. Above 80 stacks it asks for
        /// removals, so 85 stacks require removing 5; otherwise it explains that recovery is
        /// pending.
        /// </summary>
        internal string SafetyWarning
        {
            get
            {
                CacheReferences();
                int hidden = RefreshHiddenStackObservation();
                if (hidden <= 0)
                    return string.Empty;

                // CountStacks returns -1 for a missing inventory, which the Max(0) turns into no
                // required reduction.
                int actual = CountStacks(inventory);
                int requiredReduction = Mathf.Max(0, actual - MaximumRecoveryCapacity);
                if (requiredReduction > 0)
                {
                    return "\n<color=#FF5555><b>STORAGE SAFETY WARNING</b></color>\n" +
                           "<color=#FF7777>" + hidden + " stored stack(s) are currently inaccessible in the container UI. The items are still present.</color>\n" +
                           "<color=#FFAAAA>Remove at least " + requiredReduction +
                           " stack(s) so every item can be restored to visible slots safely.</color>";
                }

                return "\n<color=#FF5555><b>STORAGE SAFETY WARNING</b></color>\n" +
                       "<color=#FF7777>" + hidden + " stored stack(s) are currently inaccessible in the container UI. The items are still present.</color>\n" +
                       "<color=#FFAAAA>Automatic recovery will move them into visible slots only after a fully validated layout is available and the pile is closed. If this warning persists, enable Advanced Debug -> Show Storage Debug Tooltip and check Last safety action.</color>";
            }
        }

        internal string DebugStatus
        {
            get
            {
                CacheReferences();
                DynamicStorageForgePlugin plugin = DynamicStorageForgePlugin.Current;
                // Shows -1 when no plugin instance exists yet.
                int configured = plugin != null
                    ? (isBarStack ? plugin.IngotStackStorageCapacity : plugin.OrePileStorageCapacity)
                    : -1;
                // Prefers the reflected inventory dimensions. It falls back to the container's
                // fields, or to 0 when there is neither.
                int width = inventory != null
                    ? ReadDimension(InventoryWidth, inventory, container ? container.m_width : 0)
                    : (container ? container.m_width : 0);
                int height = inventory != null
                    ? ReadDimension(InventoryHeight, inventory, container ? container.m_height : 0)
                    : (container ? container.m_height : 0);
                int stacks = CountStacks(inventory);
                GetOccupiedDiagnostics(inventory, width, height, out string occupiedBounds,
                    out int outsideLiveGrid, out int inaccessibleUi);
                // The hash only distinguishes inventory instances between tooltip readings.
                int inventoryId = inventory != null ? inventory.GetHashCode() : 0;
                int containerWidth = container ? container.m_width : -1;
                int containerHeight = container ? container.m_height : -1;
                // When containerState is false, the open flag means nothing, so the text shows
                // Unknown.
                bool containerOpen = IsContainerInUse(out bool containerState);
                string owner = nview && nview.IsValid()
                    ? (nview.IsOwner() ? "Yes" : "No")
                    : "Unknown";

                return "\n<color=#8FD3FF><b>FORGE STORAGE DEBUG</b></color>" +
                       "\n<color=#B8E3FF>Desired:</color> <color=#FFFFFF>" + configured + " slots</color>" +
                       "\n<color=#B8E3FF>Inventory grid:</color> <color=#FFFFFF>" + width + "x" + height + "</color>" +
                       "\n<color=#B8E3FF>Container grid:</color> <color=#FFFFFF>" + containerWidth + "x" + containerHeight + "</color>" +
                       "\n<color=#B8E3FF>Stacks:</color> <color=#FFFFFF>" + stacks + "</color>" +
                       "\n<color=#B8E3FF>Occupied bounds:</color> <color=#FFFFFF>" + occupiedBounds + "</color>" +
                       "\n<color=#B8E3FF>Outside live grid:</color> <color=#FFFFFF>" + outsideLiveGrid + "</color>" +
                       "\n<color=#FF8E8E>Inaccessible in current UI:</color> <color=#FFFFFF>" + inaccessibleUi + "</color>" +
                       "\n<color=#B8E3FF>Authoritative owner:</color> <color=#FFFFFF>" + owner + "</color>" +
                       "\n<color=#B8E3FF>Container open:</color> <color=#FFFFFF>" + (containerState ? (containerOpen ? "Yes" : "No") : "Unknown") + "</color>" +
                       "\n<color=#B8E3FF>Inventory ID:</color> <color=#FFFFFF>" + inventoryId + "</color>" +
                       "\n<color=#B8E3FF>Last safety action:</color> <color=#FFFFFF>" + lastSafetyAction + "</color>";
            }
        }

        /// <summary>
        /// Needs the plugin, a container and an inventory. Once any stack is seen,
        /// observedNonEmptyInventory stays true for the life of the component.
        /// </summary>
        private void ReconcileCapacity()
        {
            DynamicStorageForgePlugin plugin = DynamicStorageForgePlugin.Current;
            if (plugin == null)
                return;

            CacheReferences();
            if (!container || inventory == null)
                return;

            if (CountStacks(inventory) > 0)
                observedNonEmptyInventory = true;

            int configured = isBarStack ? plugin.IngotStackStorageCapacity : plugin.OrePileStorageCapacity;
            ApplySafeCapacity(configured);
        }

        /// <summary>
        /// The checks run in a fixed order: reflection and protection, empty-load wait, stack-count
        /// ceiling, width limit, stable grid, closed container, snapshot, plan, ownership, Changed
        /// method, then the move and commit. Every early return records its reason in
        /// lastSafetyAction.
        /// </summary>
        private void ApplySafeCapacity(int desiredCapacity)
        {
            // A negative count means there is no inventory to work on.
            int actualStackCount = CountStacks(inventory);
            if (actualStackCount < 0)
                return;

            if (!ForgeStorageCapacityPatches.ProtectionAvailable ||
                InventoryWidth == null ||
                InventoryHeight == null)
            {
                // Grid dimensions are a client hot-path cache used by Inventory.GetWidth/GetHeight.
                // Do not promote a managed pile to the maximum while protection is unavailable.
                EnsureAtLeastMigrationEnvelope();
                lastSafetyAction = "Fail-closed: capacity load protection unavailable";
                return;
            }

            // A newly loaded ZNetView can sometimes be observed before its ZDO data has been
            // materialized. Low-level loading already preserves stored stacks; reconciliation
            // waits until the pile reports at least one stack or was explicitly initialized.
            if (!observedNonEmptyInventory && !newPlacementConfirmed &&
                !interactionConfirmed && actualStackCount == 0)
            {
                EnsureAtLeastMigrationEnvelope();
                lastSafetyAction = "Waiting for positive inventory observation";
                return;
            }

            // Rounds the current stack count up to a supported tier. For example, 15 stacks
            // require at least 20 slots.
            int minimumForStacks = SmallestSupportedCapacityForStacks(actualStackCount);
            int requestedCapacity = DynamicStorageForgePlugin.NormalizeStorageCapacity(desiredCapacity);

            // Never lower capacity below the already accommodated stacks.
            int targetCapacity = Mathf.Max(requestedCapacity, minimumForStacks);
            // This is reached when either the request or the stack tier exceeds 80. The pile keeps
            // its larger envelope instead of being cut down.
            if (targetCapacity > MaximumRecoveryCapacity)
            {
                EnsureAtLeastMigrationEnvelope();
                lastSafetyAction = "Deferred: more than 80 stacks require the recovery envelope";
                return;
            }

            // The width is checked here regardless of what the helper returned, so a grid wider
            // than 8 columns is never committed.
            DynamicStorageForgePlugin.GetSafeStorageGrid(targetCapacity, out int targetWidth, out int targetHeight);
            if (targetWidth > UiSafeMaximumWidth)
            {
                EnsureAtLeastMigrationEnvelope();
                lastSafetyAction = "Refused non-UI-safe target width " + targetWidth;
                Jotunn.Logger.LogError(gameObject.name + ": Capacity safety refused target wider than " +
                                       UiSafeMaximumWidth + " columns.");
                return;
            }

            int currentWidth = ReadDimension(InventoryWidth, inventory, container.m_width);
            int currentHeight = ReadDimension(InventoryHeight, inventory, container.m_height);
            // Nothing to do only when the inventory fields and the container fields both already
            // match the target and no stack lies outside the grid or beyond column 8.
            if (currentWidth == targetWidth && currentHeight == targetHeight &&
                container.m_width == targetWidth && container.m_height == targetHeight &&
                CountInaccessibleStacks(inventory, targetWidth, targetHeight) == 0)
            {
                // Called so that a previously remembered hidden count is cleared once the grid is
                // within the column limit.
                RefreshHiddenStackObservation();
                lastSafetyAction = targetCapacity == requestedCapacity
                    ? "Grid stable"
                    : "Holding larger grid because stack count exceeds requested capacity";
                return;
            }

            // An unknown open state is treated the same as open: nothing is moved or resized while
            // a player might be viewing the grid.
            bool containerOpen = IsContainerInUse(out bool usageObservable);
            if (!usageObservable)
            {
                lastSafetyAction = "Deferred: could not prove container is closed";
                return;
            }
            if (containerOpen)
            {
                lastSafetyAction = "Deferred while container is open";
                return;
            }

            // A null result means the inventory vanished. An empty list is valid and leads to a
            // plan with no moves.
            var snapshots = CaptureSnapshots();
            if (snapshots == null)
            {
                lastSafetyAction = "Deferred: could not snapshot inventory";
                return;
            }

            // Fails when there are more stacks than target slots or when some stack cannot find a
            // free cell.
            if (!TryBuildRelocationPlan(snapshots, targetWidth, targetHeight, out var plan))
            {
                lastSafetyAction = "Deferred: no validated destination for every stack";
                return;
            }

            // Ownership and the Changed method are required only when coordinates change. A resize
            // with zero moves commits without them.
            int plannedMoves = CountPlannedMoves(plan);
            if (plannedMoves > 0 && !CanMutateInventory())
            {
                lastSafetyAction = "Deferred relocation: waiting for authoritative owner";
                return;
            }
            if (plannedMoves > 0 && InventoryChangedMethod == null)
            {
                if (!warnedMissingChanged)
                {
                    warnedMissingChanged = true;
                    Jotunn.Logger.LogError("DynamicStorage Forge cannot resolve Inventory.Changed; " +
                                           "item-coordinate migration is disabled to preserve items.");
                }
                lastSafetyAction = "Deferred: persistence callback unavailable";
                return;
            }

            // Expand the tiny prefab allocation before moving out-of-range stacks. After this,
            // every original position is addressable; a relocation failure restores exact origins.
            EnsureAtLeastMigrationEnvelope();
            if (plannedMoves > 0)
            {
                // Moves are validated before Changed is called, so invalid coordinates are undone
                // without ever being reported.
                ApplyPlan(plan);
                if (!ValidateSnapshots(snapshots, targetWidth, targetHeight))
                {
                    RestoreSnapshots(snapshots);
                    lastSafetyAction = "Rollback: validation failed before persistence";
                    Jotunn.Logger.LogError(gameObject.name + ": Capacity relocation validation failed; original positions restored.");
                    return;
                }

                // On failure the origins are restored and Changed is attempted again, so the
                // restored coordinates are the ones reported.
                if (!NotifyInventoryChanged(inventory))
                {
                    RestoreSnapshots(snapshots);
                    NotifyInventoryChanged(inventory);
                    lastSafetyAction = "Rollback: could not persist relocated coordinates";
                    Jotunn.Logger.LogError(gameObject.name + ": Capacity relocation persistence failed; original positions restored.");
                    return;
                }

                // Checked again because Changed runs unshown inventory code that could alter items
                // or positions.
                if (!ValidateSnapshots(snapshots, targetWidth, targetHeight))
                {
                    RestoreSnapshots(snapshots);
                    NotifyInventoryChanged(inventory);
                    lastSafetyAction = "Rollback: post-persistence validation failed";
                    Jotunn.Logger.LogError(gameObject.name + ": Capacity relocation post-persistence validation failed; original positions restored.");
                    return;
                }
            }

            // Only at this point can the grid shrink from the envelope to the target, because
            // validation has proven that every stack fits inside it.
            container.m_width = targetWidth;
            container.m_height = targetHeight;
            WriteDimension(InventoryWidth, inventory, targetWidth);
            WriteDimension(InventoryHeight, inventory, targetHeight);
            RefreshHiddenStackObservation();
            lastSafetyAction = plannedMoves > 0
                ? $"Restored {plannedMoves} stack(s); committed {targetWidth}x{targetHeight}"
                : $"Committed UI-safe grid {targetWidth}x{targetHeight}";
            RefreshVisualFill();

            Jotunn.Logger.LogInfo(gameObject.name +
                                  $": safe grid committed {currentWidth}x{currentHeight} -> {targetWidth}x{targetHeight}; " +
                                  $"stacks={actualStackCount}, moved={plannedMoves}, requested={requestedCapacity}, effective={targetCapacity}.");
        }

        /// <summary>
        /// Grows each dimension to the envelope without shrinking it. A 5x4 grid becomes 10x10,
        /// while a 12x3 grid becomes 12x10.
        /// </summary>
        private void EnsureAtLeastMigrationEnvelope()
        {
            if (!container || inventory == null)
                return;

            int currentWidth = ReadDimension(InventoryWidth, inventory, container.m_width);
            int currentHeight = ReadDimension(InventoryHeight, inventory, container.m_height);
            int width = Mathf.Max(currentWidth, MigrationEnvelopeWidth);
            int height = Mathf.Max(currentHeight, MigrationEnvelopeHeight);
            container.m_width = width;
            container.m_height = height;
            WriteDimension(InventoryWidth, inventory, width);
            WriteDimension(InventoryHeight, inventory, height);
        }

        /// <summary>
        /// Moves need a valid view with a ZDO, and the local instance must own it.
        /// </summary>
        private bool CanMutateInventory()
        {
            if (!nview || !nview.IsValid() || nview.GetZDO() == null)
                return false;
            return nview.IsOwner();
        }

        /// <summary>
        /// known stays false when the method is missing, when the call throws (the exception is
        /// swallowed), or when the result is not a bool. Callers must check known before trusting
        /// the return value.
        /// </summary>
        private bool IsContainerInUse(out bool known)
        {
            known = false;
            if (!container || ContainerIsInUse == null)
                return false;
            try
            {
                object result = ContainerIsInUse.Invoke(container, null);
                if (result is bool usage)
                {
                    known = true;
                    return usage;
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Records each stack's position and the fields that ValidateSnapshots compares, to detect
        /// any change to the stack other than its position.
        /// </summary>
        private sealed class ItemSnapshot
        {
            internal ItemDrop.ItemData Item;
            internal Vector2i Position;
            internal string PrefabName;
            internal int Stack;
            internal int Quality;
            internal float Durability;
            internal int Variant;
            internal long CrafterId;
            internal string CrafterName;
        }

        /// <summary>
        /// Returns null only when there is no inventory. A null item list gives an empty snapshot
        /// list, and null entries are skipped, matching the count in CountStacks.
        /// </summary>
        private List<ItemSnapshot> CaptureSnapshots()
        {
            if (inventory == null)
                return null;
            List<ItemDrop.ItemData> stacks = inventory.GetAllItems();
            if (stacks == null)
                return new List<ItemSnapshot>();

            var snapshots = new List<ItemSnapshot>(stacks.Count);
            foreach (ItemDrop.ItemData item in stacks)
            {
                if (item == null)
                    continue;
                snapshots.Add(new ItemSnapshot
                {
                    Item = item,
                    Position = item.m_gridPos,
                    PrefabName = item.m_dropPrefab ? item.m_dropPrefab.name : string.Empty,
                    Stack = item.m_stack,
                    Quality = item.m_quality,
                    Durability = item.m_durability,
                    Variant = item.m_variant,
                    CrafterId = item.m_crafterID,
                    CrafterName = item.m_crafterName ?? string.Empty
                });
            }
            return snapshots;
        }

        /// <summary>
        /// The first pass keeps every stack that already sits in a free in-bounds cell. The second
        /// pass fills the remaining stacks into free cells in row-major order.
        /// </summary>
        private static bool TryBuildRelocationPlan(List<ItemSnapshot> snapshots, int width, int height,
            out Dictionary<ItemDrop.ItemData, Vector2i> plan)
        {
            plan = new Dictionary<ItemDrop.ItemData, Vector2i>();
            if (snapshots == null)
                return false;
            // A quick reject: 21 stacks can never fit a 5x4 grid.
            if (snapshots.Count > width * height)
                return false;

            var occupied = new bool[width, height];
            var unresolved = new List<ItemSnapshot>();
            foreach (ItemSnapshot snapshot in snapshots)
            {
                if (snapshot == null || snapshot.Item == null)
                    return false;
                int x = snapshot.Position.x;
                int y = snapshot.Position.y;
                // When two stacks share a cell, the first in list order keeps it and the second
                // becomes unresolved.
                if (x >= 0 && y >= 0 && x < width && y < height && !occupied[x, y])
                {
                    occupied[x, y] = true;
                    plan[snapshot.Item] = snapshot.Position;
                }
                else
                {
                    unresolved.Add(snapshot);
                }
            }

            // The cursor carries over between unresolved stacks, so each search starts after the
            // previous placement. In a 2x2 grid with (0,0) taken, stacks at (5,0) and a duplicate
            // (0,0) move to (1,0) and then (0,1).
            int cursorX = 0;
            int cursorY = 0;
            foreach (ItemSnapshot snapshot in unresolved)
            {
                bool placed = false;
                for (int y = cursorY; y < height && !placed; y++)
                {
                    for (int x = y == cursorY ? cursorX : 0; x < width; x++)
                    {
                        if (occupied[x, y])
                            continue;
                        occupied[x, y] = true;
                        plan[snapshot.Item] = new Vector2i(x, y);
                        cursorX = x + 1;
                        cursorY = y;
                        if (cursorX >= width)
                        {
                            cursorX = 0;
                            cursorY++;
                        }
                        placed = true;
                        break;
                    }
                }
                if (!placed)
                    return false;
            }
            // Reports success only if every snapshot received exactly one plan entry.
            return plan.Count == snapshots.Count;
        }

        /// <summary>
        /// Counts the entries whose destination differs from the stack's current m_gridPos; stacks
        /// left in place do not count.
        /// </summary>
        private static int CountPlannedMoves(Dictionary<ItemDrop.ItemData, Vector2i> plan)
        {
            if (plan == null)
                return 0;
            int count = 0;
            foreach (var pair in plan)
            {
                ItemDrop.ItemData item = pair.Key;
                if (item == null)
                    continue;
                Vector2i to = pair.Value;
                if (item.m_gridPos.x != to.x || item.m_gridPos.y != to.y)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Rewrites only m_gridPos. The inventory's item list and the stacks' contents are not
        /// touched.
        /// </summary>
        private static void ApplyPlan(Dictionary<ItemDrop.ItemData, Vector2i> plan)
        {
            foreach (var pair in plan)
            {
                if (pair.Key != null)
                    pair.Key.m_gridPos = pair.Value;
            }
        }

        /// <summary>
        /// Puts each snapshotted stack back at its captured position, undoing ApplyPlan.
        /// </summary>
        private static void RestoreSnapshots(List<ItemSnapshot> snapshots)
        {
            if (snapshots == null)
                return;
            foreach (ItemSnapshot snapshot in snapshots)
            {
                if (snapshot != null && snapshot.Item != null)
                    snapshot.Item.m_gridPos = snapshot.Position;
            }
        }

        /// <summary>
        /// Fails if any live stack lies outside the target grid or shares a cell, if the live count
        /// differs from the snapshot count, or if any snapshotted stack is missing or changed.
        /// Durability is compared within 0.0001.
        /// </summary>
        private bool ValidateSnapshots(List<ItemSnapshot> snapshots, int width, int height)
        {
            if (snapshots == null || inventory == null)
                return false;
            List<ItemDrop.ItemData> stacks = inventory.GetAllItems();
            if (stacks == null)
                return snapshots.Count == 0;

            int liveCount = 0;
            var liveItems = new HashSet<ItemDrop.ItemData>();
            var positions = new HashSet<int>();
            foreach (ItemDrop.ItemData item in stacks)
            {
                if (item == null)
                    continue;
                liveCount++;
                liveItems.Add(item);
                int x = item.m_gridPos.x;
                int y = item.m_gridPos.y;
                if (x < 0 || y < 0 || x >= width || y >= height)
                    return false;
                // Inside the bounds, y*width+x is unique per cell, so a duplicate key means two
                // stacks overlap.
                int key = y * width + x;
                if (!positions.Add(key))
                    return false;
            }

            if (liveCount != snapshots.Count)
                return false;
            foreach (ItemSnapshot snapshot in snapshots)
            {
                ItemDrop.ItemData item = snapshot.Item;
                if (item == null || !liveItems.Contains(item))
                    return false;
                string prefabName = item.m_dropPrefab ? item.m_dropPrefab.name : string.Empty;
                if (!string.Equals(prefabName, snapshot.PrefabName, StringComparison.Ordinal) ||
                    item.m_stack != snapshot.Stack ||
                    item.m_quality != snapshot.Quality ||
                    Math.Abs(item.m_durability - snapshot.Durability) > 0.0001f ||
                    item.m_variant != snapshot.Variant ||
                    item.m_crafterID != snapshot.CrafterId ||
                    (item.m_crafterName ?? string.Empty) != snapshot.CrafterName)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Tiers are 10, 20, 40, 60 and 80, so 41 stacks need 60 slots and 81 stacks return
        /// int.MaxValue.
        /// </summary>
        private static int SmallestSupportedCapacityForStacks(int stacks)
        {
            if (stacks <= 10)
                return 10;
            if (stacks <= 20)
                return 20;
            if (stacks <= 40)
                return 40;
            if (stacks <= 60)
                return 60;
            if (stacks <= MaximumRecoveryCapacity)
                return MaximumRecoveryCapacity;

            // Do not allow row count to exceed one screenful. If stacked quantities need more
            // than 80 slots, defer instead of shrinking and manufacturing hidden overflow.
            return int.MaxValue;
        }

        /// <summary>
        /// Fills missing references lazily. A null result from GetInventory keeps the previously
        /// cached inventory instead of clearing it.
        /// </summary>
        private void CacheReferences()
        {
            if (!container)
                container = GetComponent<Container>();
            if (!nview)
                nview = GetComponent<ZNetView>();
            if (!container)
                return;

            Inventory current = container.GetInventory();
            if (current != null)
                inventory = current;
        }

        /// <summary>
        /// Redraws the visual component attached to the same object, if there is one.
        /// </summary>
        private void RefreshVisualFill()
        {
            ForgeVisualStack visual = GetComponent<ForgeVisualStack>();
            if (visual)
                visual.Refresh();
        }

        /// <summary>
        /// Reads the live grid dimensions and counts hidden stacks. A positive count is remembered
        /// and returned.
        /// </summary>
        private int RefreshHiddenStackObservation()
        {
            int width = inventory != null
                ? ReadDimension(InventoryWidth, inventory, container ? container.m_width : 0)
                : 0;
            int height = inventory != null
                ? ReadDimension(InventoryHeight, inventory, container ? container.m_height : 0)
                : 0;
            int observed = CountInaccessibleStacks(inventory, width, height);
            if (observed > 0)
            {
                lastKnownInaccessibleStacks = observed;
                return observed;
            }

            // The native container grid is currently bounded to eight columns. Once the grid is
            // safe, retaining the highest proven hidden count would leave the build tooltip
            // permanently stale after automatic recovery. Preserve it only while still unsafe.
            if (width > 0 && width <= UiSafeMaximumWidth)
                lastKnownInaccessibleStacks = 0;
            return lastKnownInaccessibleStacks;
        }

        /// <summary>
        /// A stack counts as hidden when it is outside the live grid or at column 8 or beyond. In
        /// the 10x10 envelope, a stack at (9,2) counts.
        /// </summary>
        private static int CountInaccessibleStacks(Inventory target, int liveWidth, int liveHeight)
        {
            if (target == null)
                return 0;
            List<ItemDrop.ItemData> stacks = target.GetAllItems();
            if (stacks == null)
                return 0;
            int hidden = 0;
            foreach (ItemDrop.ItemData item in stacks)
            {
                if (item == null)
                    continue;
                int x = item.m_gridPos.x;
                int y = item.m_gridPos.y;
                bool outsideLiveArray = x < 0 || y < 0 || x >= liveWidth || y >= liveHeight;
                bool outsideNativeUi = x >= UiSafeMaximumWidth;
                if (outsideLiveArray || outsideNativeUi)
                    hidden++;
            }
            return hidden;
        }

        /// <summary>
        /// Reports the bounding box of stack positions and counts two sets of stacks: those outside
        /// the given grid, and those hidden by either rule used in CountInaccessibleStacks.
        /// </summary>
        private static void GetOccupiedDiagnostics(Inventory target, int width, int height,
            out string bounds, out int outsideLiveGrid, out int inaccessibleUi)
        {
            outsideLiveGrid = 0;
            inaccessibleUi = 0;
            if (target == null)
            {
                bounds = "None";
                return;
            }
            List<ItemDrop.ItemData> stacks = target.GetAllItems();
            if (stacks == null || stacks.Count == 0)
            {
                bounds = "Empty";
                return;
            }

            int minX = int.MaxValue;
            int minY = int.MaxValue;
            int maxX = int.MinValue;
            int maxY = int.MinValue;
            int occupied = 0;
            foreach (ItemDrop.ItemData item in stacks)
            {
                if (item == null)
                    continue;
                occupied++;
                int x = item.m_gridPos.x;
                int y = item.m_gridPos.y;
                if (x < minX) minX = x;
                if (y < minY) minY = y;
                if (x > maxX) maxX = x;
                if (y > maxY) maxY = y;
                bool outside = x < 0 || y < 0 || x >= width || y >= height;
                if (outside)
                    outsideLiveGrid++;
                if (outside || x >= UiSafeMaximumWidth)
                    inaccessibleUi++;
            }
            // The count is still zero when the list contained only null entries.
            bounds = occupied == 0
                ? "Empty"
                : $"x={minX}..{maxX}, y={minY}..{maxY}";
        }

        /// <summary>
        /// Returns -1 for a missing inventory, which callers treat as nothing to do, and skips null
        /// entries.
        /// </summary>
        private static int CountStacks(Inventory target)
        {
            if (target == null)
                return -1;
            List<ItemDrop.ItemData> stacks = target.GetAllItems();
            if (stacks == null)
                return 0;
            int count = 0;
            foreach (ItemDrop.ItemData item in stacks)
            {
                if (item != null)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Picks the first declared Changed method whose every parameter is either a bool or has a
        /// default value. A parameterless overload qualifies trivially. Returns null when no
        /// overload matches.
        /// </summary>
        private static MethodInfo ResolveInventoryChangedMethod()
        {
            foreach (MethodInfo candidate in AccessTools.GetDeclaredMethods(typeof(Inventory)))
            {
                if (candidate == null || candidate.Name != "Changed")
                    continue;
                var parameters = candidate.GetParameters();
                bool safeOverload = true;
                foreach (var parameter in parameters)
                {
                    if (parameter.HasDefaultValue || parameter.ParameterType == typeof(bool))
                        continue;
                    safeOverload = false;
                    break;
                }
                if (safeOverload)
                    return candidate;
            }
            return null;
        }

        /// <summary>
        /// Invokes the resolved method with default values where they exist and false for other
        /// bool parameters. Any exception is logged and turned into false, so ApplySafeCapacity can
        /// roll back.
        /// </summary>
        private static bool NotifyInventoryChanged(Inventory target)
        {
            if (target == null || InventoryChangedMethod == null)
                return false;
            try
            {
                var parameters = InventoryChangedMethod.GetParameters();
                object[] arguments = new object[parameters.Length];
                for (int i = 0; i < parameters.Length; i++)
                {
                    var parameter = parameters[i];
                    arguments[i] = parameter.HasDefaultValue ? parameter.DefaultValue : false;
                }
                InventoryChangedMethod.Invoke(target, arguments);
                return true;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Forge inventory change notification failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Falls back when the field is missing or when reading it or casting it to int throws.
        /// </summary>
        private static int ReadDimension(FieldInfo field, Inventory target, int fallback)
        {
            if (field == null || target == null)
                return fallback;
            try
            {
                return (int)field.GetValue(target);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Failures are logged but not reported to the caller, so a commit continues even if one
        /// field was not written.
        /// </summary>
        private static void WriteDimension(FieldInfo field, Inventory target, int value)
        {
            if (field == null || target == null)
                return;
            try
            {
                field.SetValue(target, value);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Forge inventory dimension update failed: " + ex.Message);
            }
        }
    }
}

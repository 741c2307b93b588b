/*
 * Shows a share of stage meshes that grows with how full the parent container's inventory is, and
 * keeps a sibling collision proxy matched to the shown stages. Each instance subscribes to its
 * inventory's change event to redraw at once. It also polls every 0.2 seconds of unscaled time to
 * pick up a replaced inventory or a changed fill. A static set of enabled instances lets
 * RefreshAll redraw all of them. Without a valid network view holding a ZDO, the stack is drawn as
 * full.
 */
using System.Collections.Generic;
using UnityEngine;

#pragma warning disable CS0618
namespace DynamicStorageForge
{
    /// <summary>
    /// Client-side visual stage switcher tracking the backing inventory.
    /// </summary>
    public sealed class ForgeVisualStack : MonoBehaviour
    {
        public List<Transform> stackMeshes = new List<Transform>();

        private Container container;
        private Inventory inventory;
        private float nextPoll;
        /// <summary>
        /// NaN and -1 never match a real reading, so the first unforced Refresh always applies the
        /// visuals.
        /// </summary>
        private float lastFill = float.NaN;
        private int lastStageCount = -1;
        /// <summary>
        /// Enabled instances; RefreshAll loops over a copy, so the set may change during a refresh
        /// without breaking the loop.
        /// </summary>
        private static readonly HashSet<ForgeVisualStack> Active = new HashSet<ForgeVisualStack>();

        private void Start()
        {
            EnsureInventory();
            Refresh(true);
        }

        private void OnEnable()
        {
            // Resetting the poll time makes the next Update refresh right away.
            Active.Add(this); nextPoll = 0f; // show the live inventory immediately
        }

        private void OnDisable()
        {
            Active.Remove(this);
        }

        private void Update()
        {
            // Container already notifies storage changes. The poll only covers
            // inventory replacement.
            if (Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 0.2f;
            if (inventory == null) EnsureInventory();
            Refresh(false);
        }

        private void OnDestroy()
        {
            Active.Remove(this);
            if (inventory != null) inventory.m_onChanged -= UpdateVisuals;
        }

        internal static void RefreshAll()
        {
            ForgeVisualStack[] active = new ForgeVisualStack[Active.Count];
            Active.CopyTo(active);
            foreach (ForgeVisualStack stack in active)
            {
                if (stack) stack.Refresh();
            }
        }

        private void EnsureInventory()
        {
            Container resolved = GetComponentInParent<Container>();
            Inventory resolvedInventory = resolved ? resolved.GetInventory() : null;
            // Same inventory: keep the existing subscription and only update the container, so the
            // handler is never added twice.
            if (ReferenceEquals(resolvedInventory, inventory)) { container = resolved; return; }
            // Unsubscribe from the old inventory before switching, so a replaced inventory stops
            // triggering this instance.
            if (inventory != null) inventory.m_onChanged -= UpdateVisuals;
            container = resolved; inventory = resolvedInventory;
            if (inventory != null) inventory.m_onChanged += UpdateVisuals;
        }

        private void UpdateVisuals() { Refresh(true); }

        private void Refresh(bool force)
        {
            if (stackMeshes == null || stackMeshes.Count == 0) return;
            ZNetView owner = GetComponentInParent<ZNetView>();
            // If no valid network view with a ZDO is found, fill is taken as 100 and every stage
            // shows.
            float fill = owner && owner.IsValid() && owner.GetZDO() != null ? GetInventoryFillPercentage() : 100f;
            // Unforced calls skip the work when both fill and stage count are unchanged.
            if (!force && Mathf.Approximately(fill, lastFill) && lastStageCount == stackMeshes.Count) return;
            lastFill = fill; lastStageCount = stackMeshes.Count;
            SetVisualsActive(fill);
        }

        private float GetInventoryFillPercentage()
        {
            // No inventory reads as empty, which still shows one stage.
            if (inventory == null) return 0f;
            PlacedAppearance preview = GetComponentInParent<PlacedAppearance>();
            if (preview) return preview.GetVisualFillPercentage(inventory);
            return inventory.SlotsUsedPercentage();
        }

        /// <summary>Number of stages to show for a fill percentage.</summary>
        internal static int CalculateVisibleStageCount(float fillPercentage, int stageCount, bool keepOneVisible = true)
        {
            if (stageCount <= 0) return 0;
            float fraction = Mathf.Clamp01(fillPercentage / 100f);
            // Only a completely full reading shows every stage.
            if (fraction >= 1f) return stageCount;
            if (keepOneVisible)
            {
                if (stageCount == 1) return 1;
                // Empty shows one stage and the last stage waits for 100%; e.g. 4 stages at 50%: 1
                // + floor(0.5 * 3) = 2.
                return Mathf.Clamp(1 + Mathf.FloorToInt(fraction * (stageCount - 1)), 1, stageCount - 1);
            }
            // E.g. 4 stages at 50%: floor(0.5 * 4) = 2, capped at 3 below full.
            return Mathf.Clamp(Mathf.FloorToInt(fraction * stageCount), 0, Mathf.Max(0, stageCount - 1));
        }

        public void SetVisualsActive(float fillPercentage)
        {
            if (stackMeshes == null || stackMeshes.Count == 0) return;
            int visibleStages = CalculateVisibleStageCount(fillPercentage, stackMeshes.Count);
            for (int i = 0; i < stackMeshes.Count; i++)
            {
                Transform mesh = stackMeshes[i];
                // Null entries are skipped but still hold their index in the stage order.
                if (mesh) mesh.gameObject.SetActive(i < visibleStages);
            }

            // Collision follows the visible stages.
            ForgePileCollisionProxy proxy = GetComponent<ForgePileCollisionProxy>();
            if (proxy) proxy.RefreshFromStages(stackMeshes);
        }

        public void Refresh()
        {
            EnsureInventory();
            Refresh(true);
        }
    }
}

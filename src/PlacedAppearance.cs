/*
 * Drives the look of a placed storage pile or bar stack from an appearance snapshot kept on the
 * piece's ZDO, so clients can rebuild the same visuals. A placement or an explicit apply captures
 * the configured AppearanceSettings into a snapshot, and WriteSnapshot stores it once this client
 * owns the ZDO. Polling in Update reads the snapshot back through Read and passes it to Apply.
 * Apply records the native ForgeVisualStack stages once, then keeps them or builds generated pile
 * or bar visuals, swaps materials, scales stages, gives the stack the new stage list and sets the
 * fill. Debug helpers lock or force individual stages and report the state in hover text.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace DynamicStorageForge
{
    /// <summary>
    /// One instance sits on each placed piece; Setup fills its serialized fields, and everything
    /// else is rebuilt at runtime from the ZDO or the config.
    /// </summary>
    public sealed class PlacedAppearance : MonoBehaviour
    {
        /// <summary>
        /// Prefix shared by every ZDO key this component reads or writes; the Version key under it
        /// tells whether a snapshot exists, with 0 meaning none.
        /// </summary>
        private const string Key = "DSF.Appearance.";
        /// <summary>
        /// Material per material-source prefab name, filled by CacheSources from the first
        /// MeshRenderer found in that prefab; Apply uses it when a snapshot picks a non-default
        /// material.
        /// </summary>
        private static readonly Dictionary<string, Material> sourceMaterials = new Dictionary<string, Material>(System.StringComparer.Ordinal);
        /// <summary>
        /// Config settings per appearance prefab name, shared by all instances; the Settings
        /// property looks up this instance's entry.
        /// </summary>
        private static readonly Dictionary<string, AppearanceSettings> settingsByPrefab = new Dictionary<string, AppearanceSettings>(System.StringComparer.Ordinal);
        /// <summary>
        /// Maps each selectable pile layout name to the pile prefab used as its layout template;
        /// GetNativeShape searches it in reverse, and two layout names share the flint template, as
        /// two share the obsidian one.
        /// </summary>
        private static readonly Dictionary<string, string> shapes = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            { "Coal", "coal_pile" }, { "Stone", "stone_pile" }, { "Black Marble", "blackmarble_pile" },
            { "Grausten", "grausten_pile" }, { "Flint", "flint_pile" }, { "Flint - Experimental", "flint_pile" },
            { "Obsidian", "obsidian_pile" }, { "Obsidian - Experimental", "obsidian_pile" }
        };
        /// <summary>
        /// Layout names whose registered pile prefab may supply the stage order in TryMakeShape; a
        /// layout without an entry, such as Grausten, uses the template's native renderers unless
        /// an authored layout exists.
        /// </summary>
        private static readonly Dictionary<string, string> registeredShapeSources = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            { "Coal", "DSF_CopperOrePile" }, { "Stone", "DSF_PetrifiedTissuePile" }, { "Black Marble", "DSF_BlackMetalScrapPile" },
            { "Flint", "DSF_FlintPile" }, { "Flint - Experimental", "DSF_FlintPile" },
            { "Obsidian", "DSF_ObsidianPile" }, { "Obsidian - Experimental", "DSF_ObsidianPile" }
        };

        /// <summary>
        /// Serialized so the values set in Setup carry over to objects instantiated from this one.
        /// </summary>
        [SerializeField] private string appearancePrefab;
        [SerializeField] private string defaultMaterialPrefab;
        [SerializeField] private string originalTemplatePrefab;
        [SerializeField] private bool barStack;
        /// <summary>
        /// Scale captured in Setup; Apply resets the piece to it before each rebuild, so pile
        /// scaling never compounds across applies.
        /// </summary>
        [SerializeField] private Vector3 originalScale;
        /// <summary>
        /// Set by EnsureStages; Apply replaces its stackMeshes list with whichever stage set it
        /// builds.
        /// </summary>
        private ForgeVisualStack visualStack;
        /// <summary>
        /// Copy of the native stage list from the first successful EnsureStages; non-null means the
        /// native positions, scales, materials and states below have been recorded.
        /// </summary>
        private List<Transform> originalStages;
        /// <summary>
        /// Native shared materials per renderer, restored at the start of every rebuild before new
        /// materials are assigned.
        /// </summary>
        private readonly Dictionary<MeshRenderer, Material[]> initialMaterials = new Dictionary<MeshRenderer, Material[]>();
        /// <summary>
        /// Enabled state of every MeshRenderer under the piece at capture time, reapplied when the
        /// native stages are shown.
        /// </summary>
        private readonly Dictionary<MeshRenderer, bool> originalRendererEnabled = new Dictionary<MeshRenderer, bool>();
        /// <summary>
        /// Filled for bar stacks only; pile stage colliders are switched off at capture instead of
        /// being recorded.
        /// </summary>
        private readonly Dictionary<Collider, bool> originalColliderEnabled = new Dictionary<Collider, bool>();
        private readonly Dictionary<Transform, Vector3> originalStageLocalPositions = new Dictionary<Transform, Vector3>();
        private readonly Dictionary<Transform, Vector3> originalStageLocalScales = new Dictionary<Transform, Vector3>();
        /// <summary>
        /// Material copies made for tint or finish; they are destroyed on the next rebuild and in
        /// OnDestroy.
        /// </summary>
        private readonly List<Material> ownedMaterials = new List<Material>();
        /// <summary>
        /// Root of the generated layout currently shown, destroyed when Apply builds a replacement.
        /// </summary>
        private Transform additionalVisuals;
        /// <summary>
        /// Identity of the last applied snapshot plus a preview or piece suffix; null forces the
        /// next Apply to rebuild.
        /// </summary>
        private string appliedIdentity;
        private string visualShapeStatus = "Not applied on this client";
        /// <summary>
        /// Time before which Update skips its check, which gives a 0.5 s polling interval.
        /// </summary>
        private float nextCheck;
        /// <summary>
        /// Start time used to measure the 8 s wait for a saved snapshot.
        /// </summary>
        private float startedAt;
        private int debugSelectedStageIndex;
        /// <summary>
        /// Expected visible stage count the current debug lock and overrides were made against; -1
        /// means no debug session has started.
        /// </summary>
        private int debugBaselineVisibleStages = -1;
        /// <summary>
        /// Number of stages the debug lock keeps visible, counted from 1; -1 means no lock.
        /// </summary>
        private int debugLockedLayerCount = -1;
        /// <summary>
        /// Zero-based stage indices forced visible; the setters keep this set and the forced-off
        /// set disjoint.
        /// </summary>
        private readonly HashSet<int> debugForcedOnStages = new HashSet<int>();
        private readonly HashSet<int> debugForcedOffStages = new HashSet<int>();
        /// <summary>
        /// Message shown in hover text after an apply attempt, kept until configApplyStatusUntil in
        /// unscaled time.
        /// </summary>
        private string configApplyStatus;
        private bool configApplyStatusSuccess;
        private float configApplyStatusUntil;
        /// <summary>
        /// Snapshot captured at placement, held until an owned ZDO without a saved snapshot appears
        /// or the 15 s deadline passes.
        /// </summary>
        private AppearanceSnapshot pendingPlacementSnapshot;
        private float pendingPlacementSnapshotDeadline;

        /// <summary>
        /// Null when this piece has no appearance prefab name or no settings were registered for
        /// it; callers then fall back to built-in defaults.
        /// </summary>
        private AppearanceSettings Settings => appearancePrefab != null && settingsByPrefab.TryGetValue(appearancePrefab, out AppearanceSettings result) ? result : null;

        /// <summary>
        /// Rebuilds the material cache from scratch; a source prefab that is missing or has no
        /// renderer material gets no entry, so Apply keeps the native material when that source is
        /// chosen.
        /// </summary>
        internal static void CacheSources()
        {
            sourceMaterials.Clear();
            // Distinct avoids fetching one prefab twice when several material names share the same
            // source.
            foreach (string prefabName in AppearanceSettings.MaterialSources.Values.Distinct())
            {
                GameObject source = PrefabManager.Instance.GetPrefab(prefabName);
                MeshRenderer renderer = source ? source.GetComponentInChildren<MeshRenderer>(true) : null;
                if (renderer && renderer.sharedMaterial) sourceMaterials[prefabName] = renderer.sharedMaterial;
            }
        }

        /// <summary>
        /// Records the piece's identity and captures its current local scale as the baseline for
        /// every later rebuild.
        /// </summary>
        internal void Setup(string prefabName, string materialPrefab, bool isBar, string templatePrefab)
        {
            appearancePrefab = prefabName;
            defaultMaterialPrefab = materialPrefab;
            originalTemplatePrefab = templatePrefab;
            barStack = isBar;
            originalScale = transform.localScale;
        }

        /// <summary>
        /// Reverse lookup in shapes that returns a layout name whose template is templatePrefab,
        /// e.g. "coal_pile" gives "Coal"; with no match the default pair's Key is null and
        /// "Default" is returned.
        /// </summary>
        internal static string GetNativeShape(string templatePrefab)
        {
            return shapes.FirstOrDefault(pair => pair.Value == templatePrefab).Key ?? "Default";
        }

        private string NativeShape => GetNativeShape(originalTemplatePrefab);
        /// <summary>
        /// Model name AppearanceSettings gives for the default material prefab, or "Default" when
        /// it knows none.
        /// </summary>
        private string DefaultModelName => AppearanceSettings.ModelNameForPrefab(defaultMaterialPrefab) ?? "Default";

        internal static void RegisterSettings(string prefabName, AppearanceSettings settings)
        {
            // A later registration for the same prefab name replaces the earlier one.
            settingsByPrefab[prefabName] = settings;
        }

        /// <summary>
        /// Lets every registered settings object resync its preset selection; null entries are
        /// skipped.
        /// </summary>
        internal static void SynchronizeConfigPresets()
        {
            foreach (AppearanceSettings settings in settingsByPrefab.Values)
            {
                settings?.SynchronizePresetSelection();
            }
        }

        /// <summary>
        /// Runs one check at once so a preview or saved look shows before the first polling
        /// interval.
        /// </summary>
        private void Start()
        {
            startedAt = Time.time;
            SafeCheckAppearance();
        }

        private void Update()
        {
            if (Time.time < nextCheck)
                return;
            // Checks run at most every half second rather than every frame.
            nextCheck = Time.time + 0.5f;
            SafeCheckAppearance();
        }

        /// <summary>
        /// Any exception while checking is logged and disables the component, which stops Update
        /// polling until ForceAppearanceRefresh or an apply re-enables it.
        /// </summary>
        private void SafeCheckAppearance()
        {
            try
            {
                CheckAppearance();
            }
            catch (System.Exception error)
            {
                Jotunn.Logger.LogWarning($"{appearancePrefab}: appearance failed: {error}");
                enabled = false;
            }
        }

        /// <summary>
        /// One polling step: commit a pending placement snapshot if possible, then show the saved
        /// snapshot, a preview without a ZDO, or after 8 s without a snapshot the native look.
        /// </summary>
        private void CheckAppearance()
        {
            // Runs first so a snapshot it writes is read back below in the same step.
            TryCommitPendingPlacementSnapshot();

            ZNetView view = GetComponent<ZNetView>();
            if (!view || !view.IsValid() || view.GetZDO() == null)
            {
                // Without a ZDO yet, preview the pending or configured selection and retry
                // until the ZDO is available.
                AppearanceSnapshot fallback = pendingPlacementSnapshot ?? (Settings != null ? Settings.Capture() : null);
                // A preview shows every stage regardless of fill.
                if (fallback != null) Apply(fallback, true);
                return;
            }

            ZDO zdo = view.GetZDO();
            // Version 0 means no snapshot yet; a snapshot of version 1 to 7 is read and, by the
            // owner only, rewritten at the current version so the values Read upgraded and clamped
            // are stored.
            int version = zdo.GetInt(Key + "Version", 0);
            if (version >= 1)
            {
                AppearanceSnapshot choice = Read(zdo);
                if (version < 8 && view.IsOwner())
                    WriteSnapshot(zdo, choice);
                Apply(choice, false);
            }
            else if (Time.time - startedAt > 8f)
            {
                // After 8 s with a valid ZDO but no snapshot, the native look is restored and
                // polling stops.
                ApplyOriginal();
                enabled = false;
            }
        }

        /// <summary>
        /// Captures the current config at placement; the snapshot waits up to 15 s for an owned
        /// ZDO, and each polling step retries the commit.
        /// </summary>
        internal void SavePlacementDefaults()
        {
            if (Settings == null)
                return;

            pendingPlacementSnapshot = Settings.Capture();
            pendingPlacementSnapshotDeadline = Time.time + 15f;
            TryCommitPendingPlacementSnapshot();
        }

        /// <summary>
        /// Returns true once the pending snapshot is consumed, whether written or dropped because a
        /// snapshot already exists; returns false while still waiting and after a timeout.
        /// </summary>
        private bool TryCommitPendingPlacementSnapshot()
        {
            if (pendingPlacementSnapshot == null)
                return false;
            // Past the deadline the snapshot is dropped with a warning and never written.
            if (Time.time > pendingPlacementSnapshotDeadline)
            {
                Jotunn.Logger.LogWarning($"{appearancePrefab}: placement appearance snapshot timed out before a writable owned ZDO became available.");
                pendingPlacementSnapshot = null;
                return false;
            }

            ZNetView view = GetComponent<ZNetView>();
            // Only the owner may write the ZDO, so a remote client keeps waiting.
            if (!view || !view.IsValid() || view.GetZDO() == null || !view.IsOwner())
                return false;

            ZDO zdo = view.GetZDO();
            // Writes only when no snapshot exists, so placement defaults never overwrite a saved
            // snapshot.
            if (zdo.GetInt(Key + "Version", 0) == 0)
            {
                // WriteSnapshot runs before Apply because Apply rewrites fields of the choice
                // object such as Shape and Model; clearing appliedIdentity forces the rebuild.
                AppearanceSnapshot choice = pendingPlacementSnapshot;
                WriteSnapshot(zdo, choice);
                appliedIdentity = null;
                Apply(choice, false);
                Jotunn.Logger.LogInfo($"{appearancePrefab}: placement appearance snapshot saved after ZDO/ownership became ready.");
            }

            pendingPlacementSnapshot = null;
            return true;
        }

        /// <summary>
        /// Stores a snapshot on the ZDO and sets Version to 14. Bar stacks store a fixed layout,
        /// model and preset and skip the pile scale keys; piles skip the bar dimensions. Several
        /// values are also written under the older keys that Read falls back to.
        /// </summary>
        private void WriteSnapshot(ZDO zdo, AppearanceSnapshot choice)
        {
            if (zdo == null || choice == null) return;
            string layout = barStack ? "Default" : choice.Shape;
            zdo.Set(Key + "Layout", layout);
            zdo.Set(Key + "Shape", layout); // retained for v11 v13 snapshots
            zdo.Set(Key + "Model", barStack ? "Default" : choice.Model);
            zdo.Set(Key + "Preset", barStack ? "Custom" : choice.Preset);
            zdo.Set(Key + "Material", choice.Material);
            if (!barStack)
            {
                zdo.Set(Key + "LayoutScale", choice.LayoutScale);
                zdo.Set(Key + "LayoutHeight", choice.LayoutHeight);
                zdo.Set(Key + "ModelScale", choice.ModelScale);
                zdo.Set(Key + "VisualVerticalOffset", choice.VisualVerticalOffset);
                zdo.Set(Key + "VisualYOffset", choice.VisualVerticalOffset); // v13 readers
                zdo.Set(Key + "Scale", choice.LayoutScale);
                zdo.Set(Key + "Height", choice.LayoutHeight);
            }
            zdo.Set(Key + "Tint", choice.Tint);
            zdo.Set(Key + "Finish", choice.Finish);
            zdo.Set(Key + "BarArrangement", choice.BarArrangement);
            // Null fill settings are stored as the same defaults Read uses when nothing is
            // configured.
            zdo.Set(Key + "FillBasis", choice.FillBasis ?? "Occupied Slots");
            zdo.Set(Key + "LooksFullAt", choice.LooksFullAt ?? (barStack ? "100%" : "Match Storage Capacity"));
            if (barStack)
            {
                // Bar dimensions are clamped to 1–12 across and deep and 1–20 layers, the same
                // ranges Read accepts.
                zdo.Set(Key + "BarAcross", Mathf.Clamp(choice.BarAcross, 1, 12));
                zdo.Set(Key + "BarDeep", Mathf.Clamp(choice.BarDeep, 1, 12));
                zdo.Set(Key + "BarLayers", Mathf.Clamp(choice.BarLayers, 1, 20));
                // BarColumns and BarRows mirror across and layers because Read uses them as
                // defaults when BarAcross or BarLayers is missing.
                zdo.Set(Key + "BarColumns", Mathf.Clamp(choice.BarAcross, 1, 12)); // v13 files written transitionally
                zdo.Set(Key + "BarRows", Mathf.Clamp(choice.BarLayers, 1, 20));
            }
            zdo.Set(Key + "Version", 14);
        }

        /// <summary>
        /// Overwrites the saved snapshot with the current config. Only the ZDO owner can write, so
        /// other clients get a failure status. On success polling is re-enabled, debug overrides
        /// and the selection are cleared, and the look is rebuilt at once.
        /// </summary>
        internal bool ApplyCurrentConfigToPlacedPiece()
        {
            if (Settings == null)
            {
                SetConfigApplyStatus("No config section is registered for this piece.", false);
                return false;
            }

            ZNetView view = GetComponent<ZNetView>();
            if (!view || !view.IsValid() || view.GetZDO() == null)
            {
                SetConfigApplyStatus("Placed piece has no writable ZDO.", false);
                return false;
            }

            if (!view.IsOwner())
            {
                SetConfigApplyStatus("Cannot apply: this client is not the ZDO owner.", false);
                return false;
            }

            AppearanceSnapshot choice = Settings.Capture();
            WriteSnapshot(view.GetZDO(), choice);
            // Re-enabled because a failed check or the 8 s timeout may have stopped polling.
            enabled = true;
            nextCheck = Time.time + 0.5f;
            appliedIdentity = null;
            ClearDebugMeshState(true);
            Apply(choice, false);
            SetConfigApplyStatus($"Applied current {Settings.SectionName} configuration.", true);
            Jotunn.Logger.LogInfo($"{appearancePrefab}: applied current config to placed piece.");
            return true;
        }


        /// <summary>
        /// Marks the look stale and makes the next Update run a check at once, re-enabling a
        /// component that stopped polling.
        /// </summary>
        internal void ForceAppearanceRefresh()
        {
            appliedIdentity = null;
            nextCheck = 0f;
            enabled = true;
        }

        /// <summary>
        /// Unscaled time keeps the status visible for 2.5 s even while game time is paused or
        /// slowed.
        /// </summary>
        private void SetConfigApplyStatus(string message, bool success)
        {
            configApplyStatus = message;
            configApplyStatusSuccess = success;
            configApplyStatusUntil = Time.unscaledTime + 2.5f;
        }

        /// <summary>
        /// Builds rich-text hover lines for up to four independent sections: saved appearance,
        /// stage debug, config apply hint and technical state. The snapshot is read through Read,
        /// so clamped and upgraded values are shown rather than raw ZDO values.
        /// </summary>
        internal string GetDebugHoverText(bool showAppearance, bool showMesh, bool showTechnical, bool showConfigApply)
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            ZNetView view = GetComponent<ZNetView>();
            bool hasZdo = view && view.IsValid() && view.GetZDO() != null;
            ZDO zdo = hasZdo ? view.GetZDO() : null;

            if (showAppearance)
            {
                text.Append("\n<color=#5EC8FF><b>PILE APPEARANCE EDITOR</b></color>");
                text.Append(barStack ? "\n<color=#AAB4BC>BAR STACK</color>" : "\n<color=#AAB4BC>ORE / RESOURCE PILE</color>");
                if (!hasZdo)
                    text.Append("\n<color=#FFB86C>Saved appearance unavailable</color>");
                else if (zdo.GetInt(Key + "Version", 0) == 0)
                    text.Append("\n<color=#FF6B6B>Saved appearance snapshot missing</color>");
                else
                {
                    AppearanceSnapshot snapshot = Read(zdo);
                    if (barStack)
                    {
                        // Visual count comes from AppearanceSettings with the same dimensions the
                        // generated bar layout uses.
                        int visualCount = AppearanceSettings.CalculateBarVisualCount(snapshot.BarArrangement, snapshot.BarAcross, snapshot.BarDeep, snapshot.BarLayers);
                        text.Append("\n<color=#8AD7FF>Arrangement:</color> <color=#FFFFFF>").Append(snapshot.BarArrangement).Append("</color>");
                        text.Append("\n<color=#8AD7FF>Dimensions:</color> <color=#FFFFFF>")
                            .Append(snapshot.BarAcross).Append(" across × ")
                            .Append(snapshot.BarDeep).Append(" deep × ")
                            .Append(snapshot.BarLayers).Append(" high</color>")
                            .Append(" <color=#AAB4BC>(").Append(visualCount).Append(" visual bars)</color>");
                        text.Append("\n<color=#8AD7FF>Visual fill:</color> <color=#FFFFFF>").Append(snapshot.FillBasis).Append(" · Full at ").Append(snapshot.LooksFullAt).Append("</color>");
                        text.Append("\n<color=#AAB4BC>Material:</color> ").Append(snapshot.Material).Append(" <color=#AAB4BC>· Finish:</color> ").Append(snapshot.Finish);
                    }
                    else
                    {
                        text.Append("\n<color=#8AD7FF>Preset:</color> <color=#FFFFFF>").Append(snapshot.Preset).Append("</color>");
                        text.Append("\n<color=#8AD7FF>Layout:</color> <color=#FFFFFF>").Append(snapshot.Shape).Append("</color> <color=#AAB4BC>· Model:</color> ").Append(snapshot.Model);
                        text.Append("\n<color=#8AD7FF>Scale:</color> <color=#FFFFFF>")
                            .Append(snapshot.LayoutScale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(" layout · ")
                            .Append(snapshot.LayoutHeight.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(" height · ")
                            .Append(snapshot.ModelScale.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(" model</color>");
                        // The format gives an explicit sign: 0.25 shows as +0.25, -0.1 as -0.1 and
                        // zero as 0.
                        text.Append("\n<color=#8AD7FF>Vertical offset:</color> <color=#FFFFFF>")
                            .Append(snapshot.VisualVerticalOffset.ToString("+0.###;-0.###;0", System.Globalization.CultureInfo.InvariantCulture)).Append("</color>");
                        text.Append("\n<color=#8AD7FF>Visual fill:</color> <color=#FFFFFF>Full at ").Append(snapshot.LooksFullAt).Append("</color>");
                        text.Append("\n<color=#AAB4BC>Material:</color> ").Append(snapshot.Material).Append(" <color=#AAB4BC>· Finish:</color> ").Append(snapshot.Finish);
                    }
                }
            }

            if (showMesh)
            {
            text.Append("\n<color=#8AD7FF>MESH DEBUG — ").Append(GetMeshDebugName()).Append("</color>");
            List<Transform> stages = GetCurrentStages();
            if (stages == null || stages.Count == 0)
            {
                text.Append("\n<color=#FFB86C>No Forge visual stages available</color>");
            }
            else
            {
                // normal is the stage count the current inventory fill would show; a lock, when
                // set, replaces it as the baseline.
                int normal = GetExpectedVisibleStageCount(stages);
                int selected = Mathf.Clamp(debugSelectedStageIndex, 0, Mathf.Max(0, stages.Count - 1));
                int lockedCount = debugLockedLayerCount > 0
                    ? Mathf.Clamp(debugLockedLayerCount, 1, stages.Count)
                    : normal;
                // The selected stage is on by baseline when its zero-based index is below the
                // visible count, e.g. index 2 with 3 stages visible.
                bool normalOn = selected < lockedCount;
                bool forcedOn = debugForcedOnStages.Contains(selected);
                bool forcedOff = debugForcedOffStages.Contains(selected);
                // Forced states take precedence in the label, as they do in
                // ApplyDebugMeshOverrides.
                string status = forcedOn ? "FORCED ON" : forcedOff ? "FORCED OFF" : normalOn ? "ON" : "OFF";
                string color = forcedOn ? "#7CFC98" : forcedOff ? "#FF8A72" : normalOn ? "#D8E2EA" : "#AAB4BC";

                text.Append("\nFill: Normal ")
                    .Append(normal)
                    .Append('/')
                    .Append(stages.Count)
                    .Append(" | Locked stage: ");
                if (debugLockedLayerCount > 0)
                    text.Append("<color=#FFD166>")
                        .Append(Mathf.Clamp(debugLockedLayerCount, 1, stages.Count))
                        .Append('/')
                        .Append(stages.Count)
                        .Append("</color>");
                else
                    text.Append("—");
                // Indices are shown counted from 1.
                text.Append("\nSelected: <color=#FFD166>")
                    .Append(selected + 1)
                    .Append('/')
                    .Append(stages.Count)
                    .Append("</color> ")
                    .Append("<color=")
                    .Append(color)
                    .Append(">[")
                    .Append(status)
                    .Append("]</color>");
                text.Append("\nOverrides: <color=#7CFC98>+ ")
                    .Append(debugForcedOnStages.Count > 0 ? FormatDebugIndices(debugForcedOnStages) : "—")
                    .Append("</color> | <color=#FF8A72>- ")
                    .Append(debugForcedOffStages.Count > 0 ? FormatDebugIndices(debugForcedOffStages) : "—")
                    .Append("</color>");

                // Only stages that carry a MeshDebugMetadata component produce a source line.
                MeshDebugMetadata metadata = stages[selected]
                    ? stages[selected].GetComponent<MeshDebugMetadata>()
                    : null;
                if (metadata)
                {
                    text.Append("\nSource: <color=#D8E2EA>")
                        .Append(metadata.LodLabel)
                        .Append(" | ")
                        .Append(metadata.MeshName)
                        .Append(" | ")
                        .Append(metadata.VertexCount)
                        .Append(" verts</color>");
                }

                text.Append("\nYaw: <color=#FFD166>");
                Vector3 euler = transform.eulerAngles;
                text.Append(euler.y.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture))
                    .Append("°</color>");
                text.Append("\n←/→ Select | ↑ Show | ↓ Hide | RCtrl Lock");
                text.Append("\n<color=#AAB4BC>Slot-count change clears lock + overrides</color>");
            }
            }

            if (showConfigApply)
            {
            // The status message shows only during its 2.5 s window.
            if (!string.IsNullOrEmpty(configApplyStatus) && Time.unscaledTime <= configApplyStatusUntil)
                text.Append("\n<color=").Append(configApplyStatusSuccess ? "#7CFC98" : "#FF8A72").Append("><b>")
                    .Append(configApplyStatus).Append("</b></color>");
                // Falls back to the prefab name when no config section is registered.
                string sectionName = Settings != null ? Settings.SectionName : appearancePrefab;
            text.Append("\n<color=#FFD166><b>R</b></color> <color=#FFFFFF>Apply current ")
                .Append(sectionName)
                .Append(" config to this placed piece</color>");
            text.Append("\n<color=#AAB4BC>Placed appearance is saved on this piece and shared with other clients.</color>");
            }

            if (showTechnical)
            {
            text.Append("\n<color=#8AD7FF>DSF TECHNICAL</color>");
            if (!hasZdo)
            {
                text.Append("\nSnapshot: <color=#FFB86C>unavailable</color> | ZDO: unavailable");
            }
            else
            {
                // Version 0 reads as missing; a negative stored value falls to the last branch and
                // is shown raw.
                int version = zdo.GetInt(Key + "Version", 0);
                text.Append("\nSnapshot: ");
                if (version >= 1)
                    text.Append("<color=#7CFC98>OK (v").Append(version).Append(")</color>");
                else if (version == 0)
                    text.Append("<color=#FF6B6B>MISSING</color>");
                else
                    text.Append("<color=#FFB86C>v").Append(version).Append("</color>");
                text.Append(" | ZDO: ").Append(view.IsOwner() ? "<color=#7CFC98>Owner</color>" : "Remote");
                text.Append("\nVisual: ").Append(visualShapeStatus);
                if (!barStack)
                {
                    // Looks up the stored model's prefab and its native world size to show the
                    // reference size at scale 1.0; nothing is shown when either lookup fails.
                    string modelName = zdo.GetString(Key + "Model", DefaultModelName);
                    string modelPrefab;
                    Vector3 dimensions;
                    if (AppearanceSettings.ModelSources.TryGetValue(modelName, out modelPrefab)
                        && ForgePileStageDefinitions.TryGetNativeModelWorldSize(modelPrefab, out dimensions))
                        text.Append("\nDropped-world reference @ 1.0: ")
                            .Append(dimensions.x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(" × ")
                            .Append(dimensions.y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(" × ")
                            .Append(dimensions.z.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)).Append(" m");
                }
            }
            }

            return text.ToString();
        }


        /// <summary>
        /// Returns the part of visualShapeStatus before the first " (", e.g. "Bars (native
        /// fallback; generated layout unavailable)" gives "Bars".
        /// </summary>
        private string GetMeshDebugName()
        {
            if (string.IsNullOrEmpty(visualShapeStatus))
                return "Forge stack";

            int separator = visualShapeStatus.IndexOf(" (", System.StringComparison.Ordinal);
            return separator > 0 ? visualShapeStatus.Substring(0, separator) : visualShapeStatus;
        }

        /// <summary>
        /// Null when the native stages cannot be recorded or the ForgeVisualStack is gone;
        /// otherwise the list currently shown, which may be generated stages.
        /// </summary>
        private List<Transform> GetCurrentStages()
        {
            if (!EnsureStages() || !visualStack)
                return null;
            return visualStack.stackMeshes;
        }

        /// <summary>
        /// Asks ForgeVisualStack how many stages the current inventory fill would show; with no
        /// container or inventory the fill is 0.
        /// </summary>
        private int GetExpectedVisibleStageCount(List<Transform> stages)
        {
            if (stages == null || stages.Count == 0)
                return 0;

            Container container = GetComponent<Container>();
            Inventory inventory = container ? container.GetInventory() : null;
            float visualFill = inventory != null ? GetVisualFillPercentage(inventory) : 0f;
            return ForgeVisualStack.CalculateVisibleStageCount(visualFill, stages.Count, true);
        }

        /// <summary>
        /// Shows the first count stages and hides the rest; count is clamped to at least 1, so even
        /// a fill of 0 leaves one stage visible here.
        /// </summary>
        private static void ForceVisibleStageCount(List<Transform> stages, int count)
        {
            if (stages == null || stages.Count == 0)
                return;
            count = Mathf.Clamp(count, 1, stages.Count);
            for (int i = 0; i < stages.Count; i++)
            {
                if (stages[i])
                    stages[i].gameObject.SetActive(i < count);
            }
        }

        /// <summary>
        /// Sorts zero-based indices and joins them counted from 1, e.g. {3, 0} gives "1,4".
        /// </summary>
        private static string FormatDebugIndices(IEnumerable<int> indices)
        {
            return string.Join(",", indices.OrderBy(index => index).Select(index => (index + 1).ToString()).ToArray());
        }

        /// <summary>
        /// Starts or continues a debug session: keeps the selection in range and, when the expected
        /// visible count differs from the session baseline, drops the lock and overrides and shows
        /// the normal count. On the first call the baseline is -1, so this reset always runs.
        /// </summary>
        private int PrepareDebugMeshSession(List<Transform> stages)
        {
            int normal = GetExpectedVisibleStageCount(stages);
            debugSelectedStageIndex = Mathf.Clamp(debugSelectedStageIndex, 0, Mathf.Max(0, stages.Count - 1));

            // A change in the expected visible count resets the lock and all overrides.
            if (debugBaselineVisibleStages != normal)
            {
                debugBaselineVisibleStages = normal;
                debugLockedLayerCount = -1;
                debugForcedOnStages.Clear();
                debugForcedOffStages.Clear();
                ForceVisibleStageCount(stages, normal);
            }

            return normal;
        }

        /// <summary>
        /// Visible count before per-stage overrides: the lock when set, else the normal count, both
        /// clamped to 1 through the stage count.
        /// </summary>
        private int GetDebugBaselineCount(List<Transform> stages, int normal)
        {
            if (stages == null || stages.Count == 0)
                return 0;
            if (debugLockedLayerCount <= 0)
                return Mathf.Clamp(normal, 1, stages.Count);
            return Mathf.Clamp(debugLockedLayerCount, 1, stages.Count);
        }

        /// <summary>
        /// Forced-off is checked last, so it would win if an index were in both sets; the setters
        /// keep the sets disjoint.
        /// </summary>
        private void ApplyDebugMeshOverrides(List<Transform> stages, int normal)
        {
            if (stages == null || stages.Count == 0)
                return;

            int lockedCount = GetDebugBaselineCount(stages, normal);
            for (int i = 0; i < stages.Count; i++)
            {
                if (!stages[i]) continue;
                bool visible = i < lockedCount;
                if (debugForcedOnStages.Contains(i))
                    visible = true;
                if (debugForcedOffStages.Contains(i))
                    visible = false;
                stages[i].gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// Moves the selection by delta with wrap-around; C# % keeps the sign, so index 0 with
        /// delta -1 and 5 stages gives -1, corrected to 4.
        /// </summary>
        internal bool DebugSelectMesh(int delta)
        {
            List<Transform> stages = GetCurrentStages();
            if (stages == null || stages.Count == 0)
                return false;

            PrepareDebugMeshSession(stages);
            int count = stages.Count;
            int next = (debugSelectedStageIndex + delta) % count;
            if (next < 0)
                next += count;
            debugSelectedStageIndex = next;
            Jotunn.Logger.LogInfo($"{appearancePrefab}: Mesh debug selected candidate {debugSelectedStageIndex + 1}/{count}; locked stage {(debugLockedLayerCount > 0 ? debugLockedLayerCount.ToString() : "none")}.");
            return true;
        }

        /// <summary>
        /// Locks the baseline to the selected stage counted from 1, so selecting index 2 keeps
        /// stages 1–3 visible. Returns true when a lock is set and false when it is removed or no
        /// stages exist.
        /// </summary>
        internal bool DebugToggleLockedLayer()
        {
            List<Transform> stages = GetCurrentStages();
            if (stages == null || stages.Count == 0)
                return false;

            int normal = PrepareDebugMeshSession(stages);
            int selected = Mathf.Clamp(debugSelectedStageIndex + 1, 1, stages.Count);

            // Toggling the already locked stage unlocks instead of relocking.
            if (debugLockedLayerCount == selected)
            {
                // Toggling the same stage again returns to the live fill calculation.
                debugLockedLayerCount = -1;
                debugForcedOnStages.Clear();
                debugForcedOffStages.Clear();
                ForceVisibleStageCount(stages, normal);
                Jotunn.Logger.LogInfo($"{appearancePrefab}: Mesh debug stage {selected}/{stages.Count} unlocked; restored normal {normal}/{stages.Count}.");
                return false;
            }

            debugLockedLayerCount = selected;
            debugForcedOnStages.Clear();
            debugForcedOffStages.Clear();
            ApplyDebugMeshOverrides(stages, normal);
            Jotunn.Logger.LogInfo($"{appearancePrefab}: Mesh debug locked stage {debugLockedLayerCount}/{stages.Count} (normal {normal}/{stages.Count}).");
            return true;
        }

        /// <summary>
        /// Forces the selected stage on or off, moving it out of the opposite set, then reapplies
        /// the baseline and overrides.
        /// </summary>
        internal bool DebugSetSelectedMeshVisible(bool visible)
        {
            List<Transform> stages = GetCurrentStages();
            if (stages == null || stages.Count == 0)
                return false;

            int normal = PrepareDebugMeshSession(stages);
            int index = Mathf.Clamp(debugSelectedStageIndex, 0, stages.Count - 1);
            if (visible)
            {
                debugForcedOffStages.Remove(index);
                debugForcedOnStages.Add(index);
            }
            else
            {
                debugForcedOnStages.Remove(index);
                debugForcedOffStages.Add(index);
            }

            ApplyDebugMeshOverrides(stages, normal);
            int locked = GetDebugBaselineCount(stages, normal);
            Jotunn.Logger.LogInfo($"{appearancePrefab}: Mesh debug candidate {index + 1}/{stages.Count} forced {(visible ? "ON" : "OFF")} (baseline {locked}/{stages.Count}, normal {normal}/{stages.Count}).");
            return true;
        }

        /// <summary>
        /// Reapplies an active debug lock or overrides. Returns false when none is active or the
        /// stages are gone, and also when the fill has changed, in which case the debug state is
        /// cleared and the normal count is shown.
        /// </summary>
        internal bool RefreshDebugMeshOverride()
        {
            if (debugLockedLayerCount <= 0 && debugForcedOnStages.Count == 0 && debugForcedOffStages.Count == 0)
                return false;

            List<Transform> stages = GetCurrentStages();
            if (stages == null || stages.Count == 0)
            {
                ClearDebugMeshState(false);
                return false;
            }

            int normal = GetExpectedVisibleStageCount(stages);
            if (normal != debugBaselineVisibleStages)
            {
                int previous = debugBaselineVisibleStages;
                ClearDebugMeshState(false);
                ForceVisibleStageCount(stages, normal);
                Jotunn.Logger.LogInfo($"{appearancePrefab}: Mesh debug lock/overrides cleared after fill changed {previous}->{normal}; restored {normal}/{stages.Count}.");
                return false;
            }

            ApplyDebugMeshOverrides(stages, normal);
            return true;
        }

        /// <summary>
        /// Drops all debug state, including the selection, and shows the stage count the fill
        /// implies.
        /// </summary>
        internal void ClearDebugMeshOverride()
        {
            List<Transform> stages = GetCurrentStages();
            ClearDebugMeshState(true);
            if (stages != null && stages.Count > 0)
                ForceVisibleStageCount(stages, GetExpectedVisibleStageCount(stages));
        }

        /// <summary>
        /// Setting the baseline to -1 makes the next PrepareDebugMeshSession treat the session as
        /// new.
        /// </summary>
        private void ClearDebugMeshState(bool resetSelection)
        {
            debugForcedOnStages.Clear();
            debugForcedOffStages.Clear();
            debugBaselineVisibleStages = -1;
            debugLockedLayerCount = -1;
            if (resetSelection)
                debugSelectedStageIndex = 0;
        }

        /// <summary>
        /// Builds a snapshot from the ZDO with fallbacks and clamps, so missing, old or
        /// out-of-range values still give a usable look. Newer keys default to older ones: Layout
        /// to Shape, LayoutScale and ModelScale to Scale, LayoutHeight to Height,
        /// VisualVerticalOffset to VisualYOffset, BarAcross to BarColumns and BarLayers to BarRows.
        /// Bar stacks get fixed pile values and piles fixed bar values.
        /// </summary>
        private AppearanceSnapshot Read(ZDO zdo)
        {
            string storedShape = zdo.GetString(Key + "Layout", zdo.GetString(Key + "Shape", NativeShape));
            string storedModel = zdo.GetString(Key + "Model", DefaultModelName);
            // The legacy scale clamps to 0.5–3 and the height to 0.5–1.5, e.g. a stored scale of 5
            // reads as 3.
            float scale = Mathf.Clamp(zdo.GetFloat(Key + "Scale", 1f), 0.5f, 3f);
            float height = Mathf.Clamp(zdo.GetFloat(Key + "Height", 1f), 0.5f, 1.5f);
            // The current config supplies the fill defaults for snapshots that lack fill keys.
            AppearanceSnapshot defaults = Settings != null ? Settings.Capture() : null;
            string fillPreset = defaults != null ? defaults.LooksFullAt : (barStack ? "100%" : "Match Storage Capacity");
            string fillBasisPreset = defaults != null ? defaults.FillBasis : "Occupied Slots";
            int barColumnsStored = Mathf.Clamp(zdo.GetInt(Key + "BarColumns", 2), 1, 12);
            int barRowsStored = Mathf.Clamp(zdo.GetInt(Key + "BarRows", 5), 1, 20);
            int readVersion = zdo.GetInt(Key + "Version", 0);
            // An unknown stored layout falls back to the native layout and an unknown model to the
            // default model; bar stacks always use the native layout and the "Default" model.
            AppearanceSnapshot result = new AppearanceSnapshot
            {
                Preset = barStack ? "Custom" : zdo.GetString(Key + "Preset", "Custom"),
                Shape = !barStack && shapes.ContainsKey(storedShape) ? storedShape : NativeShape,
                Model = !barStack && AppearanceSettings.ModelSources.ContainsKey(storedModel) ? storedModel : (barStack ? "Default" : DefaultModelName),
                Material = NormalizeMaterialChoice(zdo.GetString(Key + "Material", barStack ? "Default" : "Model Default"), barStack),
                // v13 stored one shared scale. Read it as the layout component too.
                Scale = barStack ? 1f : scale,
                LayoutScale = barStack ? 1f : Mathf.Clamp(zdo.GetFloat(Key + "LayoutScale", scale), 0.5f, 3f),
                LayoutHeight = barStack ? 1f : Mathf.Clamp(zdo.GetFloat(Key + "LayoutHeight", height), 0.5f, 1.5f),
                ModelScale = barStack ? 1f : Mathf.Clamp(zdo.GetFloat(Key + "ModelScale", scale), 0.5f, 3f),
                VisualVerticalOffset = barStack ? 0f : Mathf.Clamp(zdo.GetFloat(Key + "VisualVerticalOffset", zdo.GetFloat(Key + "VisualYOffset", 0f)), -0.5f, 0.5f),
                Tint = AppearanceSnapshot.NormalizeTint(zdo.GetString(Key + "Tint", "#FFFFFF")),
                Finish = NormalizeFinish(zdo.GetString(Key + "Finish", "As Material")),
                BarArrangement = NormalizeBarArrangement(zdo.GetString(Key + "BarArrangement", "Vanilla Cross-Stacked")),
                BarAcross = barStack ? Mathf.Clamp(zdo.GetInt(Key + "BarAcross", barColumnsStored), 1, 12) : 2,
                BarDeep = barStack ? Mathf.Clamp(zdo.GetInt(Key + "BarDeep", 2), 1, 12) : 2,
                BarLayers = barStack ? Mathf.Clamp(zdo.GetInt(Key + "BarLayers", barRowsStored), 1, 20) : 5,
                FillBasis = barStack ? DynamicStorageForgePlugin.NormalizeBarFillBasis(zdo.GetString(Key + "FillBasis", fillBasisPreset)) : "Occupied Slots",
                LooksFullAt = barStack ? DynamicStorageForgePlugin.NormalizeBarLooksFullAt(zdo.GetString(Key + "LooksFullAt", fillPreset)) : DynamicStorageForgePlugin.NormalizePileLooksFullAt(zdo.GetString(Key + "LooksFullAt", fillPreset))
            };
            // Version 6 saved an untouched cross-stacked default with one deep row; upgrade it to two.
            if (barStack && readVersion == 6
                && result.BarArrangement == "Vanilla Cross-Stacked"
                && result.BarAcross == 2
                && result.BarDeep == 1
                && result.BarLayers == 5)
                result.BarDeep = 2;
            // Shrinks the dimensions so the stack fits the plugin's current limit on visual bars.
            if (barStack)
                ClampBarDimensionsToVisualLimit(result);
            return result;
        }

        /// <summary>
        /// Maps a stored material name to a known material source or to the default label,
        /// "Default" for bars and "Model Default" for piles; for piles an empty name or "Default"
        /// also means the default.
        /// </summary>
        private static string NormalizeMaterialChoice(string value, bool isBarStack)
        {
            if (isBarStack)
            {
                if (string.Equals(value, "Default", System.StringComparison.Ordinal))
                    return "Default";
                return AppearanceSettings.MaterialSources.ContainsKey(value) ? value : "Default";
            }

            if (string.IsNullOrEmpty(value)
                || string.Equals(value, "Default", System.StringComparison.Ordinal)
                || string.Equals(value, "Model Default", System.StringComparison.Ordinal))
                return "Model Default";

            return AppearanceSettings.MaterialSources.ContainsKey(value)
                ? value
                : "Model Default";
        }

        /// <summary>
        /// Records the native stages once: their positions, scales and materials, their collider
        /// states, and the enabled state of every renderer on the piece. Returns false while there
        /// is no ForgeVisualStack or it has fewer than two stages, so later calls try again.
        /// </summary>
        private bool EnsureStages()
        {
            if (originalStages != null)
                return true;
            visualStack = GetComponent<ForgeVisualStack>();
            if (!visualStack)
                return false;
            List<Transform> stages = visualStack.stackMeshes;
            if (stages == null || stages.Count < 2)
                return false;

            // Copying keeps the native order even after Apply assigns another list to stackMeshes.
            originalStages = new List<Transform>(stages);
            foreach (Transform stage in originalStages)
            {
                if (!stage) continue;
                originalStageLocalPositions[stage] = stage.localPosition;
                originalStageLocalScales[stage] = stage.localScale;
                foreach (MeshRenderer renderer in stage.GetComponentsInChildren<MeshRenderer>(true))
                    initialMaterials[renderer] = renderer.sharedMaterials;
                foreach (Collider collider in stage.GetComponentsInChildren<Collider>(true))
                {
                    if (collider)
                    {
                        if (barStack)
                            // Bar stage colliders keep their state so it can be restored later.
                            originalColliderEnabled[collider] = collider.enabled;
                        else
                            // Pile stages are visual only; their colliders stay disabled.
                            collider.enabled = false;
                    }
                }
            }
            // Covers every renderer under the piece, not only stage renderers, so Apply hides all
            // of them while generated visuals are shown.
            foreach (MeshRenderer renderer in GetComponentsInChildren<MeshRenderer>(true))
                originalRendererEnabled[renderer] = renderer.enabled;
            return true;
        }

        /// <summary>
        /// Restores the native look through a fresh snapshot, but only if something was applied
        /// before; otherwise the native stages are already in place.
        /// </summary>
        private void ApplyOriginal()
        {
            if (appliedIdentity == null) return;
            Apply(new AppearanceSnapshot(), false);
        }

        /// <summary>
        /// Rebuilds visuals for a snapshot. It normalizes the choice in place and returns early
        /// when the identity matches the last apply. Otherwise it restores native transforms and
        /// materials, tries a generated pile or bar layout and falls back to the native stages when
        /// that fails, then sets materials, visibility, scaling and fill. The choice object is
        /// changed, so a caller that needs its original values must save them first.
        /// </summary>
        private void Apply(AppearanceSnapshot choice, bool preview)
        {
            if (!EnsureStages())
            {
                visualShapeStatus = "Unavailable (no Forge visual stages)";
                return;
            }

            // Bars never change layout or model.
            if (barStack)
            {
                choice.Shape = "Default";
                choice.Model = "Default";
            }
            else
            {
                // "Default" for a pile means this piece's own native layout.
                if (choice.Shape == "Default")
                    choice.Shape = NativeShape;
                if (!AppearanceSettings.ModelSources.ContainsKey(choice.Model))
                    choice.Model = DefaultModelName;
            }
            // The suffix keeps a preview and a saved look distinct, so a saved snapshot equal to
            // the preview still rebuilds with real fill.
            string identity = choice.Identity + (preview ? "|preview" : "|piece");
            if (appliedIdentity == identity) return;

            // Transforms are reset before anything is built, so scaling and offsets from the
            // previous apply are not stacked on top of themselves.
            RestoreOriginalStageTransforms();
            if (!barStack)
                transform.localScale = originalScale;

            List<Transform> stages = originalStages;
            Transform newVisuals = null;
            // The default model, and any bar stack, counts as the reference model that the native
            // stages already show.
            bool referenceModel = barStack || string.Equals(choice.Model, DefaultModelName, System.StringComparison.Ordinal);
            visualShapeStatus = "Default (" + originalStages.Count + " stages)";

            if (!barStack)
            {
                string requestedShape = choice.Shape;
                string shapeSource;
                string requestedTemplate;
                // The placed object already shows this layout with its own model; keep the native stages.
                if (shapes.TryGetValue(requestedShape, out requestedTemplate) && requestedTemplate == originalTemplatePrefab
                    && referenceModel)
                {
                    visualShapeStatus = requestedShape + " layout | " + choice.Model + " model (native, " + originalStages.Count + " stages)";
                    // No converted mesh was applied, so the native stages stay visible.
                    choice.Shape = "Default";
                }
                else if (TryMakeShape(requestedShape, choice.Model, out newVisuals, out stages, out shapeSource, out string shapeSourcePrefab))
                    visualShapeStatus = requestedShape + " layout | " + choice.Model + " model (" + stages.Count + " stages from " + shapeSourcePrefab + ")";
                else
                {
                    // On failure the native stages are shown and the reason goes to the status
                    // line and the log.
                    visualShapeStatus = "Default (" + requestedShape + " / " + choice.Model + " unavailable: " + shapeSource + ")";
                    Jotunn.Logger.LogWarning($"{appearancePrefab}: pile layout/model {requestedShape} / {choice.Model} unavailable: {shapeSource}");
                    choice.Shape = "Default";
                    choice.Model = DefaultModelName;
                    stages = originalStages;
                }
            }

            if (barStack)
            {
                // Clamped again here because a preview snapshot comes straight from the config
                // without passing through Read.
                choice.BarArrangement = NormalizeBarArrangement(choice.BarArrangement);
                choice.BarAcross = Mathf.Clamp(choice.BarAcross, 1, 12);
                choice.BarDeep = Mathf.Clamp(choice.BarDeep, 1, 12);
                choice.BarLayers = Mathf.Clamp(choice.BarLayers, 1, 20);
                ClampBarDimensionsToVisualLimit(choice);
                Transform barVisuals;
                List<Transform> barStages;
                // On success Shape becomes the arrangement name, so the native stages are hidden
                // below; on failure it is "Default" and they stay visible.
                if (TryMakeBarLayout(choice.BarArrangement, choice.BarAcross, choice.BarDeep, choice.BarLayers, out barVisuals, out barStages))
                {
                    newVisuals = barVisuals;
                    stages = barStages;
                    choice.Shape = choice.BarArrangement;
                    visualShapeStatus = "Bars (" + choice.BarArrangement + ", " + choice.BarAcross + "x" + choice.BarDeep + "x" + choice.BarLayers + ", " + stages.Count + " stages)";
                }
                else
                {
                    choice.Shape = "Default";
                    visualShapeStatus = "Bars (native fallback; generated layout unavailable)";
                }
            }

            // The old generated root is deactivated at once because Destroy only takes effect at
            // the end of the frame.
            if (additionalVisuals)
            {
                additionalVisuals.gameObject.SetActive(false);
                Destroy(additionalVisuals.gameObject);
                additionalVisuals = null;
            }

            // Native materials are restored before the owned copies are destroyed, so no renderer
            // is left pointing at a destroyed material.
            foreach (KeyValuePair<MeshRenderer, Material[]> item in initialMaterials)
            {
                if (item.Key)
                    item.Key.sharedMaterials = item.Value;
            }
            ClearOwnedMaterials();

            string materialChoice = NormalizeMaterialChoice(choice.Material, barStack);
            bool replaceMaterial = barStack
                ? !string.Equals(materialChoice, "Default", System.StringComparison.Ordinal)
                : !string.Equals(materialChoice, "Model Default", System.StringComparison.Ordinal);
            // Starting material for a replacement is the first material of one recorded native
            // renderer, swapped for the cached source material when the chosen material is known
            // and cached.
            Material baseMaterial = initialMaterials.Values.FirstOrDefault()?.FirstOrDefault();
            string materialSourcePrefab;
            if (replaceMaterial && AppearanceSettings.MaterialSources.TryGetValue(materialChoice, out materialSourcePrefab)
                && sourceMaterials.TryGetValue(materialSourcePrefab, out Material sourceMaterial))
                baseMaterial = sourceMaterial;

            bool tinted = choice.Tint != "#FFFFFF";
            string finish = NormalizeFinish(choice.Finish);
            bool polished = finish != "As Material";
            // Renderers keep their restored native materials when no replacement, tint or finish
            // is requested.
            bool needsMaterialRebuild = replaceMaterial || tinted || polished;
            if (needsMaterialRebuild)
            {
                // Tints are multiplied into material colours, so white leaves them unchanged.
                Color tintColor = Color.white;
                if (tinted) ColorUtility.TryParseHtmlString(choice.Tint, out tintColor);
                // One copy per distinct source material per rebuild; renderers that share a
                // material also share its tinted copy.
                Dictionary<Material, Material> materialMap = new Dictionary<Material, Material>();
                // Multiple visual wrappers can reference the same renderer. Rebuild each renderer once
                // so all material slots stay aligned instead of applying the tint/reference material
                // only when GetComponentsInChildren sees that same renderer repeatedly.
                HashSet<MeshRenderer> uniqueRenderers = new HashSet<MeshRenderer>();
                foreach (Transform stage in stages)
                {
                    if (!stage) continue;
                    foreach (MeshRenderer renderer in stage.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        if (renderer) uniqueRenderers.Add(renderer);
                    }
                }
                foreach (MeshRenderer renderer in uniqueRenderers)
                {
                    Material[] originalSlots = renderer.sharedMaterials;
                    // At least one slot is built, so a renderer with no material slots receives
                    // the base material when replacing.
                    int slotCount = Mathf.Max(1, originalSlots != null ? originalSlots.Length : 0);
                    Material[] tintedSlots = new Material[slotCount];
                    bool changed = false;
                    for (int slot = 0; slot < slotCount; slot++)
                    {
                        // With a replacement every slot takes the base material; otherwise each
                        // slot keeps its own material, and a missing one stays empty.
                        Material source = replaceMaterial
                            ? baseMaterial
                            : originalSlots != null && slot < originalSlots.Length ? originalSlots[slot] : null;
                        if (!source) continue;
                        Material tintedMaterial = source;
                        // Copies are made only for a tint or finish; a plain replacement assigns
                        // the shared source material itself.
                        if ((tinted || polished) && !materialMap.TryGetValue(source, out tintedMaterial))
                        {
                            tintedMaterial = new Material(source);
                            ownedMaterials.Add(tintedMaterial);
                            ApplyMaterialAppearance(tintedMaterial, tinted, tintColor, finish);
                            materialMap[source] = tintedMaterial;
                        }
                        tintedSlots[slot] = tintedMaterial;
                        changed = true;
                    }
                    if (changed) renderer.sharedMaterials = tintedSlots;
                }
            }

            // Native stages and renderers are visible only when the native layout is used;
            // generated layouts hide them. Collider states were recorded for bars only, so pile
            // colliders stay off either way.
            foreach (Transform stage in originalStages)
            {
                if (stage) stage.gameObject.SetActive(choice.Shape == "Default");
            }
            foreach (KeyValuePair<MeshRenderer, bool> item in originalRendererEnabled)
            {
                if (item.Key) item.Key.enabled = choice.Shape == "Default" && item.Value;
            }
            foreach (KeyValuePair<Collider, bool> item in originalColliderEnabled)
            {
                if (item.Key) item.Key.enabled = choice.Shape == "Default" && item.Value;
            }

            additionalVisuals = newVisuals;
            // The stack receives the new stage list before scaling and fill, so its visibility
            // logic acts on the visuals now shown.
            visualStack.stackMeshes = stages;
            if (barStack)
            {
                transform.localScale = originalScale;
            }
            else
            {
                transform.localScale = originalScale;
                // Pile controls apply to whichever stages are shown, native or generated; bars
                // keep the original scale with no extra controls.
                ApplyPileVisualControls(stages, choice.LayoutScale, choice.LayoutHeight, choice.ModelScale, choice.VisualVerticalOffset);
            }
            UpdateFill(stages, preview, choice);
            // Stored last, so an exception earlier leaves the identity unset and the next
            // successful check rebuilds.
            appliedIdentity = identity;
        }

        private static string NormalizeBarArrangement(string arrangement)
        {
            return AppearanceSettings.NormalizeBarArrangement(arrangement);
        }

        /// <summary>
        /// Maps "Original" and empty to "As Material" and "Shiny" to "Glossy"; any other unknown
        /// name also becomes "As Material".
        /// </summary>
        private static string NormalizeFinish(string finish)
        {
            if (string.IsNullOrEmpty(finish) || string.Equals(finish, "Original", System.StringComparison.Ordinal))
                return "As Material";
            if (string.Equals(finish, "Shiny", System.StringComparison.Ordinal))
                return "Glossy";
            return finish == "Matte" || finish == "Satin" || finish == "Glossy" || finish == "Metallic"
                || finish == "Polished Metal" || finish == "Debug Emissive"
                    ? finish
                    : "As Material";
        }

        private void ClearOwnedMaterials()
        {
            foreach (Material material in ownedMaterials)
            {
                if (material)
                    Destroy(material);
            }
            ownedMaterials.Clear();
        }

        /// <summary>
        /// Multiplies the existing colour by the tint, e.g. a base of (1, 0.8, 0.6) with tint
        /// #808080 becomes about (0.5, 0.4, 0.3), then applies the finish.
        /// </summary>
        private static void ApplyMaterialAppearance(Material material, bool tinted, Color tint, string finish)
        {
            if (!material) return;
            if (tinted)
            {
                if (material.HasProperty("_Color"))
                    material.SetColor("_Color", material.GetColor("_Color") * tint);
                if (material.HasProperty("_BaseColor"))
                    material.SetColor("_BaseColor", material.GetColor("_BaseColor") * tint);
            }
            ApplyFinish(material, finish);
        }

        /// <summary>
        /// Sets smoothness and metallic values per finish on whichever common property names the
        /// shader has; properties it lacks are skipped.
        /// </summary>
        private static void ApplyFinish(Material material, string finish)
        {
            finish = NormalizeFinish(finish);
            if (!material || finish == "As Material")
                return;

            // Common Unity + Valheim material properties:
            //   _Glossiness/_Smoothness = gloss, _Metallic = metal intensity.
            if (finish == "Matte")
                SetSmoothness(material, 0.08f);
            else if (finish == "Satin")
                SetSmoothness(material, 0.45f);
            else if (finish == "Glossy")
                SetSmoothness(material, 0.90f);
            else if (finish == "Metallic")
            {
                SetMetallic(material, 0.90f);
                SetSmoothness(material, 0.62f);
            }
            else if (finish == "Polished Metal")
            {
                SetMetallic(material, 1.00f);
                SetSmoothness(material, 0.94f);
            }
            else if (finish == "Debug Emissive")
            {
                // A high-contrast debug state.
                Color pink = new Color(1f, 0f, 1f, 1f);
                if (material.HasProperty("_MainTex"))
                    material.SetTexture("_MainTex", Texture2D.whiteTexture);
                if (material.HasProperty("_BaseMap"))
                    material.SetTexture("_BaseMap", Texture2D.whiteTexture);
                if (material.HasProperty("_Color"))
                    material.SetColor("_Color", pink);
                if (material.HasProperty("_BaseColor"))
                    material.SetColor("_BaseColor", pink);
                if (material.HasProperty("_EmissionMap"))
                    material.SetTexture("_EmissionMap", Texture2D.whiteTexture);
                if (material.HasProperty("_EmissionColor"))
                {
                    // An emission value above 1 makes the glow brighter than plain magenta; the
                    // keyword and the flag make the shader and realtime global illumination use
                    // it.
                    material.SetColor("_EmissionColor", new Color(8f, 0f, 8f, 1f));
                    material.EnableKeyword("_EMISSION");
                    material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                }
                SetMetallic(material, 1f);
                SetSmoothness(material, 1f);
            }
        }

        /// <summary>
        /// Writes the clamped value to every smoothness property the shader exposes.
        /// </summary>
        private static void SetSmoothness(Material material, float value)
        {
            value = Mathf.Clamp01(value);
            if (material.HasProperty("_Glossiness"))
                material.SetFloat("_Glossiness", value);
            if (material.HasProperty("_Smoothness"))
                material.SetFloat("_Smoothness", value);
            if (material.HasProperty("_GlossMapScale"))
                material.SetFloat("_GlossMapScale", value);
        }

        /// <summary>
        /// When the shader has any metallic scalar, the metallic gloss texture and its keyword are
        /// removed so the scalar takes effect. A shader with no metallic scalar but a specular
        /// colour has that colour pulled toward white instead, e.g. value 0.9 lerps by 0.765.
        /// </summary>
        private static void SetMetallic(Material material, float value)
        {
            value = Mathf.Clamp01(value);
            bool legacyMetallicModel = false;
            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", value);
                legacyMetallicModel = true;
            }
            if (material.HasProperty("_MetallicStrength"))
            {
                material.SetFloat("_MetallicStrength", value);
                legacyMetallicModel = true;
            }
            if (material.HasProperty("_MetallicScale"))
            {
                material.SetFloat("_MetallicScale", value);
                legacyMetallicModel = true;
            }
            if (legacyMetallicModel && material.HasProperty("_MetallicGlossMap"))
            {
                material.SetTexture("_MetallicGlossMap", null);
                material.DisableKeyword("_METALLICGLOSSMAP");
            }
            if (!legacyMetallicModel && material.HasProperty("_SpecColor"))
            {
                Color spec = material.GetColor("_SpecColor");
                material.SetColor("_SpecColor", Color.Lerp(spec, Color.white, Mathf.Clamp01(value * 0.85f)));
            }
        }

        /// <summary>
        /// Resets every recorded native stage to its captured local position and scale.
        /// </summary>
        private void RestoreOriginalStageTransforms()
        {
            foreach (KeyValuePair<Transform, Vector3> item in originalStageLocalPositions)
            {
                if (item.Key) item.Key.localPosition = item.Value;
            }
            foreach (KeyValuePair<Transform, Vector3> item in originalStageLocalScales)
            {
                if (item.Key) item.Key.localScale = item.Value;
            }
        }

        /// <summary>
        /// Scales stage positions horizontally by layoutScale and vertically by layoutScale ×
        /// layoutHeight, scales each stage by modelScale, then moves it along the piece's up axis
        /// by the offset. E.g. a stage at (0.2, 0.1, 0) with layout 2 and height 1.5 moves to (0.4,
        /// 0.3, 0).
        /// </summary>
        private void ApplyPileVisualControls(List<Transform> stages, float layoutScale, float layoutHeight, float modelScale, float visualYOffset)
        {
            if (stages == null) return;
            layoutScale = Mathf.Clamp(layoutScale, 0.5f, 3f);
            layoutHeight = Mathf.Clamp(layoutHeight, 0.5f, 1.5f);
            modelScale = Mathf.Clamp(modelScale, 0.5f, 3f);
            visualYOffset = Mathf.Clamp(visualYOffset, -0.5f, 0.5f);

            foreach (Transform stage in stages)
            {
                // Bounds are measured in the parent's space, so a stage without a parent is
                // skipped.
                if (!stage || !stage.parent) continue;
                Transform parent = stage.parent;
                // Scale the stage inside its generated wrapper: horizontal layout spacing,
                // vertical stack spacing and each mesh size are tuned separately. The
                // correction keeps the mesh center at its scaled position as the size changes.
                Bounds beforeBounds;
                bool boundsAvailable = TryGetCombinedMeshBounds(new[] { stage }, parent, out beforeBounds);
                // Target mesh center: the native center scaled the same way as the position.
                Vector3 beforeCenterScale = boundsAvailable
                    ? new Vector3(beforeBounds.center.x * layoutScale,
                        beforeBounds.center.y * layoutScale * layoutHeight,
                        beforeBounds.center.z * layoutScale)
                    : Vector3.zero;

                Vector3 position = stage.localPosition;
                stage.localPosition = new Vector3(position.x * layoutScale, position.y * layoutScale * layoutHeight, position.z * layoutScale);
                stage.localScale = stage.localScale * modelScale;

                Bounds afterBounds;
                // Scaling a stage moves its mesh center when the mesh is off the pivot; this shift
                // puts the center back where layout scaling alone would put it.
                if (boundsAvailable && TryGetCombinedMeshBounds(new[] { stage }, parent, out afterBounds))
                    stage.localPosition += beforeCenterScale - afterBounds.center;

                // The offset is in world space along the piece's up axis and is added per stage.
                if (!Mathf.Approximately(visualYOffset, 0f))
                    stage.position += transform.up * visualYOffset;
            }
        }

        /// <summary>
        /// Fill uses the saved snapshot's fill settings when a ZDO exists, otherwise the config or
        /// built-in defaults.
        /// </summary>
        internal float GetVisualFillPercentage(Inventory inventory)
        {
            if (inventory == null)
                return 0f;
            // Use the saved snapshot when available so the fill preset matches other clients.
            ZNetView view = GetComponent<ZNetView>();
            AppearanceSnapshot choice = view && view.IsValid() && view.GetZDO() != null
                ? Read(view.GetZDO())
                : Settings != null ? Settings.Capture() : new AppearanceSnapshot();
            return GetVisualFillPercentage(inventory, choice);
        }

        private float GetVisualFillPercentage(Inventory inventory, AppearanceSnapshot choice)
        {
            if (inventory == null)
                return 0f;
            ForgeStorageCapacity capacity = GetComponent<ForgeStorageCapacity>();
            // Without ForgeStorageCapacity the fill is simply the share of used slots.
            if (!capacity)
                return inventory.SlotsUsedPercentage();
            return capacity.GetVisualFillPercentage(
                inventory,
                choice != null ? choice.FillBasis : "Occupied Slots",
                choice != null ? choice.LooksFullAt : (barStack ? "100%" : "Match Storage Capacity"));
        }

        /// <summary>
        /// A preview always shows every stage; otherwise fill comes from the container's inventory
        /// with the snapshot's fill settings, or is 0 without an inventory.
        /// </summary>
        private void UpdateFill(List<Transform> stages, bool preview, AppearanceSnapshot choice)
        {
            float fill = 0f;
            if (!preview)
            {
                Container container = GetComponent<Container>();
                Inventory inventory = container ? container.GetInventory() : null;
                if (inventory != null)
                    fill = GetVisualFillPercentage(inventory, choice);
            }

            // Let the visual stack show the stages when it is present.
            if (visualStack)
            {
                visualStack.stackMeshes = stages;
                visualStack.SetVisualsActive(preview ? 100f : fill);
                return;
            }

            // Without the stack component, visibility is set here directly and the collision proxy
            // is refreshed from the new stages.
            int count = preview ? stages.Count : ForgeVisualStack.CalculateVisibleStageCount(fill, stages.Count, true);
            for (int i = 0; i < stages.Count; i++)
            {
                if (stages[i]) stages[i].gameObject.SetActive(preview || i < count);
            }

            ForgePileCollisionProxy proxy = GetComponent<ForgePileCollisionProxy>();
            if (proxy) proxy.RefreshFromStages(stages);
        }

        /// <summary>
        /// Passes the dimensions by reference to the shared sanitizer and writes the results back
        /// to the snapshot.
        /// </summary>
        private static void ClampBarDimensionsToVisualLimit(AppearanceSnapshot choice)
        {
            if (choice == null)
                return;

            int across = choice.BarAcross;
            int deep = choice.BarDeep;
            int layers = choice.BarLayers;
            AppearanceSettings.SanitizeBarDimensionsToLimit(
                choice.BarArrangement,
                ref across,
                ref deep,
                ref layers,
                DynamicStorageForgePlugin.CurrentMaxVisualBarsPerStack);
            choice.BarAcross = across;
            choice.BarDeep = deep;
            choice.BarLayers = layers;
        }

        /// <summary>
        /// Builds one generated object per bar under a new root, using the largest native mesh as
        /// the bar. Sizes, spacing and jitter come from the mesh dimensions; the arrangement picks
        /// cross-stacked pairs, brick layers with end fillers, or a plain grid. Each bar becomes
        /// one stage, bottom layer first. Early failures leave stages as the native list.
        /// </summary>
        private bool TryMakeBarLayout(string arrangement, int across, int deep, int layers, out Transform visualRoot, out List<Transform> stages)
        {
            visualRoot = null;
            stages = originalStages;
            arrangement = NormalizeBarArrangement(arrangement);
            AppearanceSettings.SanitizeBarDimensionsToLimit(arrangement, ref across, ref deep, ref layers,
                DynamicStorageForgePlugin.CurrentMaxVisualBarsPerStack);
            int requestedBars = AppearanceSettings.CalculateBarVisualCount(arrangement, across, deep, layers);
            int maximumBars = DynamicStorageForgePlugin.CurrentMaxVisualBarsPerStack;
            // Checked after sanitizing, so it only trips when sanitizing cannot bring the count
            // under the limit.
            if (requestedBars > maximumBars)
            {
                Jotunn.Logger.LogWarning($"{appearancePrefab}: bar layout requested {requestedBars} visual bars; server maximum is {maximumBars}.");
                return false;
            }

            // The mesh with the largest bounds diagonal in this piece's space is taken as the bar
            // model.
            MeshRenderer source = originalStages
                .Where(stage => stage)
                .SelectMany(stage => stage.GetComponentsInChildren<MeshRenderer>(true))
                .Where(renderer => renderer.GetComponent<MeshFilter>() && renderer.GetComponent<MeshFilter>().sharedMesh)
                .OrderByDescending(renderer => MeshBoundsMagnitudeInSpace(renderer, transform))
                .FirstOrDefault();
            if (!source)
                return false;

            Mesh mesh = source.GetComponent<MeshFilter>().sharedMesh;
            // Generated bars are children of this stack, not children of the original renderer.
            // Give each generated bar the same scale relationship as the renderer it was made
            // from, since native renderers are often authored below a non-unit wrapper.
            Vector3 sourceParentRatio = new Vector3(
                Mathf.Abs(transform.lossyScale.x) > 0.0001f ? source.transform.lossyScale.x / transform.lossyScale.x : 1f,
                Mathf.Abs(transform.lossyScale.y) > 0.0001f ? source.transform.lossyScale.y / transform.lossyScale.y : 1f,
                Mathf.Abs(transform.lossyScale.z) > 0.0001f ? source.transform.lossyScale.z / transform.lossyScale.z : 1f);
            // E.g. a source with lossy scale 0.5 under a piece at scale 1 gives a ratio of 0.5, so
            // bars and their size measurements use half the mesh bounds; a near-zero piece axis
            // falls back to 1.
            Vector3 meshSize = Vector3.Scale(mesh.bounds.size, sourceParentRatio);
            // Sorts the three sizes: e.g. (0.1, 0.05, 0.4) gives longest 0.4, thinnest 0.05 and
            // middle 0.1, the sum minus the other two.
            float longest = Mathf.Max(meshSize.x, Mathf.Max(meshSize.y, meshSize.z));
            float thinnest = Mathf.Min(meshSize.x, Mathf.Min(meshSize.y, meshSize.z));
            float middle = meshSize.x + meshSize.y + meshSize.z - longest - thinnest;

            // The source mesh should be lying on its length. If another mesh arrives vertical,
            // spend one twist normalizing it rather than baking that accidental pitch into every bar.
            Quaternion vanillaLayoutNormalize = meshSize.y >= meshSize.x && meshSize.y >= meshSize.z
                ? Quaternion.Euler(0f, 0f, -90f)
                : meshSize.z >= meshSize.x
                    ? Quaternion.Euler(0f, 90f, 0f)
                    : Quaternion.identity;
            // The normalizing rotation puts the longest axis on local X: a mesh tallest in Y turns
            // −90° about Z, and one longest in Z turns 90° about Y. verticalTwist adds a quarter
            // turn about Y, laying the length along Z.
            Quaternion verticalTwist = Quaternion.Euler(0f, 90f, 0f) * vanillaLayoutNormalize;

            // Steps include a 4% gap and fixed bounds. With the example sizes, spacing is 0.052,
            // sideGap 0.104, barLength 0.416 and horizontalStep max(0.104, 0.208) = 0.208.
            float spacing = Mathf.Clamp(thinnest * 1.04f, 0.045f, 0.26f);
            float sideGap = Mathf.Clamp(middle * 1.04f, 0.080f, 0.52f);
            float barLength = Mathf.Clamp(longest * 1.04f, 0.18f, 1.30f);
            float horizontalStep = Mathf.Max(sideGap, barLength * 0.50f);
            // Jitter amounts are small fractions of the length and width, clamped to 0.0015–0.010.
            float jitter = Mathf.Clamp(longest * 0.010f, 0.0015f, 0.010f);
            float sideJitter = Mathf.Clamp(middle * 0.012f, 0.0015f, 0.010f);
            // Seeded from position, so the misaligned look is the same on every client for the
            // same placement.
            int generatedSeed = StableBarAppearanceSeed(transform.position);

            GameObject holder = new GameObject("DSF_bar_layout_visuals");
            holder.layer = source.gameObject.layer;
            visualRoot = holder.transform;
            visualRoot.SetParent(transform, false);
            stages = new List<Transform>(requestedBars);

            bool crossStacked = AppearanceSettings.IsCrossStackedArrangement(arrangement);
            bool bricked = AppearanceSettings.IsBrickStackedArrangement(arrangement);
            bool brickSideways = AppearanceSettings.IsBrickStackedSidewaysArrangement(arrangement);
            bool misaligned = AppearanceSettings.IsMisalignedArrangement(arrangement);
            if (bricked)
                deep = AppearanceSettings.NormalizeBrickDeepDimension(deep);
            // Misaligned arrangements get 12% more horizontal room so jittered bars do not intersect.
            float misalignmentMargin = misaligned ? 1.12f : 1f;
            float generatedSideStep = sideGap * misalignmentMargin;
            float generatedLengthStep = barLength * misalignmentMargin;
            float generatedHorizontalStep = horizontalStep * misalignmentMargin;
            int generatedArrangementIndex = 0;

            if (crossStacked)
            {
                across = AppearanceSettings.NormalizeCrossStackDimension(across);
                deep = AppearanceSettings.NormalizeCrossStackDimension(deep);

                // Bars are laid in pairs; every other layer is turned a quarter.
                int pairsPerLayer = across / 2;
                // E.g. 2 across and 2 deep give one pair per layer: even layers put the pair side
                // by side at Z = ±0.5 steps with lengths along X, and odd layers turn it a quarter
                // and place it at X = ±0.5 steps.
                int rowPairs = deep / 2;
                float columnCenter = (across - 1) * 0.5f;
                float rowCenter = (deep - 1) * 0.5f;

                for (int layer = 0; layer < layers; layer++)
                {
                    bool sideLayer = (layer & 1) != 0;
                    for (int rowPair = 0; rowPair < rowPairs; rowPair++)
                    {
                        for (int column = 0; column < pairsPerLayer; column++)
                        {
                            for (int order = 0; order < 2; order++)
                            {
                                float localAcross;
                                float localDeep;
                                Quaternion layerRotation;
                                if (!sideLayer)
                                {
                                    localAcross = column * 2f + 0.5f;
                                    localDeep = rowPair * 2f + order;
                                    layerRotation = vanillaLayoutNormalize;
                                }
                                else
                                {
                                    // Same footprint, orthogonal axis: the layer's ridge lands in
                                    // the previous layer's trough.
                                    localAcross = column * 2f + order;
                                    localDeep = rowPair * 2f + 0.5f;
                                    layerRotation = verticalTwist;
                                }

                                // Subtracting the column and row centers puts the middle of the
                                // footprint at the piece's origin.
                                Vector3 crossLocalPosition = new Vector3(
                                    (localAcross - columnCenter) * generatedHorizontalStep,
                                    layer * spacing,
                                    (localDeep - rowCenter) * generatedHorizontalStep);
                                // Misaligned bars get a deterministic nudge and up to ±8° of yaw,
                                // keyed by bar index.
                                if (misaligned)
                                {
                                    crossLocalPosition.x += StableBarNoise(generatedSeed, generatedArrangementIndex, 11) * (jitter * 0.35f);
                                    crossLocalPosition.z += StableBarNoise(generatedSeed, generatedArrangementIndex, 29) * (sideJitter * 0.35f);
                                    float yawOffset = StableBarNoise(generatedSeed, generatedArrangementIndex, 47) * 8f;
                                    layerRotation = Quaternion.Euler(0f, yawOffset, 0f) * layerRotation;
                                }
                                AddGeneratedBar(holder, visualRoot, source, sourceParentRatio, crossLocalPosition, layerRotation,
                                    generatedArrangementIndex++, stages);
                            }
                        }
                    }
                }
            }
            else
            {
                for (int layer = 0; layer < layers; layer++)
                {
                    // Brick stacking alternates only the row count: odd layers drop one
                    // along either X or Z.
                    bool brickedLayer = bricked && (layer & 1) != 0;
                    int localAcross = across;
                    int localDeep = deep;
                    if (brickedLayer)
                    {
                        if (brickSideways)
                        {
                            if (across > 1)
                                localAcross = across - 1;
                        }
                        else if (deep > 1)
                        {
                            localDeep = deep - 1;
                        }
                    }
                    // Centering is per layer, so a shortened brick layer sits centered over the
                    // full layer below it.
                    float acrossCenter = (localAcross - 1) * 0.5f;
                    float deepCenter = (localDeep - 1) * 0.5f;
                    for (int row = 0; row < localDeep; row++)
                    {
                        for (int column = 0; column < localAcross; column++)
                        {
                            float localAcrossOffset = column - acrossCenter;
                            float localDeepOffset = row - deepCenter;
                            // Rows run along X, the bar's length, one length step apart; columns
                            // run along Z, one side step apart.
                            Vector3 localPosition = new Vector3(
                                localDeepOffset * generatedLengthStep,
                                layer * spacing,
                                localAcrossOffset * generatedSideStep);
                            Quaternion rotation = vanillaLayoutNormalize;
                            if (misaligned)
                            {
                                localPosition.x += StableBarNoise(generatedSeed, generatedArrangementIndex, 61) * (jitter * 0.3f);
                                localPosition.z += StableBarNoise(generatedSeed, generatedArrangementIndex, 79) * (sideJitter * 0.3f);
                                // Bricked bars get a smaller yaw range and their own salt.
                                float maximumOffset = bricked ? 7f : 8f;
                                int salt = bricked ? 313 : 97;
                                float yawOffset = StableBarNoise(generatedSeed, generatedArrangementIndex, salt) * maximumOffset;
                                rotation = Quaternion.Euler(0f, yawOffset, 0f) * rotation;
                            }
                            AddGeneratedBar(holder, visualRoot, source, sourceParentRatio, localPosition, rotation,
                                generatedArrangementIndex++, stages);
                        }
                    }

                    // Fill both ends of the shortened brick layer with extra bars.
                    if (bricked && brickedLayer && (brickSideways ? across > 1 : deep > 1))
                    {
                        // Sideways bricks drop one column on odd layers and put a bar at each
                        // outer Z end for every pair of deep rows, centered between the pair. E.g.
                        // 3 across and 2 deep: 4 inner bars at Z = ±0.5 steps plus 2 end bars at Z
                        // = ±1 step, 6 in all like a full layer.
                        if (brickSideways)
                        {
                            float deepRowCenter = (deep - 1) * 0.5f;
                            float acrossEndLocalOffset = (across - 1) * 0.5f * generatedSideStep;
                            for (int sideRow = 0, sideRows = deep / 2; sideRow < sideRows; sideRow++)
                            {
                                float localDepthOffset = (sideRow * 2f + 0.5f - deepRowCenter) * generatedLengthStep;
                                for (int end = -1; end <= 1; end += 2)
                                {
                                    Vector3 localPosition = new Vector3(
                                        localDepthOffset,
                                        layer * spacing,
                                        end * acrossEndLocalOffset);
                                    Quaternion rotation = vanillaLayoutNormalize;
                                    if (misaligned)
                                    {
                                        localPosition.x += StableBarNoise(generatedSeed, generatedArrangementIndex, 401) * (jitter * 0.25f);
                                        localPosition.z += StableBarNoise(generatedSeed, generatedArrangementIndex, 409) * (sideJitter * 0.25f);
                                        float yawOffset = StableBarNoise(generatedSeed, generatedArrangementIndex, 419) * 6.5f;
                                        rotation = Quaternion.Euler(0f, yawOffset, 0f) * rotation;
                                    }
                                    AddGeneratedBar(holder, visualRoot, source, sourceParentRatio, localPosition, rotation,
                                        generatedArrangementIndex++, stages);
                                }
                            }
                        }
                        else
                        {
                            // Lengthwise bricks drop one row on odd layers and close both X ends
                            // with turned bars, pulled inward by half the bar width. E.g. 2 across
                            // and 2 deep: 2 inner bars at X = 0, and end bars at X = ±(0.5 length
                            // step + half length − half width), clamped at 0.
                            float acrossCenterX = (across - 1) * 0.5f;
                            float deepEndLocalOffset = (deep - 1) * 0.5f * generatedLengthStep + longest * 0.5f;
                            float edgeBackset = middle * 0.5f;
                            float deepEndOuterLocalX = Mathf.Max(0f, deepEndLocalOffset - edgeBackset);
                            for (int sideColumn = 0, sideColumns = (across + 1) / 2; sideColumn < sideColumns; sideColumn++)
                            {
                                float localAcrossOffset = (Mathf.Min(sideColumn * 2f + 0.5f, across - 1) - acrossCenterX)
                                    * generatedSideStep;
                                for (int end = -1; end <= 1; end += 2)
                                {
                                    Vector3 localPosition = new Vector3(
                                        end * deepEndOuterLocalX,
                                        layer * spacing,
                                        localAcrossOffset);
                                    Quaternion rotation = verticalTwist;
                                    if (misaligned)
                                    {
                                        localPosition.x += StableBarNoise(generatedSeed, generatedArrangementIndex, 421) * (jitter * 0.25f);
                                        localPosition.z += StableBarNoise(generatedSeed, generatedArrangementIndex, 431) * (sideJitter * 0.25f);
                                        float yawOffset = StableBarNoise(generatedSeed, generatedArrangementIndex, 439) * 6.5f;
                                        rotation = Quaternion.Euler(0f, yawOffset, 0f) * rotation;
                                    }
                                    AddGeneratedBar(holder, visualRoot, source, sourceParentRatio, localPosition, rotation,
                                        generatedArrangementIndex++, stages);
                                }
                            }
                        }
                    }
                }
            }

            // The root keeps unit scale because each bar already carries the source scale ratio.
            visualRoot.localScale = Vector3.one;
            return stages.Count > 0;
        }

        /// <summary>
        /// Rounding to tenths gives pieces within about 0.05 of each other on every axis the same
        /// seed; unchecked arithmetic wraps instead of throwing.
        /// </summary>
        private static int StableBarAppearanceSeed(Vector3 worldPosition)
        {
            // Rounded world position gives a stable seed per placed piece.
            int x = Mathf.RoundToInt(worldPosition.x * 10f);
            int y = Mathf.RoundToInt(worldPosition.y * 10f);
            int z = Mathf.RoundToInt(worldPosition.z * 10f);
            return unchecked(((17 * 31 + x) * 31 + y) * 31 + z);
        }

        /// <summary>
        /// Hashes the seed, index and salt down to 24 bits, then maps 0..16777215 onto -1..1 by
        /// dividing by half that range, e.g. 0 gives -1 and 16777215 gives 1.
        /// </summary>
        private static float StableBarNoise(int seed, int index, int salt)
        {
            unchecked
            {
                uint value = (uint)(seed ^ (index * 374761393) ^ (salt * 668265263));
                value = (value ^ (value >> 13)) * 1274126177u;
                value = (value ^ (value >> 16)) & 0x00FFFFFFu;
                return (value / 8388607.5f) - 1f;
            }
        }

        /// <summary>
        /// Creates one bar that shares the source mesh and materials and copies its shadow
        /// settings; it gets a BoxCollider matching the mesh bounds in the bar's own space and is
        /// appended to stages.
        /// </summary>
        private static void AddGeneratedBar(GameObject holder, Transform visualRoot, MeshRenderer source,
            Vector3 scale, Vector3 position, Quaternion rotation, int index, List<Transform> stages)
        {
            GameObject visualObject = new GameObject("DSF_bar_" + index) { layer = holder.layer };
            Transform visual = visualObject.transform;
            visual.SetParent(visualRoot, false);
            visual.localPosition = position;
            visual.localRotation = rotation;
            visual.localScale = scale;

            MeshFilter filter = visualObject.AddComponent<MeshFilter>();
            filter.sharedMesh = source.GetComponent<MeshFilter>().sharedMesh;
            MeshRenderer renderer = visualObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = source.sharedMaterials;
            renderer.shadowCastingMode = source.shadowCastingMode;
            renderer.receiveShadows = source.receiveShadows;

            BoxCollider collider = visualObject.AddComponent<BoxCollider>();
            collider.center = filter.sharedMesh.bounds.center;
            collider.size = filter.sharedMesh.bounds.size;
            stages.Add(visual);
        }

        /// <summary>
        /// Diagonal length of the renderer's mesh box measured in relativeTo's space; 0 when it has
        /// no mesh.
        /// </summary>
        private static float MeshBoundsMagnitudeInSpace(MeshRenderer renderer, Transform relativeTo)
        {
            Bounds bounds;
            if (!TryGetRendererMeshBounds(renderer, relativeTo, out bounds))
                return 0f;
            return bounds.size.magnitude;
        }

        // Combine mesh-local extents in another transform's local space. Unlike localBounds,
        // this accounts for renderer/wrapper rotation and preserves real three-axis extents.
        private static bool TryGetCombinedMeshBounds(IEnumerable<Transform> roots, Transform relativeTo, out Bounds combined)
        {
            combined = new Bounds();
            bool found = false;
            if (roots == null || !relativeTo)
                return false;

            foreach (Transform root in roots)
            {
                if (!root) continue;
                foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Bounds result;
                    if (!TryGetRendererMeshBounds(renderer, relativeTo, out result))
                        continue;

                    // The first bounds found seed the result, so the empty default box at the
                    // origin is never included.
                    if (!found)
                    {
                        combined = result;
                        found = true;
                    }
                    else
                    {
                        combined.Encapsulate(result.min);
                        combined.Encapsulate(result.max);
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Transforms all eight corners of the mesh box into relativeTo's space and wraps them,
        /// giving an axis-aligned box in that space.
        /// </summary>
        private static bool TryGetRendererMeshBounds(MeshRenderer renderer, Transform relativeTo, out Bounds result)
        {
            result = new Bounds();
            if (!renderer || !relativeTo)
                return false;

            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            Mesh mesh = filter ? filter.sharedMesh : null;
            if (!mesh)
                return false;

            Bounds local = mesh.bounds;
            Vector3 center = local.center;
            Vector3 extents = local.extents;
            bool found = false;

            for (int x = -1; x <= 1; x += 2)
            for (int y = -1; y <= 1; y += 2)
            for (int z = -1; z <= 1; z += 2)
            {
                Vector3 localCorner = center + Vector3.Scale(extents, new Vector3(x, y, z));
                Vector3 renderWorldCorner = renderer.transform.TransformPoint(localCorner);
                Vector3 relativeCorner = relativeTo.InverseTransformPoint(renderWorldCorner);

                if (!found)
                {
                    result = new Bounds(relativeCorner, Vector3.zero);
                    found = true;
                }
                else
                {
                    result.Encapsulate(relativeCorner);
                }
            }
            return found;
        }

        /// <summary>
        /// Builds pile stages for a layout from a model prefab. It resolves the template and model,
        /// then picks the layout source: an authored layout, the registered pile's stage order, or
        /// the template's native renderers. It creates a root under this piece and asks
        /// ForgePileStageDefinitions to build the stages. On failure it reports why, destroys the
        /// root and returns the native stages.
        /// </summary>
        private bool TryMakeShape(string shape, string modelName, out Transform visualRoot, out List<Transform> stages, out string failureReason, out string sourcePrefab)
        {
            visualRoot = null;
            stages = originalStages;
            failureReason = "unknown shape";
            sourcePrefab = "";

            string shapePrefabName;
            // An unknown layout keeps the "unknown shape" reason set above.
            if (!shapes.TryGetValue(shape, out shapePrefabName)) return false;
            string modelPrefabName;
            if (!AppearanceSettings.ModelSources.TryGetValue(modelName, out modelPrefabName))
            {
                failureReason = "unknown model " + modelName;
                return false;
            }
            GameObject modelPrefab = PrefabManager.Instance.GetPrefab(modelPrefabName);
            if (!modelPrefab)
            {
                failureReason = "model prefab " + modelPrefabName + " missing";
                return false;
            }
            GameObject shapeSource = PrefabManager.Instance.GetPrefab(shapePrefabName);
            if (!shapeSource)
            {
                failureReason = "vanilla pile " + shapePrefabName + " missing";
                return false;
            }

            bool authoredWorldLayout = ForgePileStageDefinitions.HasAuthoredRendererOrder(shapePrefabName);
            bool authoredGraustenLayout = ForgePileStageDefinitions.IsGrausten(shapePrefabName);

            // Without an authored layout, prefer the registered pile's own stage order as the layout source.
            GameObject layoutSourcePrefab = shapeSource;
            List<Transform> sourceOrder = null;
            bool usingPlacedModelAsLayout = false;
            if (!authoredWorldLayout && !authoredGraustenLayout)
            {
                string registeredSource;
                registeredShapeSources.TryGetValue(shape, out registeredSource);
                GameObject registeredPrefab = string.IsNullOrEmpty(registeredSource)
                    ? null
                    : PrefabManager.Instance.GetPrefab(registeredSource);
                ForgeVisualStack registeredStack = registeredPrefab
                    ? registeredPrefab.GetComponent<ForgeVisualStack>()
                    : null;
                // The registered stack is used only when it has at least two distinct stages that
                // all live under that prefab.
                if (registeredPrefab && registeredStack != null
                    && registeredStack.stackMeshes != null
                    && registeredStack.stackMeshes.Count >= 2
                    && registeredStack.stackMeshes.All(stage => stage && stage.IsChildOf(registeredPrefab.transform))
                    // Every stage must be distinct.
                    && registeredStack.stackMeshes.Count == registeredStack.stackMeshes.Distinct().Count())
                {
                    layoutSourcePrefab = registeredPrefab;
                    sourceOrder = new List<Transform>(registeredStack.stackMeshes);
                    usingPlacedModelAsLayout = true;
                    sourcePrefab = registeredPrefab.name;
                }
                else
                {
                    // Otherwise fall back to the vanilla pile's renderers.
                    List<MeshRenderer> renderers = DynamicStorageForgePlugin.GetNativePileCandidates(shapeSource);
                    if (renderers == null || renderers.Count < 2)
                    {
                        failureReason = shapeSource.name + " has fewer than two usable native layout renderers";
                        return false;
                    }
                    sourceOrder = renderers.Select(renderer => renderer.transform).ToList();
                    sourcePrefab = shapeSource.name;
                }
            }
            else
            {
                sourcePrefab = authoredGraustenLayout
                    ? shapeSource.name + " (authored 27-stage layout)"
                    : shapeSource.name + " (authored layout)";
            }

            GameObject root = new GameObject("DSF_appearance_visuals");
            root.layer = originalStages[0] ? originalStages[0].gameObject.layer : gameObject.layer;
            visualRoot = root.transform;
            visualRoot.SetParent(transform, false);

            // Obsidian layouts not taken from the registered pile are lowered by 50.8 mm.
            if (!usingPlacedModelAsLayout)
            {
                if (string.Equals(shape, "Obsidian", System.StringComparison.Ordinal) ||
                    string.Equals(shape, "Obsidian - Experimental", System.StringComparison.Ordinal))
                    visualRoot.localPosition += Vector3.up * DynamicStorageForgePlugin.ObsidianVisualGroundOffset;
            }

            // Root scale is the layout prefab's scale divided by the piece's, e.g. layout 1 under
            // a piece at scale 2 gives 0.5, so the layout shows at its own size; a near-zero piece
            // axis uses 1.
            Vector3 layoutScale = layoutSourcePrefab.transform.localScale;
            visualRoot.localScale = new Vector3(
                Mathf.Abs(originalScale.x) > 0.0001f ? layoutScale.x / originalScale.x : 1f,
                Mathf.Abs(originalScale.y) > 0.0001f ? layoutScale.y / originalScale.y : 1f,
                Mathf.Abs(originalScale.z) > 0.0001f ? layoutScale.z / originalScale.z : 1f);

            string buildReason;
            // An authored layout takes priority over the Grausten builder, which takes priority
            // over building from template stages.
            bool built = authoredWorldLayout
                ? ForgePileStageDefinitions.TryBuildAuthoredModelStages(modelPrefab, shapePrefabName,
                    visualRoot, null, root.layer, "DSF_fill_", out stages, out buildReason)
                : authoredGraustenLayout
                    ? ForgePileStageDefinitions.TryBuildGraustenModelStages(modelPrefab,
                        visualRoot, null, root.layer, "DSF_fill_", out stages, out buildReason)
                    : ForgePileStageDefinitions.TryBuildModelStagesFromTemplates(modelPrefab, layoutSourcePrefab.transform, sourceOrder,
                        visualRoot, null, root.layer, "DSF_fill_", out stages, out buildReason);
            if (built)
            {
                sourcePrefab = sourcePrefab + " + " + modelPrefabName + " model";
                Jotunn.Logger.LogDebug(buildReason);
                return true;
            }
            failureReason = buildReason;
            Destroy(root);
            visualRoot = null;
            stages = originalStages;
            return false;
        }

        private static bool BelongsToStage(Transform mesh, Transform stage, HashSet<Transform> allStages)
        {
            for (Transform current = mesh; current; current = current.parent)
            {
                if (allStages.Contains(current))
                    return current == stage;
            }
            return false;
        }

        /// <summary>
        /// Destroys the material copies this instance made, since no asset owns them.
        /// </summary>
        private void OnDestroy()
        {
            ClearOwnedMaterials();
        }
    }
}

/*
 * Builds storage pieces for forge resources when the game starts. It clones the game's own ore
 * piles and metal-bar stacks into container pieces with per-stage visuals, item restriction and
 * capacity components, then adds them to the Hammer build table. Awake binds settings, some of
 * them synced, and seeds a few defaults by reading the config file as text. It also installs
 * Harmony hooks on piece placement and hover text and subscribes to Jotunn's prefab and piece
 * events. OnPrefabsRegistered builds every piece once, then OnPiecesRegistered queues icon
 * rendering and applies build-menu visibility. The hover postfixes record the placed piece under
 * the cursor with a short expiry, and LateUpdate reads those targets for the appearance-editor and
 * mesh-inspector keys, sharing state through the static Current instance.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace DynamicStorageForge
{
    /// <summary>
    /// Jotunn loads first because of the dependency, and its network compatibility check requires
    /// every peer to have this plugin with a version matching down to the patch number.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    internal sealed class DynamicStorageForgePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.valroto.DynamicStorageForge";
        public const string PluginName = "Dynamic Storage Forge Piles";
        public const string PluginVersion = "1.0.2";

        /// <summary>
        /// Holds both the placement postfix and the hover postfixes; created lazily by whichever
        /// installer runs first, and unpatched in OnDestroy.
        /// </summary>
        private Harmony placementHarmony;
        /// <summary>
        /// Kept separate from placementHarmony so the restriction and capacity patches are
        /// installed and unpatched under their own Harmony ID.
        /// </summary>
        private Harmony restrictionHarmony;
        /// <summary>
        /// Guards OnPiecesRegistered so icon coroutines are started once even if Jotunn raises the
        /// event again.
        /// </summary>
        private bool pieceIconsQueued;
        private ConfigEntry<bool> showMeshDebugHover;
        private ConfigEntry<bool> showTechnicalDebugHover;
        private ConfigEntry<bool> showDroppedModelDebugHover;
        private ConfigEntry<bool> showStorageDebugTooltip;
        private ConfigEntry<bool> enableApplyConfigDebug;
        private ConfigEntry<int> orePileStorageCapacity;
        private ConfigEntry<int> ingotStackStorageCapacity;
        private ConfigEntry<int> maxVisualBarsPerStack;
        private ConfigEntry<bool> showForgeBuildPieces;
        /// <summary>
        /// Pairs of target and expiry time: the hover postfix sets the target and pushes the expiry
        /// 0.35 s ahead each time hover text is built, so a target counts as looked-at only while
        /// hover text keeps being requested.
        /// </summary>
        private PlacedAppearance configApplyHoverTarget;
        private float configApplyHoverTargetUntil;
        private PlacedAppearance debugHoverTarget;
        private float debugHoverTargetUntil;
        /// <summary>
        /// The piece whose meshes currently carry a debug show/hide or lock override; it can differ
        /// from debugHoverTarget once the player looks elsewhere, and LateUpdate clears it when the
        /// inspector is switched off.
        /// </summary>
        private PlacedAppearance debugOverrideTarget;
        /// <summary>
        /// Shared by both hover postfixes, so only the first failure from either one is logged.
        /// </summary>
        private static bool hoverErrorLogged;
        /// <summary>
        /// Unscaled time at which LateUpdate next runs the preset sync.
        /// </summary>
        private float nextPresetConfigSync;

        /// <summary>
        /// Static handle used by the static Harmony postfixes to reach settings and hover targets;
        /// it is null before Awake and after this instance is destroyed.
        /// </summary>
        internal static DynamicStorageForgePlugin Current { get; private set; }
        /// <summary>
        /// The appearance summary and the R apply key are both driven by the one Appearance Editor
        /// entry.
        /// </summary>
        internal bool ShowAppearanceDebugHover => EnableApplyConfigDebug;
        /// <summary>
        /// The debug entries are bound only in OnPrefabsRegistered, so until then these null checks
        /// make every debug flag read as false.
        /// </summary>
        internal bool ShowMeshDebugHover => showMeshDebugHover != null && showMeshDebugHover.Value;
        internal bool ShowTechnicalDebugHover => showTechnicalDebugHover != null && showTechnicalDebugHover.Value;
        internal bool ShowDroppedModelDebugHover => showDroppedModelDebugHover != null && showDroppedModelDebugHover.Value;
        internal bool ShowStorageDebugTooltip => showStorageDebugTooltip != null && showStorageDebugTooltip.Value;
        internal bool EnableApplyConfigDebug => enableApplyConfigDebug != null && enableApplyConfigDebug.Value;
        /// <summary>
        /// Before binding, or for any stored value outside the allowed set, the capacity still
        /// resolves to 10, 20, 40 or 60; for example 30 becomes 20 and 75 becomes 60.
        /// </summary>
        internal int OrePileStorageCapacity => NormalizeStorageCapacity(orePileStorageCapacity != null ? orePileStorageCapacity.Value : 20);
        internal int IngotStackStorageCapacity => NormalizeStorageCapacity(ingotStackStorageCapacity != null ? ingotStackStorageCapacity.Value : 20);
        /// <summary>
        /// Clamped again here so a value edited outside the acceptable range still lands in
        /// 10..400.
        /// </summary>
        internal int MaxVisualBarsPerStack => Mathf.Clamp(maxVisualBarsPerStack != null ? maxVisualBarsPerStack.Value : 120, 10, AbsoluteMaxVisualBarsPerStack);
        /// <summary>
        /// Lets code without an instance read the cap, falling back to the default 120 when no
        /// plugin instance exists.
        /// </summary>
        internal static int CurrentMaxVisualBarsPerStack => Current != null ? Current.MaxVisualBarsPerStack : 120;
        /// <summary>
        /// The storage tooltip and dropped-model flags are deliberately not part of this check;
        /// AddAppearanceDebugHover handles the storage tooltip before testing it.
        /// </summary>
        internal bool ShowAnyDebugHover => EnableApplyConfigDebug || ShowMeshDebugHover || ShowTechnicalDebugHover;

        private void Awake()
        {
            // Set first so the static postfixes installed below can already reach this instance.
            Current = this;
            // Shared by both capacity entries so the configuration UI offers only these four slot
            // counts, which are also the only values GetSafeStorageGrid has a dedicated grid for.
            var capacitySlots = new AcceptableValueList<int>(10, 20, 40, 60);
            // Reads raw values from the config file before binding, so a value saved under the
            // older section names becomes the default of the newly bound entry; a missing file or
            // key gives the fallback.
            int savedOreCapacity = ReadSavedInt("Storage Capacity", "Ore Pile Slots", 20);
            int savedIngotCapacity = ReadSavedInt("Storage Capacity", "Ingot Stack Slots", 20);
            bool savedForgePieceVisibility = ReadSavedBool("Build Menu", "Show Forge Build Pieces", true);
            // synced: true makes Jotunn push the server's value to clients, which is why these
            // entries are described as server-controlled.
            orePileStorageCapacity = Config.BindConfig("General Settings", "Ore Pile Slots", NormalizeStorageCapacity(savedOreCapacity), "Server-controlled slot count for ore/scrap/resource piles. Options: 10, 20, 40, or 60.", synced: true, order: 100, acceptableValues: capacitySlots);
            ingotStackStorageCapacity = Config.BindConfig("General Settings", "Ingot Stack Slots", NormalizeStorageCapacity(savedIngotCapacity), "Server-controlled slot count for metal ingot/bar stacks. Options: 10, 20, 40, or 60.", synced: true, order: 90, acceptableValues: capacitySlots);
            maxVisualBarsPerStack = Config.BindConfig("General Settings", "Maximum Visual Bars Per Stack", 120, "Server-controlled visual safety cap for generated ingot/bar meshes on a single placed stack. Default: 120. This does not change storage capacity.", synced: true, order: 80, acceptableValues: new AcceptableValueRange<int>(10, AbsoluteMaxVisualBarsPerStack));
            // Bound with plain Config.Bind rather than BindConfig, so it is not synced and each
            // client keeps its own menu visibility.
            showForgeBuildPieces = Config.Bind("General Settings", "Show Forge Build Pieces", savedForgePieceVisibility, new ConfigDescription("Client-local only. Turn this off to hide Dynamic Storage Forge Piles blueprints from the Hammer build menu. Existing placed storage remains registered and fully usable.", null, new ConfigurationManagerAttributes { Order = 70 }));
            // Both capacity entries share one handler, so changing either refreshes every loaded
            // pile and stack.
            orePileStorageCapacity.SettingChanged += OnStorageCapacityChanged;
            ingotStackStorageCapacity.SettingChanged += OnStorageCapacityChanged;
            maxVisualBarsPerStack.SettingChanged += OnMaximumVisualBarsChanged;
            showForgeBuildPieces.SettingChanged += OnShowForgeBuildPiecesChanged;
            // Appearance editor settings are bound now, while the debug settings wait for
            // OnPrefabsRegistered.
            BindAppearanceEditorSettings();
            // Both hook installers report failures only through the log, so the plugin keeps
            // loading even when a game method cannot be found or patched.
            InstallPlacementHook();
            InstallHoverHook();
            // Each Install reports success as a bool; a failure only logs a warning and loading
            // continues.
            restrictionHarmony = new Harmony("com.valroto.DynamicStorageForge.restrictions");
            if (!ForgeInventoryRestrictionPatches.Install(restrictionHarmony))
            {
                Logger.LogWarning("One or more Forge item restriction hooks could not be installed.");
            }
            // PrepareAsDynamicStorage later reads ForgeStorageCapacityPatches.ProtectionAvailable
            // to choose the container grid, and that happens in OnPrefabsRegistered, after this
            // install has run.
            if (!ForgeStorageCapacityPatches.Install(restrictionHarmony))
            {
                Logger.LogWarning("Forge storage-capacity safety hook could not be installed.");
            }
            // Jotunn raises these events later; OnPrefabsRegistered unsubscribes itself after one
            // run, while OnPiecesRegistered stays subscribed until OnDestroy.
            PrefabManager.OnPrefabsRegistered += OnPrefabsRegistered;
            PieceManager.OnPiecesRegistered += OnPiecesRegistered;
            Logger.LogInfo($"{PluginName} {PluginVersion} loaded; waiting for prefabs.");
        }

        private void BindAppearanceEditorSettings()
        {
            // This one entry backs both ShowAppearanceDebugHover and EnableApplyConfigDebug, so
            // turning it on shows the colour-coded summary and arms the R key at once.
            enableApplyConfigDebug = Config.Bind(
                "Appearance Editor",
                "Pile Appearance Editor",
                false,
                new ConfigDescription(
                    "Shows a colour-coded appearance summary while looking at Forge storage and enables R to apply the current configuration for that exact pile/stack to the placed piece. " +
                    "Appearance changes are saved on the placed piece and replicated through its ZDO.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Order = 100
                    }));
        }

        /// <summary>
        /// Called from OnPrefabsRegistered after all pieces are built; the properties that read
        /// these entries return false until then.
        /// </summary>
        private void BindDebugSettings()
        {
            // Only the extra diagnostics depend on this entry; AddAppearanceDebugHover appends
            // storage.SafetyWarning whatever it is set to.
            showStorageDebugTooltip = Config.Bind(
                "Advanced Debug",
                "Show Storage Debug Tooltip",
                false,
                new ConfigDescription(
                    "Advanced/debug only. Shows live DynamicStorage Forge capacity, grid and item-safety diagnostics in the hover text. Real storage-safety warnings remain visible even when this is disabled.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        Order = 110,
                        IsAdvanced = true
                    }));
            showMeshDebugHover = Config.Bind(
                "Debug",
                "Show Mesh Debug On Hover",
                false,
                new ConfigDescription(
                    "Show the generic mesh inspector for Forge visual stacks. Use Left/Right to select a mesh stage, Up/Down to show or hide it, and Right Ctrl to lock/unlock the selected layer.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        IsAdvanced = true
                    }));
            showTechnicalDebugHover = Config.Bind(
                "Debug",
                "Show Technical Debug On Hover",
                false,
                new ConfigDescription(
                    "Show snapshot and ZDO ownership troubleshooting information.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        IsAdvanced = true
                    }));
            showDroppedModelDebugHover = Config.Bind(
                "Debug",
                "Show Dropped Model Debug On Hover",
                false,
                new ConfigDescription(
                    "Append DSF model-size diagnostics to supported loose/dropped items so Model Scale 1.0 can be verified against the actual world item.",
                    null,
                    new ConfigurationManagerAttributes
                    {
                        IsAdvanced = true
                    }));
        }

        /// <summary>
        /// Capacity components refresh before visual stacks so visuals redraw against the updated
        /// slot counts.
        /// </summary>
        private void OnStorageCapacityChanged(object sender, EventArgs args)
        {
            ForgeStorageCapacity.RefreshAll();
            ForgeVisualStack.RefreshAll();
            Logger.LogInfo(
                "Storage capacity updated: " +
                $"ore piles={OrePileStorageCapacity}, " +
                $"ingot stacks={IngotStackStorageCapacity}.");
        }

        /// <summary>
        /// Forces every loaded appearance to rebuild so the new bar cap shows at once; stored items
        /// are untouched.
        /// </summary>
        private void OnMaximumVisualBarsChanged(object sender, EventArgs args)
        {
            // FindObjectsOfType returns only active loaded objects, so pieces in unloaded areas
            // pick up the value when they next build their appearance.
            var loadedStorage = FindObjectsOfType<PlacedAppearance>();
            foreach (var storage in loadedStorage)
            {
                if (storage)
                {
                    storage.ForceAppearanceRefresh();
                }
            }
        }

        private void OnShowForgeBuildPiecesChanged(object sender, EventArgs args)
        {
            ApplyForgeBuildPieceVisibility();
        }

        /// <summary>
        /// Adds or removes this plugin's registered prefabs in the Hammer table's piece list;
        /// running it again with the same setting changes nothing because each prefab is tested for
        /// presence first.
        /// </summary>
        private void ApplyForgeBuildPieceVisibility()
        {
            // Returns quietly while the setting or the piece manager is not ready;
            // OnPiecesRegistered calls this again once pieces exist.
            if (showForgeBuildPieces == null ||
                PieceManager.Instance == null)
            {
                return;
            }

            PieceTable hammer = PieceManager.Instance.GetPieceTable(PieceTables.Hammer);
            if (!hammer ||
                hammer.m_pieces == null)
            {
                return;
            }

            bool shouldShow = showForgeBuildPieces.Value;
            int changed = 0;
            // Only prefabs that RegisterStandalonePiece accepted are in this list, so other mods'
            // Hammer pieces are never touched; re-shown prefabs are appended to the end of the
            // menu list.
            foreach (GameObject piece in forgeBuildPiecePrefabs)
            {
                if (!piece)
                {
                    continue;
                }

                // The count only feeds the log message, for example "(9 menu entries updated)."
                // when hiding nine bar stacks that were all present.
                bool present = hammer.m_pieces.Contains(piece);
                if (shouldShow && !present)
                {
                    hammer.m_pieces.Add(piece);
                    changed++;
                }
                else if (!shouldShow && present)
                {
                    hammer.m_pieces.Remove(piece);
                    changed++;
                }
            }

            Logger.LogInfo(
                "Forge Hammer blueprints " +
                (shouldShow ? "shown" : "hidden") +
                (changed > 0 ? $" ({changed} menu entries updated)." : "."));
        }

        /// <summary>
        /// Scans the BepInEx config file as plain text for a "key = value" line inside "[section]"
        /// and returns the trimmed value, or null when the file, section or key is absent or the
        /// file cannot be read.
        /// </summary>
        private string ReadSavedValue(string section, string key)
        {
            try
            {
                if (!System.IO.File.Exists(Config.ConfigFilePath))
                {
                    return null;
                }

                string currentSection = null;
                // Matching needs exactly one space on each side of "=", as BepInEx writes it;
                // comment lines starting with "#" never match this prefix.
                string prefix = key + " = ";
                foreach (string line in System.IO.File.ReadLines(Config.ConfigFilePath))
                {
                    string trimmed = line.Trim();
                    // Any bracketed line starts a new section, so a key is matched only while the
                    // most recent header equals the requested section.
                    if (trimmed.StartsWith("[", StringComparison.Ordinal) &&
                        trimmed.EndsWith("]", StringComparison.Ordinal))
                    {
                        currentSection = trimmed.Substring(1, trimmed.Length - 2);
                    }
                    else if (currentSection == section &&
                        trimmed.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        // Example: under "[Storage Capacity]" the line "Ore Pile Slots = 40"
                        // yields "40".
                        return trimmed.Substring(prefix.Length).Trim();
                    }
                }
            }
            catch (System.IO.IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            // Only IO and permission errors are swallowed above; any other exception propagates to
            // Awake.
            return null;
        }

        /// <summary>
        /// A null or unparsable string makes TryParse fail, so the caller's fallback is used.
        /// </summary>
        private int ReadSavedInt(string section, string key, int fallback)
        {
            return int.TryParse(ReadSavedValue(section, key), out int value)
                ? value
                : fallback;
        }

        /// <summary>
        /// bool.TryParse accepts "true"/"false" in any letter case; anything else gives the
        /// fallback.
        /// </summary>
        private bool ReadSavedBool(string section, string key, bool fallback)
        {
            return bool.TryParse(ReadSavedValue(section, key), out bool value)
                ? value
                : fallback;
        }

        /// <summary>
        /// Any value other than the exact text "Stored Bar Count", null included, maps to "Occupied
        /// Slots".
        /// </summary>
        internal static string NormalizeBarFillBasis(string value)
        {
            return string.Equals(value, "Stored Bar Count", StringComparison.Ordinal)
                ? "Stored Bar Count"
                : "Occupied Slots";
        }

        /// <summary>
        /// Reduces a setting to "Always Full" or one of five percentages; anything else, such as
        /// "30%" or null, becomes "100%".
        /// </summary>
        internal static string NormalizeBarLooksFullAt(string value)
        {
            if (string.Equals(value, "Always Full", StringComparison.Ordinal))
            {
                return "Always Full";
            }
            return value == "10%" || value == "25%" || value == "50%" || value == "75%" || value == "100%"
                ? value
                : "100%";
        }

        /// <summary>
        /// Always Full maps to -1 as a marker outside the 10..100 range, and unknown text has
        /// already been turned into 100 by the normalizer.
        /// </summary>
        internal static int ParseBarLooksFullPercent(string value)
        {
            string normalized = NormalizeBarLooksFullAt(value);
            if (normalized == "Always Full") return -1;
            if (normalized == "10%") return 10;
            if (normalized == "25%") return 25;
            if (normalized == "50%") return 50;
            if (normalized == "75%") return 75;
            return 100;
        }

        /// <summary>
        /// Null or empty text counts as "Match Storage Capacity".
        /// </summary>
        internal static string NormalizePileLooksFullAt(string value)
        {
            if (string.IsNullOrEmpty(value) || string.Equals(value, "Match Storage Capacity", StringComparison.Ordinal))
            {
                return "Match Storage Capacity";
            }
            if (string.Equals(value, "Always Full", StringComparison.Ordinal))
            {
                return "Always Full";
            }
            // Matching is by prefix, so "40", "40 slots" and "40 anything" all normalize to "40
            // slots"; a value beginning with "10", such as "100", is read as "10 slots".
            if (value.StartsWith("10", StringComparison.Ordinal)) return "10 slots";
            if (value.StartsWith("20", StringComparison.Ordinal)) return "20 slots";
            if (value.StartsWith("40", StringComparison.Ordinal)) return "40 slots";
            if (value.StartsWith("60", StringComparison.Ordinal)) return "60 slots";
            return "Match Storage Capacity";
        }

        /// <summary>
        /// Returns -1 for Always Full and 0 for Match Storage Capacity, so callers can tell both
        /// apart from a real slot count.
        /// </summary>
        internal static int ParsePileLooksFullSlots(string value)
        {
            string normalized = NormalizePileLooksFullAt(value);
            if (normalized == "Always Full") return -1;
            if (normalized == "10 slots") return 10;
            if (normalized == "20 slots") return 20;
            if (normalized == "40 slots") return 40;
            if (normalized == "60 slots") return 60;
            return 0;
        }

        /// <summary>
        /// Keeps the four allowed capacities; any other value of 60 or more becomes 60, and
        /// anything lower, including zero and negatives, becomes 20.
        /// </summary>
        internal static int NormalizeStorageCapacity(int value)
        {
            if (value == 10) return 10;
            if (value == 20) return 20;
            if (value == 40) return 40;
            if (value == 60) return 60;
            // The four exact matches above are already handled, so only values above 60 reach this
            // line.
            if (value >= 60) return 60;
            return 20;
        }

        /// <summary>
        /// Unlike NormalizeStorageCapacity, unknown values map to
        /// ForgeStorageCapacity.MaximumRecoveryCapacity rather than 20, so an odd capacity gets the
        /// recovery grid instead of a smaller one.
        /// </summary>
        private static int NormalizeSafeCapacity(int value)
        {
            if (value == 10) return 10;
            if (value == 20) return 20;
            if (value == 40) return 40;
            if (value == 60) return 60;
            return ForgeStorageCapacity.MaximumRecoveryCapacity;
        }

        /// <summary>
        /// Each named case gives a grid whose width times height equals the capacity: 10 is 5x2, 20
        /// is 5x4, 40 is 8x5, 60 is 6x10.
        /// </summary>
        internal static void GetSafeStorageGrid(int capacity, out int width, out int height)
        {
            switch (NormalizeSafeCapacity(capacity))
            {
                case 10:
                    width = 5;
                    height = 2;
                    break;
                case 20:
                    width = 5;
                    height = 4;
                    break;
                case 40:
                    width = 8;
                    height = 5;
                    break;
                case 60:
                    width = 6;
                    height = 10;
                    break;
                // Reached when the recovery capacity is not one of the four listed values; this
                // grid holds 80 slots.
                default:
                    width = 8;
                    height = 10;
                    break;
            }
        }

        /// <summary>
        /// The only grid entry point used by PrepareAsDynamicStorage; it applies the same
        /// normalization as GetSafeStorageGrid.
        /// </summary>
        internal static void GetStorageGrid(int capacity, out int width, out int height)
        {
            GetSafeStorageGrid(capacity, out width, out height);
        }

        /// <summary>
        /// Runs every frame in three steps: a throttled preset sync, the R key for the appearance
        /// editor, then the arrow and Right Ctrl keys for the mesh inspector.
        /// </summary>
        private void LateUpdate()
        {
            // Unscaled time keeps the 0.1 s throttle running while game time is paused or slowed.
            if (Time.unscaledTime >= nextPresetConfigSync)
            {
                nextPresetConfigSync = Time.unscaledTime + 0.1f;
                PlacedAppearance.SynchronizeConfigPresets();
            }

            // R acts only while the editor is on and hover text was built for a piece within the
            // last 0.35 s.
            bool configHoverStillValid = EnableApplyConfigDebug &&
                configApplyHoverTarget &&
                Time.unscaledTime <= configApplyHoverTargetUntil;
            // Dropping the target when the editor is off stops a later re-enable from applying to
            // a piece the player looked at earlier.
            if (!EnableApplyConfigDebug)
            {
                configApplyHoverTarget = null;
            }
            else if (configHoverStillValid && Input.GetKeyDown(KeyCode.R))
            {
                configApplyHoverTarget.ApplyCurrentConfigToPlacedPiece();
            }

            // With the inspector off, any mesh override is removed so the piece returns to its
            // normal visuals, and the key handling below is skipped.
            if (!ShowMeshDebugHover)
            {
                if (debugOverrideTarget)
                {
                    debugOverrideTarget.ClearDebugMeshOverride();
                }
                debugOverrideTarget = null;
                debugHoverTarget = null;
                return;
            }

            // The override is refreshed each frame; a false result means it no longer applies, so
            // the reference is released.
            if (debugOverrideTarget && !debugOverrideTarget.RefreshDebugMeshOverride())
            {
                debugOverrideTarget = null;
            }

            // Keys act only on a piece hovered within the last 0.35 s.
            bool debugHoverIsValid = debugHoverTarget &&
                Time.unscaledTime <= debugHoverTargetUntil;
            if (!debugHoverIsValid)
            {
                return;
            }

            // Right wins if both arrows are pressed in the same frame.
            int selectionDelta = Input.GetKeyDown(KeyCode.RightArrow) ? 1 :
                Input.GetKeyDown(KeyCode.LeftArrow) ? -1 : 0;
            bool show = Input.GetKeyDown(KeyCode.UpArrow);
            bool hide = Input.GetKeyDown(KeyCode.DownArrow);
            bool toggleLock = Input.GetKeyDown(KeyCode.RightControl);
            // Returning here when no key was pressed keeps an override held by another piece alive
            // until the player acts on the current one.
            if (selectionDelta == 0 && !show && !hide && !toggleLock)
            {
                return;
            }

            // An override stays on one piece at a time: acting on a new piece first clears the
            // previous one's override.
            if (debugOverrideTarget && debugOverrideTarget != debugHoverTarget)
            {
                debugOverrideTarget.ClearDebugMeshOverride();
                debugOverrideTarget = null;
            }

            if (selectionDelta != 0)
            {
                debugHoverTarget.DebugSelectMesh(selectionDelta);
            }

            // A true result means a layer is now locked, so this piece holds the override; false
            // unlocks and releases it.
            if (toggleLock)
            {
                if (debugHoverTarget.DebugToggleLockedLayer())
                {
                    debugOverrideTarget = debugHoverTarget;
                }
                else if (debugOverrideTarget == debugHoverTarget)
                {
                    debugOverrideTarget = null;
                }
            }

            // A successful show returns at once, so pressing Up and Down together never hides in
            // the same frame.
            if (show && debugHoverTarget.DebugSetSelectedMeshVisible(true))
            {
                debugOverrideTarget = debugHoverTarget;
                return;
            }

            if (hide && debugHoverTarget.DebugSetSelectedMeshVisible(false))
            {
                debugOverrideTarget = debugHoverTarget;
            }
        }
        /// <summary>
        /// Unsubscribes and unpatches so a destroyed instance receives no further events and the
        /// static postfixes stop running; Current is cleared only if it still points at this
        /// instance.
        /// </summary>
        private void OnDestroy()
        {
            PrefabManager.OnPrefabsRegistered -= OnPrefabsRegistered;
            PieceManager.OnPiecesRegistered -= OnPiecesRegistered;
            placementHarmony?.UnpatchSelf();
            restrictionHarmony?.UnpatchSelf();
            if (Current == this)
            {
                Current = null;
            }
        }

        /// <summary>
        /// Patches every Piece.SetCreator overload whose first parameter is a long with
        /// CaptureNewPiece, so new placements are initialized right after their creator is set.
        /// </summary>
        private void InstallPlacementHook()
        {
            // Overloads are found by reflection and filtered on the first parameter type, so all
            // matching signatures are hooked without naming one.
            var overloads = typeof(Piece).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(method => method.Name == "SetCreator" &&
                    method.GetParameters().Length > 0 &&
                    method.GetParameters()[0].ParameterType == typeof(long))
                .ToArray();

            if (overloads.Length == 0)
            {
                Logger.LogWarning("No Piece.SetCreator overload with a long creator ID was found; appearance snapshots cannot be saved.");
                return;
            }

            // Shares the Harmony instance with InstallHoverHook; whichever runs first creates it.
            placementHarmony ??= new Harmony("com.valroto.DynamicStorageForge.appearance");
            // Harmony postfixes must be static, so the non-public static method is looked up by
            // name.
            var postfix = typeof(DynamicStorageForgePlugin).GetMethod(nameof(CaptureNewPiece), BindingFlags.Static | BindingFlags.NonPublic);
            foreach (var overload in overloads)
            {
                try
                {
                    placementHarmony.Patch(overload, postfix: new HarmonyMethod(postfix));
                    Logger.LogInfo($"Appearance placement hook installed on Piece.{overload}.");
                }
                catch (Exception exception)
                {
                    Logger.LogError($"Could not install appearance hook on Piece.{overload}: {exception}");
                }
            }
        }

        /// <summary>
        /// Adds postfixes to Container.GetHoverText and ItemDrop.GetHoverText; both methods are
        /// looked up as parameterless instance methods returning string.
        /// </summary>
        private void InstallHoverHook()
        {
            var getHoverText = typeof(Container).GetMethod(
                "GetHoverText",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                Type.EmptyTypes,
                null);
            // A missing container hover method disables every hover feature, including the storage
            // safety warning and the dropped-item patch.
            if (getHoverText == null || getHoverText.ReturnType != typeof(string))
            {
                Logger.LogWarning("Container.GetHoverText() not found; appearance hover debug is unavailable.");
                return;
            }

            try
            {
                placementHarmony ??= new Harmony("com.valroto.DynamicStorageForge.appearance");
                var postfix = typeof(DynamicStorageForgePlugin).GetMethod(
                    nameof(AddAppearanceDebugHover),
                    BindingFlags.Static | BindingFlags.NonPublic);
                placementHarmony.Patch(getHoverText, postfix: new HarmonyMethod(postfix));

                // This lookup sits in the same try block, so an exception while patching the
                // container skips the dropped-item hook too; a missing item method only skips this
                // patch.
                var itemGetHoverText = typeof(ItemDrop).GetMethod(
                    "GetHoverText",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);
                if (itemGetHoverText != null && itemGetHoverText.ReturnType == typeof(string))
                {
                    var itemPostfix = typeof(DynamicStorageForgePlugin).GetMethod(
                        nameof(AddDroppedModelDebugHover),
                        BindingFlags.Static | BindingFlags.NonPublic);
                    placementHarmony.Patch(itemGetHoverText, postfix: new HarmonyMethod(itemPostfix));
                }
            }
            catch (Exception exception)
            {
                Logger.LogError($"Could not install appearance editor hover: {exception}");
            }
        }

        /// <summary>
        /// Harmony passes the hovered container as __instance and its hover text by ref as
        /// __result; the text is extended in place, and looked-at pieces are recorded for
        /// LateUpdate.
        /// </summary>
        private static void AddAppearanceDebugHover(Container __instance, ref string __result)
        {
            if (Current == null || !__instance)
            {
                return;
            }

            try
            {
                var storage = __instance.GetComponent<ForgeStorageCapacity>();
                if (storage)
                {
                    // The safety warning is appended whenever the container has a capacity
                    // component, before any debug flag is checked.
                    __result = (__result ?? string.Empty) + storage.SafetyWarning;
                    if (Current.ShowStorageDebugTooltip)
                    {
                        __result = (__result ?? string.Empty) + storage.DebugStatus;
                    }
                }

                // The remaining work, including recording hover targets, is skipped when no debug
                // view is enabled.
                if (!Current.ShowAnyDebugHover)
                {
                    return;
                }

                var storedConfiguration = __instance.GetComponent<PlacedAppearance>();
                if (storedConfiguration)
                {
                    if (Current.ShowMeshDebugHover)
                    {
                        // Each hover refresh pushes the expiry 0.35 s ahead, so the target stays
                        // current only while the player keeps looking at it.
                        Current.debugHoverTarget = storedConfiguration;
                        Current.debugHoverTargetUntil = Time.unscaledTime + 0.35f;
                    }
                    if (Current.EnableApplyConfigDebug)
                    {
                        Current.configApplyHoverTarget = storedConfiguration;
                        Current.configApplyHoverTargetUntil = Time.unscaledTime + 0.35f;
                    }
                    __result = (__result ?? string.Empty) +
                        storedConfiguration.GetDebugHoverText(
                            Current.ShowAppearanceDebugHover,
                            Current.ShowMeshDebugHover,
                            Current.ShowTechnicalDebugHover,
                            Current.EnableApplyConfigDebug);
                }
            }
            catch (Exception exception)
            {
                // Logs the first failure only, because hover text is rebuilt repeatedly and would
                // otherwise repeat the same warning.
                if (!hoverErrorLogged)
                {
                    Current.Logger.LogWarning($"Forge storage/appearance hover failed: {exception}");
                    hoverErrorLogged = true;
                }
            }
        }

        /// <summary>
        /// Adds model-size lines to a dropped item's hover text when the dropped-model debug
        /// setting is on and the item's prefab maps to a known model name.
        /// </summary>
        private static void AddDroppedModelDebugHover(ItemDrop __instance, ref string __result)
        {
            if (Current == null || !Current.ShowDroppedModelDebugHover || !__instance)
            {
                return;
            }

            try
            {
                // The drop prefab name is preferred because the scene object's name may carry
                // suffixes.
                string prefabName = null;
                if (__instance.m_itemData != null && __instance.m_itemData.m_dropPrefab)
                {
                    prefabName = __instance.m_itemData.m_dropPrefab.name;
                }
                // Fallback cuts the object name at its first "(" or space, so "IronOre(Clone)"
                // becomes "IronOre"; a name starting with "(" has separator 0 and is kept whole.
                if (string.IsNullOrEmpty(prefabName))
                {
                    prefabName = __instance.gameObject.name ?? string.Empty;
                    int separator = prefabName.IndexOfAny(new[] { '(', ' ' });
                    if (separator > 0)
                    {
                        prefabName = prefabName.Substring(0, separator);
                    }
                }
                // Items that are not one of the supported resources have no model name and get no
                // extra text.
                string modelName = AppearanceSettings.ModelNameForPrefab(prefabName);
                if (string.IsNullOrEmpty(modelName))
                {
                    return;
                }

                bool measured = ForgePileStageDefinitions.TryMeasureModelInstanceWorldSize(
                    __instance.gameObject,
                    out Vector3 actualSize);
                bool nativeMeasured = ForgePileStageDefinitions.TryGetNativeModelWorldSize(
                    prefabName,
                    out Vector3 nativeSize);
                // Text is appended only when at least one of the two sizes could be measured.
                if (!measured && !nativeMeasured)
                {
                    return;
                }

                var debug = new StringBuilder();
                debug.Append("\n<color=#8AD7FF>DSF DROPPED MODEL DEBUG — ")
                    .Append(modelName)
                    .Append("</color>");
                if (measured)
                {
                    debug.Append("\nDropped rendered size: ")
                        .Append(FormatDebugSize(actualSize))
                        .Append(" m");
                }
                if (nativeMeasured)
                {
                    debug.Append("\nForge Model Scale 1.0: ")
                        .Append(FormatDebugSize(nativeSize))
                        .Append(" m");
                }

                __result = (__result ?? string.Empty) + debug.ToString();
            }
            catch (Exception exception)
            {
                if (!hoverErrorLogged)
                {
                    Current.Logger.LogWarning($"DSF dropped-model hover debug failed: {exception}");
                    hoverErrorLogged = true;
                }
            }
        }

        /// <summary>
        /// Formats with invariant culture and up to three decimals, for example (0.5, 0.25, 1.125)
        /// gives "0.5 × 0.25 × 1.125".
        /// </summary>
        private static string FormatDebugSize(Vector3 size)
        {
            return size.x.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
                " × " +
                size.y.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
                " × " +
                size.z.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Postfix on SetCreator: Harmony passes the piece as __instance; exceptions are caught and
        /// logged so a failure here does not break the placement itself.
        /// </summary>
        private static void CaptureNewPiece(Piece __instance)
        {
            try
            {
                if (__instance)
                {
                    var appearance = __instance.GetComponent<PlacedAppearance>();
                    // Placement defaults are saved only when a local player exists, while the
                    // capacity component below is initialized whether or not one does.
                    if (appearance && Player.m_localPlayer)
                    {
                        appearance.SavePlacementDefaults();
                    }

                    var storage = __instance.GetComponent<ForgeStorageCapacity>();
                    if (storage)
                    {
                        storage.InitializeNewPlacement();
                    }
                }
            }
            catch (Exception exception)
            {
                Current?.Logger.LogError($"Forge placement initialization failed: {exception}");
            }
        }

        /// <summary>
        /// Icons are queued once for every piece registered so far; build-menu visibility is
        /// reapplied on every call, because the Hammer table may be rebuilt.
        /// </summary>
        private void OnPiecesRegistered()
        {
            if (!pieceIconsQueued)
            {
                foreach (CustomPiece piece in piecesNeedingIcons)
                {
                    // Entries without a prefab or Piece component are skipped rather than
                    // rendered.
                    if (piece != null && piece.PiecePrefab && piece.Piece != null)
                    {
                        StartCoroutine(RenderPieceIcon(piece));
                    }
                }
                pieceIconsQueued = true;
            }

            ApplyForgeBuildPieceVisibility();
        }

        /// <summary>
        /// Renders a 64x64 icon of the piece prefab and stores it as the Piece icon.
        /// </summary>
        private System.Collections.IEnumerator RenderPieceIcon(CustomPiece piece)
        {
            // Waits one frame after OnPiecesRegistered before changing the prefab and rendering.
            yield return null;
            ForgeVisualStack[] visualStacks =
                piece.Piece.GetComponentsInChildren<ForgeVisualStack>(true);
            foreach (ForgeVisualStack visualStack in visualStacks)
            {
                if (visualStack)
                {
                    // Visual stacks are set to 55 for the render and back to 100 afterwards, so
                    // the prefab is not left in the state used for the icon.
                    visualStack.SetVisualsActive(55f);
                }
            }

            // Uses Jotunn's isometric angle turned a further -90 degrees about Y; UseCache lets
            // Jotunn reuse a cached render for this plugin.
            piece.Piece.m_icon = RenderManager.Instance.Render(new RenderManager.RenderRequest(piece.PiecePrefab)
            {
                Width = 64,
                Height = 64,
                Rotation = RenderManager.IsometricRotation * Quaternion.Euler(0, -90, 0),
                UseCache = true,
                TargetPlugin = Info.Metadata
            });

            foreach (ForgeVisualStack visualStack in visualStacks)
            {
                if (visualStack)
                {
                    visualStack.SetVisualsActive(100f);
                }
            }
        }

        /// <summary>
        /// Builds all pieces once: it unsubscribes first, caches appearance sources, registers pile
        /// definitions then bar definitions, and finally binds the debug settings.
        /// </summary>
        private void OnPrefabsRegistered()
        {
            PrefabManager.OnPrefabsRegistered -= OnPrefabsRegistered;
            int registered = 0;

            // Appearance sources are cached before any piece calls AttachAppearance below.
            PlacedAppearance.CacheSources();

            // Each definition is wrapped in its own try block so one broken prefab is logged and
            // skipped without stopping the rest.
            foreach (TemplateDefinition definition in templateDefinitions)
            {
                try
                {
                    if (TryRegisterTemplatePile(definition))
                    {
                        registered++;
                    }
                }
                catch (Exception exception)
                {
                    Logger.LogError($"{definition.NewPrefabName}: {exception}");
                }
            }

            foreach (BarDefinition definition in barDefinitions)
            {
                try
                {
                    if (TryRegisterBarStack(definition))
                    {
                        registered++;
                    }
                }
                catch (Exception exception)
                {
                    Logger.LogError($"{definition.NewPrefabName}: {exception}");
                }
            }

            // The debug entries are bound only after registration, so before this point the debug
            // properties read false.
            BindDebugSettings();
            Logger.LogInfo($"{PluginName}: registered {registered} of " +
                $"{barDefinitions.Count + templateDefinitions.Count} storage pieces.");
        }


        /// <summary>
        /// Builds a bar stack: it clones the base stack piece, hides its meshes, and rebuilds
        /// visuals from the meshes of its destroyed effect, painted with the resource bar's
        /// material. Every missing input ends in Fail, which logs and skips the piece.
        /// </summary>
        private bool TryRegisterBarStack(BarDefinition definition)
        {
            GameObject template = PrefabManager.Instance.GetPrefab(definition.BasePiecePrefab);
            if (!template)
            {
                return Fail(definition.NewPrefabName, $"base piece '{definition.BasePiecePrefab}' not found");
            }

            // The effect is first looked up among the base piece's own destroyed effects, then by
            // prefab name in the global registry.
            GameObject vfx = FindDestroyedVfx(template, definition.DestroyedVfxPrefab);
            if (!vfx)
            {
                vfx = PrefabManager.Instance.GetPrefab(definition.DestroyedVfxPrefab);
            }
            if (!vfx)
            {
                return Fail(definition.NewPrefabName, $"destroyed VFX '{definition.DestroyedVfxPrefab}' not found");
            }

            GameObject resource = PrefabManager.Instance.GetPrefab(definition.ResourceItemPrefab);
            if (!resource)
            {
                return Fail(definition.NewPrefabName, $"resource item '{definition.ResourceItemPrefab}' not found");
            }
            // Only the first mesh renderer of the resource item supplies the bar material; every
            // copied mesh uses it.
            MeshRenderer resourceRenderer = resource.GetComponentInChildren<MeshRenderer>(true);
            if (!resourceRenderer || !resourceRenderer.sharedMaterial)
            {
                return Fail(definition.NewPrefabName,
                    $"resource item '{definition.ResourceItemPrefab}' has no bar material");
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(definition.NewPrefabName, template);
            if (!prefab)
            {
                return Fail(definition.NewPrefabName, "CreateClonedPrefab returned null");
            }

            // Original renderers are collected before the mesh-combine component is removed, and
            // they are disabled rather than destroyed.
            MeshRenderer[] originalMeshes = prefab.GetComponentsInChildren<MeshRenderer>(true);
            foreach (Component component in prefab.GetComponentsInChildren<Component>(true))
            {
                // Matched by type name, so the combining component's type is never referenced
                // directly; removing it keeps it from acting on the rebuilt meshes.
                if (component && component.GetType().Name == "SimpleMeshCombine")
                {
                    UnityEngine.Object.DestroyImmediate(component);
                }
            }
            // The rebuilt visuals take the original meshes' layer, or the prefab's layer when
            // there are none.
            int visualLayer = originalMeshes.Length > 0
                ? originalMeshes[0].gameObject.layer
                : prefab.layer;
            foreach (MeshRenderer originalMesh in originalMeshes)
            {
                originalMesh.enabled = false;
            }

            // New root for the copied bar meshes; PrepareAsDynamicStorage later collects stages
            // only beneath it, so the disabled originals are never stages.
            Transform targetRoot = new GameObject("dynamic_bar_visuals").transform;
            targetRoot.gameObject.layer = visualLayer;
            targetRoot.SetParent(prefab.transform, false);
            // Copying the effect root's local transform puts each copied mesh where it sits
            // relative to the effect's own root.
            targetRoot.localPosition = vfx.transform.localPosition;
            targetRoot.localRotation = vfx.transform.localRotation;
            targetRoot.localScale = vfx.transform.localScale;

            int copied = CopyBarMeshes(vfx, targetRoot, resourceRenderer.sharedMaterial);
            // At least two meshes are needed for the stack to show several fill stages.
            if (copied < 2)
            {
                return Fail(definition.NewPrefabName,
                    $"destroyed VFX provided only {copied} usable meshes");
            }

            // Bar stacks pass requireMultipleMeshes true, use targetRoot as the graphics root,
            // keep effect stripping off because targetRoot already holds plain copies, and mark
            // isBarStack so capacity, grid and colliders follow the ingot rules.
            if (!PrepareAsDynamicStorage(prefab, template,
                definition.DisplayName, true, targetRoot, false, true))
            {
                return Fail(definition.NewPrefabName, "failed to prepare dynamic storage prefab");
            }

            AttachAppearance(prefab, definition.NewPrefabName,
                definition.ResourceItemPrefab, definition.DisplayName, true);

            if (!RegisterStandalonePiece(prefab, definition.ResourceItemPrefab, definition.BuildCost))
            {
                return false;
            }

            Logger.LogInfo($"Registered {definition.DisplayName} with {copied} active " +
                $"meshes from {definition.DestroyedVfxPrefab}.");
            return true;
        }

        /// <summary>
        /// Copies every mesh renderer in the effect that has a mesh, rebuilding its transform chain
        /// under targetRoot, and returns how many were copied.
        /// </summary>
        private static int CopyBarMeshes(GameObject vfx, Transform targetRoot, Material barMaterial)
        {
            int copied = 0;
            foreach (MeshRenderer renderer in vfx.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh)
                {
                    continue;
                }

                // Walks from the renderer up to the effect root, excluding the root, so the chain
                // holds only the transforms between them.
                var paths = new List<Transform>();
                for (Transform current = renderer.transform;
                    current && current != vfx.transform;
                    current = current.parent)
                {
                    paths.Add(current);
                }
                // A renderer on the effect root itself has an empty chain and is not copied.
                if (paths.Count == 0)
                {
                    continue;
                }

                // Rebuilds the chain root-first, copying each node's local position, rotation and
                // scale, so the copied mesh ends up in the same relative pose.
                Transform parent = targetRoot;
                for (int index = paths.Count - 1; index >= 0; index--)
                {
                    Transform source = paths[index];
                    // Names include the copy index, for example "bar_03_Cube" for the fourth mesh
                    // on a node named Cube.
                    var group = new GameObject($"bar_{copied:D2}_{source.name}");
                    group.layer = targetRoot.gameObject.layer;
                    Transform next = group.transform;
                    next.SetParent(parent, false);
                    next.localPosition = source.localPosition;
                    next.localRotation = source.localRotation;
                    next.localScale = source.localScale;
                    parent = next;
                }

                parent.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                MeshRenderer copy = parent.gameObject.AddComponent<MeshRenderer>();
                // One material per source material slot keeps each submesh covered; a source with
                // no materials still gets one slot.
                int count = Math.Max(1, renderer.sharedMaterials.Length);
                copy.sharedMaterials = Enumerable.Repeat(barMaterial, count).ToArray();
                copy.shadowCastingMode = renderer.shadowCastingMode;
                copy.receiveShadows = renderer.receiveShadows;
                copy.enabled = true;
                copied++;
            }

            return copied;
        }

        /// <summary>
        /// Builds an ore or scrap pile: it clones a game pile, scales it, makes it a container,
        /// replaces its visuals with fill stages built from the pile's own parts or from the
        /// resource item, then attaches appearance settings and registers it.
        /// </summary>
        private bool TryRegisterTemplatePile(TemplateDefinition definition)
        {
            GameObject template = PrefabManager.Instance.GetPrefab(definition.BasePilePrefab);
            if (!template)
            {
                return Fail(definition.NewPrefabName, $"base pile '{definition.BasePilePrefab}' not found");
            }

            GameObject material = PrefabManager.Instance.GetPrefab(definition.MaterialSourcePrefab);
            if (!material)
            {
                return Fail(definition.NewPrefabName, $"material source '{definition.MaterialSourcePrefab}' not found");
            }

            GameObject resource = PrefabManager.Instance.GetPrefab(definition.ResourceItemPrefab);
            if (!resource)
            {
                return Fail(definition.NewPrefabName, $"resource item '{definition.ResourceItemPrefab}' not found");
            }

            MeshRenderer renderer = material.GetComponentInChildren<MeshRenderer>(true);
            if (!renderer || !renderer.sharedMaterial)
            {
                return Fail(definition.NewPrefabName, $"'{definition.MaterialSourcePrefab}' has no usable material");
            }

            GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(definition.NewPrefabName, template);
            if (!prefab)
            {
                return Fail(definition.NewPrefabName, "CreateClonedPrefab returned null");
            }

            // Scaling happens before preparation, so the pile's collected stages and later
            // measurements all see the scaled root.
            if (definition.LocalScaleMultiplier != 1f)
            {
                prefab.transform.localScale *= definition.LocalScaleMultiplier;
            }


            // Piles accept a single mesh here because InstallNativePileVisuals replaces these
            // stages right after.
            if (!PrepareAsDynamicStorage(prefab, template,
                definition.DisplayName, false, null, true))
            {
                return Fail(definition.NewPrefabName, "failed to prepare dynamic storage prefab");
            }

            if (!InstallNativePileVisuals(
                prefab,
                definition.BasePilePrefab,
                definition.ResourceItemPrefab))
            {
                return Fail(definition.NewPrefabName,
                    $"could not prepare native '{definition.BasePilePrefab}' fill stages");
            }

            // The config section name goes in as displayName, so AppearanceSettings are keyed by
            // the section, which defaults to the display name.
            AttachAppearance(
                prefab,
                definition.NewPrefabName,
                definition.MaterialSourcePrefab,
                definition.ConfigSectionName,
                false,
                definition.BasePilePrefab,
                definition.DefaultShape,
                definition.DefaultSize,
                definition.DefaultHeight);

            if (!RegisterStandalonePiece(
                prefab,
                definition.ResourceItemPrefab,
                definition.BuildCost))
            {
                return false;
            }

            Logger.LogInfo($"Registered {definition.DisplayName} from vanilla base pile " +
                $"{definition.BasePilePrefab}.");
            return true;
        }

        /// <summary>
        /// Replaces the stages that PrepareAsDynamicStorage collected with new fill stages under
        /// one holder, choosing an authored layout, the pile's own renderers, or 16 generated
        /// copies of the resource item. Returns false if no stages can be built.
        /// </summary>
        private bool InstallNativePileVisuals(
            GameObject prefab,
            string visualPrefabName,
            string resourceItemPrefab)
        {
            // The pile prefab with this name supplies the layout, and the resource item supplies a
            // mesh for the fallbacks.
            GameObject native = PrefabManager.Instance.GetPrefab(visualPrefabName);
            GameObject item = PrefabManager.Instance.GetPrefab(resourceItemPrefab);
            MeshRenderer itemRenderer = item
                ? item.GetComponentsInChildren<MeshRenderer>(true)
                    .FirstOrDefault(r => r &&
                        r.GetComponent<MeshFilter>() &&
                        r.GetComponent<MeshFilter>().sharedMesh)
                : null;
            if (!itemRenderer)
            {
                return false;
            }

            // Relies on the ForgeVisualStack that PrepareAsDynamicStorage just added; its current
            // stages are used only for the holder's layer and for disabling colliders.
            ForgeVisualStack layout = prefab.GetComponent<ForgeVisualStack>();
            if (!layout)
            {
                return false;
            }
            var templateStages = layout.stackMeshes;
            if (templateStages == null || templateStages.Count == 0)
            {
                return false;
            }

            foreach (Component component in
                prefab.GetComponentsInChildren<Component>(true))
            {
                if (component && component.GetType().Name == "SimpleMeshCombine")
                {
                    UnityEngine.Object.DestroyImmediate(component);
                }
            }
            // Every existing renderer is disabled before the holder is created, so only the new
            // stage meshes render.
            foreach (MeshRenderer renderer in
                prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                renderer.enabled = false;
            }
            foreach (Transform stage in templateStages)
            {
                if (!stage)
                {
                    continue;
                }
                foreach (Collider collider in
                    stage.GetComponentsInChildren<Collider>(true))
                {
                    collider.enabled = false;
                }
            }

            // All new stages hang under this holder, so one offset moves the whole pile visual.
            Transform holder = new GameObject("dynamic_native_pile_visuals").transform;
            holder.SetParent(prefab.transform, false);
            holder.gameObject.layer = templateStages[0]
                ? templateStages[0].gameObject.layer
                : prefab.layer;
            // Only the obsidian pile is shifted, by ObsidianVisualGroundOffset along the Y axis.
            if (string.Equals(
                visualPrefabName,
                "obsidian_pile",
                StringComparison.OrdinalIgnoreCase))
            {
                holder.localPosition += Vector3.up * ObsidianVisualGroundOffset;
            }

            List<Transform> stages;
            string source;
            // Piles with an authored renderer order are built from the resource item's model; if
            // that fails, the 16-item fallback still lets the piece register.
            if (ForgePileStageDefinitions.HasAuthoredRendererOrder(visualPrefabName))
            {
                if (ForgePileStageDefinitions.TryBuildAuthoredModelStages(
                    item,
                    visualPrefabName,
                    holder,
                    null,
                    holder.gameObject.layer,
                    "authored_fill_",
                    out stages,
                    out string authoredStatus))
                {
                    Logger.LogInfo($"{prefab.name}: {authoredStatus}");
                    source = $"{visualPrefabName} authored layout with " +
                        $"{resourceItemPrefab} model";
                }
                else
                {
                    Logger.LogError($"{prefab.name}: {authoredStatus}. Falling back to generated item stages so the storage piece remains registered.");
                    stages = BuildGeneratedItemStages(
                        holder,
                        itemRenderer,
                        null,
                        16,
                        holder.gameObject.layer);
                    source = $"{resourceItemPrefab} emergency item fallback";
                }
            }
            else
            {
                // Otherwise the pile's own renderers are used when at least two distinct
                // candidates exist, and one or none falls back to generated item copies.
                List<MeshRenderer> nativePieces = GetNativePileCandidates(native);
                bool useNative = nativePieces.Count >= 2;
                stages = useNative
                    ? BuildNativeRendererStages(
                        holder,
                        native,
                        nativePieces,
                        null,
                        holder.gameObject.layer)
                    : BuildGeneratedItemStages(
                        holder,
                        itemRenderer,
                        null,
                        16,
                        holder.gameObject.layer);
                source = useNative
                    ? visualPrefabName
                    : $"{resourceItemPrefab} item fallback";
                if (useNative)
                {
                    // Logs each candidate's LOD label, mesh, path and lowest point, listed in the
                    // bottom-up order the stages use.
                    for (int index = 0; index < nativePieces.Count; index++)
                    {
                        var candidate = nativePieces[index];
                        MeshFilter sourceFilter = candidate
                            .GetComponent<MeshFilter>();
                        Logger.LogInfo($"{prefab.name}: native candidate " +
                            $"{index + 1:00}/" +
                            $"{nativePieces.Count:00} lod=" +
                            $"{GetRendererLodLabel(native, candidate)} mesh=" +
                            $"{sourceFilter.sharedMesh.name} path=" +
                            $"{RelativePath(candidate.transform, native.transform)} " +
                            $"minY={LocalMeshBoundsMinY(candidate, native.transform):0.###}");
                    }
                }
            }
            // Without stages the holder is destroyed and the pile is skipped, leaving no empty
            // visual object on the prefab.
            if (stages == null || stages.Count == 0)
            {
                UnityEngine.Object.DestroyImmediate(holder.gameObject);
                return false;
            }
            // From here on the visual stack drives the new stages; the old ones stay in the
            // hierarchy with renderers and colliders disabled.
            layout.stackMeshes = stages;

            // Counts every meshed renderer in the source pile, before LOD and duplicate filtering,
            // for comparison in the log.
            int totalSources = native
                ? native.GetComponentsInChildren<MeshRenderer>(true).Count(r =>
                    r &&
                    r.GetComponent<MeshFilter>() &&
                    r.GetComponent<MeshFilter>().sharedMesh)
                : 0;
            Logger.LogInfo(
                $"{prefab.name}: {stages.Count} pile stages from {source}; " +
                $"renderers(raw)={totalSources}; " +
                $"native root scale={(native ? FormatVector(native.transform.localScale) : "missing")}; " +
                $"storage root scale={FormatVector(prefab.transform.localScale)}; " +
                $"visual scale={FormatVector(holder.localScale)}; visual Y offset={holder.localPosition.y:0.###}");
            return true;
        }

        /// <summary>
        /// Creates count copies of the item mesh as fill stages in layers of six (three across, two
        /// deep) with varying yaw and tilt; returns an empty list when the holder, renderer or mesh
        /// is missing.
        /// </summary>
        private static List<Transform> BuildGeneratedItemStages(
            Transform holder,
            MeshRenderer itemRenderer,
            Material itemMaterial,
            int count,
            int layer)
        {
            var stages = new List<Transform>();
            if (!holder || !itemRenderer)
            {
                return stages;
            }
            MeshFilter filter = itemRenderer.GetComponent<MeshFilter>();
            Mesh itemMesh = filter ? filter.sharedMesh : null;
            if (!itemMesh)
            {
                return stages;
            }

            for (int index = 0; index < count; index++)
            {
                var instance = new GameObject("generated_fill_" + index)
                {
                    layer = layer
                };
                Transform t = instance.transform;
                t.SetParent(holder, false);
                // Example for index 7: level 1 and slot 1, so x = 0*0.36 + 0.08 = 0.08, y = 0.17,
                // z = (0 - 0.5)*0.38 = -0.19; odd levels shift 0.08 along x.
                int level = index / 6;
                int slot = index % 6;
                t.localPosition = new Vector3(
                    ((slot % 3) - 1) * 0.36f + (level % 2) * 0.08f,
                    level * 0.17f,
                    ((slot / 3) - 0.5f) * 0.38f);
                // Yaw steps 53 degrees per index, so index 7 gets 371 % 360 = 11; roll cycles -12,
                // 0, +12.
                t.localRotation = Quaternion.Euler(0,
                    (index * 53) % 360,
                    ((index % 3) - 1) * 12f);
                // Scale targets about 0.43 across the item's larger horizontal bound, clamped to
                // 0.35..1.8; for example a 0.5-wide item gets 0.86, and the 0.01 floor stops
                // division by zero.
                float size = Mathf.Max(itemRenderer.bounds.size.x,
                    itemRenderer.bounds.size.z);
                t.localScale = Vector3.one *
                    Mathf.Clamp(0.43f / Mathf.Max(size, 0.01f), 0.35f, 1.8f);
                instance.AddComponent<MeshFilter>().sharedMesh = itemMesh;
                MeshRenderer copyRenderer =
                    instance.AddComponent<MeshRenderer>();
                // With no override material the item's own materials are reused; every caller in
                // this document passes null.
                if (itemMaterial)
                {
                    copyRenderer.sharedMaterials = Enumerable.Repeat(
                        itemMaterial,
                        Math.Max(1, itemRenderer.sharedMaterials.Length))
                        .ToArray();
                }
                else
                {
                    copyRenderer.sharedMaterials =
                        itemRenderer.sharedMaterials;
                }
                copyRenderer.shadowCastingMode =
                    itemRenderer.shadowCastingMode;
                copyRenderer.receiveShadows = itemRenderer.receiveShadows;
                stages.Add(t);
            }
            return stages;
        }

        /// <summary>
        /// Turns each native pile renderer into one stage root, rebuilding its transform chain from
        /// the pile root so every piece keeps its exact pose; sources without a mesh are skipped
        /// without leaving a gap in the stage list.
        /// </summary>
        private static List<Transform> BuildNativeRendererStages(
            Transform holder,
            GameObject native,
            List<MeshRenderer> nativePieces,
            Material itemMaterial,
            int layer)
        {
            var stages = new List<Transform>();
            if (!holder || !native || nativePieces == null)
            {
                return stages;
            }

            for (int index = 0; index < nativePieces.Count; index++)
            {
                MeshRenderer source = nativePieces[index];
                MeshFilter sourceFilter = source
                    ? source.GetComponent<MeshFilter>() : null;
                Mesh sourceMesh = sourceFilter ? sourceFilter.sharedMesh : null;
                if (!source || !sourceMesh)
                {
                    continue;
                }
                string lodLabel = GetRendererLodLabel(native, source);

                // The index in the name follows the candidate list, so a skipped source leaves a
                // gap in the numbering but not in the returned list.
                var instance = new GameObject("native_fill_" + index)
                {
                    layer = layer
                };
                Transform current = instance.transform;
                current.SetParent(holder, false);

                // Preserve the native transform hierarchy and exact leaf
                // transform.
                var paths = new List<Transform>();
                for (Transform cursor = source.transform;
                    cursor && cursor != native.transform;
                    cursor = cursor.parent)
                {
                    paths.Add(cursor);
                }
                // Reversed so the chain is rebuilt from the pile root downward.
                paths.Reverse();
                Transform parent = current;
                foreach (Transform node in paths)
                {
                    var group = new GameObject(node.name)
                    {
                        layer = instance.layer
                    };
                    Transform next = group.transform;
                    next.SetParent(parent, false);
                    next.localPosition = node.localPosition;
                    next.localRotation = node.localRotation;
                    next.localScale = node.localScale;
                    parent = next;
                }
                // A renderer on the pile root has an empty chain, so its mesh goes on a new child
                // rather than on the stage root itself.
                if (parent == current)
                {
                    parent = new GameObject("native_pile_mesh").transform;
                    parent.SetParent(current, false);
                    parent.gameObject.layer = instance.layer;
                }

                parent.gameObject.AddComponent<MeshFilter>().sharedMesh =
                    sourceMesh;
                MeshRenderer renderer =
                    parent.gameObject.AddComponent<MeshRenderer>();
                if (itemMaterial)
                {
                    renderer.sharedMaterials = Enumerable.Repeat(
                        itemMaterial,
                        Math.Max(1, source.sharedMaterials.Length))
                        .ToArray();
                }
                else
                {
                    renderer.sharedMaterials = source.sharedMaterials;
                }
                renderer.shadowCastingMode = source.shadowCastingMode;
                renderer.receiveShadows = source.receiveShadows;
                // Stores the source path, LOD, mesh name and vertex count on the stage root for
                // the mesh debug view.
                instance.AddComponent<MeshDebugMetadata>().Setup(
                    RelativePath(source.transform, native.transform),
                    lodLabel,
                    sourceMesh.name,
                    sourceMesh.vertexCount);
                stages.Add(current);
            }
            return stages;
        }

        /// <summary>
        /// Selects a pile's renderers that can act as fill stages: meshed renderers outside any LOD
        /// group or in LOD0, one per position, ordered from lowest to highest.
        /// </summary>
        internal static List<MeshRenderer> GetNativePileCandidates(GameObject native)
        {
            if (!native)
            {
                return new List<MeshRenderer>();
            }
            var candidates = native.GetComponentsInChildren<MeshRenderer>(true)
                .Where(r => r && r.GetComponent<MeshFilter>() &&
                            r.GetComponent<MeshFilter>().sharedMesh).ToList();
            // Renderers in any LOD group are noted, and those in LOD0 noted apart, so lower-detail
            // copies of the same part can be left out.
            var lodControlled = new HashSet<Renderer>();
            var lodZero = new HashSet<Renderer>();
            foreach (LODGroup group in
                native.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                for (int lodIndex = 0; lodIndex < lods.Length; lodIndex++)
                {
                    foreach (Renderer renderer in lods[lodIndex].renderers)
                    {
                        if (renderer)
                        {
                            lodControlled.Add(renderer);
                            if (lodIndex == 0)
                            {
                                lodZero.Add(renderer);
                            }
                        }
                    }
                }
            }

            // Keep renderers outside LOD groups and those in LOD0.
            return candidates
                .Where(r => !lodControlled.Contains(r) || lodZero.Contains(r))
                .GroupBy(r =>
                {
                    // Groups by position rounded to centimetres in pile-root space, for example
                    // (0.123, 0.456, -0.789) gives key "12:46:-79"; each group keeps its
                    // highest-vertex mesh, and results sort by lowest bounds point so stages fill
                    // from the bottom up.
                    Vector3 p = native.transform.InverseTransformPoint(
                        r.transform.position);
                    return $"{Mathf.RoundToInt(p.x * 100)}:{Mathf.RoundToInt(p.y * 100)}:{Mathf.RoundToInt(p.z * 100)}";
                })
                .Select(g => g.OrderByDescending(r =>
                    r.GetComponent<MeshFilter>().sharedMesh.vertexCount).First())
                .OrderBy(r => LocalMeshBoundsMinY(r, native.transform))
                .ToList();
        }

        /// <summary>
        /// Returns the first LOD level of the first group that lists the renderer, or "none" if
        /// none does.
        /// </summary>
        internal static string GetRendererLodLabel(GameObject root, Renderer target)
        {
            if (!root || !target)
            {
                return "none";
            }
            foreach (LODGroup group in root.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                for (int index = 0; index < lods.Length; index++)
                {
                    if (lods[index].renderers.Any(renderer => renderer == target))
                    {
                        return $"LOD{index}";
                    }
                }
            }
            return "none";
        }

        /// <summary>
        /// Three decimals at most, using the current culture's number format.
        /// </summary>
        private static string FormatVector(Vector3 value)
        {
            return $"({value.x:0.###},{value.y:0.###},{value.z:0.###})";
        }

        /// <summary>
        /// Builds a "/"-joined path from below root down to child; a child equal to root gives an
        /// empty string, and a root that is not an ancestor lets the walk reach the scene root.
        /// </summary>
        internal static string RelativePath(Transform child, Transform root)
        {
            if (!child)
            {
                return "missing";
            }
            var names = new List<string>();
            for (Transform current = child; current && current != root;
                current = current.parent)
            {
                names.Add(current.name);
            }
            names.Reverse();
            return string.Join("/", names.ToArray());
        }

        /// <summary>
        /// Finds the lowest Y of the mesh's local bounds box as seen from relativeTo, testing all
        /// eight corners so rotation and scale on the path are honoured; NaN marks a missing
        /// renderer, transform or mesh.
        /// </summary>
        internal static float LocalMeshBoundsMinY(MeshRenderer renderer,
            Transform relativeTo)
        {
            if (!renderer || !relativeTo)
            {
                return float.NaN;
            }
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            Mesh mesh = filter ? filter.sharedMesh : null;
            if (!mesh)
            {
                return float.NaN;
            }
            Bounds bounds = mesh.bounds;
            Vector3 center = bounds.center;
            Vector3 extents = bounds.extents;
            float minimum = float.PositiveInfinity;
            for (int x = -1; x <= 1; x += 2)
            {
                for (int y = -1; y <= 1; y += 2)
                {
                    for (int z = -1; z <= 1; z += 2)
                    {
                        Vector3 local = center + Vector3.Scale(extents,
                            new Vector3(x, y, z));
                        // Each corner goes local to world, then world into relativeTo's space.
                        Vector3 rootPoint = renderer.transform.TransformPoint(local);
                        float cornerHeight = relativeTo.InverseTransformPoint(rootPoint).y;
                        minimum = Mathf.Min(minimum, cornerHeight);
                    }
                }
            }
            return minimum;
        }

        /// <summary>
        /// Only pile definitions are searched, so bar stacks and piles without a legacy name get
        /// null.
        /// </summary>
        private static string FindLegacyConfigSection(string prefabName)
        {
            TemplateDefinition definition = Current?.templateDefinitions
                .FirstOrDefault(entry => entry.NewPrefabName == prefabName);
            return definition?.LegacyConfigSectionName;
        }

        /// <summary>
        /// Adds the per-piece appearance component and registers the prefab's appearance settings,
        /// keyed by prefabName, with defaults taken from the template pile's native shape.
        /// </summary>
        private static void AttachAppearance(
            GameObject prefab,
            string prefabName,
            string materialPrefab,
            string displayName,
            bool isBar,
            string templatePrefab = null,
            string defaultShape = null,
            float defaultSize = 1f,
            float defaultHeight = 1f)
        {
            prefab.AddComponent<PlacedAppearance>().Setup(
                prefabName,
                materialPrefab,
                isBar,
                templatePrefab);
            // Piles get a collision proxy because PrepareAsDynamicStorage disabled all their
            // colliders; bar stacks keep the box colliders it added.
            if (!isBar && !prefab.GetComponent<ForgePileCollisionProxy>())
            {
                prefab.AddComponent<ForgePileCollisionProxy>();
            }
            // When no default shape is given, the template's native shape is used as the default
            // too.
            PlacedAppearance.RegisterSettings(prefabName, new AppearanceSettings(
                Current.Config,
                displayName,
                isBar,
                PlacedAppearance.GetNativeShape(templatePrefab),
                defaultShape ?? PlacedAppearance.GetNativeShape(templatePrefab),
                materialPrefab,
                defaultSize,
                defaultHeight,
                FindLegacyConfigSection(prefabName)));
        }

        /// <summary>
        /// Example: "Iron Ore Pile (Storage)" loses " (Storage)" and then " Pile", giving "Storage
        /// for Iron Ore. Hold E to quickly stack matching items."; an empty name gives "matching
        /// forge resources".
        /// </summary>
        private static string BuildStorageDescription(string displayName)
        {
            string resource = string.IsNullOrEmpty(displayName)
                ? "matching forge resources"
                : displayName.Replace(" (Storage)", string.Empty).Trim();
            if (resource.EndsWith(" Pile", StringComparison.Ordinal))
            {
                resource = resource.Substring(0, resource.Length - " Pile".Length);
            }
            else if (resource.EndsWith(" Stack", StringComparison.Ordinal))
            {
                resource = resource.Substring(0, resource.Length - " Stack".Length);
            }
            return $"Storage for {resource}. Hold E to quickly stack matching items.";
        }

        /// <summary>
        /// Turns a cloned prefab into a persistent container piece: it makes sure it has a network
        /// view, a Piece and WearNTear, replaces any container, sizes it from the capacity setting,
        /// and collects mesh stages for a new ForgeVisualStack. Returns false and logs when a
        /// required part is missing.
        /// </summary>
        private bool PrepareAsDynamicStorage(
            GameObject prefab,
            GameObject basePiece,
            string displayName,
            bool requireMultipleMeshes,
            Transform graphicsRoot = null,
            bool stripDestroyedVfx = true,
            bool isBarStack = false)
        {
            // Strips destroyed-effect behaviour so the clone does not act as a debris effect.
            if (stripDestroyedVfx)
            {
                StripDestroyedVfxBehaviour(prefab);
            }

            ZNetView znet = prefab.GetComponent<ZNetView>();
            if (!znet)
            {
                ZNetView baseZnet = basePiece.GetComponent<ZNetView>();
                if (!baseZnet)
                {
                    Logger.LogWarning($"{prefab.name}: no ZNetView on clone or base piece.");
                    return false;
                }
                // A network view missing from the clone is copied from the base piece, and the
                // copy is checked before use.
                prefab.AddComponentCopy(baseZnet);
                znet = prefab.GetComponent<ZNetView>();
                if (!znet)
                {
                    Logger.LogWarning($"{prefab.name}: failed to copy ZNetView.");
                    return false;
                }
            }
            // Persistent so the placed piece's ZDO is saved with the world, which keeps its
            // contents and appearance.
            znet.m_persistent = true;

            Piece basePieceData = basePiece.GetComponent<Piece>();
            WearNTear basePieceHealth = basePiece.GetComponent<WearNTear>();
            // Piece and WearNTear are copied from the base only when the clone lacks them; a base
            // without them makes the piece unusable and fails it.
            if (!prefab.GetComponent<Piece>())
            {
                if (!basePieceData)
                {
                    Logger.LogWarning($"{prefab.name}: base prefab has no Piece.");
                    return false;
                }
                prefab.AddComponentCopy(basePieceData);
            }
            if (!prefab.GetComponent<WearNTear>())
            {
                if (!basePieceHealth)
                {
                    Logger.LogWarning($"{prefab.name}: base prefab has no WearNTear.");
                    return false;
                }
                prefab.AddComponentCopy(basePieceHealth);
            }

            var piece = prefab.GetComponent<Piece>();
            piece.m_name = displayName;
            piece.m_description = BuildStorageDescription(displayName);

            // Existing components are destroyed immediately, so the container and visual stack
            // added below are the only instances; the restriction is added back in
            // RegisterStandalonePiece.
            RemoveComponentIfPresent<Container>(prefab);
            RemoveComponentIfPresent<ForgeVisualStack>(prefab);
            RemoveComponentIfPresent<ForgeItemRestriction>(prefab);
            // An existing capacity component is reused, and Setup runs before the container is
            // added.
            var capacityGuard = prefab.GetComponent<ForgeStorageCapacity>() ??
                prefab.AddComponent<ForgeStorageCapacity>();
            capacityGuard.Setup(isBarStack);

            // Capacity is read when the prefab is built; later setting changes reach placed pieces
            // through ForgeStorageCapacity.RefreshAll.
            var container = prefab.AddComponent<Container>();
            container.m_name = displayName;
            int requestedCapacity = isBarStack
                ? IngotStackStorageCapacity
                : OrePileStorageCapacity;
            int width;
            int height;
            // With the capacity protection patch in place the grid follows the setting, for
            // example 40 slots gives 8x5; without it a fixed migration-envelope grid is used.
            if (ForgeStorageCapacityPatches.ProtectionAvailable)
            {
                GetStorageGrid(requestedCapacity, out width, out height);
            }
            else
            {
                width = ForgeStorageCapacity.MigrationEnvelopeWidth;
                height = ForgeStorageCapacity.MigrationEnvelopeHeight;
            }
            container.m_width = width;
            container.m_height = height;
            // Piles lose every collider, the clone's own included; AttachAppearance adds a
            // collision proxy for them instead.
            if (!isBarStack)
            {
                foreach (Collider collider in
                    prefab.GetComponentsInChildren<Collider>(true))
                {
                    if (collider)
                    {
                        collider.enabled = false;
                    }
                }
            }

            var visualStages = new List<Transform>();
            Transform visualRoot = graphicsRoot ? graphicsRoot : prefab.transform;
            // Renderers on inactive GameObjects are skipped, and for bars only meshes under
            // graphicsRoot are collected.
            foreach (MeshRenderer renderer in visualRoot.GetComponentsInChildren<MeshRenderer>())
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (filter && filter.sharedMesh)
                {
                    // Each bar mesh without a collider gets a box fitted to its mesh bounds in
                    // local space.
                    if (isBarStack && !renderer.gameObject.GetComponent<Collider>())
                    {
                        BoxCollider collider = renderer.gameObject.AddComponent<BoxCollider>();
                        collider.center = filter.sharedMesh.bounds.center;
                        collider.size = filter.sharedMesh.bounds.size;
                    }
                    if (!visualStages.Contains(renderer.transform))
                    {
                        visualStages.Add(renderer.transform);
                    }
                }
            }

            // Piles need at least one stage and bar stacks at least two.
            if (visualStages.Count == 0 ||
                (requireMultipleMeshes && visualStages.Count < 2))
            {
                Logger.LogWarning($"{prefab.name}: found {visualStages.Count} distinct mesh " +
                    "stages; dynamic fill requires at least two.");
                return false;
            }

            prefab.AddComponent<ForgeVisualStack>().stackMeshes = visualStages;
            Logger.LogDebug($"{prefab.name}: ForgeVisualStack has {visualStages.Count} mesh stages.");
            return true;
        }

        /// <summary>
        /// Removes the debris, timed-destruction, particle and collider parts that a
        /// destroyed-effect clone brings along; a prefab without them is left unchanged.
        /// </summary>
        private static void StripDestroyedVfxBehaviour(GameObject prefab)
        {
            RemoveComponentIfPresent<Gibber>(prefab);
            RemoveComponentIfPresent<TimedDestruction>(prefab);

            foreach (ParticleSystem particles in prefab.GetComponentsInChildren<ParticleSystem>(true))
            {
                UnityEngine.Object.DestroyImmediate(particles);
            }
            foreach (ParticleSystemRenderer particles in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                UnityEngine.Object.DestroyImmediate(particles);
            }

            Collider destroyedBounds = prefab.GetComponent<Collider>();
            if (destroyedBounds)
            {
                UnityEngine.Object.DestroyImmediate(destroyedBounds);
            }

            // Only a direct child named exactly "collider" is found and removed.
            Transform collider = prefab.transform.Find("collider");
            if (collider)
            {
                UnityEngine.Object.DestroyImmediate(collider.gameObject);
            }
        }

        /// <summary>
        /// Searches only the base piece's WearNTear destroyed-effect list, matching prefab names
        /// exactly; returns null when any link is missing.
        /// </summary>
        private static GameObject FindDestroyedVfx(GameObject basePiece, string vfxName)
        {
            WearNTear wearNTear = basePiece.GetComponent<WearNTear>();
            if (!wearNTear)
            {
                return null;
            }

            var effectList = wearNTear.m_destroyedEffect;
            if (effectList == null || effectList.m_effectPrefabs == null)
            {
                return null;
            }

            foreach (var effect in effectList.m_effectPrefabs)
            {
                if (effect.m_prefab && effect.m_prefab.name == vfxName)
                {
                    return effect.m_prefab;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds the item restriction, registers the prefab as a Hammer piece costing buildCost of
        /// its resource, and records it for icon rendering and menu visibility; any exception is
        /// logged and returns false.
        /// </summary>
        private bool RegisterStandalonePiece(GameObject prefab, string resourceItemPrefab, int buildCost)
        {
            try
            {
                // Setup is given the resource item prefab name, so each piece is restricted by its
                // own resource.
                var restriction = prefab.GetComponent<ForgeItemRestriction>() ??
                    prefab.AddComponent<ForgeItemRestriction>();
                restriction.Setup(resourceItemPrefab);

                var pieceConfig = new PieceConfig
                {
                    PieceTable = PieceTables.Hammer,
                    Category = PieceCategories.Misc
                };
                // The amount is buildCost with no per-level increase, and the final true marks the
                // requirement as recoverable when the piece is removed.
                pieceConfig.AddRequirement(new RequirementConfig(resourceItemPrefab, buildCost, 0, true));

                // The second argument asks Jotunn to fix prefab references.
                var custom = new CustomPiece(prefab, true, pieceConfig);
                if (!PieceManager.Instance.AddPiece(custom))
                {
                    Logger.LogError($"{prefab.name}: Jotunn PieceManager rejected the piece.");
                    return false;
                }
                // Only accepted pieces reach these lists; the prefab list is deduplicated so
                // visibility toggles act once per prefab.
                piecesNeedingIcons.Add(custom);
                if (!forgeBuildPiecePrefabs.Contains(prefab))
                {
                    forgeBuildPiecePrefabs.Add(prefab);
                }
                return true;
            }
            catch (Exception exception)
            {
                Logger.LogError($"{prefab.name}: standalone registration failed: {exception}");
                return false;
            }
        }

        /// <summary>
        /// Always returns false, so callers can end with "return Fail(...)" after the warning is
        /// logged.
        /// </summary>
        private bool Fail(string prefabName, string reason)
        {
            Logger.LogWarning($"{prefabName}: {reason}; skipping piece.");
            return false;
        }

        /// <summary>
        /// Destroys only the first component of type T on the object itself; children are not
        /// searched.
        /// </summary>
        private static void RemoveComponentIfPresent<T>(GameObject gameObject) where T : Component
        {
            T component = gameObject.GetComponent<T>();
            if (component)
            {
                UnityEngine.Object.DestroyImmediate(component);
            }
        }

        /// <summary>
        /// Filled by RegisterStandalonePiece and read once by OnPiecesRegistered to start icon
        /// renders.
        /// </summary>
        private readonly List<CustomPiece> piecesNeedingIcons = new List<CustomPiece>();
        /// <summary>
        /// The prefabs that ApplyForgeBuildPieceVisibility adds to or removes from the Hammer menu.
        /// </summary>
        private readonly List<GameObject> forgeBuildPiecePrefabs = new List<GameObject>();

        /// <summary>
        /// Nine bar stacks; arguments are base stack piece, destroyed effect, resource item, new
        /// prefab name, display name and cost, and every entry costs 3.
        /// </summary>
        private readonly List<BarDefinition> barDefinitions = new List<BarDefinition>
        {
            new BarDefinition("bar_copper_stack", "vfx_bar_copper_stack_destroyed", "Copper", "DSF_CopperStack", "Copper Stack (Storage)", 3),
            new BarDefinition("bar_bronze_stack", "vfx_bar_bronze_stack_destroyed", "Bronze", "DSF_BronzeStack", "Bronze Stack (Storage)", 3),
            new BarDefinition("bar_iron_stack", "vfx_bar_iron_stack_destroyed", "Iron", "DSF_IronStack", "Iron Stack (Storage)", 3),
            new BarDefinition("bar_silver_stack", "vfx_bar_silver_stack_destroyed", "Silver", "DSF_SilverStack", "Silver Stack (Storage)", 3),
            new BarDefinition("bar_blackmetal_stack", "vfx_bar_blackmetal_stack_destroyed", "BlackMetal", "DSF_BlackMetalStack", "Black Metal Stack (Storage)", 3),
            new BarDefinition("bar_flametal_stack", "vfx_bar_flametal_stack_destroyed", "FlametalNew", "DSF_FlametalStack", "Flametal Stack (Storage)", 3),
            new BarDefinition("bar_ancientmetal_stack", "vfx_bar_ancientmetal_stack_destroyed", "Flametal", "DSF_AncientMetalStack", "Ancient Metal Stack (Storage)", 3),
            new BarDefinition("bar_gold_stack", "vfx_bar_gold_stack_destroyed", "Gold", "DSF_BloodgoldStack", "Bloodgold Stack (Storage)", 3),
            new BarDefinition("bar_tin_stack", "vfx_bar_tin_stack_destroyed", "Tin", "DSF_TinStack", "Tin Stack (Storage)", 3)
        };

        /// <summary>
        /// Ten piles; arguments are base pile, material source, resource item, new prefab name,
        /// display name and cost, optionally followed by scale, default shape, size, height and
        /// config section names.
        /// </summary>
        private readonly List<TemplateDefinition> templateDefinitions = new List<TemplateDefinition>
        {
            new TemplateDefinition("coal_pile", "CopperOre", "CopperOre", "DSF_CopperOrePile", "Copper Ore Pile (Storage)", 10),
            new TemplateDefinition("coal_pile", "CopperScrap", "CopperScrap", "DSF_CopperScrapPile", "Copper Scrap Pile (Storage)", 10),
            new TemplateDefinition("coal_pile", "TinOre", "TinOre", "DSF_TinOrePile", "Tin Ore Pile (Storage)", 10),
            new TemplateDefinition("blackmarble_pile", "BronzeScrap", "BronzeScrap", "DSF_BronzeScrapPile", "Bronze Scrap Pile (Storage)", 10, 0.6f,
                configSectionName: "Bronze Scrap Pile (Storage)", legacyConfigSectionName: "Scrap Bronze Pile (Storage)"),
            new TemplateDefinition("blackmarble_pile", "IronOre", "IronOre", "DSF_IronOrePile", "Iron Ore Pile (Storage)", 10, 0.6f),
            new TemplateDefinition("blackmarble_pile", "IronScrap", "IronScrap", "DSF_IronScrapPile", "Iron Scrap Pile (Storage)", 10, 0.6f,
                configSectionName: "Iron Scrap Pile (Storage)", legacyConfigSectionName: "Scrap Iron Pile (Storage)"),
            new TemplateDefinition("coal_pile", "SilverOre", "SilverOre", "DSF_SilverOrePile", "Silver Ore Pile (Storage)", 10),
            new TemplateDefinition("blackmarble_pile", "BlackMetalScrap", "BlackMetalScrap", "DSF_BlackMetalScrapPile", "Black Metal Scrap Pile (Storage)", 10, 0.6f),
            new TemplateDefinition("stone_pile", "FlametalOreNew", "FlametalOreNew", "DSF_FlametalOrePile", "Flametal Ore Pile (Storage)", 10, 1f, "Coal", 2f, 0.8f),
            new TemplateDefinition("stone_pile", "GoldOre", "GoldOre", "DSF_PetrifiedTissuePile", "Petrified Tissue Pile (Storage)", 10)
        };

        /// <summary>
        /// Immutable description of one bar stack, read by TryRegisterBarStack.
        /// </summary>
        private sealed class BarDefinition
        {
            public string BasePiecePrefab { get; }
            public string DestroyedVfxPrefab { get; }
            public string ResourceItemPrefab { get; }
            public string NewPrefabName { get; }
            public string DisplayName { get; }
            public int BuildCost { get; }

            public BarDefinition(
                string basePiecePrefab,
                string destroyedVfxPrefab,
                string resourceItemPrefab,
                string newPrefabName,
                string displayName,
                int buildCost)
            {
                BasePiecePrefab = basePiecePrefab;
                DestroyedVfxPrefab = destroyedVfxPrefab;
                ResourceItemPrefab = resourceItemPrefab;
                NewPrefabName = newPrefabName;
                DisplayName = displayName;
                BuildCost = buildCost;
            }
        }

        /// <summary>
        /// Immutable description of one pile, read by TryRegisterTemplatePile, AttachAppearance and
        /// FindLegacyConfigSection.
        /// </summary>
        private sealed class TemplateDefinition
        {
            public string BasePilePrefab { get; }
            public string MaterialSourcePrefab { get; }
            public string ResourceItemPrefab { get; }
            public string NewPrefabName { get; }
            public string DisplayName { get; }
            public int BuildCost { get; }
            public float LocalScaleMultiplier { get; }
            public string DefaultShape { get; }
            public float DefaultSize { get; }
            public float DefaultHeight { get; }
            public string ConfigSectionName { get; }
            public string LegacyConfigSectionName { get; }

            public TemplateDefinition(
                string basePilePrefab,
                string materialSourcePrefab,
                string resourceItemPrefab,
                string newPrefabName,
                string displayName,
                int buildCost,
                float localScaleMultiplier = 1f,
                string defaultShape = null,
                float defaultSize = 1f,
                float defaultHeight = 1f,
                string configSectionName = null,
                string legacyConfigSectionName = null)
            {
                BasePilePrefab = basePilePrefab;
                MaterialSourcePrefab = materialSourcePrefab;
                ResourceItemPrefab = resourceItemPrefab;
                NewPrefabName = newPrefabName;
                DisplayName = displayName;
                BuildCost = buildCost;
                LocalScaleMultiplier = localScaleMultiplier;
                DefaultShape = defaultShape;
                DefaultSize = defaultSize;
                DefaultHeight = defaultHeight;
                // A missing or empty section name falls back to the display name, so most piles
                // keep settings under their display name.
                ConfigSectionName = string.IsNullOrEmpty(configSectionName)
                    ? displayName
                    : configSectionName;
                LegacyConfigSectionName = legacyConfigSectionName;
            }
        }
        /// <summary>
        /// Vertical offset added to the holder of obsidian pile visuals; it is negative, so those
        /// visuals sit lower.
        /// </summary>
        internal const float ObsidianVisualGroundOffset = -0.0508f;
        /// <summary>
        /// Upper bound for both the config range and the clamp in MaxVisualBarsPerStack.
        /// </summary>
        internal const int AbsoluteMaxVisualBarsPerStack = 400;
    }
}

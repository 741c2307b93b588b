/*
 * Binds the BepInEx settings for one config section that describe how the next placed ore/scrap
 * pile or metal bar stack will look, and turns them into an AppearanceSnapshot through Capture.
 * Before each Bind, the constructor reads raw lines from the config file so values stored under
 * older key names or a legacy section carry over. For piles, SettingChanged handlers and the
 * polled SynchronizePresetSelection keep the Preset entry consistent with the individual values,
 * with the updatingPreset flag stopping the two directions from re-triggering each other. For bar
 * stacks, the arrangement is normalized and the dimensions shrink until the drawn bar count fits
 * the plugin's cap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace DynamicStorageForge
{
    /// <summary>
    /// One instance serves one section, and isBar, fixed at construction, decides which entries
    /// exist. Material, Finish and Looks Full At are bound for both kinds; the other entries exist
    /// for only one kind and stay null for the other, which Capture and the guards check.
    /// </summary>
    internal sealed class AppearanceSettings
    {
        /// <summary>
        /// Display names for the Flint and Obsidian layouts; DisplayLayoutName maps the bare saved
        /// names onto these so they match the Layout choice list.
        /// </summary>
        internal const string FlintExperimentalLayout = "Flint - Experimental";
        internal const string ObsidianExperimentalLayout = "Obsidian - Experimental";
        /// <summary>
        /// Pile material choice that means no override. Bars use "Default" instead, and an older
        /// pile value of "Default" is rewritten to this in the constructor.
        /// </summary>
        internal const string ModelDefaultMaterial = "Model Default";

        readonly bool isBar;
        /// <summary>
        /// Bars leave preset, shape, model and the four float entries on the next line null. Piles
        /// leave barArrangement, fillBasis and the three dimension entries null. Material, finish
        /// and looksFullAt are always bound.
        /// </summary>
        readonly ConfigEntry<string> preset, shape, model, material;
        readonly ConfigEntry<float> layoutScale, layoutHeight, modelScale, visualVerticalOffset;
        readonly ConfigEntry<string> finish, barArrangement, fillBasis, looksFullAt;
        readonly ConfigEntry<int> barAcross, barDeep, barLayers;
        /// <summary>
        /// Set while this class writes preset or appearance entries itself, so the SettingChanged
        /// handlers those writes raise return early instead of recomputing mid-update.
        /// </summary>
        bool updatingPreset;
        /// <summary>
        /// Preset value and appearance signature as last recorded; SynchronizePresetSelection
        /// compares against these to tell which side changed since the last sync.
        /// </summary>
        string observedPresetValue;
        string observedAppearanceSignature;
        /// <summary>
        /// Re-entrancy guard for SanitizeBarDimensions, whose own writes raise the bar
        /// SettingChanged events.
        /// </summary>
        bool updatingBarDimensions;
        /// <summary>
        /// For a pile section, holds the default preset first and then the section-specific extras;
        /// stays empty for bars.
        /// </summary>
        readonly List<PileAppearancePreset> pilePresets = new List<PileAppearancePreset>();
        /// <summary>
        /// Maps material display names to prefab names. Its keys form the Material choice list
        /// after the leading no-override entry, and ore and bar materials share it.
        /// </summary>
        internal static readonly Dictionary<string, string> MaterialSources = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Copper Ore", "CopperOre" }, { "Copper Scrap", "CopperScrap" }, { "Tin Ore", "TinOre" },
            { "Scrap Bronze", "BronzeScrap" }, { "Scrap Iron", "IronScrap" }, { "Iron Ore", "IronOre" },
            { "Silver Ore", "SilverOre" }, { "Black Metal Scrap", "BlackMetalScrap" }, { "Petrified Tissue", "GoldOre" },
            { "Flametal Ore", "FlametalOreNew" }, { "Glowing Metal Ore", "FlametalOre" },
            { "Flint", "Flint" }, { "Coal", "Coal" }, { "Stone", "Stone" }, { "Black Marble", "BlackMarble" },
            { "Obsidian", "Obsidian" }, { "Copper Bars", "Copper" }, { "Tin Bars", "Tin" }, { "Bronze Bars", "Bronze" }, { "Iron Bars", "Iron" }, { "Silver Bars", "Silver" }, { "Black Metal Bars", "BlackMetal" }, { "Bloodgold Bars", "Gold" }, { "Flametal Bars", "FlametalNew" }, { "Ancient Metal Bars", "Flametal" }
        };
        /// <summary>
        /// Model choices for piles: the ore, scrap and stone subset of MaterialSources with the
        /// same prefab values, so bars are not offered as models.
        /// </summary>
        internal static readonly Dictionary<string, string> ModelSources = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "Copper Ore", "CopperOre" }, { "Copper Scrap", "CopperScrap" }, { "Tin Ore", "TinOre" }, { "Scrap Bronze", "BronzeScrap" }, { "Scrap Iron", "IronScrap" }, { "Iron Ore", "IronOre" }, { "Silver Ore", "SilverOre" }, { "Black Metal Scrap", "BlackMetalScrap" }, { "Petrified Tissue", "GoldOre" }, { "Flametal Ore", "FlametalOreNew" }, { "Glowing Metal Ore", "FlametalOre" },
            { "Flint", "Flint" }, { "Coal", "Coal" }, { "Stone", "Stone" }, { "Black Marble", "BlackMarble" }, { "Obsidian", "Obsidian" }
        };

        /// <summary>
        /// Example: "Obsidian" becomes "Obsidian - Experimental". Any other value, including null,
        /// is returned unchanged.
        /// </summary>
        internal static string DisplayLayoutName(string layout)
        {
            if (string.Equals(layout, "Flint", StringComparison.Ordinal)) return FlintExperimentalLayout;
            if (string.Equals(layout, "Obsidian", StringComparison.Ordinal)) return ObsidianExperimentalLayout;
            return layout;
        }

        /// <summary>
        /// Reverse lookup by prefab value, ordinal and case-sensitive. Example: "FlametalOre"
        /// returns "Glowing Metal Ore", while "FlametalOreNew" returns "Flametal Ore". Returns null
        /// when no entry matches, and the constructor then uses the first model key.
        /// </summary>
        internal static string ModelNameForPrefab(string prefabName)
        {
            foreach (KeyValuePair<string, string> model in ModelSources)
                if (string.Equals(model.Value, prefabName, StringComparison.Ordinal))
                    return model.Key;
            return null;
        }

        internal string SectionName { get; }

        /// <summary>
        /// legacySection, when given, is a second section searched for any key missing from
        /// section. Raw file reads happen before each Bind, and event handlers are attached only
        /// after the values are adjusted, so the constructor's own assignments trigger no handler
        /// work.
        /// </summary>
        internal AppearanceSettings(ConfigFile config, string section, bool isBar, string nativeShape, string defaultShape, string defaultModelPrefab,
            float defaultSize, float defaultHeight, string legacySection = null)
        {
            this.isBar = isBar;
            SectionName = section;
            // Returns the raw text saved under key in this section. Only when nothing is found
            // here does it fall back to the legacy section, and it gives null when neither section
            // has the key.
            Func<string, string> read = (key) =>
            {
                string value = ReadSavedValue(config, section, key);
                return value != null || string.IsNullOrEmpty(legacySection) ? value : ReadSavedValue(config, legacySection, key);
            };
            // Same fallback as read, but for numbers. A value that is present but unparsable
            // counts as missing, so the legacy section is tried next.
            Func<string, float?> readFloat = (key) =>
            {
                float? value = ReadSavedFloat(config, section, key);
                return value.HasValue || string.IsNullOrEmpty(legacySection) ? value : ReadSavedFloat(config, legacySection, key);
            };
            // Model name for the generic default preset, derived from the prefab. An unknown
            // prefab uses the first key that ModelSources enumerates.
            string defaultModel = ModelNameForPrefab(defaultModelPrefab) ?? ModelSources.Keys.First();
            PileAppearancePreset defaultPreset = null;
            if (!isBar)
            {
                // A blank defaultShape falls back to nativeShape as the layout of the generic
                // default preset; named sections ignore both and use their own recipe.
                defaultPreset = CreateDefaultPreset(section, string.IsNullOrEmpty(defaultShape) ? nativeShape : defaultShape, defaultModel, defaultSize, defaultHeight);
                pilePresets.Add(defaultPreset);
                AddAdditionalPresets(section, pilePresets);
            }

            if (!isBar)
            {
                // The choice list starts with the native layout under its display name, followed
                // by the fixed suggestions minus that one, so nothing is listed twice. Example:
                // native "Stone" gives Stone, Coal, Black Marble, Grausten, then the two
                // experimental layouts.
                string nativeDisplay = DisplayLayoutName(nativeShape);
                List<string> shapeChoices = new List<string> { nativeDisplay };
                foreach (string suggestion in new[] { "Coal", "Stone", "Black Marble", "Grausten", AppearanceSettings.FlintExperimentalLayout, AppearanceSettings.ObsidianExperimentalLayout })
                    if (suggestion != nativeDisplay) shapeChoices.Add(suggestion);
                // The current "Layout" key wins over the older "Mesh Shape". A missing value, or
                // one outside the choice list, falls back to the default preset's layout.
                string savedLayout = DisplayLayoutName(read("Layout") ?? read("Mesh Shape"));
                string initialLayout = shapeChoices.Contains(savedLayout)
                    ? savedLayout
                    : defaultPreset.Layout;
                shape = config.Bind(section, "Layout", initialLayout, new ConfigDescription(
                    "Pile placement / fill framework for the next pile. This changes where models sit, not which model is used.",
                    new AcceptableValueList<string>(shapeChoices.ToArray()), new ConfigurationManagerAttributes { Order = 90 }));
            }
            else
            {
                // Read before Bind so that a legacy arrangement name such as "Vanilla" or
                // "Aligned", which is not in the choice list, can be normalized and assigned
                // below.
                string savedArrangement = read("Bar Arrangement");
                barArrangement = config.Bind(section, "Bar Arrangement", "Vanilla Cross-Stacked",
                    new ConfigDescription(
                        "Visual arrangement saved into each newly placed bar stack. Cross-stacked styles alternate each layer by 90 degrees; Parallel Rows keeps every bar facing the same direction. " +
                        "Brick Stacked alternates full layers with centered N-1 layers so bars bridge the joins below instead of hanging over empty space. The Sideways brick variants use the same bond on the other horizontal axis. " +
                        "Misaligned variants keep the same structure but add small deterministic hand-stacked variation.",
                        new AcceptableValueList<string>(new[] { "Vanilla Cross-Stacked", "Misaligned Cross-Stacked", "Parallel Rows", "Misaligned Parallel Rows", "Brick Stacked", "Misaligned Brick Stacked", "Brick Stacked Sideways", "Misaligned Brick Stacked Sideways" }),
                        new ConfigurationManagerAttributes { Order = 100 }));
                barArrangement.Value = NormalizeBarArrangement(string.IsNullOrEmpty(savedArrangement) ? barArrangement.Value : savedArrangement);
                // Raw reads tell whether each dimension was ever saved; when one was not, older
                // "Columns" and "Rows" keys are tried below.
                string savedAcross = read("Bars Across");
                string savedDeep = read("Bars Deep");
                string savedLayers = read("Layers High");
                barAcross = config.Bind(section, "Bars Across", 2,
                    new ConfigDescription("Horizontal footprint from left to right. Cross-stacked arrangements use 2x2 woven modules, so odd values are rounded down to the nearest even value (minimum 2). The server-wide visual bar cap is set in General Settings.", new AcceptableValueRange<int>(1, 12), new ConfigurationManagerAttributes { Order = 90 }));
                barDeep = config.Bind(section, "Bars Deep", 2,
                    new ConfigDescription("Horizontal footprint from front to back. Cross-stacked and Brick Stacked arrangements require an even depth, so odd values are rounded down to the nearest even value (minimum 2). Other arrangements can use any value from 1 to 12. The server-wide visual bar cap is set in General Settings.", new AcceptableValueRange<int>(1, 12), new ConfigurationManagerAttributes { Order = 80 }));
                barLayers = config.Bind(section, "Layers High", 5,
                    new ConfigDescription("Number of vertical layers when the visual is full. The server-wide visual bar cap is set in General Settings.", new AcceptableValueRange<int>(1, 20), new ConfigurationManagerAttributes { Order = 70 }));
                int legacyAcross;
                // An old "Columns" value becomes Bars Across, clamped to 1..12. An unparsable
                // value leaves the bound value in place.
                if (string.IsNullOrEmpty(savedAcross) && int.TryParse(read("Columns"), out legacyAcross)) barAcross.Value = Mathf.Clamp(legacyAcross, 1, 12);
                int legacyRows;
                // An old "Rows" value becomes Layers High, clamped to 1..20.
                if (string.IsNullOrEmpty(savedLayers) && int.TryParse(read("Rows"), out legacyRows)) barLayers.Value = Mathf.Clamp(legacyRows, 1, 20);
                // Without a saved depth in either section, the depth is forced to 2, whatever Bind
                // returned.
                if (string.IsNullOrEmpty(savedDeep)) barDeep.Value = 2;
                // Normalizes again and fits the dimensions to the cap before the handlers are
                // attached, so this initial cleanup raises no handler work.
                barArrangement.Value = NormalizeBarArrangement(barArrangement.Value);
                SanitizeBarDimensions();
                // Any change to the arrangement or a dimension re-runs the sanitizer, because each
                // one affects the visual count; switching to a cross-stacked arrangement, for
                // example, rounds an odd width down.
                barArrangement.SettingChanged += OnBarLayoutValueChanged;
                barAcross.SettingChanged += OnBarLayoutValueChanged;
                barDeep.SettingChanged += OnBarLayoutValueChanged;
                barLayers.SettingChanged += OnBarLayoutValueChanged;
            }

            if (!isBar)
            {
                // The null check substitutes an empty string because Dictionary.ContainsKey throws
                // on a null key. An unknown or missing model falls back to the default preset's
                // model.
                string savedModel = read("Model");
                model = config.Bind(section, "Model", ModelSources.ContainsKey(savedModel ?? string.Empty) ? savedModel : defaultPreset.Model, new ConfigDescription(
                    "Actual item model repeated through the selected pile layout for the next placement.",
                    new AcceptableValueList<string>(ModelSources.Keys.ToArray()), new ConfigurationManagerAttributes { Order = 60, IsAdvanced = true }));
            }

            if (isBar)
            {
                // Fill basis comes from this section, else from the older global key in the
                // Storage Capacity section, else "Occupied Slots". The chosen text passes through
                // the plugin's normalizer before it becomes the Bind default.
                string fillSource = read("Fill Based On") ??
                    ReadSavedValue(config, "Storage Capacity", "Ingot Stack Fill Based On") ?? "Occupied Slots";
                // Looks Full At follows the same chain, using the older ingot key and a final
                // default of "100%".
                string fullAtSource = read("Looks Full At") ??
                    ReadSavedValue(config, "Storage Capacity", "Ingot Stack Looks Full At") ?? "100%";
                fillBasis = config.Bind(section, "Fill Based On",
                    DynamicStorageForgePlugin.NormalizeBarFillBasis(fillSource),
                    new ConfigDescription("How this stack's visual growth is measured. Occupied Slots counts used inventory slots; Stored Bar Count uses the actual number of ingots stored. Saved into each placed stack.",
                        new AcceptableValueList<string>(new[] { "Occupied Slots", "Stored Bar Count" }),
                        new ConfigurationManagerAttributes { Order = 50 }));
                looksFullAt = config.Bind(section, "Looks Full At",
                    DynamicStorageForgePlugin.NormalizeBarLooksFullAt(fullAtSource),
                    new ConfigDescription("How quickly this stack reaches its fully configured visual. 50% means the visual is full at half of the selected fill basis; Always Full disables dynamic visual fill. Saved into each placed stack.",
                        new AcceptableValueList<string>(new[] { "10%", "25%", "50%", "75%", "100%", "Always Full" }),
                        new ConfigurationManagerAttributes { Order = 45 }));
            }
            else
            {
                // Pile version of the same chain, using the older Ore Pile key and a final default
                // of "Match Storage Capacity".
                string fullAtSource = read("Looks Full At") ??
                    ReadSavedValue(config, "Storage Capacity", "Ore Pile Looks Full At") ?? "Match Storage Capacity";
                looksFullAt = config.Bind(section, "Looks Full At",
                    DynamicStorageForgePlugin.NormalizePileLooksFullAt(fullAtSource),
                    new ConfigDescription(
                        "How quickly this pile reaches its full visual. Match Storage Capacity follows the real slot capacity; 10/20/40/60 slots reaches full at that many occupied slots; Always Full disables dynamic visual fill. Saved into each placed pile.",
                        new AcceptableValueList<string>(new[] { "Match Storage Capacity", "10 slots", "20 slots", "40 slots", "60 slots", "Always Full" }),
                        new ConfigurationManagerAttributes { Order = 10 }));
            }

            // Material choices: a leading no-override entry ("Default" for bars, "Model Default"
            // for piles), followed by every MaterialSources key.
            List<string> materials = new List<string> { isBar ? "Default" : AppearanceSettings.ModelDefaultMaterial };
            materials.AddRange(MaterialSources.Keys);
            string savedMaterial = read("Material");
            // A saved material outside that list falls back to "Default" for bars or to the
            // default preset's material for piles.
            material = config.Bind(section, "Material", materials.Contains(savedMaterial) ? savedMaterial : isBar ? "Default" : defaultPreset.Material, new ConfigDescription(
                isBar ? "Vanilla material for the next placement. Default keeps the stack's native material." : "Material override for the next placement. Model Default uses the native material of whichever Model is selected.",
                new AcceptableValueList<string>(materials.ToArray()), new ConfigurationManagerAttributes { Order = 40, IsAdvanced = true }));
            // Maps the older pile value "Default", which the pile list lacks, explicitly to Model
            // Default.
            if (!isBar && string.Equals(savedMaterial, "Default", StringComparison.Ordinal)) material.Value = AppearanceSettings.ModelDefaultMaterial;
            if (!isBar)
            {
                // Each float uses a fallback chain: the current key, then an older key, then the
                // default preset. Example: a file with only Size = 1.3 gives Layout Scale 1.3; if
                // Layout Scale = 1.1 is also saved, 1.1 wins.
                float sizeSource = readFloat("Size") ?? defaultPreset.LayoutScale;
                float heightSource = readFloat("Height") ?? defaultPreset.LayoutHeight;
                float layoutScaleSource = readFloat("Layout Scale") ?? sizeSource;
                float layoutHeightSource = readFloat("Layout Height") ?? heightSource;
                float modelScaleSource = readFloat("Model Scale") ?? defaultPreset.ModelScale;

                layoutScale = config.Bind(section, "Layout Scale", layoutScaleSource, new ConfigDescription(
                    "Scales the spacing / footprint of the pile layout without enlarging the individual models.",
                    new AcceptableValueRange<float>(0.5f, 3f), new ConfigurationManagerAttributes { Order = 80 }));
                layoutHeight = config.Bind(section, "Layout Height", layoutHeightSource, new ConfigDescription(
                    "Scales only the vertical spacing of the pile layout. The individual item models are not stretched.",
                    new AcceptableValueRange<float>(0.5f, 1.5f), new ConfigurationManagerAttributes { Order = 70 }));
                modelScale = config.Bind(section, "Model Scale", modelScaleSource,
                    new ConfigDescription("Uniformly scales each repeated item model without changing the pile layout spacing. 1.0 matches that item's native dropped-world size.", new AcceptableValueRange<float>(0.5f, 3f), new ConfigurationManagerAttributes { Order = 50 }));
                // Tries the current key, then the older "Visual Y Offset", then the preset's
                // offset.
                float visualOffsetSource = readFloat("Visual Vertical Offset") ?? readFloat("Visual Y Offset") ?? defaultPreset.VisualVerticalOffset;
                visualVerticalOffset = config.Bind(section, "Visual Vertical Offset", visualOffsetSource, new ConfigDescription(
                    "Moves only the pile visuals vertically after layout/model scaling. Negative values sink floating models; the piece root and container stay in place.",
                    new AcceptableValueRange<float>(-0.5f, 0.5f), new ConfigurationManagerAttributes { Order = 20 }));
            }
            // Read before Bind so the saved text can be checked against the current list and old
            // names mapped below.
            string finishSource = read("Finish");
            finish = config.Bind(section, "Finish", isBar ? "As Material" : defaultPreset.Finish, new ConfigDescription("Advanced material finish for the visible models. Matte/Satin/Glossy adjust smoothness; Metallic and Polished Metal also force a metallic response. Debug Emissive is an intentionally extreme bright test used to verify that finish changes are reaching the rendered model.", new AcceptableValueList<string>("As Material", "Matte", "Satin", "Glossy", "Metallic", "Polished Metal", "Debug Emissive"),
                new ConfigurationManagerAttributes { Order = 30, IsAdvanced = true }));
            // A finish from the current list carries over like the other keys; "Original" and
            // "Shiny" are old finish names mapped onto the current list.
            if (finish.Description.AcceptableValues.IsValid(finishSource)) finish.Value = finishSource;
            if (finishSource == "Original") finish.Value = "As Material";
            if (finishSource == "Shiny") finish.Value = "Glossy";
            if (!isBar)
            {
                // Choices are the section's preset names in list order, with "Custom" last.
                List<string> presetNames = pilePresets.Select(entry => entry.Name).ToList();
                presetNames.Add("Custom");
                preset = config.Bind(section, "Preset", defaultPreset.Name, new ConfigDescription(
                    "Curated appearance recipe. Selecting a preset populates the settings below; changing any individual value automatically changes this to Custom.",
                    new AcceptableValueList<string>(presetNames.ToArray()), new ConfigurationManagerAttributes { Order = 100 }));
                // Aligns the preset with the values just loaded: it becomes the name of a matching
                // preset, otherwise Custom. A saved preset name whose values no longer match it is
                // therefore corrected.
                RefreshPresetFromValues();
                // Handlers are attached only now. A preset change copies its recipe into the
                // values, and any value change re-derives the preset name.
                preset.SettingChanged += OnPresetChanged;
                shape.SettingChanged += OnAppearanceValueChanged;
                model.SettingChanged += OnAppearanceValueChanged;
                material.SettingChanged += OnAppearanceValueChanged;
                layoutScale.SettingChanged += OnAppearanceValueChanged;
                layoutHeight.SettingChanged += OnAppearanceValueChanged;
                modelScale.SettingChanged += OnAppearanceValueChanged;
                visualVerticalOffset.SettingChanged += OnAppearanceValueChanged;
                finish.SettingChanged += OnAppearanceValueChanged;
                looksFullAt.SettingChanged += OnAppearanceValueChanged;
                // Baseline for the change detection in SynchronizePresetSelection.
                RememberObservedPresetState();
            }
        }

        /// <summary>
        /// Recognizes the four scrap pile sections by exact name. It returns the native model, the
        /// ore model used by the Stone (Ore Model) preset, and the scrap material that preset
        /// keeps. For any other section the outputs are null and the result is false. Example:
        /// "Bronze Scrap Pile (Storage)" gives Scrap Bronze, Copper Ore and Scrap Bronze.
        /// </summary>
        static bool TryGetScrapPresetProfile(string section, out string nativeModel, out string oreModel, out string material)
        {
            nativeModel = null;
            oreModel = null;
            material = null;

            if (string.Equals(section, "Copper Scrap Pile (Storage)", StringComparison.Ordinal))
            {
                nativeModel = "Copper Scrap";
                oreModel = "Copper Ore";
                material = "Copper Scrap";
                return true;
            }

            if (string.Equals(section, "Bronze Scrap Pile (Storage)", StringComparison.Ordinal))
            {
                nativeModel = "Scrap Bronze";
                oreModel = "Copper Ore";
                material = "Scrap Bronze";
                return true;
            }

            if (string.Equals(section, "Iron Scrap Pile (Storage)", StringComparison.Ordinal))
            {
                nativeModel = "Scrap Iron";
                oreModel = "Iron Ore";
                material = "Scrap Iron";
                return true;
            }

            if (string.Equals(section, "Black Metal Scrap Pile (Storage)", StringComparison.Ordinal))
            {
                nativeModel = "Black Metal Scrap";
                oreModel = "Copper Ore";
                material = "Black Metal Scrap";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Picks a section-specific default recipe by exact section name. Otherwise it builds a
        /// generic one from the caller's layout, model, scale and height, with model scale 1 and
        /// offset 0. Black Metal Scrap is tested before the shared scrap profile so that it gets
        /// the Obsidian default rather than Black Marble.
        /// </summary>
        static PileAppearancePreset CreateDefaultPreset(string section, string fallbackLayout, string defaultModel, float defaultLayoutScale, float defaultLayoutHeight)
        {
            if (string.Equals(section, "Copper Ore Pile (Storage)", StringComparison.Ordinal))
                return new PileAppearancePreset("Default (Coal)", "Coal", "Copper Ore", AppearanceSettings.ModelDefaultMaterial, "As Material", 1.4f, 0.8f, 1f, 0.05f, "Match Storage Capacity");
            if (string.Equals(section, "Black Metal Scrap Pile (Storage)", StringComparison.Ordinal))
                return new PileAppearancePreset("Default (Obsidian)", AppearanceSettings.ObsidianExperimentalLayout, "Black Metal Scrap", AppearanceSettings.ModelDefaultMaterial, "As Material", 1f, 0.9f, 1.1f, 0f, "Match Storage Capacity");

            string nativeModel, oreModel, material;
            if (TryGetScrapPresetProfile(section, out nativeModel, out oreModel, out material))
                return new PileAppearancePreset("Default (Black Marble)", "Black Marble", nativeModel, AppearanceSettings.ModelDefaultMaterial, "As Material", 0.8f, 0.5f, 1f, 0f, "Match Storage Capacity");

            if (string.Equals(section, "Tin Ore Pile (Storage)", StringComparison.Ordinal))
                return new PileAppearancePreset("Default (Grausten)", "Grausten", "Tin Ore", AppearanceSettings.ModelDefaultMaterial, "As Material", 0.8f, 0.75f, 1f, 0.03f, "Match Storage Capacity");
            if (string.Equals(section, "Iron Ore Pile (Storage)", StringComparison.Ordinal))
                return new PileAppearancePreset("Default (Stone)", "Stone", "Iron Ore", AppearanceSettings.ModelDefaultMaterial, "As Material", 1.2f, 0.75f, 1f, 0.07f, "Match Storage Capacity");
            if (string.Equals(section, "Silver Ore Pile (Storage)", StringComparison.Ordinal))
                return new PileAppearancePreset("Default (Black Marble)", "Black Marble", "Silver Ore", AppearanceSettings.ModelDefaultMaterial, "As Material", 1.211f, 0.92f, 1f, 0.05f, "Match Storage Capacity");
            if (string.Equals(section, "Flametal Ore Pile (Storage)", StringComparison.Ordinal))
                return new PileAppearancePreset("Default (Coal)", "Coal", "Flametal Ore", AppearanceSettings.ModelDefaultMaterial, "As Material", 2f, 1f, 1f, 0.15f, "Match Storage Capacity");
            if (string.Equals(section, "Petrified Tissue Pile (Storage)", StringComparison.Ordinal))
                return new PileAppearancePreset("Default (Stone)", "Stone", "Petrified Tissue", AppearanceSettings.ModelDefaultMaterial, "As Material", 1.2f, 1.05f, 1f, 0.03f, "Match Storage Capacity");

            // An empty fallback layout becomes Coal. The display name serves both in the preset
            // name and as its layout, so "Flint" yields "Default (Flint - Experimental)".
            string displayLayout = DisplayLayoutName(string.IsNullOrEmpty(fallbackLayout) ? "Coal" : fallbackLayout);
            return new PileAppearancePreset(
                "Default (" + displayLayout + ")",
                displayLayout,
                defaultModel,
                AppearanceSettings.ModelDefaultMaterial,
                "As Material",
                defaultLayoutScale,
                defaultLayoutHeight,
                1f,
                0f,
                "Match Storage Capacity");
        }

        /// <summary>
        /// Appends the alternative recipes after the default. Sections with no match add none,
        /// leaving only the default and Custom to choose from.
        /// </summary>
        static void AddAdditionalPresets(string section, List<PileAppearancePreset> presets)
        {
            if (presets == null) return;

            if (string.Equals(section, "Copper Ore Pile (Storage)", StringComparison.Ordinal))
            {
                presets.Add(new PileAppearancePreset("Stone", "Stone", "Copper Ore", AppearanceSettings.ModelDefaultMaterial, "As Material", 1.3f, 0.8f, 1f, 0.03f, "Match Storage Capacity"));
                return;
            }

            string nativeModel, oreModel, material;
            if (TryGetScrapPresetProfile(section, out nativeModel, out oreModel, out material))
            {
                // Black Metal Scrap's default is already Obsidian, so it gets Black Marble here
                // and skips the Obsidian entry below; the other scrap sections get Obsidian
                // instead.
                if (string.Equals(section, "Black Metal Scrap Pile (Storage)", StringComparison.Ordinal))
                    presets.Add(new PileAppearancePreset("Black Marble", "Black Marble", nativeModel, AppearanceSettings.ModelDefaultMaterial, "As Material", 0.8f, 0.5f, 1f, 0f, "Match Storage Capacity"));
                // Pairs the profile's ore model with its scrap material; Iron Scrap, for example,
                // shows Iron Ore models in the Scrap Iron material.
                presets.Add(new PileAppearancePreset("Stone (Ore Model)", "Stone", oreModel, material, "As Material", 1.08216f, 0.75821f, 0.85915f, 0.02582f, "Match Storage Capacity"));
                if (!string.Equals(section, "Black Metal Scrap Pile (Storage)", StringComparison.Ordinal))
                    presets.Add(new PileAppearancePreset("Obsidian", AppearanceSettings.ObsidianExperimentalLayout, nativeModel, AppearanceSettings.ModelDefaultMaterial, "As Material", 1f, 0.9f, 1.1f, 0f, "Match Storage Capacity"));
                presets.Add(new PileAppearancePreset("Flint", AppearanceSettings.FlintExperimentalLayout, nativeModel, AppearanceSettings.ModelDefaultMaterial, "As Material", 1f, 1f, 1f, -0.1f, "Match Storage Capacity"));
                return;
            }

            if (string.Equals(section, "Tin Ore Pile (Storage)", StringComparison.Ordinal))
            {
                presets.Add(new PileAppearancePreset("Stone", "Stone", "Tin Ore", AppearanceSettings.ModelDefaultMaterial, "As Material", 1.05f, 0.9f, 1f, 0.03f, "Match Storage Capacity"));
                presets.Add(new PileAppearancePreset("Coal", "Coal", "Tin Ore", AppearanceSettings.ModelDefaultMaterial, "As Material", 1f, 1f, 1f, 0.13f, "Match Storage Capacity"));
                return;
            }

            if (string.Equals(section, "Silver Ore Pile (Storage)", StringComparison.Ordinal))
            {
                presets.Add(new PileAppearancePreset("Coal", "Coal", "Silver Ore", AppearanceSettings.ModelDefaultMaterial, "Satin", 1f, 1f, 1f, 0f, "Match Storage Capacity"));
                return;
            }

            if (string.Equals(section, "Flametal Ore Pile (Storage)", StringComparison.Ordinal))
            {
                presets.Add(new PileAppearancePreset("Grausten", "Grausten", "Flametal Ore", AppearanceSettings.ModelDefaultMaterial, "As Material", 1.4f, 1.1f, 1f, 0f, "Match Storage Capacity"));
                presets.Add(new PileAppearancePreset(AppearanceSettings.FlintExperimentalLayout, AppearanceSettings.FlintExperimentalLayout, "Flametal Ore", AppearanceSettings.ModelDefaultMaterial, "As Material", 1.81f, 1.3f, 1f, -0.1f, "Match Storage Capacity"));
                presets.Add(new PileAppearancePreset("Stone (Glowing Model)", "Stone", "Glowing Metal Ore", AppearanceSettings.ModelDefaultMaterial, "As Material", 1.75f, 1f, 1f, 0.05f, "Match Storage Capacity"));
                return;
            }

            if (string.Equals(section, "Petrified Tissue Pile (Storage)", StringComparison.Ordinal))
                presets.Add(new PileAppearancePreset("Coal", "Coal", "Petrified Tissue", AppearanceSettings.ModelDefaultMaterial, "As Material", 1.48f, 0.95f, 1f, 0.06f, "Match Storage Capacity"));
        }

        /// <summary>
        /// The user picked a preset, so it is copied into the values, or only the name is
        /// re-derived for Custom or an unknown name. The new state is then recorded so the next
        /// poll sees no change.
        /// </summary>
        void OnPresetChanged(object sender, EventArgs args)
        {
            if (updatingPreset || isBar || preset == null) return;
            ApplySelectedPresetOrRefresh();
            RememberObservedPresetState();
        }

        /// <summary>
        /// Ignored while the class writes values itself. Otherwise a manual edit re-derives the
        /// preset name, which turns it to Custom unless the values equal a preset.
        /// </summary>
        void OnAppearanceValueChanged(object sender, EventArgs args)
        {
            if (updatingPreset) return;
            RefreshPresetFromValues();
            RememberObservedPresetState();
        }

        /// <summary>
        /// Polled counterpart of the handlers, for changes that arrived while the handlers did not
        /// run or were suppressed. A changed preset value takes priority: the preset is applied
        /// even if values changed too, overwriting those values. Otherwise only the preset name is
        /// re-derived from the values.
        /// </summary>
        internal void SynchronizePresetSelection()
        {
            if (updatingPreset || isBar || preset == null) return;

            string currentPresetValue = preset.Value;
            string currentAppearanceSignature = BuildAppearanceSignature();
            bool presetChanged = !string.Equals(currentPresetValue, observedPresetValue, StringComparison.Ordinal);
            bool appearanceChanged = !string.Equals(currentAppearanceSignature, observedAppearanceSignature, StringComparison.Ordinal);

            if (!presetChanged && !appearanceChanged) return;

            if (presetChanged)
            {
                ApplySelectedPresetOrRefresh();
            }
            else
            {
                RefreshPresetFromValues();
            }

            RememberObservedPresetState();
        }

        /// <summary>
        /// For Custom or a name not in the list, nothing is applied and only the name is
        /// re-derived, which can switch it away from Custom if the values equal a preset.
        /// </summary>
        void ApplySelectedPresetOrRefresh()
        {
            if (string.Equals(preset.Value, "Custom", StringComparison.Ordinal))
            {
                RefreshPresetFromValues();
                return;
            }

            PileAppearancePreset selected = pilePresets.FirstOrDefault(entry => string.Equals(entry.Name, preset.Value, StringComparison.Ordinal));
            if (selected == null)
            {
                RefreshPresetFromValues();
                return;
            }

            ApplyPreset(selected);
        }

        /// <summary>
        /// Writes every appearance entry under the updatingPreset flag, so the SettingChanged
        /// events these writes raise do not flip the preset to Custom halfway through. The preset
        /// name is written last, and the finally block clears the flag even if a write throws.
        /// </summary>
        void ApplyPreset(PileAppearancePreset selected)
        {
            if (selected == null) return;
            updatingPreset = true;
            try
            {
                shape.Value = selected.Layout;
                model.Value = selected.Model;
                material.Value = selected.Material;
                layoutScale.Value = selected.LayoutScale;
                layoutHeight.Value = selected.LayoutHeight;
                modelScale.Value = selected.ModelScale;
                visualVerticalOffset.Value = selected.VisualVerticalOffset;
                finish.Value = selected.Finish;
                looksFullAt.Value = selected.LooksFullAt;
                preset.Value = selected.Name;
            }
            finally
            {
                updatingPreset = false;
            }
        }

        /// <summary>
        /// Sets the preset to the first preset whose values all match, else Custom. Because of list
        /// order, the default wins when two presets are identical. Returns early when the name is
        /// already right, avoiding a needless write and event.
        /// </summary>
        void RefreshPresetFromValues()
        {
            if (isBar || preset == null) return;
            PileAppearancePreset match = pilePresets.FirstOrDefault(MatchesPreset);
            string desired = match != null ? match.Name : "Custom";
            if (string.Equals(preset.Value, desired, StringComparison.Ordinal)) return;
            updatingPreset = true;
            try { preset.Value = desired; }
            finally { updatingPreset = false; }
        }

        /// <summary>
        /// Records both sides for SynchronizePresetSelection. Every sync path calls this
        /// afterwards, so the next poll reacts only to newer changes.
        /// </summary>
        void RememberObservedPresetState()
        {
            if (isBar || preset == null) return;
            observedPresetValue = preset.Value;
            observedAppearanceSignature = BuildAppearanceSignature();
        }

        /// <summary>
        /// Floats use round-trip format with the invariant culture, so any change in value yields a
        /// different string regardless of locale. This is exact comparison, unlike the tolerance in
        /// MatchesPreset.
        /// </summary>
        string BuildAppearanceSignature()
        {
            if (isBar) return string.Empty;
            return string.Join("|",
                shape.Value ?? string.Empty,
                model.Value ?? string.Empty,
                material.Value ?? string.Empty,
                finish.Value ?? string.Empty,
                layoutScale.Value.ToString("R", CultureInfo.InvariantCulture),
                layoutHeight.Value.ToString("R", CultureInfo.InvariantCulture),
                modelScale.Value.ToString("R", CultureInfo.InvariantCulture),
                visualVerticalOffset.Value.ToString("R", CultureInfo.InvariantCulture),
                looksFullAt.Value ?? string.Empty);
        }

        /// <summary>
        /// Strings compare exactly and floats within 0.0005, so a layout scale of 1.0824 still
        /// matches a preset's 1.08216, since the difference is 0.00024.
        /// </summary>
        bool MatchesPreset(PileAppearancePreset candidate)
        {
            if (candidate == null) return false;
            return string.Equals(shape.Value, candidate.Layout, StringComparison.Ordinal)
                && string.Equals(model.Value, candidate.Model, StringComparison.Ordinal)
                && string.Equals(material.Value, candidate.Material, StringComparison.Ordinal)
                && string.Equals(finish.Value, candidate.Finish, StringComparison.Ordinal)
                && Mathf.Abs(layoutScale.Value - candidate.LayoutScale) <= 0.0005f
                && Mathf.Abs(layoutHeight.Value - candidate.LayoutHeight) <= 0.0005f
                && Mathf.Abs(modelScale.Value - candidate.ModelScale) <= 0.0005f
                && Mathf.Abs(visualVerticalOffset.Value - candidate.VisualVerticalOffset) <= 0.0005f
                && string.Equals(looksFullAt.Value, candidate.LooksFullAt, StringComparison.Ordinal);
        }

        /// <summary>
        /// Maps older arrangement names onto the current list, and anything unrecognized, including
        /// null or empty, onto Vanilla Cross-Stacked. Example: "Irregular" and "Misaligned" become
        /// Misaligned Parallel Rows, and "Side by Side" becomes Parallel Rows.
        /// </summary>
        internal static string NormalizeBarArrangement(string value)
        {
            if (string.IsNullOrEmpty(value)) return "Vanilla Cross-Stacked";
            if (string.Equals(value, "Vanilla", StringComparison.Ordinal)) return "Vanilla Cross-Stacked";
            if (string.Equals(value, "Irregular", StringComparison.Ordinal) || string.Equals(value, "Misaligned", StringComparison.Ordinal)) return "Misaligned Parallel Rows";
            if (string.Equals(value, "Aligned", StringComparison.Ordinal) || string.Equals(value, "Side by Side", StringComparison.Ordinal) || string.Equals(value, "Long Side by Side", StringComparison.Ordinal)) return "Parallel Rows";
            switch (value)
            {
                case "Vanilla Cross-Stacked":
                case "Misaligned Cross-Stacked":
                case "Misaligned Parallel Rows":
                case "Misaligned Brick Stacked":
                case "Parallel Rows":
                case "Brick Stacked":
                case "Brick Stacked Sideways":
                case "Misaligned Brick Stacked Sideways":
                    return value;
                default:
                    return "Vanilla Cross-Stacked";
            }
        }

        /// <summary>
        /// Each classifier normalizes first, so a legacy name is classified by the name it maps to.
        /// </summary>
        internal static bool IsCrossStackedArrangement(string arrangement)
        {
            arrangement = NormalizeBarArrangement(arrangement);
            return arrangement == "Vanilla Cross-Stacked" || arrangement == "Misaligned Cross-Stacked";
        }

        internal static bool IsBrickStackedArrangement(string arrangement)
        {
            arrangement = NormalizeBarArrangement(arrangement);
            return arrangement == "Brick Stacked" || arrangement == "Misaligned Brick Stacked" || arrangement == "Brick Stacked Sideways" || arrangement == "Misaligned Brick Stacked Sideways";
        }

        internal static bool IsBrickStackedSidewaysArrangement(string arrangement)
        {
            arrangement = NormalizeBarArrangement(arrangement);
            return arrangement == "Brick Stacked Sideways" || arrangement == "Misaligned Brick Stacked Sideways";
        }

        internal static bool IsMisalignedArrangement(string arrangement)
        {
            arrangement = NormalizeBarArrangement(arrangement);
            return arrangement == "Misaligned Cross-Stacked"
                || arrangement == "Misaligned Parallel Rows"
                || arrangement == "Misaligned Brick Stacked"
                || arrangement == "Misaligned Brick Stacked Sideways";
        }

        /// <summary>
        /// Clamps to 2..12 and rounds odd values down to even: 1 gives 2, 7 gives 6, and 12 stays
        /// 12. Cross-stacked modules need an even width and depth.
        /// </summary>
        internal static int NormalizeCrossStackDimension(int value)
        {
            value = Mathf.Clamp(value, 2, 12);
            if ((value & 1) != 0) value--;
            return Mathf.Max(2, value);
        }

        /// <summary>
        /// Same rounding as the cross-stack helper, applied only to Brick Stacked depth.
        /// </summary>
        internal static int NormalizeBrickDeepDimension(int value)
        {
            value = Mathf.Clamp(value, 2, 12);
            if ((value & 1) != 0) value--;
            return Mathf.Max(2, value);
        }

        /// <summary>
        /// Counts the bar models the arrangement draws, after the same clamping and rounding the
        /// settings apply. Cross-stacked draws across*deep/2 per layer, so 3x3x5 becomes 2x2x5 and
        /// gives 10. Non-brick, non-cross arrangements draw across*deep*layers.
        /// </summary>
        internal static int CalculateBarVisualCount(string arrangement, int across, int deep, int layers)
        {
            across = Mathf.Clamp(across, 1, 12);
            deep = Mathf.Clamp(deep, 1, 12);
            layers = Mathf.Clamp(layers, 1, 20);
            arrangement = NormalizeBarArrangement(arrangement);
            if (IsCrossStackedArrangement(arrangement))
            {
                across = NormalizeCrossStackDimension(across);
                deep = NormalizeCrossStackDimension(deep);
                return (across * deep / 2) * layers;
            }
            if (IsBrickStackedArrangement(arrangement))
            {
                deep = NormalizeBrickDeepDimension(deep);
                bool sideways = IsBrickStackedSidewaysArrangement(arrangement);
                // Brick layers alternate starting with a full layer, so an odd layer count gets
                // one extra full layer; 5 layers give 3 full and 2 trim layers.
                int fullLayers = (layers + 1) / 2;
                int trimLayers = layers / 2;
                int fullCount = across * deep;
                int trimCount;
                int connectorCount = 0;
                // The sideways variant trims one bar across and adds deep connectors; the normal
                // variant trims one row deep and adds across-rounded-up-to-even connectors. With
                // across 3, deep 4, layers 5, normal gives 3*12 + 2*(9+4) = 62 and sideways gives
                // 3*12 + 2*(8+4) = 60. A dimension of 1 is not trimmed and adds no connectors.
                if (sideways)
                {
                    trimCount = (across > 1 ? across - 1 : across) * deep;
                    if (across > 1) connectorCount = deep;
                }
                else
                {
                    trimCount = across * (deep > 1 ? deep - 1 : deep);
                    if (deep > 1) connectorCount = ((across + 1) / 2) * 2;
                }
                return (fullLayers * fullCount) + (trimLayers * (trimCount + connectorCount));
            }
            return across * deep * layers;
        }

        /// <summary>
        /// Clamps and rounds the dimensions as CalculateBarVisualCount does, then shrinks them
        /// until the count fits the cap, which is itself clamped to 10 up to the plugin's absolute
        /// maximum. Layers drop first, then depth, then width, then layers again. Example: Parallel
        /// Rows 12x12x20 with a cap of 100 drops to 1 layer (144 bars), then depth 8 (96 bars), and
        /// width stays 12.
        /// </summary>
        internal static void SanitizeBarDimensionsToLimit(string arrangement, ref int across, ref int deep, ref int layers, int maxVisualBars)
        {
            arrangement = NormalizeBarArrangement(arrangement);
            bool cross = IsCrossStackedArrangement(arrangement);
            bool brick = IsBrickStackedArrangement(arrangement);
            across = Mathf.Clamp(across, 1, 12);
            deep = Mathf.Clamp(deep, 1, 12);
            layers = Mathf.Clamp(layers, 1, 20);
            if (cross)
            {
                across = NormalizeCrossStackDimension(across);
                deep = NormalizeCrossStackDimension(deep);
            }
            else if (brick)
            {
                deep = NormalizeBrickDeepDimension(deep);
            }

            maxVisualBars = Mathf.Clamp(maxVisualBars, 10, DynamicStorageForgePlugin.AbsoluteMaxVisualBarsPerStack);
            while (layers > 1 && CalculateBarVisualCount(arrangement, across, deep, layers) > maxVisualBars) layers--;

            // Cross and brick depth step by 2 to stay even, as does cross width, and the minimums
            // hold them at 2. Every minimum shape draws at most 2 bars, below the smallest cap of
            // 10, so the loops always end within the cap.
            int minDeep = (cross || brick) ? 2 : 1;
            int minAcross = cross ? 2 : 1;
            int deepStep = (cross || brick) ? 2 : 1;
            int acrossStep = cross ? 2 : 1;
            while (deep > minDeep && CalculateBarVisualCount(arrangement, across, deep, layers) > maxVisualBars) deep -= deepStep;
            while (across > minAcross && CalculateBarVisualCount(arrangement, across, deep, layers) > maxVisualBars) across -= acrossStep;
            while (layers > 1 && CalculateBarVisualCount(arrangement, across, deep, layers) > maxVisualBars) layers--;
        }

        /// <summary>
        /// Skips the events raised by SanitizeBarDimensions' own writes.
        /// </summary>
        void OnBarLayoutValueChanged(object sender, EventArgs args)
        {
            if (updatingBarDimensions) return;
            SanitizeBarDimensions();
        }

        /// <summary>
        /// Runs the shared limiter on the live entries using the plugin's current cap and writes
        /// the results back. The writes happen under updatingBarDimensions because each one raises
        /// SettingChanged, and the finally block clears the flag even on failure.
        /// </summary>
        void SanitizeBarDimensions()
        {
            if (!isBar || barAcross == null || barDeep == null || barLayers == null || barArrangement == null)
            {
                return;
            }

            updatingBarDimensions = true;
            try
            {
                barArrangement.Value = NormalizeBarArrangement(barArrangement.Value);
                int across = barAcross.Value;
                int deep = barDeep.Value;
                int layers = barLayers.Value;
                SanitizeBarDimensionsToLimit(barArrangement.Value, ref across, ref deep, ref layers, DynamicStorageForgePlugin.CurrentMaxVisualBarsPerStack);
                barAcross.Value = across;
                barDeep.Value = deep;
                barLayers.Value = layers;
            }
            finally
            {
                updatingBarDimensions = false;
            }
        }

        /// <summary>
        /// Scans the config file as raw INI-style text. A [Section] line switches whether the
        /// following lines belong to the wanted section, and the first trimmed line there starting
        /// with exactly "key = " returns the trimmed rest. Gives null when the file is missing, the
        /// key is absent, or reading fails with an I/O or access error.
        /// </summary>
        static string ReadSavedValue(ConfigFile config, string section, string key)
        {
            try
            {
                if (!File.Exists(config.ConfigFilePath)) return null;
                bool inSection = false;
                string prefix = key + " = ";
                foreach (string line in File.ReadLines(config.ConfigFilePath))
                {
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal)) inSection = string.Equals(trimmed.Substring(1, trimmed.Length - 2), section, StringComparison.Ordinal);
                    else if (inSection && trimmed.StartsWith(prefix, StringComparison.Ordinal)) return trimmed.Substring(prefix.Length).Trim();
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return null;
        }

        /// <summary>
        /// Parses with the invariant culture first, then with the current culture, so "1,5" can
        /// still read as 1.5 under a comma-decimal current culture. Empty or unparsable text gives
        /// null.
        /// </summary>
        static float? ReadSavedFloat(ConfigFile config, string section, string key)
        {
            string value = ReadSavedValue(config, section, key);
            if (string.IsNullOrEmpty(value)) return null;
            float parsed;
            if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) return parsed;
            if (float.TryParse(value, out parsed)) return parsed;
            return null;
        }

        /// <summary>
        /// Copies the current settings into a snapshot for the next placement. Entries not bound
        /// for this kind get fixed fallbacks: a Custom preset, Default shape and model, and 2x2x5
        /// Vanilla Cross-Stacked bars. Tint is always white.
        /// </summary>
        internal AppearanceSnapshot Capture()
        {
            AppearanceSnapshot snapshot = new AppearanceSnapshot
            {
                Preset = preset == null ? "Custom" : preset.Value,
                Shape = shape == null ? "Default" : shape.Value,
                Model = model == null ? "Default" : model.Value,
                Material = material.Value,
                Tint = "#FFFFFF",
                Finish = finish.Value,
                BarArrangement = barArrangement == null ? "Vanilla Cross-Stacked" : NormalizeBarArrangement(barArrangement.Value),
                BarAcross = barAcross == null ? 2 : Mathf.Clamp(barAcross.Value, 1, 12),
                BarDeep = barDeep == null ? 2 : Mathf.Clamp(barDeep.Value, 1, 12),
                BarLayers = barLayers == null ? 5 : Mathf.Clamp(barLayers.Value, 1, 20),
                FillBasis = isBar && fillBasis != null ? DynamicStorageForgePlugin.NormalizeBarFillBasis(fillBasis.Value) : "Occupied Slots",
                LooksFullAt = isBar ? DynamicStorageForgePlugin.NormalizeBarLooksFullAt(looksFullAt == null ? "100%" : looksFullAt.Value) : DynamicStorageForgePlugin.NormalizePileLooksFullAt(looksFullAt == null ? "Match Storage Capacity" : looksFullAt.Value)
            };
            // CurrentMaxVisualBarsPerStack is read anew here, so the bar dimensions are fitted to
            // it again in case it differs from the cap used when the entries were last sanitized.
            // Bars always record a scale of 1.
            if (isBar)
            {
                snapshot.Scale = 1f;
                int across = snapshot.BarAcross;
                int deep = snapshot.BarDeep;
                int layers = snapshot.BarLayers;
                SanitizeBarDimensionsToLimit(snapshot.BarArrangement, ref across, ref deep, ref layers, DynamicStorageForgePlugin.CurrentMaxVisualBarsPerStack);
                snapshot.BarAcross = across;
                snapshot.BarDeep = deep;
                snapshot.BarLayers = layers;
            }
            else
            {
                // Pile floats are clamped to the same ranges as their config entries before they
                // are stored.
                snapshot.LayoutScale = Mathf.Clamp(layoutScale.Value, 0.5f, 3f);
                snapshot.LayoutHeight = Mathf.Clamp(layoutHeight.Value, 0.5f, 1.5f);
                snapshot.ModelScale = Mathf.Clamp(modelScale.Value, 0.5f, 3f);
                snapshot.VisualVerticalOffset = Mathf.Clamp(visualVerticalOffset.Value, -0.5f, 0.5f);
            }
            return snapshot;
        }
    }
}

/*
 * Holds pile appearance data: a read-only preset, a mutable snapshot of every appearance setting,
 * and a bag of optional config-entry options. The preset normalizes its fill target through the
 * plugin when built. The snapshot cleans tint strings and joins its settings into one text key, so
 * equal settings give equal keys.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
namespace DynamicStorageForge;

internal sealed class PileAppearancePreset
{
    internal string Name { get; }
    internal string Layout { get; }
    internal string Model { get; }
    internal string Material { get; }
    internal string Finish { get; }
    internal float LayoutScale { get; }
    internal float LayoutHeight { get; }
    internal float ModelScale { get; }
    internal float VisualVerticalOffset { get; }
    internal string LooksFullAt { get; }

    internal PileAppearancePreset(string name, string layout, string model, string material, string finish,
        float layoutScale, float layoutHeight, float modelScale, float visualVerticalOffset,
        string looksFullAt = "Match Storage Capacity")
    {
        Name = name;
        Layout = layout;
        Model = model;
        Material = material;
        Finish = finish;
        LayoutScale = layoutScale;
        LayoutHeight = layoutHeight;
        ModelScale = modelScale;
        VisualVerticalOffset = visualVerticalOffset;
        // The argument goes through the plugin's normalizer, so the stored value can differ from
        // what was passed, including the default.
        LooksFullAt = DynamicStorageForgePlugin.NormalizePileLooksFullAt(looksFullAt);
    }
}

internal sealed class AppearanceSnapshot
{
    internal static string NormalizeTint(string value)
    {
        string clean = (value ?? "").Trim();
        if (!clean.StartsWith("#", StringComparison.Ordinal)) clean = "#" + clean;
        // A missing "#" is added before parsing, and a failed parse falls back to white. Only RGB
        // is written back, so "ff000080" becomes "#ff000080", parses, and returns "#FF0000" with
        // alpha dropped.
        return ColorUtility.TryParseHtmlString(clean, out Color tintColor) ? "#" + ColorUtility.ToHtmlStringRGB(tintColor) : "#FFFFFF";
    }

    internal string Preset = "Custom";
    internal string Shape = "Default";
    internal string Model = "Default";
    internal string Material = "Default";
    internal float Scale = 1f;
    internal float LayoutScale = 1f;
    internal float LayoutHeight = 1f;
    internal float ModelScale = 1f;
    /// <summary>
    /// Starts at zero, which means no offset.
    /// </summary>
    internal float VisualVerticalOffset;
    internal string Tint = "#FFFFFF";
    internal string Finish = "As Material";
    internal string BarArrangement = "Vanilla Cross-Stacked";
    internal int BarAcross = 2;
    internal int BarDeep = 2;
    internal int BarLayers = 5;
    internal string FillBasis = "Occupied Slots";
    internal string LooksFullAt = "Match Storage Capacity";

    /// <summary>
    /// Floats use round-trip format with the invariant culture, so the key is exact and does not
    /// depend on locale decimal separators. Preset is not part of the key, so snapshots that differ
    /// only in preset name share an identity.
    /// </summary>
    internal string Identity => Shape + "|" + Model + "|" + Material + "|" + Scale.ToString("R", CultureInfo.InvariantCulture) + "|" + LayoutScale.ToString("R", CultureInfo.InvariantCulture) + "|" + LayoutHeight.ToString("R", CultureInfo.InvariantCulture) + "|" + ModelScale.ToString("R", CultureInfo.InvariantCulture) + "|" + VisualVerticalOffset.ToString("R", CultureInfo.InvariantCulture) + "|" + Tint + "|" + Finish + "|" + BarArrangement + "|" + BarAcross.ToString(CultureInfo.InvariantCulture) + "|" + BarDeep.ToString(CultureInfo.InvariantCulture) + "|" + BarLayers.ToString(CultureInfo.InvariantCulture) + "|" + FillBasis + "|" + LooksFullAt;
}

/// <summary>
/// Every field is nullable, so each option can stay unassigned instead of defaulting to false or
/// zero.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    public int? Order;
    public bool? IsAdminOnly;
    public bool? ReadOnly;
    public bool? Browsable;
    public bool? IsAdvanced;
}

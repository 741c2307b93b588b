// Stand-in for the game's prefabs, as blank placeholder art: box meshes with one plain material
// each, put together once under a hidden, inactive holder so that they never wake.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal static class GamePrefabs
{
    internal static readonly GameObject Holder = MakeHolder();
    private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

    private static readonly string[] Ores =
    {
        "CopperOre", "CopperScrap", "TinOre", "BronzeScrap", "IronOre", "IronScrap", "SilverOre", "BlackMetalScrap",
        "GoldOre", "FlametalOreNew", "FlametalOre", "Flint", "Coal", "Stone", "BlackMarble", "Obsidian", "Grausten"
    };

    private static readonly string[] Bars = { "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "Gold", "FlametalNew", "Flametal" };

    private static readonly Dictionary<string, string> Piles = new Dictionary<string, string>
    {
        { "coal_pile", "Coal" }, { "stone_pile", "Stone" }, { "blackmarble_pile", "BlackMarble" },
        { "grausten_pile", "Grausten" }, { "flint_pile", "Flint" }, { "obsidian_pile", "Obsidian" }
    };

    private static readonly Dictionary<string, string> BarStacks = new Dictionary<string, string>
    {
        { "copper", "Copper" }, { "bronze", "Bronze" }, { "iron", "Iron" }, { "silver", "Silver" }, { "blackmetal", "BlackMetal" },
        { "flametal", "FlametalNew" }, { "ancientmetal", "Flametal" }, { "gold", "Gold" }, { "tin", "Tin" }
    };

    private static GameObject MakeHolder()
    {
        var holder = new GameObject("_GamePrefabs") { hideFlags = HideFlags.HideAndDontSave };
        holder.SetActive(false);
        return holder;
    }

    internal static GameObject Find(string name) => name != null && prefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;

    internal static void Build()
    {
        if (prefabs.Count > 0)
            return;
        foreach (string ore in Ores)
            Item(ore, new Vector3(0.3f, 0.2f, 0.25f));
        foreach (string bar in Bars)
            Item(bar, new Vector3(0.5f, 0.08f, 0.14f));
        foreach (KeyValuePair<string, string> pile in Piles)
        {
            GameObject root = Piece(pile.Key, new Vector3(1.4f, 0.8f, 1.4f));
            Mesh chunk = Box(pile.Key + "_chunk", new Vector3(0.4f, 0.25f, 0.35f));
            // A heap: a ring of eight on the ground, three above it and one on top.
            for (int index = 0; index < 12; index++)
            {
                float angle = index * 45f + (index >= 8 ? 20f : 0f);
                float radius = index < 8 ? 0.45f : index < 11 ? 0.2f : 0f;
                float height = index < 8 ? 0.125f : index < 11 ? 0.35f : 0.55f;
                Quaternion turn = Quaternion.Euler(0f, angle, 0f);
                Model(root, "pile_" + index, chunk, MaterialOf(pile.Value), turn * new Vector3(radius, 0f, 0f) + new Vector3(0f, height, 0f), turn);
            }
        }
        foreach (KeyValuePair<string, string> stack in BarStacks)
        {
            Mesh bar = Box("bar_" + stack.Key, new Vector3(0.5f, 0.08f, 0.14f));
            GameObject vfx = Add("vfx_bar_" + stack.Key + "_stack_destroyed");
            vfx.AddComponent<Gibber>();
            vfx.AddComponent<TimedDestruction>();
            new GameObject("collider", vfx.transform).AddComponent<BoxCollider>();
            GameObject root = Piece("bar_" + stack.Key + "_stack", new Vector3(0.5f, 0.25f, 0.5f));
            root.GetComponent<WearNTear>().m_destroyedEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = vfx } };
            // Three cross-stacked layers of two bars.
            for (int index = 0; index < 6; index++)
            {
                int layer = index / 2;
                float offset = (index % 2 - 0.5f) * 0.16f;
                Quaternion turn = Quaternion.Euler(0f, layer % 2 * 90f, 0f);
                Vector3 position = turn * new Vector3(0f, 0f, offset) + new Vector3(0f, 0.04f + layer * 0.08f, 0f);
                Model(root, "bar_" + index, bar, MaterialOf(stack.Value), position, turn);
                Model(vfx, "bar_" + index, bar, MaterialOf(stack.Value), position, turn);
            }
        }
        Add(Jotunn.Configs.PieceTables.Hammer).AddComponent<PieceTable>();
    }

    private static GameObject Add(string name)
    {
        var prefab = new GameObject(name, Holder.transform);
        prefabs[name] = prefab;
        return prefab;
    }

    private static void Item(string name, Vector3 size)
    {
        GameObject item = Add(name);
        ItemDrop drop = item.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_maxStackSize = 50;
        Model(item, "model", Box(name, size), PlainMaterial(name), Vector3.zero, Quaternion.identity);
    }

    private static GameObject Piece(string name, Vector3 size)
    {
        GameObject root = Add(name);
        root.AddComponent<ZNetView>();
        root.AddComponent<Piece>().m_name = "$piece_" + name;
        root.AddComponent<WearNTear>();
        BoxCollider collider = root.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, size.y * 0.5f, 0f);
        collider.size = size;
        return root;
    }

    private static void Model(GameObject parent, string name, Mesh mesh, Material material, Vector3 position, Quaternion rotation)
    {
        Transform model = new GameObject(name, parent.transform).transform;
        model.localPosition = position;
        model.localRotation = rotation;
        model.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
    }

    private static Material MaterialOf(string item) => Find(item).GetComponentInChildren<MeshRenderer>(true).sharedMaterial;

    private static Mesh Box(string name, Vector3 size)
    {
        Vector3 half = size * 0.5f;
        var mesh = new Mesh { name = name };
        mesh.vertices = Enumerable.Range(0, 8).Select(corner => new Vector3(
            (corner & 1) == 0 ? -half.x : half.x, (corner & 2) == 0 ? -half.y : half.y, (corner & 4) == 0 ? -half.z : half.z)).ToArray();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// One plain material with the usual properties, its colour taken from the item's name.
    /// </summary>
    private static Material PlainMaterial(string name)
    {
        int hash = name.Aggregate(17, (current, letter) => current * 31 + letter);
        var color = new Color((hash & 0xFF) / 255f, ((hash >> 8) & 0xFF) / 255f, ((hash >> 16) & 0xFF) / 255f);
        return new Material(name + "_mat", new Dictionary<string, object>
        {
            { "_Color", color }, { "_MainTex", null }, { "_Glossiness", 0.5f }, { "_Metallic", 0f },
            { "_MetallicGlossMap", null }, { "_EmissionColor", new Color(0f, 0f, 0f) }, { "_EmissionMap", null }
        });
    }
}

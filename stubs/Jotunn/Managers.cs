// Stand-in for the modding library (Jotunn.Managers): prefab lookup and cloning, piece
// registration into the game's piece tables, and a renderer stand-in for piece icons.
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnPrefabsRegistered;

        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>(StringComparer.Ordinal);

        /// <summary>
        /// Finds the game's prefabs and the prefabs added through this library.
        /// </summary>
        public GameObject GetPrefab(string name)
        {
            if (name != null && prefabs.TryGetValue(name, out GameObject prefab) && prefab)
                return prefab;
            return GamePrefabs.Find(name);
        }

        /// <summary>
        /// An inert copy of the template under the prefab holder, named as asked.
        /// </summary>
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            GameObject clone = UnityEngine.Object.Copy(prefab, GamePrefabs.Holder.transform);
            clone.name = name;
            return clone;
        }

        internal void Add(GameObject prefab) => prefabs[prefab.name] = prefab;

        internal static void RaisePrefabsRegistered() => OnPrefabsRegistered?.Invoke();
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        public static event Action OnPiecesRegistered;

        private readonly Dictionary<string, CustomPiece> pieces = new Dictionary<string, CustomPiece>(StringComparer.Ordinal);

        public PieceTable GetPieceTable(string name)
        {
            GameObject table = GamePrefabs.Find(name);
            return table ? table.GetComponent<PieceTable>() : null;
        }

        /// <summary>
        /// Refuses a name already added; otherwise puts the prefab into its config's table and
        /// makes it findable by GetPrefab.
        /// </summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null || pieces.ContainsKey(customPiece.PiecePrefab.name))
                return false;
            PieceTable table = GetPieceTable(customPiece.PieceConfig.PieceTable);
            if (!table)
                return false;
            pieces[customPiece.PiecePrefab.name] = customPiece;
            table.m_pieces.Add(customPiece.PiecePrefab);
            PrefabManager.Instance.Add(customPiece.PiecePrefab);
            return true;
        }

        public CustomPiece GetPiece(string pieceName) => pieces.TryGetValue(pieceName, out CustomPiece piece) ? piece : null;

        internal static void RaisePiecesRegistered() => OnPiecesRegistered?.Invoke();
    }

    /// <summary>
    /// A renderer stand-in: nothing is drawn; each request gives a blank sprite named after its
    /// target.
    /// </summary>
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(30f, 45f, 0f);

        public Sprite Render(RenderRequest renderRequest) => new Sprite(renderRequest.Target.name);

        public class RenderRequest
        {
            public RenderRequest(GameObject target)
            {
                Target = target;
            }

            public GameObject Target { get; }
            public int Width { get; set; }
            public int Height { get; set; }
            public Quaternion Rotation { get; set; }
            public bool UseCache { get; set; }
            public BepInPlugin TargetPlugin { get; set; }
        }
    }
}

// Stand-in for the modding library (Jotunn.Configs and Jotunn.Entities): piece configs, their
// requirements, and the custom piece that carries them.
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Hammer = "Hammer";
    }

    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }

    public class RequirementConfig
    {
        /// <summary>
        /// amountPerLevel is dropped and no AmountPerLevel is kept here, unlike Jotunn, whose
        /// RequirementConfig carries it.
        /// </summary>
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            Recover = recover;
        }

        public string Item { get; }
        public int Amount { get; }
        public bool Recover { get; }
    }

    public class PieceConfig
    {
        private readonly List<RequirementConfig> requirements = new List<RequirementConfig>();

        public string PieceTable { get; set; }
        public string Category { get; set; }
        public RequirementConfig[] Requirements => requirements.ToArray();

        public void AddRequirement(RequirementConfig requirementConfig) => requirements.Add(requirementConfig);
    }
}

namespace Jotunn.Entities
{
    using Jotunn.Configs;

    public class CustomPiece
    {
        /// <summary>
        /// fixReference is ignored here; in Jotunn it asks for mock references in the prefab to be
        /// resolved.
        /// </summary>
        public CustomPiece(GameObject customPiece, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = customPiece;
            PieceConfig = pieceConfig;
            Piece = customPiece.GetComponent<global::Piece>();
        }

        public GameObject PiecePrefab { get; }
        public global::Piece Piece { get; }
        public PieceConfig PieceConfig { get; }
    }
}

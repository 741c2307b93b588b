/*
 * Stores a mesh's source path, LOD label, name and vertex count as serialized fields for a debug
 * readout; Setup writes them and the properties read them back.
 */
using UnityEngine;

#pragma warning disable CS0618
namespace DynamicStorageForge
{
    /// <summary>
    /// Runtime-only mesh descriptor for the debug readout.
    /// </summary>
    public sealed class MeshDebugMetadata : MonoBehaviour
    {
        [SerializeField] private string sourcePath;
        [SerializeField] private string lodLabel;
        [SerializeField] private string meshName;
        [SerializeField] private int vertexCount;

        internal string SourcePath { get { return sourcePath; } }
        /// <summary>
        /// These getters repeat Setup's fallbacks, so fields never set through Setup still read as
        /// "none" or "missing".
        /// </summary>
        internal string LodLabel { get { return string.IsNullOrEmpty(lodLabel) ? "none" : lodLabel; } }
        internal string MeshName { get { return string.IsNullOrEmpty(meshName) ? "missing" : meshName; } }
        internal int VertexCount { get { return vertexCount; } }

        internal void Setup(string path, string lod, string mesh, int vertices)
        {
            // Only a null path is replaced; an empty path is kept, unlike lod and mesh.
            sourcePath = path ?? "missing";
            lodLabel = string.IsNullOrEmpty(lod) ? "none" : lod;
            meshName = string.IsNullOrEmpty(mesh) ? "missing" : mesh;
            vertexCount = vertices;
        }
    }
}

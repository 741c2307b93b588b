/*
 * Rebuilds or reorders the visible fill stages of storage piles. It holds hard-coded bounds
 * signatures, as (center, size), for the stone, coal and blackmarble piles, and a table of local
 * transforms for the Grausten pile. Four strategies use these tables. The first reorders the
 * native pile's own renderers by matching bounds. The second clones vanilla item meshes, each
 * given a least-squares scale over a grid of rotations. The third places a copy of a chosen model
 * prefab's LOD0 visuals at every stage slot, and the fourth does the same at every native template
 * stage. Model copies come from a temporary instance that must be released with
 * DisposeModelVisualSource once cloning is done. GetModelVisualSource also records each model's
 * measured size in droppedWorldSizeCache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace DynamicStorageForge
{
    /// <summary>
    /// Every entry point reports its outcome through a bool result and an out diagnostic string.
    /// Builders that can fail partway through destroy the stage objects they have already created,
    /// so a caller never receives a half-built set.
    /// </summary>
    internal static class ForgePileStageDefinitions
    {
        /// <summary>
        /// True only for names that have a bounds-signature table: stone_pile, coal_pile and
        /// blackmarble_pile, compared case-insensitively. grausten_pile uses a transform table
        /// instead, so it returns false here.
        /// </summary>
        internal static bool HasAuthoredRendererOrder(string prefabName)
        {
            return GetSignatures(prefabName) != null;
        }

        /// <summary>
        /// Compares ordinally and ignores case, so "Grausten_Pile" also matches. The Grausten
        /// builders take their stage layout from GraustenStages, not from a signature table.
        /// </summary>
        internal static bool IsGrausten(string prefabName)
        {
            return string.Equals(prefabName, "grausten_pile", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the native pile's existing renderers reordered into authored stage order. Stages
        /// are matched greedily: for each stage in turn, the lowest-scoring renderer still in the
        /// pool is taken and removed, so earlier stages claim their best match first and later
        /// stages choose among the leftovers. On success, ordered holds exactly one renderer per
        /// authored stage. On any failure it is emptied.
        /// </summary>
        internal static bool TryGetOrderedNativeRenderers(
            GameObject native,
            string prefabName,
            out List<MeshRenderer> ordered,
            out string diagnostic)
        {
            // ordered is created before the first early return because out parameters must be
            // assigned. On every early exit it stays empty.
            ordered = new List<MeshRenderer>();
            // GetSignatures returns the shared static table itself, so this method only reads it.
            BoundsSignature[] authoredStages = GetSignatures(prefabName);
            if (authoredStages == null)
            {
                diagnostic = prefabName + " has no authored renderer map";
                return false;
            }

            // This uses Unity's overloaded bool conversion, so a destroyed GameObject also counts
            // as missing, not only a null reference.
            if (!native)
            {
                diagnostic = prefabName + " native prefab is missing";
                return false;
            }

            // The prefab's child order is not the authored stage order, so
            // identify each authored stage from its mesh bounds signature.
            List<MeshRenderer> renderers = native.GetComponentsInChildren<MeshRenderer>(true)
                .Where(renderer => renderer
                    && renderer.GetComponent<MeshFilter>()
                    && renderer.GetComponent<MeshFilter>().sharedMesh)
                .ToList();
            // With fewer candidates than stages, the greedy loop would run out of renderers, so
            // the method rejects early. Example: 10 usable renderers against stone_pile's 16-stage
            // table fails here.
            if (renderers.Count < authoredStages.Length)
            {
                diagnostic = prefabName + ": only " + renderers.Count
                    + " runtime renderers for " + authoredStages.Length
                    + " authored stages";
                return false;
            }

            // These running maxima and the counters below feed only the success diagnostic. They
            // do not affect which renderer is chosen.
            float maxCenterError = 0f;
            float maxSizeError = 0f;
            int localMatches = 0;
            int rootMatches = 0;
            // Stages are visited in table order, and this order decides matching priority under
            // the greedy pick.
            for (int i = 0; i < authoredStages.Length; i++)
            {
                BoundsSignature expected = authoredStages[i];
                MeshRenderer best = null;
                // Starting at float.MaxValue means the first scored renderer always becomes the
                // current best. A vertex count of -1 lets any mesh win a tie against the empty
                // slot.
                float bestScore = float.MaxValue;
                float bestCenterError = float.MaxValue;
                float bestSizeError = float.MaxValue;
                int bestVertexCount = -1;
                bool bestLocalSpace = false;
                foreach (MeshRenderer renderer in renderers)
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    Mesh mesh = filter ? filter.sharedMesh : null;
                    // This repeats the filter applied when the pool was built, so renderers
                    // without a mesh never take part.
                    if (!mesh)
                    {
                        continue;
                    }

                    // Score both mesh-local and root-local bounds and keep the
                    // side that actually matches the authored stage.
                    Bounds meshLocalBounds = mesh.bounds;
                    // The renderer's mesh bounds are expressed in the pile root's space, so a
                    // renderer whose mesh is centered at its own origin can still match a
                    // signature measured from the root.
                    Bounds rootLocalBounds = TransformBoundsToLocal(renderer, native.transform);
                    float meshCenterError = Vector3.Distance(meshLocalBounds.center, expected.Center);
                    float meshSizeError = Vector3.Distance(meshLocalBounds.size, expected.Size);
                    // The size error counts at 0.65 of the center error. Example: a center error
                    // of 0.1 and a size error of 0.2 give a score of 0.1 + 0.13 = 0.23.
                    float meshScore = meshCenterError + meshSizeError * 0.65f;
                    float rootCenterError = Vector3.Distance(rootLocalBounds.center, expected.Center);
                    float rootSizeError = Vector3.Distance(rootLocalBounds.size, expected.Size);
                    float rootScore = rootCenterError + rootSizeError * 0.65f;

                    // When both spaces score equally, mesh-local wins. The chosen space's raw
                    // errors are kept for the threshold check below.
                    bool useMeshLocal = meshScore <= rootScore;
                    float centerError = useMeshLocal ? meshCenterError : rootCenterError;
                    float sizeError = useMeshLocal ? meshSizeError : rootSizeError;
                    float score = useMeshLocal ? meshScore : rootScore;

                    // Choose the globally smallest signature error; on a tie,
                    // prefer the mesh with more vertices.
                    int vertexCount = mesh.vertexCount;
                    // Scores within 1e-6 count as a tie, and the mesh with more vertices then
                    // wins. Example: scores 0.05 and 0.0500005 with 120 and 300 vertices choose
                    // the 300-vertex mesh. A candidate that is tied but has fewer vertices never
                    // replaces the current best.
                    if (score < bestScore - 0.000001f
                        || (Mathf.Abs(score - bestScore) <= 0.000001f && vertexCount > bestVertexCount))
                    {
                        best = renderer;
                        bestScore = score;
                        bestCenterError = centerError;
                        bestSizeError = sizeError;
                        bestVertexCount = vertexCount;
                        bestLocalSpace = useMeshLocal;
                    }
                }

                // The thresholds apply to the raw center and size distances separately, not to the
                // weighted score. Example: a center error of 0.05 with a size error of 0.25 is
                // rejected even though its score is only 0.2125. !best covers a pool where every
                // renderer was skipped.
                if (!best || bestCenterError > 0.2f || bestSizeError > 0.2f)
                {
                    diagnostic = prefabName + ": authored stage " + (i + 1) + "/"
                        + authoredStages.Length + " could not be matched (nearest center error="
                        + bestCenterError.ToString("0.###") + ", size error="
                        + bestSizeError.ToString("0.###") + ")";
                    // Clearing the list means a partial ordering is never returned alongside
                    // false.
                    ordered.Clear();
                    return false;
                }

                ordered.Add(best);
                // Removing the winner keeps a single renderer from being assigned to two stages.
                renderers.Remove(best);
                if (bestLocalSpace)
                {
                    // This counts stages matched in the renderer's mesh space, as opposed to the
                    // pile root's space. It is only reported in the diagnostic.
                    localMatches++;
                }
                else
                {
                    rootMatches++;
                }
                maxCenterError = Mathf.Max(maxCenterError, bestCenterError);
                maxSizeError = Mathf.Max(maxSizeError, bestSizeError);
            }

            diagnostic = prefabName + ": matched " + ordered.Count + "/"
                + authoredStages.Length + " authored DSP stages (mesh-local/root-local="
                + localMatches + "/" + rootMatches + "); max center error="
                + maxCenterError.ToString("0.####") + ", max size error="
                + maxSizeError.ToString("0.####");
            return true;
        }

        /// <summary>
        /// Creates one new child object under parent for each GraustenStages entry. All stages
        /// share a single rock mesh, chosen by bounds similarity from the native pile and the
        /// vanilla Grausten prefab. Each stage gets its authored local position and rotation at
        /// unit scale. Its materials are either the override repeated over every slot or the source
        /// renderer's shared materials, and it copies the source's shadow settings.
        /// </summary>
        internal static bool TryBuildGraustenStages(
            GameObject native,
            Transform parent,
            Material materialOverride,
            int layer,
            string namePrefix,
            out List<Transform> stages,
            out string diagnostic)
        {
            // The list starts empty, and nothing is added to it until the source mesh has passed
            // both checks.
            stages = new List<Transform>();
            if (!native || !parent)
            {
                diagnostic = "grausten_pile native prefab or target parent is missing";
                return false;
            }

            // Every authored Grausten stage uses the same rock visual. Search the
            // native prefab and the vanilla Grausten prefab for that mesh, then
            // clone it with its materials at each authored transform.
            GameObject vanillaGrausten = PrefabManager.Instance.GetPrefab("Grausten");
            float bestError;
            string sourceName;
            MeshRenderer source = FindGraustenSourceRenderer(
                new[] { native, vanillaGrausten },
                out bestError,
                out sourceName);
            MeshFilter sourceFilter = source ? source.GetComponent<MeshFilter>() : null;
            Mesh sourceMesh = sourceFilter ? sourceFilter.sharedMesh : null;
            if (!source || !sourceMesh)
            {
                diagnostic = "grausten_pile source rock mesh could not be found";
                return false;
            }
            // bestError is the unweighted sum of the center distance and size distance to
            // GraustenMeshBounds. Above 0.3 the nearest mesh is rejected and nothing is built.
            if (bestError > 0.3f)
            {
                diagnostic = "grausten_pile nearest runtime rock mesh ('" + sourceMesh.name
                    + "' on " + sourceName + ") does not match the authored DSP mesh signature closely enough (bounds error="
                    + bestError.ToString("0.####") + ")";
                return false;
            }

            // No step inside this loop can fail, so unlike the other builders it needs no cleanup
            // path.
            for (int i = 0; i < GraustenStages.Length; i++)
            {
                StageTransform transform = GraustenStages[i];
                // A null prefix falls back to "grausten_fill_" followed by the index, giving
                // "grausten_fill_0", "grausten_fill_1" and so on.
                GameObject stage = new GameObject((namePrefix ?? "grausten_fill_")
                    + i.ToString()) { layer = layer };
                Transform stageTransform = stage.transform;
                // worldPositionStays is false, so the position and rotation assigned next are read
                // in the parent's local space.
                stageTransform.SetParent(parent, false);
                stageTransform.localPosition = transform.Position;
                stageTransform.localRotation = transform.Rotation;
                // Unit scale keeps the rock at its mesh's own size relative to the parent. Only
                // the parent's scale affects it.
                stageTransform.localScale = Vector3.one;

                MeshFilter filter = stage.AddComponent<MeshFilter>();
                filter.sharedMesh = sourceMesh;
                MeshRenderer renderer = stage.AddComponent<MeshRenderer>();
                if (materialOverride)
                {
                    // The override fills every material slot of the source, with at least one. A
                    // rock with two submeshes therefore gets two copies, and a source with an
                    // empty material list still gets one.
                    int slots = Math.Max(1, source.sharedMaterials.Length);
                    renderer.sharedMaterials = Enumerable
                        .Repeat(materialOverride, slots)
                        .ToArray();
                }
                else
                {
                    renderer.sharedMaterials = source.sharedMaterials;
                }
                // The stage is enabled whatever state the source renderer is in.
                renderer.enabled = true;
                renderer.shadowCastingMode = source.shadowCastingMode;
                renderer.receiveShadows = source.receiveShadows;
                stage.AddComponent<MeshDebugMetadata>().Setup(
                    "DSP authored Grausten stage " + (i + 1) + "/" + GraustenStages.Length,
                    "authored",
                    sourceMesh.name,
                    sourceMesh.vertexCount);
                stages.Add(stageTransform);
            }

            diagnostic = "grausten_pile: rebuilt " + stages.Count
                + " authored DSP stages from runtime vanilla mesh '" + sourceMesh.name
                + "' on " + sourceName + " (bounds error="
                + bestError.ToString("0.####") + ")";
            return true;
        }

        /// <summary>
        /// Builds one new object per authored stage for the piles that have signature tables. Each
        /// stage uses a vanilla single-piece mesh, drawn from the item prefab first and the native
        /// pile second. For each stage, FindBestAuthoredPose searches every source over a rotation
        /// grid and computes a least-squares uniform scale against that stage's size. The object is
        /// then rotated and scaled, and positioned so the transformed mesh-bounds center lands on
        /// the signature center. native may be null here, since the item prefab alone can supply
        /// meshes.
        /// </summary>
        internal static bool TryBuildAuthoredBoundsStages(
            GameObject native,
            string prefabName,
            Transform parent,
            Material materialOverride,
            int layer,
            string namePrefix,
            out List<Transform> stages,
            out string diagnostic)
        {
            stages = new List<Transform>();
            BoundsSignature[] authoredStages = GetSignatures(prefabName);
            if (authoredStages == null)
            {
                diagnostic = prefabName + " has no authored bounds map";
                return false;
            }
            if (!parent)
            {
                diagnostic = prefabName + ": target parent is missing";
                return false;
            }

            // An empty list means neither the item prefab nor the native pile had any usable mesh.
            // Nothing is created in that case.
            List<AuthoredMeshSource> sources = GetAuthoredMeshSources(native, prefabName);
            if (sources.Count == 0)
            {
                diagnostic = prefabName + ": no usable vanilla single-piece mesh source was found";
                return false;
            }

            float maxError = 0f;
            // Counts how many stages used each source, keyed by "root/mesh". Used only for the
            // diagnostic.
            Dictionary<string, int> sourceUseCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int index = 0; index < authoredStages.Length; index++)
            {
                BoundsSignature signature = authoredStages[index];
                // Only the signature's size drives the pose search. Its center is applied
                // afterwards, when the stage is positioned.
                AuthoredMeshPose pose = FindBestAuthoredPose(sources, signature.Size);
                // Sources are non-empty here, so pose is null only when every rotation of every
                // source had a near-zero size.
                if (pose == null || pose.Source == null || !pose.Source.Mesh)
                {
                    diagnostic = prefabName + ": authored stage " + (index + 1) + "/"
                        + authoredStages.Length + " could not be reconstructed";
                    // Stages already built are destroyed before the list is cleared, so the caller
                    // is never handed references to destroyed objects.
                    DestroyStages(stages);
                    stages.Clear();
                    return false;
                }

                GameObject stage = new GameObject((namePrefix ?? "authored_fill_")
                    + index.ToString())
                {
                    layer = layer
                };
                Transform stageTransform = stage.transform;
                stageTransform.SetParent(parent, false);
                stageTransform.localRotation = pose.Rotation;
                // The pose's uniform scale is applied to all three axes, so the mesh keeps its
                // proportions.
                stageTransform.localScale = Vector3.one * pose.Scale;

                // Place the scaled, rotated mesh center on the authored stage center.
                Vector3 scaledRotatedCenter = pose.Rotation
                    * (pose.Source.Mesh.bounds.center * pose.Scale);
                stageTransform.localPosition = signature.Center - scaledRotatedCenter;

                MeshFilter filter = stage.AddComponent<MeshFilter>();
                filter.sharedMesh = pose.Source.Mesh;
                MeshRenderer targetRenderer = stage.AddComponent<MeshRenderer>();
                MeshRenderer sourceRenderer = pose.Source.Renderer;
                if (materialOverride)
                {
                    // If the source renderer is gone or has no material array, the override still
                    // fills one slot.
                    int slots = sourceRenderer
                        && sourceRenderer.sharedMaterials != null
                        ? Math.Max(1, sourceRenderer.sharedMaterials.Length)
                        : 1;
                    targetRenderer.sharedMaterials = Enumerable
                        .Repeat(materialOverride, slots)
                        .ToArray();
                }
                else if (sourceRenderer)
                {
                    targetRenderer.sharedMaterials = sourceRenderer.sharedMaterials;
                }
                targetRenderer.enabled = true;
                if (sourceRenderer)
                {
                    targetRenderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
                    targetRenderer.receiveShadows = sourceRenderer.receiveShadows;
                }
                stage.AddComponent<MeshDebugMetadata>().Setup(
                    "DSP authored " + prefabName + " stage " + (index + 1) + "/"
                        + authoredStages.Length,
                    "authored-bounds",
                    pose.Source.Mesh.name,
                    pose.Source.Mesh.vertexCount);
                stages.Add(stageTransform);
                // The reported maximum is the relative size error, which the pose search divides
                // by the target size magnitude. It can sit 0.0001 below the true fit for
                // item-prefab meshes.
                maxError = Mathf.Max(maxError, pose.Error);
                // TryGetValue leaves previousCount at 0 for a new key, so the first use of a
                // source records 1.
                int previousCount;
                sourceUseCounts.TryGetValue(pose.Source.SourceName, out previousCount);
                sourceUseCounts[pose.Source.SourceName] = previousCount + 1;
            }

            // Lists the most-used sources first, for example "A/m=10, B/n=6".
            string sourceSummary = string.Join(", ", sourceUseCounts
                .OrderByDescending(pair => pair.Value)
                .Select(pair => pair.Key + "=" + pair.Value)
                .ToArray());
            diagnostic = prefabName + ": rebuilt " + stages.Count
                + " authored DSP stages from vanilla single-piece mesh(es) [" + sourceSummary
                + "]; max normalized bounds error=" + maxError.ToString("0.####");
            return true;
        }

        /// <summary>
        /// Keeps the stage layout of layoutPrefabName but fills every stage with a clone of
        /// modelPrefab's visuals. The model is loaded once, possibly as a temporary instance. Each
        /// stage gets an orientation chosen from the stage's proportions and a calibrated local
        /// scale that preserves the model's measured size. It is then positioned so the model's
        /// bounds center lands on the signature center. Once the model is loaded, every exit path
        /// releases it through DisposeModelVisualSource.
        /// </summary>
        internal static bool TryBuildAuthoredModelStages(
            GameObject modelPrefab,
            string layoutPrefabName,
            Transform parent,
            Material materialOverride,
            int layer,
            string namePrefix,
            out List<Transform> stages,
            out string diagnostic)
        {
            stages = new List<Transform>();
            BoundsSignature[] authoredStages = GetSignatures(layoutPrefabName);
            if (authoredStages == null)
            {
                diagnostic = layoutPrefabName + " has no authored bounds map";
                return false;
            }
            if (!parent)
            {
                diagnostic = layoutPrefabName + ": target parent is missing";
                return false;
            }

            // Returns null for a missing prefab, or when no renderer with a mesh yields a
            // non-degenerate bounds. No temporary instance survives a null result.
            ModelVisualSource model = GetModelVisualSource(modelPrefab);
            if (model == null)
            {
                diagnostic = layoutPrefabName + ": selected model prefab '"
                    + (modelPrefab ? modelPrefab.name : "missing")
                    + "' has no usable LOD0 mesh renderers";
                return false;
            }

            float maxError = 0f;
            for (int index = 0; index < authoredStages.Length; index++)
            {
                BoundsSignature signature = authoredStages[index];
                // Passing the index shifts where the yaw search starts. Stages with the same
                // proportions can therefore settle on different yaws among tied rotations, instead
                // of all facing the same way.
                ModelVisualPose pose = FindBestNativeModelPose(
                    model.NativeBounds,
                    signature.Size,
                    index);
                if (pose == null)
                {
                    diagnostic = layoutPrefabName + ": stage " + (index + 1)
                        + " could not orient selected model '" + model.Root.name + "'";
                    DestroyStages(stages);
                    stages.Clear();
                    DisposeModelVisualSource(model);
                    return false;
                }

                GameObject stage = new GameObject((namePrefix ?? "model_fill_")
                    + index.ToString()) { layer = layer };
                Transform stageTransform = stage.transform;
                stageTransform.SetParent(parent, false);
                stageTransform.localRotation = pose.Rotation;
                // The calibrated scale depends only on the model and the parent, so every stage
                // gets the same value.
                Vector3 normalizedScale = GetCalibratedLocalScale(model, parent);
                stageTransform.localScale = normalizedScale;

                // LocalBounds is in model root space. Scaling it by the stage's local scale, then
                // rotating its center, gives the offset from the stage origin to the model's
                // visual center.
                Bounds normalizedBounds = ScaleBounds(model.LocalBounds, normalizedScale);
                Vector3 scaledRotatedCenter = pose.Rotation * normalizedBounds.center;
                stageTransform.localPosition = signature.Center - scaledRotatedCenter;
                // The renderer hierarchy is cloned under the already placed stage, so the stage's
                // rotation, scale and position carry the clone.
                CloneModelVisual(model, stageTransform, materialOverride, layer);
                stage.AddComponent<MeshDebugMetadata>().Setup(
                    "Forge " + layoutPrefabName + " layout stage " + (index + 1) + "/"
                        + authoredStages.Length + " using " + model.Root.name,
                    "model-layout",
                    model.Root.name,
                    model.VertexCount);
                stages.Add(stageTransform);
                maxError = Mathf.Max(maxError, pose.Error);
            }

            // The fallback to the root's name applies only when no source prefab name was
            // recorded.
            string sourcePrefabName = model.SourcePrefabName ?? model.Root.name;
            diagnostic = layoutPrefabName + ": rebuilt " + stages.Count
                + " authored layout stages using calibrated dropped model '" + sourcePrefabName
                + "'; max normalized bounds error=" + maxError.ToString("0.####");
            DisposeModelVisualSource(model);
            return true;
        }

        /// <summary>
        /// Lays the chosen model over the Grausten transform table. A single pose is computed once,
        /// fitting the model's proportions to the Grausten rock mesh size with stage index 0. That
        /// pose is then combined with each authored rotation: the model is first turned to resemble
        /// the rock, then given the rock's authored orientation.
        /// </summary>
        internal static bool TryBuildGraustenModelStages(
            GameObject modelPrefab,
            Transform parent,
            Material materialOverride,
            int layer,
            string namePrefix,
            out List<Transform> stages,
            out string diagnostic)
        {
            stages = new List<Transform>();
            if (!parent)
            {
                diagnostic = "grausten_pile: target parent is missing";
                return false;
            }

            ModelVisualSource model = GetModelVisualSource(modelPrefab);
            if (model == null)
            {
                diagnostic = "grausten_pile: selected model prefab '"
                    + (modelPrefab ? modelPrefab.name : "missing")
                    + "' has no usable LOD0 mesh renderers";
                return false;
            }

            ModelVisualPose pose = FindBestNativeModelPose(
                model.NativeBounds,
                GraustenMeshBounds.size,
                0);
            // This exit comes after the model is loaded, so the model must be released here too.
            if (pose == null)
            {
                diagnostic = "grausten_pile: selected model could not be oriented";
                DisposeModelVisualSource(model);
                return false;
            }
            for (int index = 0; index < GraustenStages.Length; index++)
            {
                StageTransform authoredStage = GraustenStages[index];
                GameObject stage = new GameObject((namePrefix ?? "grausten_model_fill_")
                    + index.ToString()) { layer = layer };
                Transform stageTransform = stage.transform;
                stageTransform.SetParent(parent, false);
                // With authored * pose, the pose's rotation applies first in the stage's own frame
                // and the authored rotation second. Swapping the factors would rotate the model
                // about the wrong axes.
                Quaternion rotation = authoredStage.Rotation * pose.Rotation;
                stageTransform.localRotation = rotation;
                Vector3 normalizedScale = GetCalibratedLocalScale(model, parent);
                stageTransform.localScale = normalizedScale;

                // The authored transform places the rock's pivot, not its center. The visual
                // center is therefore the pivot plus the authored rotation of the mesh-bounds
                // center. Example: a stage at (0, 0.082, 0) with identity rotation has its center
                // at about (-0.072, 0.172, -0.001).
                Vector3 authoredCenter = authoredStage.Position
                    + authoredStage.Rotation * GraustenMeshBounds.center;
                Bounds normalizedBounds = ScaleBounds(model.LocalBounds, normalizedScale);
                // Subtracting the combined-rotation model center puts the model's bounds center on
                // the rock's visual center.
                stageTransform.localPosition = authoredCenter - rotation * normalizedBounds.center;
                CloneModelVisual(model, stageTransform, materialOverride, layer);
                stage.AddComponent<MeshDebugMetadata>().Setup(
                    "Forge Grausten layout stage " + (index + 1) + "/" + GraustenStages.Length
                        + " using " + model.Root.name,
                    "model-layout",
                    model.Root.name,
                    model.VertexCount);
                stages.Add(stageTransform);
            }

            string sourcePrefabName = model.SourcePrefabName ?? model.Root.name;
            diagnostic = "grausten_pile: rebuilt " + stages.Count
                + " authored layout stages using calibrated dropped model '" + sourcePrefabName + "'";
            DisposeModelVisualSource(model);
            return true;
        }

        /// <summary>
        /// Uses existing stage transforms as the layout instead of a table. Each template's
        /// combined renderer bounds, measured in sourceRoot space, give a size that drives the pose
        /// and a center where the model is placed. These centers are written as parent-local
        /// positions, so parent is expected to share sourceRoot's frame.
        /// </summary>
        internal static bool TryBuildModelStagesFromTemplates(
            GameObject modelPrefab,
            Transform sourceRoot,
            IList<Transform> templateStages,
            Transform parent,
            Material materialOverride,
            int layer,
            string namePrefix,
            out List<Transform> stages,
            out string diagnostic)
        {
            stages = new List<Transform>();
            // All inputs are checked before the model is loaded, so these early exits have nothing
            // to dispose.
            if (!sourceRoot || templateStages == null || templateStages.Count == 0 || !parent)
            {
                diagnostic = "native layout templates are missing";
                return false;
            }

            ModelVisualSource model = GetModelVisualSource(modelPrefab);
            if (model == null)
            {
                diagnostic = "selected model prefab '"
                    + (modelPrefab ? modelPrefab.name : "missing")
                    + "' has no usable LOD0 mesh renderers";
                return false;
            }

            for (int index = 0; index < templateStages.Count; index++)
            {
                Bounds templateBounds;
                // A template with no mesh renderer anywhere in its subtree fails the whole build
                // and removes the stages made so far.
                if (!TryGetCombinedBounds(templateStages[index], sourceRoot, out templateBounds))
                {
                    diagnostic = "native layout stage " + (index + 1)
                        + " has no usable render bounds";
                    DestroyStages(stages);
                    stages.Clear();
                    DisposeModelVisualSource(model);
                    return false;
                }

                ModelVisualPose pose = FindBestNativeModelPose(
                    model.NativeBounds,
                    templateBounds.size,
                    index);
                if (pose == null)
                {
                    diagnostic = "native layout stage " + (index + 1)
                        + " could not orient selected model";
                    DestroyStages(stages);
                    stages.Clear();
                    DisposeModelVisualSource(model);
                    return false;
                }

                GameObject stage = new GameObject((namePrefix ?? "native_model_fill_")
                    + index.ToString()) { layer = layer };
                Transform stageTransform = stage.transform;
                stageTransform.SetParent(parent, false);
                stageTransform.localRotation = pose.Rotation;
                Vector3 normalizedScale = GetCalibratedLocalScale(model, parent);
                stageTransform.localScale = normalizedScale;

                // Copy the native layout envelope while overriding only the
                // mesh and material.
                Bounds normalizedBounds = ScaleBounds(model.LocalBounds, normalizedScale);
                // Centering uses the template's own bounds center, so the model occupies the same
                // spot as the native stage it replaces.
                stageTransform.localPosition = templateBounds.center - pose.Rotation * normalizedBounds.center;
                CloneModelVisual(model, stageTransform, materialOverride, layer);
                stage.AddComponent<MeshDebugMetadata>().Setup(
                    "Native layout stage " + (index + 1) + "/" + templateStages.Count
                        + " using " + model.Root.name,
                    "model-layout",
                    model.Root.name,
                    model.VertexCount);
                stages.Add(stageTransform);
            }

            string sourcePrefabName = model.SourcePrefabName ?? model.Root.name;
            diagnostic = "rebuilt " + stages.Count
                + " native layout stages using calibrated dropped model '"
                + sourcePrefabName + "'";
            DisposeModelVisualSource(model);
            return true;
        }

        /// <summary>
        /// Collects the visual renderers of a prefab for cloning. It prefers a temporary
        /// instantiated copy, falls back to the prefab itself, and keeps renderers that are in LOD0
        /// or outside any LODGroup. It then measures the union of their bounds in root space and
        /// records the size, including the root's scale, in droppedWorldSizeCache. The caller owns
        /// the result and must pass it to DisposeModelVisualSource.
        /// </summary>
        private static ModelVisualSource GetModelVisualSource(GameObject prefab)
        {
            if (!prefab)
            {
                return null;
            }

            GameObject dropRoot = CreateInitializedDropReference(prefab);
            // temporaryRoot marks an instance this code created and must destroy. When the prefab
            // itself is used as the fallback, it is never destroyed.
            bool temporaryRoot = dropRoot
                && !ReferenceEquals(dropRoot, prefab);
            if (!dropRoot)
            {
                dropRoot = prefab;
            }

            List<MeshRenderer> allRenderers = dropRoot.GetComponentsInChildren<MeshRenderer>(true)
                .Where(renderer => renderer
                    && renderer.GetComponent<MeshFilter>()
                    && renderer.GetComponent<MeshFilter>().sharedMesh)
                .ToList();
            // The temporary instance is destroyed before returning null, so no stray hidden object
            // is left behind.
            if (allRenderers.Count == 0)
            {
                if (temporaryRoot)
                {
                    UnityEngine.Object.DestroyImmediate(dropRoot);
                }
                return null;
            }

            // Keep LOD0 renderers and renderers outside any LODGroup. For a
            // temporary instance prefer the active ones, then fall back to
            // every mesh renderer.
            HashSet<Renderer> managedRenderers = new HashSet<Renderer>();
            HashSet<Renderer> lod0Renderers = new HashSet<Renderer>();
            foreach (LODGroup group in dropRoot.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                for (int lodIndex = 0; lodIndex < lods.Length; lodIndex++)
                {
                    foreach (Renderer renderer in lods[lodIndex].renderers)
                    {
                        if (renderer)
                        {
                            managedRenderers.Add(renderer);
                        }
                    }
                }
                // Groups with no LOD levels add nothing to lod0Renderers, so their renderers are
                // dropped as managed only if some other level lists them.
                if (lods.Length > 0)
                {
                    foreach (Renderer renderer in lods[0].renderers)
                    {
                        if (renderer)
                        {
                            lod0Renderers.Add(renderer);
                        }
                    }
                }
            }

            List<MeshRenderer> renderers = allRenderers
                .Where(renderer => !managedRenderers.Contains(renderer) || lod0Renderers.Contains(renderer))
                .ToList();
            // The active and enabled filter runs only on a temporary instance. If it would leave
            // nothing, the LOD-filtered set stays.
            if (temporaryRoot)
            {
                List<MeshRenderer> activeRenderers = renderers
                    .Where(renderer => renderer.enabled
                        && renderer.gameObject.activeInHierarchy)
                    .ToList();
                if (activeRenderers.Count > 0)
                {
                    renderers = activeRenderers;
                }
            }
            // If LOD filtering left nothing, every renderer with a mesh is used, so a model never
            // ends up invisible.
            if (renderers.Count == 0)
            {
                renderers = allRenderers;
            }

            bool boundsInitialized = false;
            Bounds localBounds = default(Bounds);
            int vertexCount = 0;
            foreach (MeshRenderer renderer in renderers)
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                Mesh sharedMesh = filter ? filter.sharedMesh : null;
                if (!sharedMesh)
                {
                    continue;
                }
                // InverseTransformPoint removes the root's own scale, so localBounds excludes it.
                // The root scale is applied separately below.
                Bounds meshBounds = TransformBoundsToLocal(renderer, dropRoot.transform);
                if (!boundsInitialized)
                {
                    localBounds = meshBounds;
                    boundsInitialized = true;
                }
                else
                {
                    localBounds.Encapsulate(meshBounds);
                }
                // The vertex total covers only the chosen renderers. It is passed on as the
                // stage's debug vertex count.
                vertexCount += sharedMesh.vertexCount;
            }
            // A union whose squared size is at most 1e-6, meaning a diagonal under 0.001, counts
            // as unusable.
            if (!boundsInitialized || localBounds.size.sqrMagnitude <= 0.000001f)
            {
                if (temporaryRoot)
                {
                    UnityEngine.Object.DestroyImmediate(dropRoot);
                }
                return null;
            }
            // AbsVector drops mirror signs, so a root scaled (-1, 1, 1) measures the same as (1,
            // 1, 1).
            Vector3 nativeRootScale = AbsVector(dropRoot.transform.lossyScale);
            Bounds nativeBounds = ScaleBounds(localBounds, nativeRootScale);
            // The entry is overwritten on every call. TryGetNativeModelWorldSize reads it later
            // without instantiating again.
            droppedWorldSizeCache[prefab.name] = nativeBounds.size;
            return new ModelVisualSource
            {
                Root = dropRoot,
                Renderers = renderers,
                LocalBounds = localBounds,
                NativeRootScale = nativeRootScale,
                NativeBounds = nativeBounds,
                VertexCount = vertexCount,
                TemporaryRoot = temporaryRoot,
                SourcePrefabName = prefab.name
            };
        }

        /// <summary>
        /// Instantiates the prefab with ZNetView's static m_forceDisableInit flag raised through
        /// reflection, then restores the flag's previous value in finally. If the field cannot be
        /// found, instantiation goes ahead without touching the flag. It returns null on any
        /// failure, and GetModelVisualSource then uses the prefab directly.
        /// </summary>
        private static GameObject CreateInitializedDropReference(GameObject prefab)
        {
            if (!prefab)
            {
                return null;
            }

            // Keep the temporary instance out of the network by disabling
            // ZNetView initialization while it is instantiated. Hide flags are
            // set only after instantiation.
            FieldInfo field = typeof(ZNetView).GetField(
                "m_forceDisableInit",
                BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            object previousValue = null;
            try
            {
                if (field != null)
                {
                    previousValue = field.GetValue(null);
                    field.SetValue(null, true);
                }
                GameObject instance = UnityEngine.Object.Instantiate(
                    prefab,
                    new Vector3(0f, -10000f, 0f),
                    Quaternion.identity);
                if (!instance)
                {
                    return null;
                }
                // The name suffix marks the object as a temporary copy of the named prefab.
                instance.name = prefab.name + "_DSF_DropReference";
                // HideAndDontSave keeps the copy out of the hierarchy and out of saved scenes, so
                // it remains until DestroyImmediate is called on it.
                instance.hideFlags = HideFlags.HideAndDontSave;
                return instance;
            }
            catch (Exception exception)
            {
                // Any instantiation exception is reduced to a warning. The null return makes the
                // calibration fall back to the prefab's own transforms.
                Jotunn.Logger.LogWarning("DSF model calibration could not instantiate '"
                    + prefab.name + "': " + exception.Message
                    + ". Falling back to prefab transforms.");
                return null;
            }
            finally
            {
                // previousValue is a boxed value once GetValue has run, so the flag is restored
                // even if setting it or instantiating threw. Errors during restoration are
                // swallowed.
                if (field != null && previousValue != null)
                {
                    try
                    {
                        field.SetValue(null, previousValue);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Accepts null, and destroys only temporary roots. A prefab that served as its own source
        /// is left alone.
        /// </summary>
        private static void DisposeModelVisualSource(ModelVisualSource source)
        {
            if (source != null && source.TemporaryRoot && source.Root)
            {
                UnityEngine.Object.DestroyImmediate(source.Root);
            }
        }

        /// <summary>
        /// Example: a native root scale of (1.2, 1.2, 1.2) under a parent with lossy scale (2, 1,
        /// 2) gives (0.6, 1.2, 0.6), so the model ends up at 1.2 in world space on every axis. A
        /// null parent divides by 1.
        /// </summary>
        private static Vector3 GetCalibratedLocalScale(ModelVisualSource model, Transform parent)
        {
            // localScale = (nativeWorldScale.x / targetParent.lossyScale.x,
            //               nativeWorldScale.y / targetParent.lossyScale.y,
            //               nativeWorldScale.z / targetParent.lossyScale.z)
            //
            // Each native axis is divided only by the same target-parent axis,
            // so a non-uniformly scaled pile container does not distort the model.
            Vector3 parentScale = parent
                ? AbsVector(parent.lossyScale)
                : Vector3.one;
            return new Vector3(
                SafeDivide(model.NativeRootScale.x, parentScale.x),
                SafeDivide(model.NativeRootScale.y, parentScale.y),
                SafeDivide(model.NativeRootScale.z, parentScale.z));
        }

        /// <summary>
        /// A divisor of magnitude 0.0001 or less returns the value undivided. Example:
        /// SafeDivide(1.2, 0) is 1.2, while SafeDivide(1.2, 0.5) is 2.4.
        /// </summary>
        private static float SafeDivide(float value, float divisor)
        {
            return Mathf.Abs(divisor) > 0.0001f ? value / divisor : value;
        }

        /// <summary>
        /// Removes mirror signs component by component, so scales can serve as sizes and divisors.
        /// </summary>
        private static Vector3 AbsVector(Vector3 value)
        {
            return new Vector3(Mathf.Abs(value.x), Mathf.Abs(value.y), Mathf.Abs(value.z));
        }

        /// <summary>
        /// Reads the cache first. Cached entries with a near-zero size are ignored and measured
        /// again. On a miss, it looks the prefab up through PrefabManager and builds a
        /// ModelVisualSource, which refreshes the cache as a side effect, then releases it and
        /// returns its size.
        /// </summary>
        internal static bool TryGetNativeModelWorldSize(string modelPrefabName, out Vector3 size)
        {
            size = Vector3.zero;
            if (string.IsNullOrEmpty(modelPrefabName))
            {
                return false;
            }

            // An entry left by an earlier GetModelVisualSource call answers here with no
            // instantiation.
            if (droppedWorldSizeCache.TryGetValue(modelPrefabName, out size)
                && size.sqrMagnitude > 0.000001f)
            {
                return true;
            }

            GameObject prefab = PrefabManager.Instance.GetPrefab(modelPrefabName);
            ModelVisualSource source = GetModelVisualSource(prefab);
            if (source == null)
            {
                return false;
            }

            size = source.NativeBounds.size;
            DisposeModelVisualSource(source);
            return size.sqrMagnitude > 0.000001f;
        }

        /// <summary>
        /// Measures an already existing instance in place, without instantiating anything. Renderer
        /// selection falls back in three steps: LOD0 or ungrouped renderers that are active, then
        /// any active renderer, then every renderer with a mesh. The result is the root-space
        /// bounds size multiplied by the instance's absolute lossy scale.
        /// </summary>
        internal static bool TryMeasureModelInstanceWorldSize(GameObject instance, out Vector3 size)
        {
            size = Vector3.zero;
            if (!instance)
            {
                return false;
            }

            List<MeshRenderer> allRenderers = instance.GetComponentsInChildren<MeshRenderer>(true)
                .Where(renderer => renderer
                    && renderer.GetComponent<MeshFilter>()
                    && renderer.GetComponent<MeshFilter>().sharedMesh)
                .ToList();
            if (allRenderers.Count == 0)
            {
                return false;
            }

            HashSet<Renderer> managedRenderers = new HashSet<Renderer>();
            HashSet<Renderer> lod0Renderers = new HashSet<Renderer>();
            foreach (LODGroup group in instance.GetComponentsInChildren<LODGroup>(true))
            {
                LOD[] lods = group.GetLODs();
                for (int lodIndex = 0; lodIndex < lods.Length; lodIndex++)
                {
                    foreach (Renderer renderer in lods[lodIndex].renderers)
                    {
                        if (renderer)
                        {
                            managedRenderers.Add(renderer);
                        }
                    }
                }
                if (lods.Length > 0)
                {
                    foreach (Renderer renderer in lods[0].renderers)
                    {
                        if (renderer)
                        {
                            lod0Renderers.Add(renderer);
                        }
                    }
                }
            }

            // Unlike GetModelVisualSource, the active filter is always applied here, combined with
            // the LOD rule.
            List<MeshRenderer> selected = allRenderers
                .Where(renderer => (!managedRenderers.Contains(renderer) || lod0Renderers.Contains(renderer))
                    && renderer.enabled && renderer.gameObject.activeInHierarchy)
                .ToList();
            // Example: an instance whose LOD0 renderers are all disabled falls back to any active
            // renderer, such as one in LOD1.
            if (selected.Count == 0)
            {
                selected = allRenderers.Where(renderer => renderer.enabled
                    && renderer.gameObject.activeInHierarchy).ToList();
            }
            if (selected.Count == 0)
            {
                selected = allRenderers;
            }

            bool initialized = false;
            Bounds localBounds = default(Bounds);
            foreach (MeshRenderer renderer in selected)
            {
                Bounds bounds = TransformBoundsToLocal(renderer, instance.transform);
                if (!initialized)
                {
                    localBounds = bounds;
                    initialized = true;
                }
                else
                {
                    localBounds.Encapsulate(bounds);
                }
            }

            if (!initialized)
            {
                return false;
            }
            // Vector3.Scale multiplies component by component, which turns the unscaled root-space
            // size into a size that includes the root's scale.
            size = Vector3.Scale(localBounds.size, AbsVector(instance.transform.lossyScale));
            return size.sqrMagnitude > 0.000001f;
        }

        /// <summary>
        /// Rebuilds only the transform chains that lead to each selected renderer under targetRoot.
        /// Each intermediate node's local position, rotation and scale are copied, and a MeshFilter
        /// and MeshRenderer are attached at the end of the chain. The mapping dictionary shares
        /// cloned ancestors, so sibling renderers end up under one copied parent. No other
        /// components are copied.
        /// </summary>
        private static void CloneModelVisual(
            ModelVisualSource source,
            Transform targetRoot,
            Material materialOverride,
            int layer)
        {
            Dictionary<Transform, Transform> mapping = new Dictionary<Transform, Transform>();
            // The source root maps to targetRoot, so the root's own transform is not copied. The
            // stage's calibrated scale takes its place.
            mapping[source.Root.transform] = targetRoot;

            foreach (MeshRenderer sourceRenderer in source.Renderers)
            {
                MeshFilter sourceFilter = sourceRenderer.GetComponent<MeshFilter>();
                if (!sourceFilter || !sourceFilter.sharedMesh)
                {
                    continue;
                }

                // Walks upward from the renderer and stops before the root, collecting the path
                // between them.
                List<Transform> chain = new List<Transform>();
                for (Transform current = sourceRenderer.transform;
                    current && !ReferenceEquals(current, source.Root.transform);
                    current = current.parent)
                {
                    chain.Add(current);
                }
                // Reversing the path orders it parent first, so each node is created after its
                // parent exists.
                chain.Reverse();

                Transform targetCurrent = targetRoot;
                foreach (Transform originalNode in chain)
                {
                    Transform targetNode;
                    if (!mapping.TryGetValue(originalNode, out targetNode))
                    {
                        GameObject child = new GameObject(originalNode.name) { layer = layer };
                        targetNode = child.transform;
                        targetNode.SetParent(targetCurrent, false);
                        targetNode.localPosition = originalNode.localPosition;
                        targetNode.localRotation = originalNode.localRotation;
                        targetNode.localScale = originalNode.localScale;
                        // Cloned nodes are active even if the original node was inactive.
                        child.SetActive(true);
                        mapping[originalNode] = targetNode;
                    }
                    targetCurrent = targetNode;
                }

                // Existing components are reused. A renderer sitting on the root itself has an
                // empty chain, so its mesh lands directly on the stage object.
                MeshFilter targetFilter = targetCurrent.GetComponent<MeshFilter>();
                if (!targetFilter)
                {
                    targetFilter = targetCurrent.gameObject.AddComponent<MeshFilter>();
                }
                targetFilter.sharedMesh = sourceFilter.sharedMesh;

                MeshRenderer targetRenderer = targetCurrent.GetComponent<MeshRenderer>();
                if (!targetRenderer)
                {
                    targetRenderer = targetCurrent.gameObject.AddComponent<MeshRenderer>();
                }
                if (materialOverride)
                {
                    int slots = Math.Max(1, sourceRenderer.sharedMaterials == null
                        ? 0 : sourceRenderer.sharedMaterials.Length);
                    targetRenderer.sharedMaterials = Enumerable
                        .Repeat(materialOverride, slots)
                        .ToArray();
                }
                else
                {
                    targetRenderer.sharedMaterials = sourceRenderer.sharedMaterials;
                }
                // Enabled is forced on, and the source's shadow settings are copied.
                targetRenderer.enabled = true;
                targetRenderer.shadowCastingMode = sourceRenderer.shadowCastingMode;
                targetRenderer.receiveShadows = sourceRenderer.receiveShadows;
            }
        }

        /// <summary>
        /// Tries 12 yaws in 30° steps, each with 5 pitches and 5 rolls, for 300 rotations in all.
        /// Each rotation is scored by the distance between the unit-normalized rotated bounds size
        /// and the normalized target size. The first rotation is always accepted, so a pose is
        /// always returned. Its Scale is always 1.
        /// </summary>
        private static ModelVisualPose FindBestNativeModelPose(
            Bounds nativeBounds,
            Vector3 targetSize,
            int stageIndex)
        {
            ModelVisualPose best = null;
            float[] pitches = new[] { -30f, -15f, 0f, 15f, 30f };
            // Example: stage 0 starts at yaw 0, and stage 1 starts at 53 and tries 53, 83, …, 23.
            // Stage 7 starts at 371 % 360 = 11.
            int yawOffset = (stageIndex * 53) % 360;
            // Normalizing removes absolute size, so only proportions matter. A zero target
            // normalizes to the zero vector.
            Vector3 normalizedTarget = NormalizeSize(targetSize);

            for (int yawIndex = 0; yawIndex < 360; yawIndex += 30)
            {
                int yaw = (yawOffset + yawIndex) % 360;
                foreach (float pitch in pitches)
                {
                    foreach (float roll in pitches)
                    {
                        Quaternion rotation = Quaternion.Euler(pitch, yaw, roll);
                        // Compare normalized proportions only; this chooses an
                        // orientation and keeps the source's own scale.
                        float error = Vector3.Distance(
                            NormalizeSize(RotatedBoundsSize(nativeBounds, rotation)),
                            normalizedTarget);
                        // Only an improvement larger than 1e-6 replaces the best. Among tied
                        // rotations the earliest one wins, and which one comes first depends on
                        // the yaw offset.
                        if (best == null || error < best.Error - 0.000001f)
                        {
                            best = new ModelVisualPose
                            {
                                Rotation = rotation,
                                Scale = 1f,
                                Error = error
                            };
                        }
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Example: (3, 0, 4) becomes (0.6, 0, 0.8). A length of 1e-6 or less yields zero instead
        /// of dividing.
        /// </summary>
        private static Vector3 NormalizeSize(Vector3 size)
        {
            float magnitude = size.magnitude;
            return magnitude > 0.000001f ? size / magnitude : Vector3.zero;
        }

        /// <summary>
        /// The center keeps the scale's signs, while the size uses absolute values so it stays
        /// positive. Example: center (1, 1, 0), size (2, 2, 2) and scale (-1, 2, 1) give center
        /// (-1, 2, 0) and size (2, 4, 2).
        /// </summary>
        private static Bounds ScaleBounds(Bounds bounds, Vector3 scale)
        {
            Vector3 absolute = new Vector3(
                Mathf.Abs(scale.x),
                Mathf.Abs(scale.y),
                Mathf.Abs(scale.z));
            return new Bounds(
                Vector3.Scale(bounds.center, scale),
                Vector3.Scale(bounds.size, absolute));
        }

        /// <summary>
        /// Takes the union of every mesh renderer in the stage's subtree, expressed in relativeTo's
        /// space. Returns false when there is no such renderer or either transform is missing.
        /// </summary>
        private static bool TryGetCombinedBounds(
            Transform stage,
            Transform relativeTo,
            out Bounds result)
        {
            result = default(Bounds);
            if (!stage || !relativeTo)
            {
                return false;
            }

            bool initialized = false;
            foreach (MeshRenderer renderer in stage.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (renderer
                    && renderer.GetComponent<MeshFilter>()
                    && renderer.GetComponent<MeshFilter>().sharedMesh)
                {
                    Bounds bounds = TransformBoundsToLocal(renderer, relativeTo);
                    if (!initialized)
                    {
                        result = bounds;
                        initialized = true;
                    }
                    else
                    {
                        result.Encapsulate(bounds);
                    }
                }
            }
            return initialized;
        }

        /// <summary>
        /// DestroyImmediate removes the objects before this returns. Entries that are already
        /// destroyed are skipped.
        /// </summary>
        private static void DestroyStages(IEnumerable<Transform> stages)
        {
            foreach (Transform stage in stages)
            {
                if (stage)
                {
                    UnityEngine.Object.DestroyImmediate(stage.gameObject);
                }
            }
        }

        /// <summary>
        /// Returns each distinct mesh once. The item prefab's meshes come first and are flagged as
        /// preferred, followed by the native pile's. When the item prefab exists, native meshes
        /// with a bounds diagonal above 1.6 are dropped. The list is empty when neither root has a
        /// usable mesh.
        /// </summary>
        private static List<AuthoredMeshSource> GetAuthoredMeshSources(
            GameObject native,
            string prefabName)
        {
            // Prefer the vanilla item's own mesh/material before falling back
            // to the native pile prefab.
            List<Tuple<GameObject, bool>> candidateRoots = new List<Tuple<GameObject, bool>>();
            string itemPrefab = GetAuthoredItemPrefab(prefabName);
            GameObject vanilla = string.IsNullOrEmpty(itemPrefab)
                ? null
                : PrefabManager.Instance.GetPrefab(itemPrefab);
            if (vanilla)
            {
                candidateRoots.Add(Tuple.Create(vanilla, true));
            }
            if (native)
            {
                candidateRoots.Add(Tuple.Create(native, false));
            }

            List<AuthoredMeshSource> results = new List<AuthoredMeshSource>();
            HashSet<Mesh> seenMeshes = new HashSet<Mesh>();
            foreach (Tuple<GameObject, bool> candidate in candidateRoots)
            {
                GameObject root = candidate.Item1;
                foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (!renderer)
                    {
                        continue;
                    }
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    Mesh mesh = filter ? filter.sharedMesh : null;
                    // HashSet.Add returns false for a repeat, so a mesh present in both roots is
                    // credited to the item prefab, which is scanned first.
                    if (!mesh || !seenMeshes.Add(mesh))
                    {
                        continue;
                    }
                    // If the direct vanilla item is available, reject large
                    // children of the native pile model.
                    if (vanilla && ReferenceEquals(root, native)
                        && mesh.bounds.size.magnitude > 1.6f)
                    {
                        continue;
                    }
                    results.Add(new AuthoredMeshSource
                    {
                        Renderer = renderer,
                        Mesh = mesh,
                        SourceName = root.name + "/" + mesh.name,
                        PreferredItemSource = candidate.Item2
                    });
                }
            }

            return results;
        }

        /// <summary>
        /// Maps each pile that has a signature table to its vanilla item prefab name. Any other
        /// name, grausten_pile included, returns null, leaving only the native pile as a source.
        /// </summary>
        private static string GetAuthoredItemPrefab(string prefabName)
        {
            if (string.Equals(prefabName, "stone_pile", StringComparison.OrdinalIgnoreCase))
            {
                return "Stone";
            }
            if (string.Equals(prefabName, "coal_pile", StringComparison.OrdinalIgnoreCase))
            {
                return "Coal";
            }
            if (string.Equals(prefabName, "blackmarble_pile", StringComparison.OrdinalIgnoreCase))
            {
                return "BlackMarble";
            }
            return null;
        }

        /// <summary>
        /// For every source, it tries the same 300-rotation grid as the model pose search, without
        /// a yaw offset. For each rotation it fits a uniform scale s = (r·t)/(r·r), which minimizes
        /// |s·r − t|², and clamps it to [0.15, 4]. The error is the remaining distance divided by
        /// the target's length. It returns null only when the sources are empty or every rotation
        /// has a degenerate size.
        /// </summary>
        private static AuthoredMeshPose FindBestAuthoredPose(
            IEnumerable<AuthoredMeshSource> sources,
            Vector3 targetSize)
        {
            AuthoredMeshPose best = null;
            float[] pitches = new[] { -30f, -15f, 0f, 15f, 30f };

            foreach (AuthoredMeshSource source in sources)
            {
                Bounds bounds = source.Mesh.bounds;
                for (int yawIndex = 0; yawIndex < 360; yawIndex += 30)
                {
                    foreach (float pitch in pitches)
                    {
                        foreach (float roll in pitches)
                        {
                            Quaternion rotation = Quaternion.Euler(pitch, yawIndex, roll);
                            Vector3 rotatedSize = RotatedBoundsSize(bounds, rotation);
                            // The denominator is the squared length of the rotated size. A value
                            // of 1e-6 or less marks a flat or empty mesh, and that rotation is
                            // skipped.
                            float denominator = Vector3.Dot(rotatedSize, rotatedSize);
                            if (denominator <= 0.000001f)
                            {
                                continue;
                            }

                            // Least-squares uniform scale fitting the rotated
                            // bounds to the authored stage size, clamped.
                            float scale = Mathf.Clamp(
                                Vector3.Dot(rotatedSize, targetSize) / denominator,
                                0.15f,
                                4.0f);
                            Vector3 scaledSize = rotatedSize * scale;
                            // Dividing by the target's length makes the error relative. The 0.001
                            // floor prevents division by zero for a zero target.
                            float error = Vector3.Distance(scaledSize, targetSize)
                                / Mathf.Max(0.001f, targetSize.magnitude);
                            if (source.PreferredItemSource)
                            {
                                // Slightly favour the vanilla item visual while
                                // still letting a clearly better native source win.
                                error -= 0.0001f;
                            }
                            // The strict less-than keeps the earliest of equal candidates, so the
                            // source order and the rotation order settle ties.
                            if (best == null || error < best.Error)
                            {
                                best = new AuthoredMeshPose
                                {
                                    Source = source,
                                    Rotation = rotation,
                                    Scale = scale,
                                    Error = error
                                };
                            }
                        }
                    }
                }
            }

            return best;
        }

        /// <summary>
        /// Returns the size of the axis-aligned box that encloses the rotated bounds. Each output
        /// axis sums the absolute projections of the three rotated half-extents, and the total is
        /// doubled. Example: size (2, 1, 1) rotated 90° about Y gives (1, 1, 2). The bounds center
        /// plays no part.
        /// </summary>
        private static Vector3 RotatedBoundsSize(Bounds bounds, Quaternion rotation)
        {
            Vector3 extents = bounds.extents;
            Vector3 axisX = rotation * new Vector3(extents.x, 0f, 0f);
            Vector3 axisY = rotation * new Vector3(0f, extents.y, 0f);
            Vector3 axisZ = rotation * new Vector3(0f, 0f, extents.z);
            return new Vector3(
                Mathf.Abs(axisX.x) + Mathf.Abs(axisY.x) + Mathf.Abs(axisZ.x),
                Mathf.Abs(axisX.y) + Mathf.Abs(axisY.y) + Mathf.Abs(axisZ.y),
                Mathf.Abs(axisX.z) + Mathf.Abs(axisY.z) + Mathf.Abs(axisZ.z)) * 2f;
        }

        /// <summary>
        /// Scores every mesh renderer under the given roots by the unweighted sum of its center and
        /// size distances to GraustenMeshBounds. sourceName is the root the winner came from. With
        /// no mesh at all, the result is null with error float.MaxValue and the name "unknown".
        /// </summary>
        private static MeshRenderer FindGraustenSourceRenderer(
            IEnumerable<GameObject> roots,
            out float bestError,
            out string sourceName)
        {
            bestError = float.MaxValue;
            sourceName = "unknown";
            MeshRenderer best = null;
            int bestVertexCount = -1;
            // root != null uses Unity's overloaded equality, so destroyed roots are skipped as
            // well as null ones.
            foreach (GameObject root in roots.Where(root => root != null))
            {
                foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (!renderer)
                    {
                        continue;
                    }
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    Mesh mesh = filter ? filter.sharedMesh : null;
                    if (!mesh)
                    {
                        continue;
                    }

                    // Score by distance to the authored Grausten mesh bounds;
                    // on a tie, prefer the mesh with more vertices.
                    float error = Vector3.Distance(mesh.bounds.center, GraustenMeshBounds.center)
                        + Vector3.Distance(mesh.bounds.size, GraustenMeshBounds.size);
                    int vertexCount = mesh.vertexCount;
                    if (error < bestError - 0.000001f
                        || (Mathf.Abs(error - bestError) <= 0.000001f
                            && vertexCount > bestVertexCount))
                    {
                        best = renderer;
                        bestError = error;
                        bestVertexCount = vertexCount;
                        sourceName = root.name;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Case-insensitive lookup that returns the shared static table itself, not a copy. Unknown
        /// names, grausten_pile included, return null.
        /// </summary>
        private static BoundsSignature[] GetSignatures(string prefabName)
        {
            if (string.Equals(prefabName, "stone_pile", StringComparison.OrdinalIgnoreCase))
            {
                return StoneStages;
            }
            if (string.Equals(prefabName, "coal_pile", StringComparison.OrdinalIgnoreCase))
            {
                return CoalStages;
            }
            if (string.Equals(prefabName, "blackmarble_pile", StringComparison.OrdinalIgnoreCase))
            {
                return BlackMarbleStages;
            }

            return null;
        }

        /// <summary>
        /// Keyed by prefab name, compared ordinally, and holding the measured size including the
        /// root's scale. GetModelVisualSource writes it and TryGetNativeModelWorldSize reads it. No
        /// code in this class removes entries.
        /// </summary>
        private static readonly Dictionary<string, Vector3> droppedWorldSizeCache
            = new Dictionary<string, Vector3>(StringComparer.Ordinal);

        /// <summary>
        /// Returns the mesh's bounds as an axis-aligned box in root space. A missing renderer, mesh
        /// or root returns a zero-size box at the origin. The box grows under rotation. Example: a
        /// unit cube turned 45° about Y relative to root measures about 1.414 along X and Z.
        /// </summary>
        private static Bounds TransformBoundsToLocal(MeshRenderer renderer, Transform root)
        {
            MeshFilter filter = renderer ? renderer.GetComponent<MeshFilter>() : null;
            Mesh mesh = filter ? filter.sharedMesh : null;
            if (!mesh || !root)
            {
                return new Bounds(Vector3.zero, Vector3.zero);
            }

            // Transform all eight corners of the mesh bounds into root space.
            Bounds localBounds = mesh.bounds;
            Vector3 min = localBounds.min;
            Vector3 max = localBounds.max;
            bool initialized = false;
            Bounds result = default(Bounds);
            // Each of m, n and o picks min or max for one axis, giving 2×2×2 = 8 corners.
            for (int m = 0; m < 2; m++)
            {
                for (int n = 0; n < 2; n++)
                {
                    for (int o = 0; o < 2; o++)
                    {
                        Vector3 localPoint = new Vector3(
                            m == 0 ? min.x : max.x,
                            n == 0 ? min.y : max.y,
                            o == 0 ? min.z : max.z);
                        // Each corner goes through the renderer's full world transform and back
                        // through root's inverse, so every transform between the two is taken into
                        // account.
                        Vector3 relativePoint = root.InverseTransformPoint(
                            renderer.transform.TransformPoint(localPoint));
                        // A default Bounds sits at the origin, so start from
                        // the first corner and encapsulate the following ones.
                        if (!initialized)
                        {
                            result = new Bounds(relativePoint, Vector3.zero);
                            initialized = true;
                        }
                        else
                        {
                            result.Encapsulate(relativePoint);
                        }
                    }
                }
            }
            return result;
        }

        // Authored mesh bounds signatures (center, size) of each pile stage,
        // in stage order.
        private static readonly BoundsSignature[] StoneStages =
        {
            new BoundsSignature(new Vector3(-0.0031058788f, 0.07725586f, -0.019096226f), new Vector3(0.5304675f, 0.3205664f, 0.5023215f)),
            new BoundsSignature(new Vector3(0.48590636f, 0.07009067f, -0.40563613f), new Vector3(0.5024127f, 0.30614677f, 0.50951207f)),
            new BoundsSignature(new Vector3(-0.23518676f, 0.07725586f, 0.47199f), new Vector3(0.5304675f, 0.3205664f, 0.5023216f)),
            new BoundsSignature(new Vector3(0.57881314f, 0.07725586f, 0.066989906f), new Vector3(0.5304675f, 0.3205664f, 0.5023215f)),
            new BoundsSignature(new Vector3(-0.44118658f, 0.11025879f, -0.29600996f), new Vector3(0.53046733f, 0.32056642f, 0.5023215f)),
            new BoundsSignature(new Vector3(-0.105186835f, 0.07725586f, -0.5300102f), new Vector3(0.5304676f, 0.3205664f, 0.5023215f)),
            new BoundsSignature(new Vector3(-0.5664787f, 0.072135f, 0.15298998f), new Vector3(0.5154489f, 0.3133667f, 0.5023215f)),
            new BoundsSignature(new Vector3(0.25281304f, 0.08134231f, 0.5070509f), new Vector3(0.530468f, 0.3305478f, 0.5062287f)),
            new BoundsSignature(new Vector3(-0.049186707f, 0.30825683f, 0.2569902f), new Vector3(0.5304675f, 0.32056642f, 0.5023215f)),
            new BoundsSignature(new Vector3(0.2785405f, 0.30825925f, -0.1635623f), new Vector3(0.5417602f, 0.32057127f, 0.57218874f)),
            new BoundsSignature(new Vector3(-0.32339248f, 0.27009523f, -0.15421553f), new Vector3(0.5518158f, 0.38675293f, 0.5311105f)),
            new BoundsSignature(new Vector3(0.12556694f, 0.26805907f, -0.3831851f), new Vector3(0.5424782f, 0.37443846f, 0.49502075f)),
            new BoundsSignature(new Vector3(-0.25218672f, 0.30825925f, 0.25998977f), new Vector3(0.5304675f, 0.32057127f, 0.5023214f)),
            new BoundsSignature(new Vector3(0.32271394f, 0.29756102f, 0.20170273f), new Vector3(0.58877045f, 0.33848143f, 0.5841952f)),
            new BoundsSignature(new Vector3(-0.009231105f, 0.5642578f, -0.17656814f), new Vector3(0.53210056f, 0.32056642f, 0.56598973f)),
            new BoundsSignature(new Vector3(0.03481315f, 0.5477197f, 0.22344026f), new Vector3(0.5304674f, 0.38556638f, 0.50967526f))
        };

        /// <summary>
        /// The array position is the stage index. It sets the greedy matching priority, the numeric
        /// suffix in stage object names, and the 1-based "i/N" in diagnostics.
        /// </summary>
        private static readonly BoundsSignature[] CoalStages =
        {
            new BoundsSignature(new Vector3(-0.11624306f, 0.03130371f, -0.12812911f), new Vector3(0.5388081f, 0.33650392f, 0.3138217f)),
            new BoundsSignature(new Vector3(-0.014946207f, 0.03130371f, 0.23855576f), new Vector3(0.5162642f, 0.33650392f, 0.3919626f)),
            new BoundsSignature(new Vector3(0.29359746f, 0.03130371f, 0.039190233f), new Vector3(0.31810835f, 0.33650392f, 0.54206145f)),
            new BoundsSignature(new Vector3(0.54266846f, 0.03130371f, 0.046228044f), new Vector3(0.33917242f, 0.33650392f, 0.54252803f)),
            new BoundsSignature(new Vector3(0.10836212f, 0.03130371f, -0.4140181f), new Vector3(0.40901121f, 0.33650392f, 0.5044693f)),
            new BoundsSignature(new Vector3(-0.3233277f, 0.03130371f, 0.41728455f), new Vector3(0.4941612f, 0.33650392f, 0.41826475f)),
            new BoundsSignature(new Vector3(-0.40457854f, 0.03130371f, -0.25291228f), new Vector3(0.42276424f, 0.33650392f, 0.48981446f)),
            new BoundsSignature(new Vector3(0.35224357f, 0.03130371f, 0.43419603f), new Vector3(0.48718005f, 0.33650392f, 0.43298f)),
            new BoundsSignature(new Vector3(-2.5942922e-05f, 0.03130371f, 0.5301515f), new Vector3(0.3147586f, 0.33650392f, 0.5384901f)),
            new BoundsSignature(new Vector3(0.3860603f, 0.03130371f, -0.29081997f), new Vector3(0.46320271f, 0.33650392f, 0.45449033f)),
            new BoundsSignature(new Vector3(-0.47313645f, 0.03130371f, 0.116609976f), new Vector3(0.5425418f, 0.33650392f, 0.32214752f)),
            new BoundsSignature(new Vector3(-0.12794074f, 0.03130371f, -0.42809188f), new Vector3(0.39995623f, 0.33650392f, 0.5159116f)),
            new BoundsSignature(new Vector3(-0.20265603f, 0.2063037f, 0.07392122f), new Vector3(0.51122725f, 0.3365039f, 0.40052673f)),
            new BoundsSignature(new Vector3(0.073343955f, 0.29330564f, -0.033078596f), new Vector3(0.5112271f, 0.3365039f, 0.40052673f)),
            new BoundsSignature(new Vector3(0.13061363f, 0.29330564f, 0.2959163f), new Vector3(0.5344881f, 0.3365039f, 0.3634335f)),
            new BoundsSignature(new Vector3(-0.33531362f, 0.29330564f, -0.25409743f), new Vector3(0.4136653f, 0.3365039f, 0.49975863f)),
            new BoundsSignature(new Vector3(0.38170424f, 0.29330564f, -0.028855883f), new Vector3(0.34423763f, 0.3365039f, 0.5417462f)),
            new BoundsSignature(new Vector3(-0.2752391f, 0.29330564f, 0.26177323f), new Vector3(0.45690703f, 0.3365039f, 0.4605624f)),
            new BoundsSignature(new Vector3(0.11234382f, 0.29330564f, -0.3630786f), new Vector3(0.51122725f, 0.3365039f, 0.40052676f)),
            new BoundsSignature(new Vector3(-0.25002906f, 0.53030515f, -0.019992508f), new Vector3(0.5304982f, 0.33649904f, 0.37118256f)),
            new BoundsSignature(new Vector3(0.1439518f, 0.53030515f, -0.066452466f), new Vector3(0.5384993f, 0.33649904f, 0.315643f)),
            new BoundsSignature(new Vector3(-0.0322116f, 0.53030515f, -0.30853516f), new Vector3(0.538804f, 0.33649904f, 0.3153772f)),
            new BoundsSignature(new Vector3(-0.027386315f, 0.53030515f, 0.20691635f), new Vector3(0.5344879f, 0.33649904f, 0.3634335f)),
            new BoundsSignature(new Vector3(0.023361735f, 0.7273047f, -0.0458351f), new Vector3(0.4710667f, 0.33650392f, 0.44289213f))
        };

        /// <summary>
        /// Like the other signature tables, this is read only through GetSignatures, and its order
        /// decides stage numbering and matching priority.
        /// </summary>
        private static readonly BoundsSignature[] BlackMarbleStages =
        {
            new BoundsSignature(new Vector3(-0.104435414f, 0.17345527f, -0.06974347f), new Vector3(0.590043f, 0.42982775f, 0.49386808f)),
            new BoundsSignature(new Vector3(-0.2264354f, 0.17717093f, 0.46225655f), new Vector3(0.590043f, 0.42239642f, 0.49386787f)),
            new BoundsSignature(new Vector3(0.46560103f, 0.17752475f, -0.41795668f), new Vector3(0.6143222f, 0.4216888f, 0.4931162f)),
            new BoundsSignature(new Vector3(-0.080325484f, 0.17885187f, -0.5736368f), new Vector3(0.61025906f, 0.41903454f, 0.5438757f)),
            new BoundsSignature(new Vector3(-0.48954093f, 0.17447263f, 0.15936661f), new Vector3(0.5438762f, 0.42779303f, 0.61025906f)),
            new BoundsSignature(new Vector3(-0.4066142f, 0.19159736f, -0.29774153f), new Vector3(0.5347937f, 0.43893418f, 0.47915554f)),
            new BoundsSignature(new Vector3(0.58647686f, 0.16775316f, 0.08776504f), new Vector3(0.4735074f, 0.4206167f, 0.6184323f)),
            new BoundsSignature(new Vector3(0.2548969f, 0.16958821f, 0.5017341f), new Vector3(0.5662312f, 0.4169466f, 0.42904186f)),
            new BoundsSignature(new Vector3(-0.040435255f, 0.39122802f, 0.24725662f), new Vector3(0.5900432f, 0.4562744f, 0.49386808f)),
            new BoundsSignature(new Vector3(0.11856468f, 0.36213136f, -0.3368977f), new Vector3(0.5900432f, 0.49387208f, 0.45627716f)),
            new BoundsSignature(new Vector3(0.3747482f, 0.3912329f, 0.13870622f), new Vector3(0.5350351f, 0.4562744f, 0.61429596f)),
            new BoundsSignature(new Vector3(-0.27043524f, 0.3912329f, -0.13674346f), new Vector3(0.5900431f, 0.4562744f, 0.4938678f)),
            new BoundsSignature(new Vector3(0.2915647f, 0.3912329f, -0.1757434f), new Vector3(0.5900428f, 0.4562744f, 0.4938678f)),
            new BoundsSignature(new Vector3(-0.22842893f, 0.36213136f, 0.30953872f), new Vector3(0.56517667f, 0.49387208f, 0.51738f)),
            new BoundsSignature(new Vector3(0.002564311f, 0.647229f, -0.1867436f), new Vector3(0.5900441f, 0.45627442f, 0.4938669f)),
            new BoundsSignature(new Vector3(0.043564603f, 0.6082837f, 0.18500063f), new Vector3(0.59004307f, 0.45627442f, 0.49386775f))
        };

        // Authored local transforms of the Grausten pile stages; each stage
        // uses the same rock mesh.
        private static readonly StageTransform[] GraustenStages =
        {
            new StageTransform(new Vector3(-0.05212946f, 0.082f, -0.6567185f), new Quaternion(0.016882699f, -0.71657807f, 0.011479888f, 0.6972081f)),
            new StageTransform(new Vector3(0.39043337f, 0.082f, -0.663464f), new Quaternion(0.040020097f, -0.9244049f, -0.031466562f, 0.37799984f)),
            new StageTransform(new Vector3(-0.5358444f, 0.082f, -0.79538393f), new Quaternion(0.062832184f, 0.43260914f, 0.09167407f, 0.89470524f)),
            new StageTransform(new Vector3(0.013408545f, 0.082f, -0.22374313f), new Quaternion(0.033112302f, -0.9803867f, -0.038669452f, 0.19039477f)),
            new StageTransform(new Vector3(0.51340854f, 0.082f, -0.22374319f), new Quaternion(0.020415364f, -0.98316085f, 0.00016566599f, 0.18159829f)),
            new StageTransform(new Vector3(-0.4361078f, 0.082f, -0.19553104f), new Quaternion(0.1266846f, -0.7828849f, -0.07564356f, 0.6044173f)),
            new StageTransform(new Vector3(-0.013408456f, 0.082f, 0.22374308f), new Quaternion(-0.00016563291f, 0.18159685f, 0.020415355f, 0.9831612f)),
            new StageTransform(new Vector3(0.4478706f, 0.082f, 0.34328145f), new Quaternion(0.0490154f, -0.7093843f, -0.013756314f, 0.702981f)),
            new StageTransform(new Vector3(0.6304614f, 0.082f, -0.038720846f), new Quaternion(-0.0013115518f, -0.85677344f, -0.111131914f, -0.5035746f)),
            new StageTransform(new Vector3(-0.49766028f, 0.082f, 0.2793894f), new Quaternion(0.04839745f, -0.19927698f, 0.015793554f, 0.9786199f)),
            new StageTransform(new Vector3(-0.0023397207f, 0.082f, 0.72061056f), new Quaternion(-0.018924724f, 0.9778166f, 0.0076595866f, 0.20846555f)),
            new StageTransform(new Vector3(0.5134085f, 0.082f, 0.7762569f), new Quaternion(-0.08809356f, 0.9545924f, 0.1183657f, -0.25880975f)),
            new StageTransform(new Vector3(-0.248f, 0.082f, 0.479f), new Quaternion(-0.0041453238f, 0.36991414f, 0.01999077f, 0.9288417f)),
            new StageTransform(new Vector3(0.44333985f, 0.38200003f, 0.19566312f), new Quaternion(-0.0039294823f, -0.8278678f, -0.05075736f, -0.55860835f)),
            new StageTransform(new Vector3(0.037046798f, 0.38200003f, 0.37125748f), new Quaternion(-0.04373993f, -0.59884673f, -0.1021706f, -0.7931144f)),
            new StageTransform(new Vector3(0.20081274f, 0.38200003f, -0.04060757f), new Quaternion(0.049015407f, -0.7093844f, -0.013756308f, 0.7029809f)),
            new StageTransform(new Vector3(-0.24484211f, 0.38200003f, 0.012069538f), new Quaternion(0.0041453466f, -0.36991528f, -0.019990781f, -0.9288411f)),
            new StageTransform(new Vector3(0.62159956f, 0.38200003f, -0.37736112f), new Quaternion(-0.04947492f, -0.7455375f, -0.13900761f, -0.6499254f)),
            new StageTransform(new Vector3(0.070626535f, 0.38200003f, -0.6029587f), new Quaternion(0.019990776f, -0.92884165f, 0.004145323f, 0.36991397f)),
            new StageTransform(new Vector3(-0.40128496f, 0.38200003f, -0.536873f), new Quaternion(-0.003929484f, -0.82786775f, -0.050757352f, -0.5586083f)),
            new StageTransform(new Vector3(-0.42379007f, 0.38200003f, -0.11407426f), new Quaternion(-0.10925233f, 0.32674825f, -0.020394605f, -0.938554f)),
            new StageTransform(new Vector3(0.509f, 0.614f, -0.107f), new Quaternion(-0.010089197f, -0.7287479f, 0.05140348f, 0.6827755f)),
            new StageTransform(new Vector3(0.029839706f, 0.68200004f, -0.3120225f), new Quaternion(-0.016882747f, 0.7165802f, -0.011479845f, -0.6972059f)),
            new StageTransform(new Vector3(-0.291f, 0.832f, -0.227f), new Quaternion(0.045269165f, -0.36262408f, -0.37234327f, -0.85312074f)),
            new StageTransform(new Vector3(0.185f, 0.973f, -0.224f), new Quaternion(-0.030429456f, -0.47985998f, 0.07756995f, -0.8733793f)),
            new StageTransform(new Vector3(-0.023f, 0.71900004f, 0.07f), new Quaternion(-0.027597018f, -0.21528056f, 0.29731375f, 0.92978346f)),
            new StageTransform(new Vector3(0.025924146f, 0.68200004f, 0.38327625f), new Quaternion(0.044386353f, -0.0045285434f, 0.024931967f, 0.998693f))
        };

        // Expected bounds of the Grausten rock mesh used to pick the source
        // renderer and to orient replacement models.
        private static readonly Bounds GraustenMeshBounds = new Bounds(
            new Vector3(-0.07173069f, 0.08992037f, -0.00089937f),
            new Vector3(0.9354065f, 0.3381395f, 0.369319f));

        /// <summary>
        /// An authored stage's center is compared with both mesh-space and root-space centers when
        /// matching, and serves as the placement point in the builders. Its size alone drives the
        /// pose searches.
        /// </summary>
        private sealed class BoundsSignature
        {
            internal readonly Vector3 Center;
            internal readonly Vector3 Size;

            internal BoundsSignature(Vector3 center, Vector3 size)
            {
                Center = center;
                Size = size;
            }
        }

        /// <summary>
        /// Holds only position and rotation. Scale comes from elsewhere: unit scale for rebuilt
        /// rocks, calibrated scale for model clones.
        /// </summary>
        private sealed class StageTransform
        {
            internal readonly Vector3 Position;
            internal readonly Quaternion Rotation;

            internal StageTransform(Vector3 position, Quaternion rotation)
            {
                Position = position;
                Rotation = rotation;
            }
        }

        /// <summary>
        /// PreferredItemSource is true for meshes from the vanilla item prefab and earns a 0.0001
        /// error bonus in the pose search. SourceName takes the form "root/mesh" and keys the use
        /// counts shown in diagnostics.
        /// </summary>
        private sealed class AuthoredMeshSource
        {
            internal MeshRenderer Renderer;
            internal Mesh Mesh;
            internal string SourceName;
            internal bool PreferredItemSource;
        }

        /// <summary>
        /// Error is relative to the target size and already includes any preferred-source bonus.
        /// </summary>
        private sealed class AuthoredMeshPose
        {
            internal AuthoredMeshSource Source;
            internal Quaternion Rotation;
            internal float Scale;
            internal float Error;
        }

        /// <summary>
        /// LocalBounds is in root space without the root's scale. NativeBounds is LocalBounds
        /// scaled by the root's absolute lossy scale, and NativeRootScale is that absolute scale.
        /// When TemporaryRoot is true, Root is a hidden instance that only DisposeModelVisualSource
        /// destroys.
        /// </summary>
        private sealed class ModelVisualSource
        {
            internal GameObject Root;
            internal List<MeshRenderer> Renderers;
            internal Bounds LocalBounds;
            internal Bounds NativeBounds;
            internal Vector3 NativeRootScale;
            internal int VertexCount;
            internal bool TemporaryRoot;
            internal string SourcePrefabName;
        }

        /// <summary>
        /// Error is the distance between two unit-length size directions with non-negative
        /// components, so it lies between 0 and about 1.414.
        /// </summary>
        private sealed class ModelVisualPose
        {
            internal Quaternion Rotation;
            internal float Scale;
            internal float Error;
        }
    }
}

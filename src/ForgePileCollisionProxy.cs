/*
 * Replaces the colliders of a pile's visual stage meshes with box colliders on two child proxy
 * objects. RefreshFromStages first disables every collider under the stages and then branches on
 * the ZNetView. Without a valid ZDO it enables one thin placement footprint spanning all stages;
 * otherwise it fits up to eight gameplay boxes around the visible stages and turns the footprint
 * off. All bounds are measured from mesh corners converted into this object's local space, and
 * ReduceBounds merges stage boxes when there are more than eight. Awake runs a first refresh from
 * the ForgeVisualStack's stackMeshes when that component is present.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DynamicStorageForge;

/// <summary>
/// Adds a narrow placement footprint under the whole stack and a bounded
/// cluster of gameplay colliders around the actual source meshes.
/// </summary>
public sealed class ForgePileCollisionProxy : MonoBehaviour
{
    private const string GameplayProxyName = "DSF_pile_collision_proxy";
    private const string PlacementFootprintName = "DSF_placement_footprint";

    /// <summary>
    /// The gameplay child object holds every gameplay box. gameplayCollider is its first box, and
    /// gameplayColliders lists all of them and is rebuilt by EnsureProxies.
    /// </summary>
    private Transform gameplayTransform;
    private BoxCollider gameplayCollider;
    private Transform placementTransform;
    private BoxCollider placementCollider;
    private readonly List<BoxCollider> gameplayColliders = new List<BoxCollider>();
    /// <summary>
    /// The footprint is 0.08 thick and centred at local height 0.04, so it spans from the pile's
    /// base plane at 0 up to 0.08.
    /// </summary>
    private const float PlacementThickness = 0.08f;
    private const float MinimumHorizontalSize = 0.05f;
    private const float MinimumGameplaySize = 0.02f;
    /// <summary>
    /// Gameplay boxes are shrunk horizontally to 90% and padded vertically by 0.015 on each side.
    /// For example, a stage 1.0 wide and 0.5 tall gives a box 0.9 wide and 0.53 tall.
    /// </summary>
    private const float GameplayPadding = 0.015f;
    private const float GameplayHorizontalScale = 0.9f;
    /// <summary>
    /// Caps the number of gameplay boxes; ReduceBounds merges stage bounds down to this count.
    /// </summary>
    private const int MaxGameplayColliders = 8;

    private void Awake()
    {
        EnsureProxies();
        var stack = GetComponent<ForgeVisualStack>();
        if (stack != null && stack.stackMeshes != null)
        {
            RefreshFromStages(stack.stackMeshes);
        }
    }

    /// <summary>
    /// Can be called again whenever the stages change. Each call recomputes the boxes from scratch
    /// and disables whichever proxy set is not in use.
    /// </summary>
    internal void RefreshFromStages(IList<Transform> stages)
    {
        EnsureProxies();
        if (!gameplayTransform || !placementCollider)
        {
            return;
        }

        DisableVisualStageColliders(stages);

        var znetView = GetComponent<ZNetView>();
        if (!znetView || !znetView.IsValid() || znetView.GetZDO() == null)
        {
            // Without a valid ZDO the pile only gets the placement footprint.
            DisableGameplayColliders();
            if (TryGetVisualBounds(stages, false, out var visualBounds, out var previewLayer))
            {
                ConfigurePlacementFootprint(visualBounds, previewLayer);
            }
            else
            {
                placementCollider.enabled = false;
            }
            return;
        }

        // Networked piles get gameplay colliders around the visible stages.
        placementCollider.enabled = false;
        // Only active stages count here, so hidden stages get no gameplay box.
        if (TryGetVisibleStageBounds(stages, out var stageBounds, out var layer))
        {
            ConfigureGameplayProxies(stageBounds, layer);
        }
        else
        {
            DisableGameplayColliders();
        }
    }

    /// <summary>
    /// Re-reads the BoxColliders on the gameplay child on each call, so boxes added by
    /// EnsureGameplayColliderCount in an earlier refresh are reused rather than duplicated.
    /// gameplayCollider is put at index 0 if it is not among them.
    /// </summary>
    private void EnsureProxies()
    {
        EnsureProxy(GameplayProxyName, ref gameplayTransform, ref gameplayCollider);
        EnsureProxy(PlacementFootprintName, ref placementTransform, ref placementCollider);
        gameplayColliders.Clear();
        if (gameplayTransform)
        {
            foreach (var collider in gameplayTransform.GetComponents<BoxCollider>())
            {
                if (collider)
                {
                    gameplayColliders.Add(collider);
                }
            }
        }

        if (gameplayCollider && !gameplayColliders.Contains(gameplayCollider))
        {
            gameplayColliders.Insert(0, gameplayCollider);
        }
    }

    /// <summary>
    /// Returns at once if the collider is already known. Otherwise it reuses an existing child with
    /// this name before creating a new child on this object's layer. In both cases the proxy is
    /// reset to an identity transform and left disabled until it is configured.
    /// </summary>
    private void EnsureProxy(string objectName, ref Transform proxyTransform, ref BoxCollider proxyCollider)
    {
        if (proxyCollider)
        {
            return;
        }

        var child = transform.Find(objectName);
        if (child)
        {
            proxyTransform = child;
            proxyCollider = child.GetComponent<BoxCollider>();
            if (!proxyCollider)
            {
                proxyCollider = child.gameObject.AddComponent<BoxCollider>();
            }
        }
        else
        {
            var proxyObject = new GameObject(objectName);
            proxyObject.layer = gameObject.layer;
            proxyTransform = proxyObject.transform;
            proxyTransform.SetParent(transform, false);
            proxyCollider = proxyObject.AddComponent<BoxCollider>();
        }

        proxyTransform.localPosition = Vector3.zero;
        proxyTransform.localRotation = Quaternion.identity;
        proxyTransform.localScale = Vector3.one;
        proxyCollider.center = Vector3.zero;
        proxyCollider.enabled = false;
    }

    /// <summary>
    /// visualBounds is in this object's local space and the proxy sits under it, so placing the
    /// proxy at the bounds' horizontal centre lines it up with the stack. Each horizontal side is
    /// at least 0.05, so a very thin stage still gets a footprint.
    /// </summary>
    private void ConfigurePlacementFootprint(Bounds visualBounds, int layer)
    {
        placementTransform.gameObject.layer = layer;
        placementTransform.localRotation = Quaternion.identity;
        placementTransform.localScale = Vector3.one;
        // A thin footprint at the base of the stack, sized to its horizontal
        // extent.
        placementTransform.localPosition = new Vector3(visualBounds.center.x, 0.04f, visualBounds.center.z);
        placementCollider.center = Vector3.zero;
        placementCollider.size = new Vector3(
            Mathf.Max(MinimumHorizontalSize, visualBounds.size.x), PlacementThickness,
            Mathf.Max(MinimumHorizontalSize, visualBounds.size.z));
        placementCollider.enabled = true;
    }

    private void ConfigureGameplayProxies(List<Bounds> sourceBounds, int layer)
    {
        if (sourceBounds == null || sourceBounds.Count == 0)
        {
            DisableGameplayColliders();
            return;
        }

        // The gameplay child keeps an identity local transform, so each bounds centre, already in
        // this object's local space, can be used directly as a collider centre.
        var reducedBounds = ReduceBounds(sourceBounds, MaxGameplayColliders);
        EnsureGameplayColliderCount(reducedBounds.Count);
        gameplayTransform.gameObject.layer = layer;
        gameplayTransform.localPosition = Vector3.zero;
        gameplayTransform.localRotation = Quaternion.identity;
        gameplayTransform.localScale = Vector3.one;

        for (var index = 0; index < gameplayColliders.Count; index++)
        {
            var collider = gameplayColliders[index];
            if (!collider)
            {
                continue;
            }

            // Extra boxes left from an earlier, larger set of stages are disabled but kept for
            // reuse.
            if (index >= reducedBounds.Count)
            {
                collider.enabled = false;
                continue;
            }

            var sourceGeometryBounds = reducedBounds[index];
            collider.center = sourceGeometryBounds.center;
            collider.size = new Vector3(
                Mathf.Max(MinimumGameplaySize, sourceGeometryBounds.size.x * GameplayHorizontalScale),
                Mathf.Max(MinimumGameplaySize, sourceGeometryBounds.size.y + GameplayPadding * 2f),
                Mathf.Max(MinimumGameplaySize, sourceGeometryBounds.size.z * GameplayHorizontalScale));
            collider.enabled = true;
        }
    }

    /// <summary>
    /// Only ever grows the list. It keeps at least one box and never more than eight, and new boxes
    /// start disabled.
    /// </summary>
    private void EnsureGameplayColliderCount(int count)
    {
        count = Mathf.Clamp(count, 1, MaxGameplayColliders);
        while (gameplayColliders.Count < count)
        {
            var collider = gameplayTransform.gameObject.AddComponent<BoxCollider>();
            collider.enabled = false;
            gameplayColliders.Add(collider);
        }
    }

    private void DisableGameplayColliders()
    {
        foreach (var collider in gameplayColliders)
        {
            if (collider)
            {
                collider.enabled = false;
            }
        }
    }

    /// <summary>
    /// Merges greedily: while there are more boxes than the maximum, it checks every pair and
    /// merges the two whose combined box adds the least volume beyond their own. For example, take
    /// unit cubes centred at x=0, x=1 and x=10 with a maximum of 2. The first two combine into a
    /// 2x1x1 box with expansion 2-1-1=0, while the first and third give 11-1-1=9, so the first two
    /// are merged. Overlapping boxes give a negative expansion and are therefore preferred.
    /// </summary>
    private static List<Bounds> ReduceBounds(List<Bounds> source, int maximum)
    {
        var result = new List<Bounds>(source);
        maximum = Mathf.Max(1, maximum);
        while (result.Count > maximum)
        {
            var first = 0;
            var second = 1;
            var smallestCombinedExpansion = float.PositiveInfinity;
            for (var firstIndex = 0; firstIndex < result.Count - 1; firstIndex++)
            {
                for (var secondIndex = firstIndex + 1; secondIndex < result.Count; secondIndex++)
                {
                    var combined = result[firstIndex];
                    combined.Encapsulate(result[secondIndex]);
                    var expansion = BoundsVolume(combined)
                        - BoundsVolume(result[firstIndex])
                        - BoundsVolume(result[secondIndex]);
                    if (expansion < smallestCombinedExpansion)
                    {
                        smallestCombinedExpansion = expansion;
                        first = firstIndex;
                        second = secondIndex;
                    }
                }
            }

            // second is always greater than first, so removing it does not shift the index of the
            // merged entry.
            var merged = result[first];
            merged.Encapsulate(result[second]);
            result[first] = merged;
            result.RemoveAt(second);
        }
        return result;
    }

    /// <summary>
    /// Each side is clamped at zero before multiplying, so the volume is never negative.
    /// </summary>
    private static float BoundsVolume(Bounds bounds)
    {
        var size = bounds.size;
        return Mathf.Max(0f, size.x) * Mathf.Max(0f, size.y) * Mathf.Max(0f, size.z);
    }

    /// <summary>
    /// Includes colliders on inactive children, so stages that are hidden now still have their
    /// colliders off if they are shown later without another refresh.
    /// </summary>
    private void DisableVisualStageColliders(IList<Transform> stages)
    {
        if (stages == null)
        {
            return;
        }

        // The stage colliders are disabled rather than deleted; the proxies
        // take their place.
        foreach (var stage in stages)
        {
            if (!stage)
            {
                continue;
            }

            foreach (var collider in stage.GetComponentsInChildren<Collider>(true))
            {
                if (collider)
                {
                    collider.enabled = false;
                }
            }
        }
    }

    /// <summary>
    /// Returns one bounds for each active stage that has measurable renderers. The layer comes from
    /// the first active stage even if that stage adds no bounds, and it stays this object's layer
    /// when no stage is active.
    /// </summary>
    private bool TryGetVisibleStageBounds(IList<Transform> stages, out List<Bounds> stageBounds, out int layer)
    {
        stageBounds = new List<Bounds>();
        layer = gameObject.layer;
        var firstStageFound = false;
        if (stages == null || stages.Count == 0)
        {
            return false;
        }

        foreach (var stage in stages)
        {
            if (!stage || !stage.gameObject.activeInHierarchy)
            {
                continue;
            }

            if (!firstStageFound)
            {
                layer = stage.gameObject.layer;
                firstStageFound = true;
            }

            // Each visible stage contributes its own bounds.
            if (TryGetStageBounds(stage, true, out var ownedBounds))
            {
                stageBounds.Add(ownedBounds);
            }
        }

        return stageBounds.Count > 0;
    }

    /// <summary>
    /// RefreshFromStages calls this with activeOnly set to false, so the footprint also covers
    /// hidden stages and spans the stack's full extent. A result whose size has a squared length at
    /// or below 0.000001 (a length of about 0.001) counts as not found.
    /// </summary>
    private bool TryGetVisualBounds(IList<Transform> stages, bool activeOnly, out Bounds result, out int layer)
    {
        result = default;
        layer = gameObject.layer;
        var found = false;
        var firstStageFound = false;
        if (stages == null || stages.Count == 0)
        {
            return false;
        }

        foreach (var stage in stages)
        {
            if (!stage || activeOnly && !stage.gameObject.activeInHierarchy)
            {
                continue;
            }

            if (!firstStageFound)
            {
                layer = stage.gameObject.layer;
                firstStageFound = true;
            }

            if (TryGetStageBounds(stage, activeOnly, out var stageBounds))
            {
                if (!found)
                {
                    result = stageBounds;
                    found = true;
                }
                else
                {
                    result.Encapsulate(stageBounds);
                }
            }
        }

        return found && result.size.sqrMagnitude > 0.000001f;
    }

    /// <summary>
    /// Considers only enabled renderers, and with activeOnly it also skips renderers on inactive
    /// objects. The same near-zero size check as in TryGetVisualBounds applies.
    /// </summary>
    private bool TryGetStageBounds(Transform stage, bool activeOnly, out Bounds result)
    {
        result = default;
        var found = false;
        foreach (var renderer in stage.GetComponentsInChildren<Renderer>(true))
        {
            if (!renderer || !renderer.enabled || activeOnly && !renderer.gameObject.activeInHierarchy)
            {
                continue;
            }

            EncapsulateRenderer(renderer, ref result, ref found);
        }

        return found && result.size.sqrMagnitude > 0.000001f;
    }

    /// <summary>
    /// Uses the mesh's own local bounds rather than the renderer's world bounds. It converts each
    /// of the 8 corners into world space and then into this object's local space. The result is
    /// axis-aligned in the pile's frame, so a square mesh rotated 45 degrees about Y gives a box
    /// about 1.41 times as wide as the mesh. Renderers that have no mesh on either a MeshFilter or
    /// a SkinnedMeshRenderer add nothing.
    /// </summary>
    private void EncapsulateRenderer(Renderer renderer, ref Bounds result, ref bool found)
    {
        Bounds meshBounds;
        var meshFilter = renderer.GetComponent<MeshFilter>();
        if (meshFilter && meshFilter.sharedMesh)
        {
            meshBounds = meshFilter.sharedMesh.bounds;
        }
        else if (renderer is SkinnedMeshRenderer skinnedRenderer && skinnedRenderer.sharedMesh)
        {
            meshBounds = skinnedRenderer.sharedMesh.bounds;
        }
        else
        {
            return;
        }

        var localCenter = meshBounds.center;
        var extents = meshBounds.extents;
        for (var x = -1; x <= 1; x += 2)
        {
            for (var y = -1; y <= 1; y += 2)
            {
                for (var z = -1; z <= 1; z += 2)
                {
                    var localCorner = localCenter + Vector3.Scale(extents,
                        new Vector3(x, y, z));
                    var worldCorner = renderer.transform.TransformPoint(localCorner);
                    var proxyLocalCorner = transform.InverseTransformPoint(worldCorner);
                    if (!found)
                    {
                        // The first corner seeds a zero-size box, so the result is not stretched
                        // to include the origin, as it would be if corners were encapsulated into
                        // default bounds.
                        result = new Bounds(proxyLocalCorner, Vector3.zero);
                        found = true;
                    }
                    else
                    {
                        result.Encapsulate(proxyLocalCorner);
                    }
                }
            }
        }
    }
}

/*
 * Inspects a renderer and the objects around it to build a CorpseFadeInput. The input records
 * whether the renderer is a decay copy, carries a shadow registration, sits under a live Decay,
 * has a copy beside or below it, has a shadow renderer below it, and whether any scan hit its
 * limits. Helpers cast a Renderer to its skinned or plain mesh form and test for a drawable mesh.
 * Engine reads that throw are reported through CorpseFade.Warn or swallowed, and each helper then
 * returns a cautious result (Opaque, false or "unreadable") instead of propagating the exception.
 */
using System;
using UnityEngine;

namespace SelroTra.GTFOKillFeed;

internal static partial class FadeRendererCast
{
    internal const string DecayCopySuffix = "_DecayRenderer";

    /// <summary>
    /// Tries the skinned type first, so on success exactly one of skinned and mesh is non-null.
    /// </summary>
    internal static bool TryResolve(Renderer? renderer, out SkinnedMeshRenderer? skinned, out MeshRenderer? mesh)
    {
        skinned = null;
        mesh = null;
        if (renderer == null)
            return false;
        try
        {
            // A zero native pointer means the engine object behind the wrapper is gone.
            if (renderer.Pointer == IntPtr.Zero)
                return false;
            skinned = renderer.TryCast<SkinnedMeshRenderer>();
            if (skinned != null)
                return true;
            mesh = renderer.TryCast<MeshRenderer>();
            return mesh != null;
        }
        catch (Exception ex)
        {
            CorpseFade.Warn(ex);
            skinned = null;
            mesh = null;
            return false;
        }
    }

    internal static bool IsSkinned(Renderer? renderer)
    {
        return TryResolve(renderer, out var skinned, out _) && skinned != null;
    }

    internal static bool HasDrawableMesh(Renderer? renderer)
    {
        if (renderer == null)
            return false;
        try
        {
            // Disabled or inactive renderers count as not drawable even when they hold a mesh.
            if (!renderer.enabled || !renderer.gameObject.activeInHierarchy)
                return false;
            if (!TryResolve(renderer, out var skinned, out var mesh))
                return false;
            // When skinned is null, TryResolve has already guaranteed mesh is set. A plain mesh
            // renderer gets its geometry from the MeshFilter on the same object.
            var shared = skinned != null
                ? skinned.sharedMesh
                : mesh!.GetComponent<MeshFilter>()?.sharedMesh;
            return shared != null && shared.vertexCount > 0;
        }
        catch
        {
            return false;
        }
    }

    internal static CorpseFadeInput Observe(Renderer? renderer)
    {
        // A null renderer yields Safe, while a destroyed or unreadable one yields Opaque.
        if (renderer == null)
            return CorpseFadeInput.Safe;
        try
        {
            if (renderer.Pointer == IntPtr.Zero)
                return CorpseFadeInput.Opaque;
            var rendererObject = renderer.gameObject;
            if (rendererObject == null)
                return CorpseFadeInput.Opaque;

            var rendererTransform = rendererObject.transform;
            var name = rendererObject.name ?? string.Empty;

            var isDecayCopy = IsDecayCopy(name);
            // Only the renderer's own object is checked here. Descendants are handled by the
            // subtree scan.
            var isShadowRegistered = HasShadowRegistration(rendererObject);
            var hasDissolveOwner = false;
            var shadowInSubtree = false;
            var truncated = false;
            var visited = 0;
            var clonePresent = false;
            // Searches descendants for a ShadowEnemyRenderer (shadowInSubtree) and for children
            // carrying the decay suffix.
            ScanForRegistrations(rendererTransform, 0, ref visited, ref shadowInSubtree, ref truncated, ref clonePresent);

            // Records that the ancestor walk stopped on a marker, not at the root or the depth
            // limit.
            var markerScanTruncated = false;
            var owner = rendererTransform;
            for (var depth = 0; depth < CorpseFadePolicy.AncestorMaxDepth; depth++)
            {
                if (owner == null)
                    break;
                // Depth 0 is skipped because the renderer's own name was already checked above.
                if (depth > 0 && IsDecayCopy(owner.name))
                {
                    isDecayCopy = true;
                    markerScanTruncated = true;
                    break;
                }

                if (OwnsDissolve(owner))
                {
                    hasDissolveOwner = true;
                    markerScanTruncated = true;
                    break;
                }

                owner = owner.parent;
            }

            // After the loop, owner is non-null only if the walk broke early or ran out of depth
            // with ancestors left.
            if (CorpseFadePolicy.AncestryTruncated(markerScanTruncated, owner != null))
                truncated = true;

            // Looks for a sibling named after this renderer plus the suffix. For example, "Body"
            // matches "Body_DecayRenderer".
            var parent = rendererTransform.parent;
            if (parent != null)
            {
                var count = 0;
                var scanned = 0;
                var safeCount = true;
                try
                {
                    count = parent.childCount;
                }
                catch (Exception ex)
                {
                    CorpseFade.Warn(ex);
                    safeCount = false;
                    // Without a child count, the sibling loop is skipped and the result is marked
                    // incomplete.
                    truncated = true;
                }

                var targetName = name + DecayCopySuffix;
                for (var i = 0; safeCount && i < count && i < CorpseFadePolicy.SiblingMaxScan; i++)
                {
                    scanned++;
                    Transform? sibling;
                    try
                    {
                        sibling = parent.GetChild(i);
                    }
                    catch (Exception ex)
                    {
                        CorpseFade.Warn(ex);
                        truncated = true;
                        continue;
                    }

                    if (sibling == null || sibling == rendererTransform)
                        continue;
                    if (string.Equals(sibling.name, targetName, StringComparison.Ordinal))
                    {
                        clonePresent = true;
                        break;
                    }
                }

                // The scan limit matters only when no clone was found, since a match already
                // settles the answer.
                if (!clonePresent && CorpseFadePolicy.SiblingScanTruncated(count, scanned))
                    truncated = true;
            }

            return new CorpseFadeInput(isDecayCopy, isShadowRegistered, hasDissolveOwner, clonePresent, shadowInSubtree, truncated);
        }
        catch (Exception ex)
        {
            CorpseFade.Warn(ex);
            return CorpseFadeInput.Opaque;
        }
    }

    /// <summary>
    /// Ordinal suffix match, so a name that is exactly "_DecayRenderer" also counts.
    /// </summary>
    private static bool IsDecayCopy(string? name)
    {
        return !string.IsNullOrEmpty(name) && name!.EndsWith(DecayCopySuffix, StringComparison.Ordinal);
    }

    private static bool HasShadowRegistration(GameObject? go)
    {
        return go != null && go.GetComponent<ShadowEnemyRenderer>() != null;
    }

    /// <summary>
    /// An armed Decay has a bound target or is playing. A read that throws reaches Observe's catch.
    /// </summary>
    private static bool OwnsDissolve(Transform owner)
    {
        var decay = owner.GetComponent<Decay>();
        return decay != null && (decay.m_playing || HasTarget(decay));
    }

    /// <summary>
    /// A depth-first search that shares the visited count across recursion, so ScanMaxNodes limits
    /// the whole subtree, not each level. SubtreeVerdict decides from depth, child count and
    /// visited whether a node ends the search or marks it truncated.
    /// </summary>
    private static void ScanForRegistrations(Transform? node, int depth, ref int visited,
        ref bool found, ref bool truncated, ref bool clonePresent)
    {
        // Once a shadow renderer is found anywhere, every pending frame returns at its next step.
        if (node == null || found)
            return;
        int children;
        try
        {
            children = node.childCount;
        }
        catch (Exception ex)
        {
            CorpseFade.Warn(ex);
            truncated = true;
            return;
        }

        var verdict = CorpseFadePolicy.SubtreeVerdict(depth, children, visited);
        if (verdict == CorpseFadePolicy.SubtreeStep.Leaf)
            return;
        if (verdict == CorpseFadePolicy.SubtreeStep.Truncated)
        {
            truncated = true;
            return;
        }

        for (var i = 0; i < children; i++)
        {
            if (found)
                return;
            if (visited >= CorpseFadePolicy.ScanMaxNodes)
            {
                truncated = true;
                return;
            }

            Transform? child;
            try
            {
                child = node.GetChild(i);
            }
            catch (Exception ex)
            {
                CorpseFade.Warn(ex);
                truncated = true;
                continue;
            }

            // A missing child means the subtree cannot be fully read, so the result is marked
            // truncated.
            if (child == null)
            {
                truncated = true;
                continue;
            }

            visited++;
            try
            {
                // The name is checked before the component, so a child can set both clonePresent
                // and found.
                if (IsDecayCopy(child.name))
                    clonePresent = true;
                if (child.GetComponent<ShadowEnemyRenderer>() != null)
                {
                    // The matching child's own children are not scanned, because the search is
                    // already satisfied.
                    found = true;
                    continue;
                }
            }
            catch (Exception ex)
            {
                CorpseFade.Warn(ex);
                truncated = true;
                continue;
            }

            ScanForRegistrations(child, depth + 1, ref visited, ref found, ref truncated, ref clonePresent);
        }
    }

    /// <summary>
    /// Unlike HasDrawableMesh, this ignores whether the renderer is enabled or active and logs read
    /// failures.
    /// </summary>
    internal static bool HasLiveCopy(Renderer? copy)
    {
        if (copy == null || copy.Pointer == IntPtr.Zero)
            return false;
        try
        {
            if (!TryResolve(copy, out var skinned, out var mesh))
                return false;
            var shared = skinned != null
                ? skinned.sharedMesh
                : mesh!.GetComponent<MeshFilter>()?.sharedMesh;
            return shared != null && shared.vertexCount > 0;
        }
        catch (Exception ex)
        {
            CorpseFade.Warn(ex);
            return false;
        }
    }

    internal static bool HasTarget(Decay native)
    {
        // A wrapper whose native object was destroyed counts as having no target.
        var target = native.m_targetRenderer;
        return target != null && target.Pointer != IntPtr.Zero;
    }

    internal static string Describe(Renderer? renderer)
    {
        if (renderer == null)
            return "none";
        try
        {
            if (renderer.Pointer == IntPtr.Zero)
                return "destroyed";
            // Skinned is tested first, matching the order TryResolve uses.
            if (renderer.TryCast<SkinnedMeshRenderer>() != null)
                return "SkinnedMeshRenderer";
            if (renderer.TryCast<MeshRenderer>() != null)
                return "MeshRenderer";
            return "Renderer/unresolved";
        }
        catch (Exception)
        {
            return "unreadable";
        }
    }
}

/*
 * Supplies screen boxes for live enemies so that kill icons can avoid being drawn over bodies.
 * Enemies enter a capped registry through Register, through a scene search on first use, or
 * through later rescans when recovery says one is due. Collect prunes dead entries and refreshes
 * each enemy's child-collider list at most every half second. It then unions the usable collider
 * bounds and projects the eight corners into a box appended to the caller's array. Any failure
 * that leaves a live enemy unrepresented returns zero boxes and marks the frame incomplete.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SelroTra.GTFOKillFeed
{
    // Small, budgeted geometry source for kill icons. Each complete level scan
    // registers every alive enemy and unions its child-collider bounds into a
    // screen box. A rejected capture spends a bounded retry budget; any
    // incomplete scan or capture makes the whole frame incomplete.
    internal static partial class KillIconOccluders
    {
        private static readonly KillOccluderRecovery Recovery =
            new KillOccluderRecovery();
        /// <summary>
        /// Matches the size of the HUD's occluder array and the registry capacity; a scene with
        /// more enemies than this fails every seed and rescan check.
        /// </summary>
        internal const int MaxCandidates = 96;
        /// <summary>
        /// An enemy with more colliders than this fails capture, which makes the frame incomplete.
        /// </summary>
        internal const int MaxCollidersPerEnemy = 48;
        internal const float ColliderRefreshSeconds = 0.5f;
        private static readonly KillOccluderRegistry<EnemySlot> Registry =
            new KillOccluderRegistry<EnemySlot>(
                Recovery, KillIconOccluders.MaxCandidates);
        /// <summary>
        /// Scratch for the eight corners: FillCorners writes world co-ordinates and Project
        /// overwrites them in place with screen co-ordinates, so Project cannot run twice at once.
        /// </summary>
        private static readonly float[] CornerX = new float[8];
        private static readonly float[] CornerY = new float[8];
        private static readonly float[] CornerZ = new float[8];
        /// <summary>
        /// The delegate is cached, so PruneDead does not get a new delegate on each Collect.
        /// </summary>
        private static readonly Func<EnemySlot, bool>
            StillAlive = IsSlotAlive;

        internal static bool Complete
        {
            get { return Recovery.Complete; }
        }
        internal static int Count { get { return Registry.Count; } }
        internal static int RescanAttempts
        {
            get { return Recovery.RescanAttempts; }
        }

        internal static void Reset()
        {
            Registry.Clear();
            Recovery.Clear();
        }

        /// <summary>
        /// Entering a level clears both the registry and the recovery state.
        /// </summary>
        internal static void EnterLevel()
        {
            Reset();
        }

        /// <summary>
        /// The registration is timestamped with unscaled time, or with 0 when the clock cannot be
        /// read.
        /// </summary>
        internal static void Register(Enemies.EnemyAgent agent)
        {
            RegisterInternal(agent, SafeNow());
        }

        internal static void Unregister(Enemies.EnemyAgent agent)
        {
            if (agent == null)
            {
                return;
            }
            Registry.Unregister(agent, SafeKey(agent));
        }

        /// <summary>
        /// Returns the number of boxes written into the array; complete is true only when the loop
        /// finished and Recovery reports complete.
        /// </summary>
        internal static int Collect(
            Camera camera, ScreenBox[] into, out bool complete)
        {
            // complete starts false, so every early return reports an incomplete frame.
            complete = false;
            float now = SafeNow();
            Recovery.BeginFrame();
            // While recovery is unseeded, the registry is filled by a scene search.
            if (!Recovery.Seeded)
            {
                Seed(now);
            }
            // Registration/rescan own enemy identity and post-rescan liveness.
            // Once complete, dereference only captured child colliders.
            Registry.PruneDead(StillAlive);
            // While the registry is known to be incomplete, a rescan runs only when due; until one
            // succeeds, no boxes are returned.
            if (!Recovery.RegistryComplete)
            {
                if (Recovery.RescanDue(now))
                {
                    Rebuild(now);
                }
                if (!Recovery.RegistryComplete)
                {
                    return 0;
                }
            }
            if (camera == null || into == null || into.Length == 0)
            {
                Recovery.NoteFrameIncomplete();
                return 0;
            }
            int screenWidth = Screen.width;
            int screenHeight = Screen.height;
            if (screenWidth <= 0 || screenHeight <= 0)
            {
                Recovery.NoteFrameIncomplete();
                return 0;
            }
            float nearClip = SafeNearClip(camera);
            int count = 0;
            // Walks backwards so that RemoveAt on a dead enemy does not skip the next entry.
            for (int i = Registry.Count - 1; i >= 0; i--)
            {
                var record = Registry.At(i);
                EnemySlot slot = record.Value;
                if (!IsAlive(slot.Agent))
                {
                    Registry.RemoveAt(i);
                    continue;
                }
                // Collider capture is paced: the already-captured list is
                // reused until the refresh interval has passed.
                if (!record.Captured ||
                    !KillViewPolicy.IsFinite(now) ||
                    now < record.CapturedAt ||
                    now - record.CapturedAt >= ColliderRefreshSeconds)
                {
                    // Recapture also runs when the clock is non-finite or has gone backwards since
                    // the last capture; a retry that is not yet allowed fails the frame just like
                    // a failed capture.
                    if (!KillOccluderRecovery.MayRetry(
                            in record.Retry, now) ||
                        !Capture(slot, ref record.Retry, now))
                    {
                        Recovery.NoteFrameIncomplete();
                        return 0; // a known moving occluder → entire safe miss
                    }
                    record.Captured = true;
                    record.CapturedAt = now;
                }
                UnityEngine.Bounds bounds;
                ScreenBox box;
                // Enemies with no usable bounds, an unprojectable box or an unusable box are
                // skipped; only a usable box that cannot be appended fails the frame.
                if (TryUnionBounds(slot, out bounds) &&
                    Project(
                        camera,
                        bounds,
                        nearClip,
                        screenWidth,
                        screenHeight,
                        out box) &&
                    KillViewPolicy.ShouldConsiderCandidate(
                        true, box.IsUsable) &&
                    !KillViewPolicy.TryAppendCandidate(
                        into, ref count, true, box))
                {
                    Recovery.NoteFrameIncomplete();
                    return 0; // a live enemy could not be represented safely
                }
            }
            complete = Recovery.Complete;
            return count;
        }

        private static void Seed(float now)
        {
            // Seeding is marked done before the search, so later Collect calls do not seed again
            // even when this search fails.
            Recovery.MarkSeeded();
            Registry.Clear();
            try
            {
                Enemies.EnemyAgent[] agents =
                    UnityEngine.Object
                        .FindObjectsOfType<Enemies.EnemyAgent>();
                if (agents == null)
                {
                    Recovery.NoteRegistryIncomplete(now);
                    return;
                }
                // With more enemies than the cap, the first 96 are still registered, but the
                // registry is flagged incomplete, so Collect returns no boxes until a rescan
                // succeeds.
                if (agents.Length > MaxCandidates)
                {
                    Recovery.NoteRegistryIncomplete(now);
                }
                int limit = Math.Min(agents.Length, MaxCandidates);
                for (int i = 0; i < limit; i++)
                {
                    RegisterInternal(agents[i], now);
                }
            }
            catch (Exception)
            {
                Recovery.NoteRegistryIncomplete(now);
            }
        }

        private static void Rebuild(float now)
        {
            // Unlike Seed, a rescan neither clears the registry nor truncates the enemy list; a
            // null result, too many enemies, any rejected registration or an exception marks it
            // failed.
            Recovery.NoteRescanAttempt();
            try
            {
                Enemies.EnemyAgent[] agents =
                    UnityEngine.Object
                        .FindObjectsOfType<Enemies.EnemyAgent>();
                if (agents == null || agents.Length > MaxCandidates)
                {
                    Recovery.NoteRescanFailed(now);
                    return;
                }
                bool anyEnemyRejection = false;
                for (int i = 0; i < agents.Length; i++)
                {
                    if (RegisterInternal(agents[i], now) ==
                        OccluderRegisterResult.Rejected)
                    {
                        anyEnemyRejection = true;
                    }
                }
                if (anyEnemyRejection)
                {
                    Recovery.NoteRescanFailed(now);
                    return;
                }
                Recovery.NoteRegistryRebuilt();
            }
            catch (Exception)
            {
                Recovery.NoteRescanFailed(now);
            }
        }

        private static OccluderRegisterResult RegisterInternal(
            Enemies.EnemyAgent agent, float now)
        {
            if (agent == null)
            {
                // A null agent is reported as a duplicate, which Rebuild does not count as a
                // rejection.
                return OccluderRegisterResult.Duplicate;
            }
            // A new slot starts with no colliders; Collect captures them on first use.
            EnemySlot slot = new EnemySlot();
            slot.Agent = agent;
            return Registry.Register(
                slot, agent, SafeKey(agent), now);
        }

        // Child colliders, including inactive ones, form the silhouette proxy;
        // renderers are not used.
        private static bool Capture(
            EnemySlot slot, ref OccluderRetry retry, float now)
        {
            try
            {
                // Passing true includes inactive children; TryUnionBounds filters out disabled or
                // inactive ones on every frame, so activation changes between captures still take
                // effect.
                Il2CppArrayBase<Collider> found =
                    slot.Agent.GetComponentsInChildren<Collider>(true);
                // A null result counts as a successful capture with zero colliders; the enemy then
                // has no bounds and is skipped.
                if (found == null)
                {
                    slot.Colliders = new Collider[0];
                    KillOccluderRecovery.NoteCaptureSuccess(ref retry);
                    return true;
                }
                int count = found.Length;
                if (count > MaxCollidersPerEnemy)
                {
                    KillOccluderRecovery.NoteCaptureFailure(ref retry, now);
                    return false; // unrepresentable silhouette partition
                }
                // The colliders are copied into a managed array, so later frames index a plain
                // array rather than the interop wrapper.
                Collider[] managed = new Collider[count];
                for (int i = 0; i < count; i++)
                {
                    managed[i] = found[i];
                }
                slot.Colliders = managed;
                KillOccluderRecovery.NoteCaptureSuccess(ref retry);
                return true;
            }
            catch (Exception)
            {
                KillOccluderRecovery.NoteCaptureFailure(ref retry, now);
                return false;
            }
        }

        private static bool IsSlotAlive(EnemySlot slot)
        {
            return slot != null && IsAlive(slot.Agent);
        }

        /// <summary>
        /// Any exception while reading the native pointer or Alive counts as dead, so the entry is
        /// removed.
        /// </summary>
        private static bool IsAlive(Enemies.EnemyAgent agent)
        {
            try
            {
                return agent != null && agent.Pointer != IntPtr.Zero && agent.Alive;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Unions the world bounds of every collider that is enabled, active and finite; returns
        /// false, with bounds left at default, when none qualifies.
        /// </summary>
        private static bool TryUnionBounds(EnemySlot slot, out Bounds bounds)
        {
            bounds = new Bounds();
            Collider[] colliders = slot.Colliders;
            if (colliders == null || colliders.Length == 0)
            {
                return false;
            }
            bool found = false;
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                if (collider == null || !collider.enabled)
                {
                    continue;
                }
                Bounds next;
                try
                {
                    if (!collider.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    next = collider.bounds;
                }
                catch (Exception)
                {
                    continue;
                }
                Vector3 center = next.center;
                Vector3 extents = next.extents;
                if (!KillViewPolicy.IsFinite(center.x) ||
                    !KillViewPolicy.IsFinite(center.y) ||
                    !KillViewPolicy.IsFinite(center.z) ||
                    !KillViewPolicy.IsFinite(extents.x) ||
                    !KillViewPolicy.IsFinite(extents.y) ||
                    !KillViewPolicy.IsFinite(extents.z))
                {
                    continue;
                }
                // The first valid bounds starts the union, so the default zero-size box at the
                // origin is never included.
                if (!found)
                {
                    bounds = next;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(next);
                }
            }
            return found;
        }

        // Full-size screen box of the eight projected bounds corners.
        private static bool Project(
            Camera camera,
            Bounds bounds,
            float nearClip,
            int screenWidth,
            int screenHeight,
            out ScreenBox box)
        {
            // Each corner is projected in place, with y flipped to the top-left origin used by the
            // HUD's icon boxes; depth stays in CornerZ and goes to ProjectBox together with
            // nearClip.
            box = new ScreenBox();
            Vector3 center = bounds.center;
            Vector3 extent = bounds.extents;
            FillCorners(center, extent);
            try
            {
                for (int i = 0; i < 8; i++)
                {
                    Vector3 screen = camera.WorldToScreenPoint(
                        new Vector3(
                            CornerX[i], CornerY[i], CornerZ[i]));
                    CornerX[i] = screen.x;
                    CornerY[i] = screenHeight - screen.y;
                    CornerZ[i] = screen.z;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return KillViewPolicy.ProjectBox(
                CornerX, CornerY, CornerZ, 8,
                nearClip, screenWidth, screenHeight, out box);
        }

        /// <summary>
        /// In the corner index, bit 0 picks right over left, bit 1 top over bottom and bit 2 far
        /// over near; for example, index 5 is right, bottom, far.
        /// </summary>
        private static void FillCorners(Vector3 centre, Vector3 extents)
        {
            float left = centre.x - extents.x;
            float right = centre.x + extents.x;
            float bottom = centre.y - extents.y;
            float top = centre.y + extents.y;
            float near = centre.z - extents.z;
            float far = centre.z + extents.z;

            CornerX[0] = left; CornerY[0] = bottom; CornerZ[0] = near;
            CornerX[1] = right; CornerY[1] = bottom; CornerZ[1] = near;
            CornerX[2] = left; CornerY[2] = top; CornerZ[2] = near;
            CornerX[3] = right; CornerY[3] = top; CornerZ[3] = near;
            CornerX[4] = left; CornerY[4] = bottom; CornerZ[4] = far;
            CornerX[5] = right; CornerY[5] = bottom; CornerZ[5] = far;
            CornerX[6] = left; CornerY[6] = top; CornerZ[6] = far;
            CornerX[7] = right; CornerY[7] = top; CornerZ[7] = far;
        }

        /// <summary>
        /// A non-finite, zero or negative near plane, or a failed read, yields 0.
        /// </summary>
        private static float SafeNearClip(Camera camera)
        {
            try
            {
                float clip = camera.nearClipPlane;
                return KillViewPolicy.IsFinite(clip) && clip > 0f
                    ? clip
                    : 0f;
            }
            catch (Exception)
            {
                return 0f;
            }
        }

        private static float SafeNow()
        {
            try
            {
                return Time.unscaledTime;
            }
            catch (Exception)
            {
                return 0f;
            }
        }

        /// <summary>
        /// IntPtr.Zero marks an agent whose native pointer could not be read; it is still used as
        /// the registry key.
        /// </summary>
        private static IntPtr SafeKey(Enemies.EnemyAgent agent)
        {
            try
            {
                return agent.Pointer;
            }
            catch (Exception)
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// A class rather than a struct, because Capture sets Colliders on the same instance that
        /// the registry holds.
        /// </summary>
        private sealed class EnemySlot
        {
            internal Enemies.EnemyAgent Agent;
            internal Collider[] Colliders;
        }
    }
}

/*
 * Wraps Unity calls for corpse objects. One puts a Rigidbody into a kinematic or a dynamic state
 * at rest. The other uploads a mono PCM buffer into an AudioClip after checking its size, and
 * throws when the sizes disagree or Unity refuses the data.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SelroTra.GTFOKillFeed;

internal static class CorpseEngineBindings
{
    internal static void ResetMotion(Rigidbody body, bool kinematic, CollisionDetectionMode mode)
    {
        if (kinematic)
        {
            // Unity supports only Discrete and ContinuousSpeculative on kinematic bodies, so any
            // other requested mode falls back to Discrete.
            if (mode != CollisionDetectionMode.ContinuousSpeculative)
                mode = CollisionDetectionMode.Discrete;
            if (body.collisionDetectionMode != mode)
                body.collisionDetectionMode = mode;
            // Velocities are zeroed while the body is still dynamic, before it turns kinematic. A
            // body that is already kinematic keeps its state.
            if (!body.isKinematic)
            {
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.isKinematic = true;
            }

            return;
        }

        // Kinematic is switched off before the mode is set, so a continuous mode is applied only
        // to a dynamic body.
        if (body.isKinematic)
            body.isKinematic = false;
        if (body.collisionDetectionMode != mode)
            body.collisionDetectionMode = mode;
        body.velocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
    }

    internal static void FillBurst(AudioClip clip, Il2CppStructArray<float>? buffer, int frames, int channels, int rate)
    {
        // Only mono is accepted, so frames equals the sample count. For example, 4410 frames at
        // 44100 Hz needs a clip of exactly 4410 samples at frequency 44100.
        if (clip == null || buffer == null || frames <= 0 || channels != 1 ||
            buffer.Length != frames || clip.samples != frames ||
            clip.channels != channels || clip.frequency != rate)
            throw new InvalidOperationException("Corpse burst PCM dimensions do not match the Unity clip.");

        if (!AudioClip.SetData(clip, buffer, frames, 0))
            throw new InvalidOperationException("Unity rejected the corpse burst PCM upload.");
    }
}

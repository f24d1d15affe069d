/*
 * Plays a timed gore sequence on killed enemies. Schedule admits an enemy into the Active list.
 * Tick runs each frame and moves each corpse through its stages by age: it launches the ragdoll,
 * breaks limbs into gibs, plays a clustered burst with a throttled sound, then hides the model and
 * ragdoll. After the burst the corpse stays in Hidden until the enemy object is destroyed, lives
 * again or its ragdoll lease changes. Visual state is borrowed through CorpseVisualLease
 * components, and a stored generation is compared before any restore, so a lease captured again
 * elsewhere is left alone. Gibs are attributed through the static _fragmentOwner while BreakLimbs
 * runs, tracked by native pointer, and Restore and Reset undo the effects for one enemy or for
 * all.
 */
namespace SelroTra.GTFOKillFeed
{
    using CharacterDestruction;
    using Enemies;
    using FX_EffectSystem;
    using Il2CppInterop.Runtime;
    using Il2CppInterop.Runtime.InteropTypes.Arrays;
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    internal static class CorpseFeedback
    {
        /// <summary>
        /// Caps: at most 16 corpses run their sequence at once, at most 256 stay hidden, and each
        /// corpse activates and captures at most 24 gibs.
        /// </summary>
        private const int MaxActive = 16;
        private const int MaxHidden = 256;
        private const int MaxGibsPerCorpse = 24;

        /// <summary>
        /// Corpses still in their timed sequence; Tick walks it backwards so RemoveAt never skips
        /// an entry.
        /// </summary>
        private static readonly List<Corpse> Active = new List<Corpse>(MaxActive);
        /// <summary>
        /// Corpses whose visuals were hidden at the burst, keyed by the enemy's native pointer; a
        /// corpse sits in both Active and Hidden from its burst until EndAt.
        /// </summary>
        private static readonly Dictionary<IntPtr, Corpse> Hidden = new Dictionary<IntPtr, Corpse>();
        /// <summary>
        /// Per-gib bookkeeping keyed by the gib's native pointer: the corpse that captured it, its
        /// rigidbody position at capture (the centre LimitGibs clamps to), and its local scale
        /// before enlargement so GibReused can put it back.
        /// </summary>
        private static readonly Dictionary<IntPtr, Corpse> GibOwners = new Dictionary<IntPtr, Corpse>();
        private static readonly Dictionary<IntPtr, Vector3> GibOrigins = new Dictionary<IntPtr, Vector3>();
        private static readonly Dictionary<IntPtr, Vector3> GibScales = new Dictionary<IntPtr, Vector3>();
        /// <summary>
        /// A refused request leaves its position in _pendingSoundPosition, and FlushExplosionSound
        /// plays one sound there later, so bursts close in time share a single sound.
        /// </summary>
        private static readonly CorpseSoundThrottle ExplosionSound = new CorpseSoundThrottle();
        /// <summary>
        /// Created on the first Explode and dropped by Reset, so the next Explode after a reset
        /// builds a new pool.
        /// </summary>
        private static FX_Pool _deathPool;
        /// <summary>
        /// Set only while BreakLimbs runs; CaptureGib ignores gibs whenever it is null.
        /// </summary>
        private static Corpse _fragmentOwner;
        /// <summary>
        /// Incremented on every warning, but Warn prints only the first six.
        /// </summary>
        private static int _warnings;
        /// <summary>
        /// Next unscaled time at which Tick scans Hidden for stale entries.
        /// </summary>
        private static float _pruneAt;
        private static Vector3 _pendingSoundPosition;
        /// <summary>
        /// The decoded clip and its attempt flag make loading run once: after a failure the clip
        /// stays null and every later sound uses the game's event instead.
        /// </summary>
        private static AudioClip _customExplosionClip;
        private static bool _customExplosionLoadAttempted;

        private static void Log(string message)
        {
            Plugin.Instance?.Log.LogInfo("[CORPSE] " + message);
        }

        /// <summary>
        /// Rejects the request when the feature is off, the enemy is null, already Active or
        /// Hidden, or a cap is full. Otherwise it records a Corpse with a normalised strength, a
        /// flat unit direction, a size factor and its burst and end times.
        /// </summary>
        internal static void Schedule(EnemyAgent enemy, Vector3 direction, float strength)
        {
            if (!Plugin.Enabled.Value || !Plugin.CorpseEffects.Value)
            {
                // The master switches have priority over any work already admitted.
                // Finishing an ordered request after the user disables the feature
                // would bypass that public control.
                return;
            }
            if (enemy == null)
            {
                Log("schedule=skipped;reason=enemy-null");
                return;
            }
            // Duplicates are found by native pointer, so a second kill report for the same enemy
            // is dropped rather than stacking a second sequence.
            foreach (Corpse pending in Active)
            {
                if (pending.Identity == enemy.Pointer)
                {
                    Log($"schedule=skipped;enemyId={enemy.EnemyDataID};reason=already-active");
                    return;
                }
            }
            if (Hidden.ContainsKey(enemy.Pointer))
            {
                Log($"schedule=skipped;enemyId={enemy.EnemyDataID};reason=already-hidden");
                return;
            }
            if (Active.Count >= MaxActive)
            {
                Log($"schedule=skipped;enemyId={enemy.EnemyDataID};reason=active-cap;active={Active.Count}");
                return;
            }
            if (Hidden.Count >= MaxHidden)
            {
                Log($"schedule=skipped;enemyId={enemy.EnemyDataID};reason=hidden-cap;hidden={Hidden.Count}");
                return;
            }
            // A weak direction falls back to the camera's forward, then any vertical part is
            // removed; for example (0,-1,0) passes the first check, becomes zero once y is
            // cleared, and ends as Vector3.forward.
            if (direction.sqrMagnitude < 0.01f)
            {
                Camera camera = CameraManager.GetCurrentCamera();
                direction = camera != null ? camera.transform.forward : Vector3.forward;
            }
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f)
            {
                direction = Vector3.forward;
            }

            // The configured delay goes through FeedbackPolicy.Clamp with bounds 0.65 and 1.6;
            // EndAt is set 0.75 seconds after this burst time.
            float burstAt = FeedbackPolicy.Clamp(Plugin.CorpseExplosionDelay.Value, 0.65f, 1.6f, 1.15f);
            float size = MeasureSize(enemy, out float volume);
            // At is taken from unscaled time, so the now passed to Tick must come from the same
            // clock or every age test is shifted.
            Active.Add(new Corpse
            {
                Identity = enemy.Pointer,
                Enemy = enemy,
                At = UnityEngine.Time.unscaledTime,
                Strength = FeedbackPolicy.Unit(strength),
                BodySize = size,
                Direction = direction.normalized,
                Origin = enemy.transform.position,
                BurstAt = burstAt,
                EndAt = burstAt + 0.75f
            });
            Log($"schedule=accepted;enemyId={enemy.EnemyDataID};strength={FeedbackPolicy.Unit(strength):0.##};bodyVolume={volume:0.###}m3;sizeFactor={size:0.##};active={Active.Count}");
        }

        /// <summary>
        /// Stages are gated by age since scheduling: launch from 0.04s, limb breaking once at
        /// 0.12s, burst at BurstAt, removal from Active at EndAt. An exception restores and drops
        /// only the corpse that threw.
        /// </summary>
        internal static void Tick(float now)
        {
            // Hidden ghosts must not outlive the game object they stand in for.
            if (now >= _pruneAt)
            {
                // The scan runs at most every 2 seconds and walks a copy of the values, because
                // Release removes entries from Hidden during the loop.
                _pruneAt = now + 2f;
                foreach (Corpse hidden in new List<Corpse>(Hidden.Values))
                {
                    try
                    {
                        // An entry is stale when the enemy object is gone (Unity null), the enemy
                        // is alive again, or the ragdoll's lease generation no longer matches the
                        // one recorded at launch.
                        if (hidden.Enemy == null || hidden.Enemy.Alive ||
                            (hidden.Ragdoll != null && !FeedbackPolicy.IsLeaseCurrent(hidden.RagdollGeneration, hidden.Ragdoll.Generation)))
                        {
                            Release(hidden, true);
                        }
                    }
                    catch (Exception error) { Warn(error); Release(hidden, true); }
                }
            }

            // Iterates from the end so RemoveAt(i) leaves the entries still to visit in place.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                Corpse item = Active[i];
                try
                {
                    if (item.Enemy == null || item.Enemy.Alive ||
                        (item.Ragdoll != null && !FeedbackPolicy.IsLeaseCurrent(item.RagdollGeneration, item.Ragdoll.Generation)))
                    {
                        Release(item, true);
                        Active.RemoveAt(i);
                        continue;
                    }

                    float age = now - item.At;
                    // Turning the feature off mid-sequence restores visuals and drops the corpse
                    // immediately rather than finishing the stages.
                    if (!Plugin.Enabled.Value || !Plugin.CorpseEffects.Value)
                    {
                        Release(item, true);
                        Active.RemoveAt(i);
                        continue;
                    }

                    // Wait one frame for GTFO's ragdoll to settle before applying
                    // our own impulse to its joints.
                    if (!item.Launched && age >= 0.04f)
                    {
                        GameObject ragdoll = item.Enemy.RagdollInstance;
                        if (ragdoll != null)
                        {
                            // Lease captures the ragdoll's state before Launch changes it, so
                            // Release can restore it later.
                            CorpseVisualLease lease = Lease(ragdoll);
                            if (lease.BodyCount > 0)
                            {
                                item.Ragdoll = lease;
                                item.Ragdoll.Launch(item.Direction, item.Strength);
                                item.RagdollGeneration = item.Ragdoll.Generation;
                                item.Launched = true;
                                Log($"launch=applied;enemyId={item.Enemy.EnemyDataID};ragdollBodies={lease.BodyCount};age={age:0.00}s;mode=radial");
                            }
                            else
                            {
                                // An empty lease is restored at once; Launched stays false, so the
                                // next frame retries until ShouldWaitForRagdoll gives up.
                                lease.RestoreState();
                                // GTFO can materialize a limbless ragdoll shell.
                                // Keep the corpse effects available briefly in case
                                // Unity adds rigidbodies during its first FixedUpdate.
                                if (!FeedbackPolicy.ShouldWaitForRagdoll(age, item.BurstAt))
                                {
                                    item.Launched = true;
                                    Log($"launch=skipped;enemyId={item.Enemy.EnemyDataID};reason=ragdoll-has-no-rigidbody;age={age:0.00}s");
                                }
                            }
                        }
                        else if (!FeedbackPolicy.ShouldWaitForRagdoll(age, item.BurstAt))
                        {
                            item.Launched = true;
                            Log($"launch=skipped;enemyId={item.Enemy.EnemyDataID};reason=ragdoll-instance-unavailable;age={age:0.00}s");
                        }
                    }

                    // Travel is recomputed every frame from live config and reapplied through
                    // Limit, so the clamp holds for the whole sequence.
                    float travel = FeedbackPolicy.Travel(item.Strength, Plugin.MinLaunchDistance.Value,
                                                         Plugin.MaxLaunchDistance.Value, item.BodySize)
                                 * FeedbackPolicy.Clamp(Plugin.CorpseTravelScale.Value, 0.5f, 1.5f, 1f);
                    // Re-assert past the short post-ragdoll settling impulse.
                    item.Ragdoll?.Limit(FeedbackPolicy.AppliedTravel(travel));
                    LimitGibs(item);

                    // Runs once per corpse; limb breaking happens whether or not the ragdoll
                    // launch succeeded.
                    if (!item.Broken && age >= 0.12f)
                    {
                        item.Broken = true;
                        int broken = BreakLimbs(item);
                        Log($"dismemberment=complete;enemyId={item.Enemy.EnemyDataID};limbsBroken={broken};gibDataCalls={item.GibDataCalls};setupIdMisses={item.GibDataSetupMisses};gibsCaptured={item.Gibs.Count};attemptBudget={FeedbackPolicy.Fragments(item.Strength)}");
                    }

                    if (!item.Exploded && age >= item.BurstAt)
                    {
                        item.Exploded = true;
                        // The burst centres on the ragdoll's centre, or else on the chest bone, or
                        // else one unit above the enemy's position.
                        Vector3 center = item.Ragdoll != null ? item.Ragdoll.Center : Chest(item.Enemy);
                        int count = FeedbackPolicy.BurstCount(item.BodySize, item.Strength);
                        int played = 0;
                        float spread = FeedbackPolicy.BurstSpread(item.Strength, item.BodySize);
                        // The first effect sits at the centre; each later one turns by 2.39996 rad
                        // and rises, e.g. burst 1 sits 0.55 up and burst 2 sits 0.80 up, each at
                        // distance spread horizontally.
                        for (int burst = 0; burst < count; burst++)
                        {
                            Vector3 at = center;
                            if (burst > 0)
                            {
                                // Deterministic sunflower offsets produce a compact
                                // clustered burst rather than overlapping particles.
                                float angle = burst * 2.39996f;
                                at += new Vector3(Mathf.Cos(angle) * spread, 0.30f + 0.25f * burst, Mathf.Sin(angle) * spread);
                            }
                            if (Explode(at)) { played++; }
                        }
                        // One sound request per corpse, not per effect, so a five-effect burst
                        // asks for a single sound.
                        string sound = RequestExplosionSound(center);
                        Log($"burst=complete;enemyId={item.Enemy.EnemyDataID};fx={played}/{count};sound={sound};ragdollBodies={item.Ragdoll?.BodyCount ?? 0};dismembermentStage={(item.Broken ? "attempted" : "not-run")};gibDataCalls={item.GibDataCalls};setupIdMisses={item.GibDataSetupMisses};gibsCaptured={item.Gibs.Count};sizeFactor={item.BodySize:0.##}");
                        // When the main model already carries the ragdoll's own lease, it is
                        // reused; calling Lease would run Capture a second time on that same
                        // component after Launch changed it.
                        if (item.Enemy.MainModelGO != null)
                        {
                            CorpseVisualLease modelLease = item.Enemy.MainModelGO.GetComponent<CorpseVisualLease>();
                            item.Model = modelLease != null && item.Ragdoll != null && modelLease.Pointer == item.Ragdoll.Pointer
                                ? item.Ragdoll
                                : Lease(item.Enemy.MainModelGO);
                            item.ModelGeneration = item.Model.Generation;
                            item.Model.Hide();
                        }
                        item.Ragdoll?.Hide();
                        // The hidden entry outlives EndAt; only the prune, Restore or Reset brings
                        // the visuals back.
                        Hidden[item.Identity] = item;
                    }

                    // At EndAt only the gibs are returned; the model and ragdoll stay hidden
                    // through their Hidden entry.
                    if (age >= item.EndAt)
                    {
                        ReleaseGibs(item);
                        Active.RemoveAt(i);
                    }
                }
                catch (Exception error)
                {
                    // A failing corpse is restored, removed from Hidden and dropped from Active,
                    // so one bad enemy cannot stall the rest.
                    Warn(error);
                    Release(item, true);
                    Active.RemoveAt(i);
                }
            }

            // With the feature off, any coalesced sound still waiting is discarded instead of
            // flushed.
            if (!Plugin.Enabled.Value || !Plugin.CorpseEffects.Value)
            {
                ExplosionSound.Reset();
                _pendingSoundPosition = Vector3.zero;
                return;
            }
            FlushExplosionSound(now);
        }

        /// <summary>
        /// Returns a label for the burst log: "coalesced" when the throttle defers the sound,
        /// otherwise the result of PostExplosionSound.
        /// </summary>
        private static string RequestExplosionSound(Vector3 position)
        {
            if (!ExplosionSound.Request(UnityEngine.Time.unscaledTime))
            {
                _pendingSoundPosition = position;
                return "coalesced";
            }
            return PostExplosionSound(position);
        }

        /// <summary>
        /// Plays the deferred sound once the throttle allows it; the position used is the last one
        /// a refused request stored.
        /// </summary>
        private static void FlushExplosionSound(float now)
        {
            if (ExplosionSound.TryFlush(now))
            {
                Log("sound=" + PostExplosionSound(_pendingSoundPosition) + ";coalesced=true");
            }
        }

        /// <summary>
        /// Tries the embedded clip at volume 0.82 first and falls back to the game's explode event;
        /// the returned label says which path played or "failed".
        /// </summary>
        private static string PostExplosionSound(Vector3 position)
        {
            AudioClip clip = LoadExplosionSound();
            if (clip != null)
            {
                try
                {
                    AudioSource.PlayClipAtPoint(clip, position, 0.82f);
                    return "custom";
                }
                catch (Exception error)
                {
                    Warn(error);
                }
            }
            try
            {
                // The stock burst event is preloaded; it can also be dispatched by
                // non-player observers without changing the local playback policy.
                CellSound.Post(AK.EVENTS.ENEMYEXPLODE, position);
                return "game-fallback";
            }
            catch (Exception error) { Warn(error); return "failed"; }
        }

        /// <summary>
        /// Decodes the embedded RIFF/WAVE resource by hand and accepts only mono 16-bit PCM between
        /// 8000 and 192000 Hz. Any problem throws, is caught below, and leaves the clip null.
        /// </summary>
        private static AudioClip LoadExplosionSound()
        {
            if (_customExplosionLoadAttempted) { return _customExplosionClip; }
            _customExplosionLoadAttempted = true;
            try
            {
                using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("KillFeed.Audio.corpse-burst.wav"))
                {
                    if (stream == null) { throw new InvalidOperationException("Embedded corpse burst WAV is missing."); }
                    using (var memory = new System.IO.MemoryStream())
                    {
                        stream.CopyTo(memory);
                        byte[] data = memory.ToArray();
                        // A RIFF file starts with "RIFF" at byte 0 and "WAVE" at byte 8; the chunk
                        // list starts at byte 12.
                        if (data.Length < 12 || System.Text.Encoding.ASCII.GetString(data, 0, 4) != "RIFF" ||
                            System.Text.Encoding.ASCII.GetString(data, 8, 4) != "WAVE")
                        {
                            throw new InvalidOperationException("Embedded corpse burst WAV has an invalid RIFF header.");
                        }

                        int format = 0; int channels = 0; int rate = 0; int dataOffset = -1; int dataLength = 0;
                        int bits = 0;
                        int offset = 12;
                        // Each chunk has a 4-byte id and a little-endian 32-bit length, and its
                        // body is padded to an even size. For example, a chunk at offset 12 with
                        // length 17 puts the next one at 20 + 17 + 1 = 38.
                        while (offset <= data.Length - 8)
                        {
                            string id = System.Text.Encoding.ASCII.GetString(data, offset, 4);
                            int length = BitConverter.ToInt32(data, offset + 4);
                            int chunk = offset + 8;
                            // The bounds check is written as a subtraction so a huge length cannot
                            // overflow the addition.
                            if (length < 0 || chunk > data.Length - length)
                            {
                                throw new InvalidOperationException("Embedded corpse burst WAV has a malformed chunk.");
                            }
                            if (id == "fmt ")
                            {
                                if (length < 16) { throw new InvalidOperationException("Embedded corpse burst WAV format chunk is incomplete."); }
                                format = BitConverter.ToUInt16(data, chunk);
                                channels = BitConverter.ToUInt16(data, chunk + 2);
                                rate = BitConverter.ToInt32(data, chunk + 4);
                                bits = BitConverter.ToUInt16(data, chunk + 14);
                            }
                            else if (id == "data") { dataOffset = chunk; dataLength = length; }
                            // Computed in long so chunk + length + padding cannot wrap before it
                            // is compared with the file size.
                            long next = (long)chunk + length + (length & 1);
                            if (next > data.Length) { throw new InvalidOperationException("Embedded corpse burst WAV chunk exceeds the file length."); }
                            offset = (int)next;
                        }
                        // If fmt or data chunks repeat, the last one wins. With mono 16-bit data
                        // the divisor is 2, so an odd byte count is rejected.
                        if (format != 1 || channels != 1 || rate < 8000 || rate > 192000 || bits != 16 ||
                            dataOffset < 0 || dataLength <= 0 || (dataLength % (channels * (bits / 8))) != 0)
                        {
                            throw new InvalidOperationException("Embedded corpse burst WAV must be mono PCM16 with a valid sample rate.");
                        }

                        int count = dataLength / 2;
                        float[] samples = new float[count];
                        for (int i = 0; i < count; i++)
                        {
                            int at = dataOffset + i * 2;
                            // Two little-endian bytes form one signed sample; 0xFF,0xFF wraps to
                            // -1, and dividing by 32768 maps samples into [-1, 1).
                            short pcm = unchecked((short)(data[at] | (data[at + 1] << 8)));
                            samples[i] = pcm / 32768f;
                        }
                        AudioClip clip = AudioClip.Create("KillFeed_CorpseBurst", count, channels, rate, false);
                        // SetData needs an IL2CPP float array, so the managed samples are wrapped
                        // in an Il2CppStructArray first.
                        if (clip == null || !clip.SetData(new Il2CppStructArray<float>(samples), 0))
                        {
                            throw new InvalidOperationException("Unity could not load the embedded corpse burst samples.");
                        }
                        // Stored only after every check passed, so a failed decode never leaves a
                        // partial clip behind.
                        _customExplosionClip = clip;
                    }
                }
            }
            catch (Exception error) { Warn(error); }
            return _customExplosionClip;
        }

        /// <summary>
        /// Reuses an existing CorpseVisualLease on the object or adds one, and calls Capture on
        /// every call.
        /// </summary>
        private static CorpseVisualLease Lease(GameObject obj)
        {
            var lease = obj.GetComponent<CorpseVisualLease>();
            if (lease == null) lease = obj.AddComponent<CorpseVisualLease>();
            lease.Capture();
            return lease;
        }

        /// <summary>
        /// Falls back to one unit above the enemy's position when there is no chest bone.
        /// </summary>
        private static Vector3 Chest(EnemyAgent enemy) { var bone = enemy.ModelRef?.m_chestBone; return bone != null ? bone.position : enemy.transform.position + Vector3.up; }

        /// <summary>
        /// Uses the bounds of the first BurnableSkinnedMesh found, inactive children included, as a
        /// volume; for example a 1 × 2 × 0.5 box gives 1 m3. With no mesh or on error the volume
        /// stays 0 before SizeFactor maps it.
        /// </summary>
        private static float MeasureSize(EnemyAgent enemy, out float volume)
        {
            volume = 0f;
            try
            {
                var burnable = enemy.GetComponentInChildren<BurnableSkinnedMesh>(true);
                var mesh = burnable != null ? burnable.m_skinnedMesh : null;
                if (mesh != null)
                {
                    Vector3 size = mesh.bounds.size;
                    volume = Math.Abs(size.x * size.y * size.z);
                }
            }
            catch (Exception error) { Warn(error); }
            return FeedbackPolicy.SizeFactor(volume);
        }

        /// <summary>
        /// Activates gib prefabs only from allowed setups whose m_id equals destructionId, stopping
        /// after maxCalls activations. The out values report whether any setup matched, how many
        /// did and how many entries they held, for logging.
        /// </summary>
        private static int ActivateGibData(CD_CharacterDestructionCollider destruction, byte destructionId,
            Vector3 position, Vector3 force, int maxCalls, out bool setupMatched, out int setupMatches, out int dataEntries)
        {
            setupMatched = false;
            setupMatches = 0;
            dataEntries = 0;
            if (destruction == null || maxCalls <= 0) { return 0; }
            var setups = destruction.m_allowedDestructions;
            if (setups == null) { return 0; }
            int activated = 0;
            for (int i = 0; i < setups.Count && activated < maxCalls; i++)
            {
                var setup = setups[i];
                if (setup == null || setup.m_id != destructionId) { continue; }
                setupMatched = true;
                setupMatches++;
                var data = setup.m_gibDatas;
                if (data == null || data.Length == 0) { continue; }
                dataEntries += data.Length;
                // Activate only entries belonging to a matching setup and stop at
                // our safety limit.
                for (int j = 0; j < data.Length && activated < maxCalls; j++)
                {
                    var gibData = data[j];
                    if (gibData == null || gibData.m_gibPrefab == null) { continue; }
                    try
                    {
                        gibData.Activate(position, force);
                        activated++;
                    }
                    catch (Exception error) { Warn(error); }
                }
            }
            return activated;
        }

        /// <summary>
        /// Walks the damage limbs from last to first and stops once
        /// FeedbackPolicy.Fragments(strength) limbs have broken; skipped or refused limbs do not
        /// count toward that budget.
        /// </summary>
        private static int BreakLimbs(Corpse item)
        {
            var limbs = item.Enemy.Damage?.DamageLimbs;
            if (limbs == null) { return 0; }
            int maxFragments = FeedbackPolicy.Fragments(item.Strength);
            int broken = 0;
            // Fragment Gibs are generated lazily on the first GibCollision touch.
            // Attribute any captured gibs to the corpse whose destruction set the
            // generator up for the remainder of our local TryDoDestruction work.
            _fragmentOwner = item;
            // One event record is reused by ref for every limb; each successful TryDoDestruction
            // fills it before ApplyDestruction, ActivateGibData and DestroyLimb read it.
            sDestructionEventData eventData = default;
            try
            {
                for (int i = limbs.Length - 1; i >= 0 && broken < maxFragments; i--)
                {
                    var limb = limbs[i];
                    var destruction = limb?.m_destruction;
                    if (limb == null || limb.IsDestroyed || destruction == null || !destruction.HasDestruction())
                    {
                        continue;
                    }

                    // Each broken limb turns 2.39996 rad further around. The force direction is
                    // that horizontal unit vector raised by 0.65, and its size is 1.8 + 3 ×
                    // strength, e.g. 3.3 at strength 0.5.
                    float angle = (broken + 1) * 2.39996f;
                    var extra = new Vector3(Mathf.Cos(angle), 0.65f, Mathf.Sin(angle));
                    var gibForce = extra.normalized * (1.8f + 3.0f * item.Strength);
                    if (!destruction.TryDoDestruction(ImpactDirection.In, item.Direction, Vector3.zero,
                                                     gibForce,
                                                     item.Strength > 0.45f ? CD_DestructionSeverity.Big : CD_DestructionSeverity.Small,
                                                     false, ref eventData))
                    {
                        continue;
                    }

                    Vector3 origin = limb.transform.position;
                    int visualSetups = 0;
                    try
                    {
                        var setups = destruction.m_allowedDestructions;
                        visualSetups = setups != null ? setups.Count : 0;
                    }
                    catch (Exception error) { Warn(error); }
                    var character = destruction.m_characterDestruction;
                    bool visualApplied = false;
                    if (character != null)
                    {
                        try { character.ApplyDestruction(item.Enemy, eventData); visualApplied = true; }
                        catch (Exception error) { Warn(error); }
                    }

                    // The 24-call cap is shared across all limbs of the corpse, e.g. after 20
                    // activations this limb may make only 4 more.
                    if (item.GibDataCalls < MaxGibsPerCorpse)
                    {
                        int activated = ActivateGibData(destruction, eventData.m_destructionID, origin, extra.normalized * FeedbackPolicy.GibLaunchSpeed(item.Strength),
                                                        MaxGibsPerCorpse - item.GibDataCalls,
                                                        out bool setupMatched, out int setupMatches, out int dataEntries);
                        item.GibDataCalls += activated;
                        if (!setupMatched) { item.GibDataSetupMisses++; }
                        Log($"gibdata=resolved;enemyId={item.Enemy.EnemyDataID};destructionId={eventData.m_destructionID};setupMatched={setupMatched};setupMatches={setupMatches};entries={dataEntries};activateCalls={activated}");
                    }

                    // Let GTFO hide its own destroyable/weak-spot object as a mesh
                    // first, then use that already-correct rotation/position for fragments.
                    limb.DestroyLimb(eventData);
                    FX_Manager.PlayEffect(true, FX_EffectSystem.FX_GroupName.Flesh_Hit, origin, Quaternion.identity, false);
                    Log($"destruction=local;enemyId={item.Enemy.EnemyDataID};limb={i};destructionId={eventData.m_destructionID};meshDestroyed={visualApplied};setups={visualSetups};gibs={item.Gibs.Count}");
                    broken++;
                }
            }
            finally
            {
                // Cleared in finally so gibs created after BreakLimbs, including after an
                // exception, are never attributed to this corpse.
                _fragmentOwner = null;
            }
            return broken;
        }

        /// <summary>
        /// Drops every record of the gib and restores its pre-capture scale. ReleaseGibs also calls
        /// it before deactivating a gib it owns.
        /// </summary>
        internal static void GibReused(CD_Gib gib)
        {
            if (gib == null) { return; }
            if (GibOwners.TryGetValue(gib.Pointer, out Corpse owner))
            {
                // Forget ownership of a fragment recycled by an independent
                // GTFO destruction.
                for (int i = owner.Gibs.Count - 1; i >= 0; i--)
                {
                    if (owner.Gibs[i].Pointer == gib.Pointer) { owner.Gibs.RemoveAt(i); }
                }
            }
            GibOwners.Remove(gib.Pointer);
            GibOrigins.Remove(gib.Pointer);
            if (GibScales.TryGetValue(gib.Pointer, out Vector3 scale))
            {
                var rigidbody = gib.m_rigidbody;
                if (rigidbody != null && rigidbody.transform != null)
                {
                    rigidbody.transform.localScale = scale;
                }
                GibScales.Remove(gib.Pointer);
            }
        }

        /// <summary>
        /// Records the gib for the corpse being broken, once per pointer and up to the per-corpse
        /// cap. It saves its origin, enlarges it once and gives it an outward velocity.
        /// </summary>
        internal static void CaptureGib(CD_Gib gib)
        {
            if (_fragmentOwner == null || gib == null || _fragmentOwner.Gibs.Count >= MaxGibsPerCorpse)
            {
                return;
            }
            foreach (CD_Gib existing in _fragmentOwner.Gibs)
            {
                if (existing.Pointer == gib.Pointer) { return; }
            }

            _fragmentOwner.Gibs.Add(gib);
            GibOwners[gib.Pointer] = _fragmentOwner;

            var rb = gib.m_rigidbody;
            if (rb == null) return;
            GibOrigins[gib.Pointer] = rb.position;
            var gibTransform = rb.transform;
            // Scale is saved and enlarged only when no original is stored, so capturing the same
            // gib again cannot compound the enlargement.
            if (gibTransform != null && !GibScales.ContainsKey(gib.Pointer))
            {
                GibScales[gib.Pointer] = gibTransform.localScale;
                gibTransform.localScale = gibTransform.localScale * FeedbackPolicy.GibScale(_fragmentOwner.BodySize);
            }
            float angle = _fragmentOwner.Gibs.Count * 2.39996f;
            var push = new Vector3(Mathf.Cos(angle), 0.7f, Mathf.Sin(angle)).normalized;
            // Mesh removal reports an air origin, while the Gib collider settles
            // on the ground. Launch from the actual centre outward at the corpse's
            // surface level, then keep only a modest separation in flight.
            Vector3 relative = rb.position - _fragmentOwner.Origin;
            // For example, a gib one unit to the side of the corpse gets relative (1,0.25,0),
            // normalised to about (0.97,0.24,0), then blended 70/30 with the spiral push.
            if (relative.sqrMagnitude > 0.01f)
            {
                relative.y = Mathf.Max(relative.y, 0.25f);
                push = (relative.normalized * 0.7f + push * 0.3f).normalized;
            }
            rb.velocity = push * FeedbackPolicy.GibLaunchSpeed(_fragmentOwner.Strength);
        }

        /// <summary>
        /// Keeps each owned gib within FragmentRadius of its capture position; a gib past the limit
        /// is moved back onto the sphere and stopped.
        /// </summary>
        private static void LimitGibs(Corpse owner)
        {
            float radius = FeedbackPolicy.FragmentRadius(owner.Strength, owner.BodySize);
            foreach (CD_Gib gib in owner.Gibs)
            {
                if (gib == null) { continue; }
                // Unattributed GTFO recycles are harmless here; never point a Gib
                // captured by another corpse at this corpse's origin.
                if (!GibOwners.TryGetValue(gib.Pointer, out Corpse recorded) || !ReferenceEquals(recorded, owner)) { continue; }
                var rb = gib.m_rigidbody;
                if (rb == null || !GibOrigins.TryGetValue(gib.Pointer, out Vector3 origin)) { continue; }
                Vector3 delta = rb.position - origin;
                if (delta.sqrMagnitude <= radius * radius) { continue; }
                rb.position = origin + delta.normalized * radius;
                rb.velocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Loads the FXC_FlyerDeath prefab and builds its pool on first use; returns false when the
        /// prefab, pool or an effect is unavailable, and Tick counts only the true results.
        /// </summary>
        private static bool Explode(Vector3 position)
        {
            if (_deathPool == null)
            {
                var prefab = Resources.Load<GameObject>("FXC_FlyerDeath");
                if (prefab == null) { Warn(new InvalidOperationException("FXC_FlyerDeath resource unavailable")); return false; }
                _deathPool = FX_Manager.CreatePool(prefab);
            }
            if (_deathPool == null) { Warn(new InvalidOperationException("FXC_FlyerDeath pool unavailable")); return false; }
            var effect = _deathPool.AquireEffect();
            if (effect == null) { Warn(new InvalidOperationException("FXC_FlyerDeath pool returned no effect")); return false; }
            effect.Play(null, position, Quaternion.identity);
            return true;
        }

        /// <summary>
        /// Iterates a copy because GibReused removes the gib from this same item.Gibs list.
        /// </summary>
        private static void ReleaseGibs(Corpse item)
        {
            foreach (CD_Gib gib in item.Gibs.ToArray())
            {
                try
                {
                    // If GTFO recycled this fragment for another corpse, its current
                    // owner must decide when to return it to the pool.
                    if (gib != null && GibOwners.TryGetValue(gib.Pointer, out Corpse recorded) && ReferenceEquals(recorded, item))
                    {
                        GibReused(gib);
                        gib.Deactivate();
                    }
                }
                catch (Exception error) { Warn(error); }
            }
            item.Gibs.Clear();
        }

        /// <summary>
        /// Each step is wrapped on its own so a failing gib or lease does not stop the rest of the
        /// restore. Reset passes false because it clears Hidden itself, and removing entries while
        /// enumerating Hidden.Values would throw.
        /// </summary>
        private static void Release(Corpse item, bool removeHidden)
        {
            try { ReleaseGibs(item); } catch (Exception error) { Warn(error); }
            try
            {
                if (item.Model != null && FeedbackPolicy.IsLeaseCurrent(item.ModelGeneration, item.Model.Generation))
                {
                    item.Model.RestoreState();
                }
            } catch (Exception error) { Warn(error); }
            try
            {
                if (item.Ragdoll != null && FeedbackPolicy.IsLeaseCurrent(item.RagdollGeneration, item.Ragdoll.Generation))
                {
                    item.Ragdoll.RestoreState();
                }
            } catch (Exception error) { Warn(error); }
            if (removeHidden) { Hidden.Remove(item.Identity); }
        }

        /// <summary>
        /// Undoes the effects for one enemy, both its hidden state and any sequence still running.
        /// </summary>
        internal static void Restore(EnemyAgent enemy)
        {
            if (enemy == null) { return; }
            if (Hidden.TryGetValue(enemy.Pointer, out Corpse item))
            {
                Release(item, true);
            }
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                if (Active[i].Identity != enemy.Pointer) { continue; }
                Release(Active[i], true);
                Active.RemoveAt(i);
            }
        }

        /// <summary>
        /// Restores every corpse, then clears all tracking and the sound throttle, so the next
        /// Explode builds a fresh pool.
        /// </summary>
        internal static void Reset()
        {
            foreach (Corpse item in Active) { Release(item, false); }
            foreach (Corpse item in Hidden.Values) { Release(item, false); }
            Active.Clear();
            Hidden.Clear();
            GibOwners.Clear();
            GibOrigins.Clear();
            GibScales.Clear();
            _deathPool = null;
            _fragmentOwner = null;
            ExplosionSound.Reset();
            _pendingSoundPosition = Vector3.zero;
        }

        /// <summary>
        /// Per-enemy sequence state; ModelGeneration and RagdollGeneration record each lease's
        /// generation when it was taken, and a mismatch later means the lease now belongs to
        /// someone else.
        /// </summary>
        private sealed class Corpse
        {
            internal EnemyAgent Enemy;
            internal IntPtr Identity;
            internal int ModelGeneration;
            internal int RagdollGeneration;
            internal float At;
            internal float Strength;
            internal float BodySize = 1f;
            internal float BurstAt;
            internal float EndAt;
            internal Vector3 Direction;
            internal Vector3 Origin;
            internal bool Launched;
            internal bool Broken;
            internal bool Exploded;
            internal int GibDataCalls;
            internal int GibDataSetupMisses;
            internal readonly List<CD_Gib> Gibs = new List<CD_Gib>();
            internal CorpseVisualLease Model;
            internal CorpseVisualLease Ragdoll;
        }

        /// <summary>
        /// The counter keeps rising after the limit, so only the first six warnings are ever
        /// written.
        /// </summary>
        private static void Warn(Exception error)
        {
            if (_warnings++ < 6) { Plugin.Instance?.Log.LogWarning("[CORPSE] " + error.Message); }
        }
    }
}

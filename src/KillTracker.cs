/*
 * Follows each damage settlement on an enemy through a per-thread stack of scopes, and turns a
 * local player's hits into feedback (damage numbers, stagger receipts, hit markers, sounds). It
 * turns credited lethal hits into kill cards, head icons, counter tallies and log lines. Patch
 * code opens a scope with BeginLimb, BeginBullet or BeginProcessedDamage, often wrapped in Guard,
 * and closes it with End or EndLimb; death hooks such as EnemyDied and CompleteFromActive may
 * complete the same root in between. A per-root flag and a ledger keyed by the damage-base pointer
 * keep hit recording and kill credit to once each. Spawn, despawn and game-state hooks keep the
 * ledger and burst history tied to enemy lifetimes. On a non-master client, ObserveClientHit and
 * ConfirmClientDeath also feed estimated kills into the counter totals.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.CompilerServices;
using GameData;
using Enemies;
using Agents;
using Player;
using HarmonyLib;
using StateMachines;
using Gear;

namespace SelroTra.GTFOKillFeed
{
    internal static partial class KillTracker
    {
        /// <summary>
        /// Keyed by the damage-base pointer; TryCredit in Complete lets one kill credit through per
        /// enemy lifetime, and Spawned/Despawned forget entries so a reused pointer can be credited
        /// again.
        /// </summary>
        private static readonly KillLedger Ledger = new();
        /// <summary>
        /// Cards queued by Complete and AddPreview and read back through Snapshot, which applies
        /// the same lifetime, fade and clamped count.
        /// </summary>
        private static readonly KillCardQueue Cards = new();
        /// <summary>
        /// Recent damage per damage-base pointer, stamped with unscaled time, summed at death to
        /// scale corpse feedback strength.
        /// </summary>
        private static readonly BurstHistory Bursts = new();
        /// <summary>
        /// Top of a per-thread stack of damage scopes linked through Previous, so a nested
        /// settlement pops back to its enclosing one in End.
        /// </summary>
        [ThreadStatic] private static DamageScope? _active;
		/// <summary>
		/// A separate per-thread stack pushed by BeginOriginScope; only EnclosingOrigin reads it,
		/// when a new root picks its origin.
		/// </summary>
		[ThreadStatic] private static DamageOriginScope? _originScope;
        /// <summary>
        /// Number of Note lines printed before the single suppression line; Reset restores the
        /// budget.
        /// </summary>
        private const int FeedbackLines = 12;
        /// <summary>
        /// Budget keyed by the full kill log line, so identical lines share one allowance.
        /// </summary>
        private static readonly RepeatedLogBudget KillLogBudget = new();
        internal static readonly KillCounterTotals Counters = new();
        /// <summary>
        /// Counts down on every Note call, including calls made after it passes zero.
        /// </summary>
        private static int _diagnosticBudget = FeedbackLines;
        private static bool _diagnosticBudgetNoted;
        // Live enemy agent pointer -> enemy lifetime identity, remembered at
        // spawn so the ledger entry can still be released at despawn.
        private static readonly Dictionary<long, long> _identityByAgent = new();
        /// <summary>
        /// Budget keyed by short reason strings for ledger and settlement diagnostics.
        /// </summary>
        private static readonly RepeatedLogBudget LedgerLogBudget = new();
        /// <summary>
        /// Each counter allows three log lines; they are raised with Interlocked and set back to
        /// zero only by Reset.
        /// </summary>
        private static int _clientCandidateLogs, _clientCreditLogs;
        internal static DamageRoot? ActiveRoot => _active?.Root;

        /// <summary>
        /// Clears every piece of tracker state and tells each feedback subsystem to reset, passing
        /// the reason on to the ones that take it.
        /// </summary>
        internal static void Reset(string reason = "unspecified")
        {
            // Coverage summary: nothing was silently dropped — this is how an
            // operator can tell the budget policy at a glance.
            if (KillLogBudget.Suppressed > 0) Plugin.Instance?.Log.LogInfo(
                $"[KILLFEED] diagnostics=summary;seen={KillLogBudget.Seen};printed={KillLogBudget.Printed};suppressed={KillLogBudget.Suppressed};policy=first-3-and-every-100-per-kind");
            // The summary above reads Seen, Printed and Suppressed, so it has to run before this
            // clears them.
            KillLogBudget.Reset();
            Counters.Reset();
            KillCounterHud.Reset();
            _clientCandidateLogs = _clientCreditLogs = 0;
            Ledger.Reset();
            _identityByAgent.Clear();
            LedgerLogBudget.Reset();
            Cards.Clear();
            Bursts.Clear();
            // Dropping both stacks means an End for a scope opened before Reset never finds it on
            // top and leaves _active as null.
            _active = null;
            _originScope = null;
            _diagnosticBudget = FeedbackLines;
            _diagnosticBudgetNoted = false;
            DamageNumbers.Clear();
            ShotgunDamageNumberCapture.Reset();
            StaggerHitCapture.Reset();
            CorpseFeedback.Reset(reason);
            TeammateMarks.Reset(reason);
            DamageFx.Reset(reason);
            HitSound.Reset(reason);
            HitMarkerHud.Reset(reason);
            KillIconHud.Reset(reason);
            KillIconOccluders.Reset();
        }

        /// <summary>
        /// A new damage base may reuse the pointer of an earlier enemy, so any ledger credit or
        /// burst history under that pointer is dropped first.
        /// </summary>
        internal static void Spawned(Dam_EnemyDamageBase enemy)
        {
            if (enemy == null) return;
            Ledger.Forget(enemy.Pointer.ToInt64());
			Bursts.Remove(enemy.Pointer.ToInt64());
            // Maps the agent pointer to its damage-base pointer, because the agent's Damage may be
            // unreadable by the time it despawns.
            if (enemy.Owner != null) _identityByAgent[enemy.Owner.Pointer.ToInt64()] = enemy.Pointer.ToInt64();
        }

        internal static void Despawned(EnemyAgent agent)
        {
            if (agent == null) return;
            try
            {
                // Stays 0 when Damage is null or throws, and IdentityForRelease then falls back to
                // the remembered identity.
                long damagePtr = 0;
                try { if (agent.Damage != null) damagePtr = agent.Damage!.Pointer.ToInt64(); } catch { }
                long agentPtr = agent.Pointer.ToInt64();
                Counters.ForgetClientLife(agentPtr);
                // The mapping is removed whether or not a value was found; a missing entry leaves
                // rememberedIdentity at 0.
                _identityByAgent.TryGetValue(agentPtr, out long rememberedIdentity);
                _identityByAgent.Remove(agentPtr);
                // Chooses between the live damage pointer and the one remembered at spawn; 0 means
                // neither is known.
                long release = KillLedger.IdentityForRelease(damagePtr, rememberedIdentity);
                if (release == 0)
                {
                    // Without a damage session or a remembered lifetime there
                    // is nothing provably valid to clear, so release nothing.
                    if (LedgerLogBudget.TryLog("despawn-identity-unknown"))
                        Plugin.Instance?.Log.LogInfo(
                            "[KILLFEED] identity=release-skipped;reason=no-damage-or-remembered-identity;note=ledger-entry-kept");
                    return;
                }
                // The release is checked against the enemy of the settlement currently open on
                // this thread, or 0 when none is open.
                if (KillLedger.ShouldReleaseIdentity(release, ActiveRoot?.EnemyPointer.ToInt64() ?? 0))
                {
                    Ledger.Forget(release);
                    return;
                }
                // Native settlement is still live for this lifetime: hold the
                // ledger entry until that active scope ends or Reset() runs.
                if (LedgerLogBudget.TryLog("despawn-identity-in-flight"))
                    Plugin.Instance?.Log.LogInfo(
                        $"[KILLFEED] identity=release-deferred;identity=0x{release:X};reason=settlement-in-flight");
            }
            catch (Exception ex) { Note("despawn ledger clear skipped: " + ex.GetType().Name); }
        }

		/// <summary>
		/// Pushes an origin marker for one enemy; a null enemy is recorded as a zero pointer, and
		/// any failure returns null so the caller can pass that to EndOriginScope.
		/// </summary>
		internal static DamageOriginScope? BeginOriginScope(Dam_EnemyDamageBase? enemy, DamageOrigin origin)
		{
			try
			{
				var scope = new DamageOriginScope { Previous = _originScope, EnemyPointer = enemy == null ? System.IntPtr.Zero : enemy.Pointer, Origin = origin };
				_originScope = scope;
				return scope;
			}
			catch (Exception ex) { Note("origin scope unavailable: " + ex.GetType().Name); return null; }
		}

		/// <summary>
		/// Pops only when the given scope is on top, so a null or out-of-order scope leaves the
		/// stack unchanged; the incoming error is returned as is so a caller can hand it straight
		/// back.
		/// </summary>
		internal static Exception? EndOriginScope(DamageOriginScope? scope, Exception? error)
		{
			try { if (scope != null && ReferenceEquals(_originScope, scope)) _originScope = scope.Previous; }
			catch (Exception ex) { Note("origin scope pop skipped: " + ex.GetType().Name); }
			return error;
		}
		/// <summary>
		/// An origin scope for the same enemy wins unless it is Other. Otherwise the open root's
		/// origin counts if it targets this enemy, and any other case gives Other.
		/// </summary>
		private static DamageOrigin EnclosingOrigin(IntPtr pointer)
		{
			var scope = _originScope;
			if (scope != null && scope.EnemyPointer == pointer && scope.Origin != DamageOrigin.Other) return scope.Origin;
			var active = _active?.Root;
			return active != null && active.EnemyPointer == pointer ? active.Origin : DamageOrigin.Other;
		}

        /// <summary>
        /// Opens a scope for one damage call and shares a root with the open settlement when
        /// nothing has been recorded yet and enemy, player lookup and local flag all match, so
        /// nested calls from one hit settle as one root.
        /// </summary>
        private static DamageScope Begin(Dam_EnemyDamageBase? enemy, Agent? sourceAgent, int limbId, UnityEngine.Vector3 position, UnityEngine.Vector3 direction, DamageOrigin entry)
        {
            (bool local, ulong lookup) = ResolveSource(sourceAgent);
            var ptr = enemy != null ? enemy.Pointer : IntPtr.Zero;
            DamageRoot root;
			var active = _active?.Root;
            // A root that already recorded its hit is never reused, so a later call on the same
            // enemy starts a fresh root with its own health snapshot.
            if (active != null && !active.HitRecorded && active.EnemyPointer == ptr &&
                active.PlayerLookup == lookup && active.LocalSource == local)
            {
                active.Origin = FeedbackPolicy.ResolveOrigin(true, active.Origin, entry, DamageOrigin.Other);
                root = active;
            }
            else root = new DamageRoot
            {
                Kind = HitKind.Normal,
                Origin = FeedbackPolicy.ResolveOrigin(false, DamageOrigin.Other, entry, EnclosingOrigin(ptr)),
                EnemyPointer = ptr,
                HealthBefore = enemy?.Health ?? 0,
                LocalSource = local,
                SourceKnown = sourceAgent != null,
                PlayerLookup = lookup,
                Position = position,
                Direction = direction
            };
            // Limb ids outside the damage-limb array, and negative ids, leave the root's kind as
            // it was. A reused root can be reclassified by a later call that names a limb.
            if (enemy != null && limbId >= 0 && enemy.DamageLimbs != null && limbId < enemy.DamageLimbs.Length)
            {
                var limb = enemy.DamageLimbs[limbId];
                if (limb != null)
                {
                    root.LimbObserved = true;
                    root.Weakspot = limb.m_type == eLimbDamageType.Weakspot;
                    // Weakspot is checked first, then Armor; any other limb type counts as Normal.
                    root.Kind = root.Weakspot
                        ? HitKind.Weakspot
                        : limb.m_type == eLimbDamageType.Armor ? HitKind.Armor : HitKind.Normal;
                }
            }
            // A reused root keeps the stagger baseline read on first contact, so the before-values
            // reflect the enemy before any part of this settlement.
            if (!root.StaggerBeforeCaptured)
            {
                // Stagger baselines are captured at first damage contact.
                root.StaggerBeforeCaptured = true;
                root.StaggerAccumulatorKnown = StaggerHitCapture.TryReadAccumulator(
                    enemy, out root.StaggerAccumulatorBefore);
                EnemyAgent? caller = null;
                try { caller = enemy != null ? enemy.Owner : null; } catch { }
                root.StaggerReactionKnown = StaggerHitCapture.TryReadReaction(
                    caller, out root.StaggerForbidden, out root.StaggerReactionBefore);
            }
            // The new scope points back at the previous top, and End restores that top when it
            // pops this scope.
            var scope = new DamageScope { Previous = _active, Root = root };
            _active = scope;
            return scope;
        }

        /// <summary>
        /// Predicts the damage the game will apply to a limb by repeating its modifier chain, so
        /// RecordHit can show the number even when local health does not move.
        /// </summary>
        internal static DamageScope BeginLimb(Dam_EnemyDamageLimb limb, float damage,
            Agent? source, UnityEngine.Vector3 position, UnityEngine.Vector3 direction,
            float precision, bool behind, bool melee, float backstabber = 1f, float sleeper = 1f,
            uint gearCategoryId = 0)
        {
            // When limb is null the enemy is null too, Begin runs with limb id -1, and the early
            // return below skips the prediction.
            var enemy = limb != null ? limb.m_base : null!;
            var entry = melee ? DamageOrigin.Melee : DamageOrigin.Bullet;
            var scope = Begin(enemy, source, limb != null ? limb.m_limbID : -1, position, direction, entry);
            var root = scope.Root;
            if (gearCategoryId != 0) root.GearCategoryId = gearCategoryId;
            // A hit marker impact opens only for local hits on a known limb; End closes it by id.
            if (root.LocalSource && root.LimbObserved)
                scope.ImpactId = HitMarkerHud.BeginImpact(position, root.Kind, true);
            // Prediction is only done for a local source on an enemy that was alive at contact.
            if (!root.LocalSource || root.HealthBefore <= 0f || enemy == null || limb == null) return scope;
            try
            {
                float after = AgentModifierManager.ApplyModifier(enemy.Owner, melee
                    ? AgentModifier.ReceivedMeleeDamage : AgentModifier.ReceivedBulletDamage, damage);
                // The sleeper multiplier applies only to melee on an enemy whose locomotion state
                // is Sleeping.
                if (melee && enemy.Owner.Locomotion.CurrentStateEnum == ES_StateEnum.Sleeping)
                    after *= sleeper;
                // Weakspot/armor scaling runs before the behind bonus, and rounding comes last,
                // following the order of these calls.
                after = limb.ApplyWeakspotAndArmorModifiers(after, precision);
                if (behind) after = limb.ApplyDamageFromBehindBonus(after, position, direction, backstabber);
                root.Damage = Dam_EnemyDamageBase.RoundDamage(after);
                // A NaN, infinite or negative result leaves HasValue false, so RecordHit falls
                // back to the health drop.
                root.HasValue = KillPolicy.IsFinite(root.Damage) && root.Damage >= 0f;
            }
            catch (Exception ex) { Note("modifier capture unavailable: " + ex.GetType().Name); }
            return scope;
        }

        /// <summary>
        /// Opens a scope for a networked bullet packet. A failed source lookup leaves the source
        /// null, so the hit counts as non-local with an unknown source.
        /// </summary>
        internal static DamageScope BeginBullet(Dam_EnemyDamageBase enemy, pBulletDamageData data)
        {
            Agent? source = null;
            try { data.source.TryGet(out source); } catch { }
            // The position is the enemy's transform raised one unit and the direction is zero.
            var scope = Begin(enemy, source, data.limbID,
                enemy != null ? enemy.transform.position + UnityEngine.Vector3.up : UnityEngine.Vector3.zero,
                UnityEngine.Vector3.zero, DamageOrigin.Bullet);
            if (data.gearCategoryId != 0)
                scope.Root.GearCategoryId = data.gearCategoryId;
            return scope;
        }

        /// <summary>
        /// Opens a scope whose damage is already final, tagged with origin Other at entry so an
        /// enclosing origin can still decide it.
        /// </summary>
        internal static DamageScope BeginProcessedDamage(Dam_EnemyDamageBase enemy, Agent? source,
            float damage, UnityEngine.Vector3 position, UnityEngine.Vector3 direction, int limbId,
            uint gearCategoryId = 0)
        {
            var scope = Begin(enemy, source, limbId, position, direction, DamageOrigin.Other);
            if (gearCategoryId != 0)
                scope.Root.GearCategoryId = gearCategoryId;
            // Processed marks the damage as final; RecordHit then reports 0 when health did not
            // drop, and logs the source as final-settlement.
            scope.Root.Processed = true;
            scope.Root.Damage = damage;
            scope.Root.HasValue = KillPolicy.IsFinite(damage) && damage >= 0f;
            // Position and direction are written again because a reused root keeps the values of
            // the call that created it.
            scope.Root.Position = position;
            scope.Root.Direction = direction;
            if (scope.Root.LocalSource && scope.Root.LimbObserved)
                scope.ImpactId = HitMarkerHud.BeginImpact(position, scope.Root.Kind, true);
            return scope;
        }

        /// <summary>
        /// Turns one root into at most one damage number, burst entry, stagger receipt and hit
        /// sound, and only for a local source on an enemy that was alive at contact.
        /// </summary>
        private static void RecordHit(Dam_EnemyDamageBase? enemy, DamageRoot root)
        {
            if (root.HitRecorded || !root.LocalSource || root.HealthBefore <= 0f) return;
            root.HitRecorded = true;
            // Uses the predicted damage if known, else the health drop: HealthBefore 100 and
            // Health 70 give 30, and a rise in health gives 0.
            float number = root.HasValue ? root.Damage : Math.Max(0f, root.HealthBefore - enemy!.Health);
            if (!KillPolicy.IsFinite(number) || number < 0f) return;
            // A processed hit that left health at or above its starting value shows 0, e.g. 100
            // before and 100 after.
            if (root.Processed && enemy!.Health >= root.HealthBefore) number = 0f;
            if (number > 0f) Bursts.Add(root.EnemyPointer.ToInt64(), UnityEngine.Time.unscaledTime, number);
			// Stays 0 unless the policy marks the hit green, in which case the whole number counts
			// as stagger damage.
			float stagger = 0f;
			if (number > 0f)
			{
				try
				{
					bool afterKnown = StaggerHitCapture.TryReadAccumulator(enemy, out float after);
					EnemyAgent? live = null;
					try { live = enemy!.Owner; } catch { }
					bool reactionKnown = StaggerHitCapture.TryReadReaction(live, out bool forbidden, out int type);
					// The forbidden flags are OR-ed, and each baseline counts only if it was
					// readable both at contact and now.
					var verdict = StaggerHitPolicy.Decide(new(
						root.LocalSource, enemy!.Health > 0f, number,
						root.StaggerSeen, root.StaggerDecidedType,
						root.StaggerForbidden | forbidden,
						root.StaggerAccumulatorKnown && afterKnown,
						root.StaggerAccumulatorBefore, after,
						root.StaggerReactionKnown && reactionKnown,
						root.StaggerReactionBefore, type));
					if (verdict.Green) stagger = number;
					StaggerHitCapture.Report(in verdict, number, UnityEngine.Time.frameCount);
				}
				catch (Exception ex) { Note("stagger receipt skipped: " + ex.GetType().Name); }
			}
            // Zero-damage armor hits still get a number and a hit sound, but DamageFx only hears
            // positive damage.
            if (number > 0f || root.Kind == HitKind.Armor)
            {
                var route = DamageNumbers.Add(root.Position, number, root.Kind, preview: false,
                    root.GearCategoryId, root.Origin, root.PlayerLookup, staggerDamage: stagger);
                if (number > 0f) DamageFx.NoteDamage(number);
                HitSound.OnLocalHit(root.Kind);
                Note($"number={number:0.####};kind={root.Kind};origin={root.Origin};" +
                     $"route={route};hitCat={root.GearCategoryId};" +
                     $"frame={UnityEngine.Time.frameCount};" +
                     $"source={(root.Processed ? "final-settlement" : root.HasValue ? "native-modifiers" : "health-delta")}");
            }
        }

        /// <summary>
        /// Falls back to the default thresholds when a config entry is absent.
        /// </summary>
        private static KillTierBoundaries CounterTierBoundaries() => KillPolicy.ResolveTierBoundaries(
            Plugin.KillMinorHealthThreshold?.Value ?? KillDefaults.MinorHealthThreshold,
            Plugin.KillHeavyHealthThreshold?.Value ?? KillPolicy.DefaultHeavyHealthThreshold);

        /// <summary>
        /// Runs for every completion of a root (nested calls, death postfixes, the finalizer), so
        /// RecordHit, root.Credited and the ledger keep each effect to once per root and enemy.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Complete(Dam_EnemyDamageBase? enemy, DamageScope? scope)
        {
            var root = scope?.Root;
            // Only a scope whose root targets this exact damage base can complete it.
            if (enemy == null || root == null || root.EnemyPointer != enemy.Pointer) return;
            RecordHit(enemy, root);
            var decision = KillPolicy.ClassifyLethalHit(root.LocalSource, root.HealthBefore, enemy.Health,
                root.LimbObserved, root.Weakspot);
            long identity = enemy.Pointer.ToInt64();
            // Credit needs a credited decision, a root not yet credited and a ledger that has not
            // credited this enemy yet. A failed ledger check leaves root.Credited false.
            if (!decision.Credited || root.Credited || !Ledger.TryCredit(identity)) return;
            root.Credited = true;
            var owner = enemy.Owner;
            var presentation = KillPresentationPolicy.Build(decision.Kind, enemy.HealthMax,
                CounterTierBoundaries(), IsFlyer(owner), HasArmorLimb(enemy));
            // A missing owner is tallied under pointer 0.
            long agentPtr = owner != null ? owner.Pointer.ToInt64() : 0;
            Counters.Add(presentation.Tier, agentPtr);
            // Token 0 means no head icon, either because the setting is off or because
            // SnapshotKillIcon returned 0, and the card then gets an icon expiry of 0.
            float now = UnityEngine.Time.unscaledTime;
            // Same switch rules as AddPreview: the head icon needs its entry present and on, a
            // missing card entry counts as enabled.
            int token = Plugin.KillIconHeadEnabled != null && Plugin.KillIconHeadEnabled.Value
                ? SnapshotKillIcon(owner, presentation, now, root.Position) : 0;
            var camera = CameraManager.GetCurrentCamera();
            // -1 marks an unknown distance when no camera is available.
            float distance = camera != null
                ? UnityEngine.Vector3.Distance(camera.transform.position, enemy.transform.position) : -1f;
            // A card is queued when its setting entry is missing or on.
            if (Plugin.KillCardEnabled == null || Plugin.KillCardEnabled.Value)
            {
                Cards.Enqueue(new KillCard(decision.Kind, presentation.Tier, ResolveEnemyName(owner!),
                    distance, enemy.HealthMax, now, Plugin.MaxDistance?.Value ?? KillDefaults.MaxDistance, owner?.EnemyDataID ?? 0,
                    presentation.Flight, token, token > 0
                        ? now + KillIconPolicy.Lifetime(Plugin.KillIconLifetime?.Value ?? KillIconPolicy.DefaultLifetimeSeconds) : 0f),
                    now, Plugin.CardLifetime.Value, Plugin.FadeSeconds.Value, ClampCards(Plugin.MaxCards.Value));
            }
            // General/Enabled off promises no kill sound.
            if (Plugin.Enabled.Value) HitSound.OnLocalKill(presentation.Tier, presentation.Flight);
            string line = $"[KILLFEED] kill=credited;kind={decision.Kind};tier={presentation.Tier};" +
                $"flight={presentation.Flight};enemyId={owner?.EnemyDataID ?? 0};distance={distance:0.0};icon={token}";
            // The line includes distance and icon token, so repeats of exactly the same kill share
            // one log allowance.
            if (KillLogBudget.TryLog(line)) Plugin.Instance?.Log.LogInfo(line);
        }

        /// <summary>
        /// Completes a death reported by the agent: with no settlement open, a client estimate is
        /// tried and, failing that, an unsettled line is logged.
        /// </summary>
        internal static void CompleteFromAgent(EnemyAgent agent)
        {
            var enemy = agent?.Damage;
            if (enemy == null) return;
            if (ActiveRoot == null) { if (ConfirmClientDeath(agent!, enemy, null)) return;
                if (LedgerLogBudget.TryLog("completion-without-settlement"))
                    Plugin.Instance?.Log.LogInfo(
                        "[KILLFEED] kill=unsettled;reason=no-active-damage-settlement;note=death-hook-outside-our-settlement");
                return; }
            // Completes only when the open root targets this enemy, yet ConfirmClientDeath still
            // runs with that root.
            if (_active!.Root!.EnemyPointer == enemy.Pointer) Complete(enemy, _active!);
            ConfirmClientDeath(agent!, enemy, _active!.Root);
        }

        internal static void EnemyDied(EnemyAgent agent)
        {
            if (agent == null) return;
            try
            {
                // Complete the kill record first, then always schedule the corpse.
                CompleteFromAgent(agent);
            }
            finally
            {
                // Runs in finally so the corpse is scheduled even if completion throws.
                ScheduleCorpseForDeath(agent, "EnemyAgent.OnDead");
            }
        }

        internal static void CompleteFromActive(Dam_EnemyDamageBase enemy)
        {
            // Completes the open root for an instant death and schedules the corpse whatever
            // happens.
            if (enemy == null) return;
            EnemyAgent? killedAgent = null;
            try
            {
                killedAgent = enemy.Owner;
                // killedAgent is read before completion, so the finally block has it even if
                // Complete throws.
                if (_active?.Root?.EnemyPointer == enemy.Pointer) Complete(enemy, _active!);
            }
            finally
            {
                ScheduleCorpseForDeath(killedAgent, "Dam_EnemyDamageBase.InstantDead");
            }
        }

        /// <summary>
        /// Closes a scope: it completes the root when the call succeeded and schedules a corpse
        /// when health crossed the lethal line, then closes the impact and pops the stack.
        /// </summary>
        internal static Exception? End(Dam_EnemyDamageBase? enemy, DamageScope? scope, Exception? error)
        {
            try
            {
                if (error == null)
                {
                    try { Complete(enemy, scope); }
                    catch (Exception ex) { Note("capture skipped: " + ex.Message); }
                }
                try
                {
                    // This corpse check runs even when the damage call failed, since it only
                    // compares health before and after.
                    var root = scope?.Root;
                    if (enemy != null && root != null && root.EnemyPointer == enemy.Pointer &&
                        KillPolicy.CrossedLethalHealth(root.HealthBefore, enemy.Health))
                        ScheduleCorpseForDeath(enemy.Owner, "lethal-damage");
                }
                catch (Exception ex) { Note("lethal corpse scheduling skipped: " + ex.GetType().Name); }
            }
            finally
            {
    			// Impact id 0 is passed when there is no scope or no impact was opened.
    			HitMarkerHud.EndImpact(scope?.ImpactId ?? 0);
                // Pops only when this scope is on top, so an out-of-order End leaves the stack as
                // it is.
                if (ReferenceEquals(_active, scope)) _active = scope?.Previous;
            }
            return error;
        }

        /// <summary>
        /// Its callers sit in finally blocks, so it never throws. Schedule itself lets one death
        /// per agent through.
        /// </summary>
        private static void ScheduleCorpseForDeath(EnemyAgent? agent, string source)
        {
            // Computes feedback strength from recent burst damage and hands it to CorpseFeedback.
            if (agent == null) return;
            try
            {
                var enemy = agent.Damage;
                float burst = enemy != null ? Bursts.Sum(enemy.Pointer.ToInt64(), UnityEngine.Time.unscaledTime) : 0f;
                // With no recent damage the default death strength is used; otherwise strength
                // follows the burst sum.
                float strength = burst > 0f ? FeedbackPolicy.Strength(burst) : FeedbackPolicy.DefaultDeathStrength;
                // The open root's direction only counts for this enemy. Zero lets Schedule face
                // the camera.
                var root = _active?.Root;
                var direction = enemy != null && root != null && root.EnemyPointer == enemy.Pointer
                    ? root.Direction : UnityEngine.Vector3.zero;
                CorpseFeedback.Schedule(agent, direction, strength, source);
            }
            catch (Exception ex) { Note("corpse scheduling skipped: " + ex.GetType().Name); }
        }

        /// <summary>
        /// Read side of the card queue, with the same clamped card count used when enqueuing.
        /// </summary>
        internal static VisibleKillCard[] Snapshot(float now) =>
            Cards.Snapshot(now, Plugin.CardLifetime.Value, Plugin.FadeSeconds.Value, ClampCards(Plugin.MaxCards.Value));

        /// <summary>
        /// Queues a sample card with fixed names, distances and max health, enemy id 0, no flight
        /// and icon token -1, so settings can be previewed without a kill.
        /// </summary>
        internal static void AddPreview(bool weakspot)
        {
            float now = UnityEngine.Time.unscaledTime;
            if (Plugin.KillCardEnabled == null || Plugin.KillCardEnabled.Value)
            {
                Cards.Enqueue(new KillCard(
                    weakspot ? KillKind.Weakspot : KillKind.Normal,
                    // Preview wears the same tiered composition as a real kill.
                    KillPresentationPolicy.PreviewTier(weakspot),
                    weakspot ? "大壮" : "小白", weakspot ? 13 : 27, weakspot ? 120 : 80,
                    now, KillDefaults.MaxDistance, 0, KillFlight.None, -1, 0f),
                    now, Plugin.CardLifetime.Value, Plugin.FadeSeconds.Value, ClampCards(Plugin.MaxCards.Value));
            }
            // The head icon preview needs its setting entry present and on.
            if (Plugin.KillIconHeadEnabled != null && Plugin.KillIconHeadEnabled.Value) KillIconHud.AddPreview(now);
        }

        private static int SnapshotKillIcon(EnemyAgent? agent, KillPresentation presentation,
            float now, UnityEngine.Vector3 lethalPosition)
        {
            // Returns an icon token, where 0 means no icon was added.
            if (agent == null) return 0;
            try
            {
                float gap = KillIconPolicy.Gap(Plugin.KillIconGap?.Value ?? KillIconPolicy.DefaultGapMetres);
                bool barsOn = Plugin.EnemyBarEnabled == null || Plugin.EnemyBarEnabled.Value;
                bool headMode = BarPolicy.IsHeadMode(Plugin.EnemyBarAnchor?.Value);
                float headOffset = BarPolicy.HeadOffset(Plugin.EnemyBarHeadOffset?.Value ?? BarPolicy.DefaultHeadOffsetMetres);
                // The icon sits above the head, or above the health bar when bars are on and
                // anchored to the head, with the gap added.
                float offset = KillIconPolicy.HeadAnchorOffset(barsOn, headMode, headOffset, gap);
                // Prefer the current head position over the lethal hit position.
                if (EnemyFocus.TryGetHeadWorld(agent, offset, out var head))
                    return KillIconHud.Add(agent, head, presentation, offset, now,
                        KillIconPolicy.AnchorSourceHead);
                // The fallback anchor is the lethal hit position raised by the same offset.
                var anchor = lethalPosition + UnityEngine.Vector3.up * offset;
                // Any non-finite coordinate drops the icon rather than placing it.
                if (!KillPolicy.IsFinite(anchor.x)
                    || !KillPolicy.IsFinite(anchor.y)
                    || !KillPolicy.IsFinite(anchor.z)) return 0;
                return KillIconHud.Add(agent, anchor, presentation, offset, now,
                    KillIconPolicy.AnchorSourceLethal);
            }
            catch (Exception ex) { Note("kill-icon snapshot skipped: " + ex.GetType().Name); return 0; }
        }

        internal static void ObserveState(eGameStateName state)
        {
            // Entering a level notifies the counters, corpse feedback, teammate marks and
            // occluders; every other state resets everything, with the state name as the reason.
            if (state == eGameStateName.InLevel)
            {
                Counters.EnterLevel();
                CorpseFeedback.EnterLevel();
                TeammateMarks.EnterLevel();
                KillIconOccluders.EnterLevel();
                return;
            }
            Reset("state:" + state);
        }

        /// <summary>
        /// Logs one line per method patched by this Harmony instance, with its prefix, postfix and
        /// finalizer counts.
        /// </summary>
        internal static void LogPatchReceipts(Harmony harmony, ManualLogSource log)
        {
            foreach (var method in harmony.GetPatchedMethods())
            {
                var info = Harmony.GetPatchInfo(method);
                log.LogInfo($"[DIAG] patch {method.DeclaringType!.Name}.{method.Name}: " +
                            $"pre={info.Prefixes.Count},post={info.Postfixes.Count},final={info.Finalizers.Count}");
            }
        }

        /// <summary>
        /// Keeps the card count between 1 and 6: 0 gives 1 and 9 gives 6.
        /// </summary>
        private static int ClampCards(int value) => Math.Max(1, Math.Min(6, value));

        /// <summary>
        /// A hit is local only when the source casts to a PlayerAgent whose owner is local; any
        /// failure counts as non-local with lookup 0.
        /// </summary>
        private static (bool, ulong) ResolveSource(Agent? source)
        {
            try
            {
                var owner = source?.TryCast<PlayerAgent>()?.Owner;
                return owner != null && owner.IsLocal ? (true, owner.Lookup) : (false, 0UL);
            }
            catch { return (false, 0UL); }
        }

        private static bool IsFlyer(EnemyAgent? agent)
        {
            if (agent == null) return false;
            try
            {
                // Uses the agent's behavior data if set, otherwise looks the block up by
                // BehaviorDataId; an id of 0 means no block.
                var block = agent.EnemyBehaviorData ??
                    (agent.EnemyData is { } data && data.BehaviorDataId != 0
                        ? GameDataBlockBase<EnemyBehaviorDataBlock>.GetBlock(data.BehaviorDataId)
                        : null);
                return block != null && block.IsFlyer;
            }
            catch (Exception ex) { Note("flyer probe skipped: " + ex.GetType().Name); return false; }
        }

        /// <summary>
        /// True if any limb is an Armor limb; a failure while reading the limbs gives false.
        /// </summary>
        private static bool HasArmorLimb(Dam_EnemyDamageBase? enemy)
        {
            if (enemy == null) return false;
            try
            {
                var limbs = enemy.DamageLimbs;
                if (limbs == null) return false;
                for (int i = 0; i < limbs.Length; i++)
                {
                    var limb = limbs[i];
                    if (limb != null && limb.m_type == eLimbDamageType.Armor) return true;
                }
            }
            catch (Exception ex) { Note("armor probe skipped: " + ex.GetType().Name); }
            return false;
        }

        /// <summary>
        /// Prefers the enemy data block's name, then the agent's object name, and falls back to
        /// "Unknown" if that read throws.
        /// </summary>
        internal static string ResolveEnemyName(EnemyAgent agent)
        {
            try
            {
                var block = GameDataBlockBase<EnemyDataBlock>.GetBlock(agent.EnemyDataID);
                if (block != null && !string.IsNullOrWhiteSpace(block.name)) return block.name;
            }
            catch { }
            try { return agent.name; } catch { return "Unknown"; }
        }

        /// <summary>
        /// Runs a capture and restores _active if it throws, so a half-pushed scope never stays on
        /// the stack; the caller gets null.
        /// </summary>
        internal static DamageScope? Guard(Func<DamageScope?> capture)
        {
            var previous = _active;
            try { return capture(); }
            catch (Exception ex)
            {
                _active = previous;
                Note("capture unavailable: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Swallows and notes any exception from a feedback action.
        /// </summary>
        internal static void GuardAction(Action action)
        {
            try { action(); }
            catch (Exception ex) { Note("feedback skipped: " + ex.Message); }
        }

        /// <summary>
        /// Ends the scope first; the client hit is observed only when the original method ran
        /// without error.
        /// </summary>
        internal static Exception? EndLimb(Dam_EnemyDamageLimb? limb, DamageScope? scope,
            Exception? error, bool ranOriginal)
        {
            Dam_EnemyDamageBase? enemy = null;
            try { enemy = limb?.m_base; } catch { }
            var result = End(enemy, scope, error);
            if (ranOriginal && error == null) ObserveClientHit(enemy, scope?.Root);
            return result;
        }

        /// <summary>
        /// On a non-master client in a level, reports each local root once to the counters as a
        /// possible lethal hit.
        /// </summary>
        private static void ObserveClientHit(Dam_EnemyDamageBase? enemy, DamageRoot? root)
        {
            try
            {
                // Same test as ConfirmClientDeath: only a non-master in a level estimates, and each
                // local root is observed once.
                if (enemy == null || root == null || !root.LocalSource || root.ClientHitSeen ||
                    SNetwork.SNet.IsMaster || GameStateManager.CurrentStateName != eGameStateName.InLevel) return;
                root.ClientHitSeen = true;
                var agent = enemy.Owner;
                // A missing owner returns after ClientHitSeen is set, so the root is not observed
                // again.
                if (agent == null) return;
                // A client's local health may not move, so the predicted damage comes first.
                float dealt = root.HasValue ? root.Damage : Math.Max(0f, root.HealthBefore - enemy.Health);
                // The volley object lets the pellets of one shot add up.
                if (Counters.ObserveClientHit(agent.Pointer.ToInt64(), enemy.Pointer.ToInt64(), agent.GlobalID,
                        Environment.TickCount64, root.HealthBefore, dealt,
                        ShotgunDamageNumberCapture.CurrentLocalVolley(root.PlayerLookup))
                    && Interlocked.Increment(ref _clientCandidateLogs) <= 3)
                    Plugin.Instance?.Log.LogInfo(
                        $"[KILLCOUNTER] client=candidate;lethal=true;enemyId={agent.EnemyDataID};dealt={dealt:0.##}");
            }
            catch (Exception ex) { if (Interlocked.Increment(ref _clientCandidateLogs) <= 3)
                    Plugin.Instance?.Log.LogInfo("[KILLCOUNTER] client=observation-unavailable;error=" + ex.GetType().Name); }
        }

        /// <summary>
        /// Asks the counters to estimate a kill on a non-master client in a level; returns true
        /// only when it was credited.
        /// </summary>
        private static bool ConfirmClientDeath(EnemyAgent agent, Dam_EnemyDamageBase enemy, DamageRoot? active)
        {
            try
            {
                if (SNetwork.SNet.IsMaster || GameStateManager.CurrentStateName != eGameStateName.InLevel ||
                    enemy == null) return false;
                float max = enemy.HealthMax;
                var boundaries = CounterTierBoundaries();
                var tier = KillPolicy.ClassifyTier(max, in boundaries);
                // alreadyHit is true when the open root for this enemy came from a known source
                // that is not the local player.
                bool alreadyHit = active != null && active.EnemyPointer == enemy.Pointer &&
                    active.SourceKnown && !active.LocalSource;
                if (!Counters.ConfirmClientDeath(
                    agent.Pointer.ToInt64(), enemy.Pointer.ToInt64(), agent.GlobalID,
                    Environment.TickCount64, tier, alreadyHit))
                {
                    return false;
                }
                if (Interlocked.Increment(ref _clientCreditLogs) <= 3)
                    Plugin.Instance?.Log.LogInfo(
                        $"[KILLCOUNTER] client=credited;estimated=true;" +
                        $"source=EnemyAgent.OnDead;tier={tier};enemyId={agent.EnemyDataID}");
                return true;
            }
            catch (Exception ex) { if (Interlocked.Increment(ref _clientCreditLogs) <= 3)
                    Plugin.Instance?.Log.LogInfo("[KILLCOUNTER] client=confirmation-unavailable;error=" + ex.GetType().Name);
                return false; }
        }

        /// <summary>
        /// The first FeedbackLines calls log, the next logs one suppression line, and later calls
        /// stay silent until Reset; e.g. with 12, call 13 logs the notice.
        /// </summary>
        private static void Note(string message)
        {
            if (_diagnosticBudget-- > 0) { Plugin.Instance?.Log.LogInfo("[FEEDBACK] " + message); return; }
            if (_diagnosticBudgetNoted) return;
            _diagnosticBudgetNoted = true;
            Plugin.Instance?.Log.LogInfo($"[FEEDBACK] suppressed;reason=budget;limit={FeedbackLines};note=one-line-per-level-then-silent");
        }
    }
}

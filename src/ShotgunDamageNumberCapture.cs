/*
 * Groups the damage numbers of one shotgun or multi-pellet shot into a volley and draws them
 * merged once the volley settles. Fire patches call BeginFire, which reads the weapon's gear
 * category, local shooter lookup, pellet count and native pointer and passes them, with the
 * per-thread scope stack, to the shared ShotgunVolleyState. EndFire then ends that scope,
 * forgetting it at once when numbers are hidden or merging is off. Tick ends a volley whose window
 * has closed, a new shot can settle the previous one inside BeginFire, and either path reaches
 * DrawSettled, which sends the drained batch to DamageNumbers. Target scopes record the enemy
 * being damaged, and Reset clears volley state, stacks and log budgets.
 */
using Gear;
using HarmonyLib;
using Il2CppInterop.Runtime;
using System;
using System.Collections.Generic;
using GameData;
using Player;
using SNetwork;

namespace SelroTra.GTFOKillFeed
{
    /// <summary>
    /// Volley state is one instance shared by all threads, while the scope and target stacks are
    /// ThreadStatic, so each thread sees null until it creates its own stack.
    /// </summary>
    internal static class ShotgunDamageNumberCapture
    {
        internal static ShotgunVolleyState VolleyState { get { return Volley; } }
        /// <summary>
        /// Zero when no target stack exists on this thread; otherwise whatever the stack reports as
        /// current.
        /// </summary>
        internal static long CurrentTarget { get { return _targetStack == null ? 0L : _targetStack.Current; } }
        private static uint ReadCategoryId(Gear.BulletWeapon weapon)
        {
            // A missing weapon, a missing category block and any exception while reading native
            // data all give 0, so callers cannot tell these cases apart.
            try { GameData.GearCategoryDataBlock block = weapon != null ? ((ItemEquippable)weapon).GearCategoryData : null; return block != null ? block.persistentID : 0u; }
            catch { return 0u; }
        }

        /// <summary>
        /// Returns the owner's lookup only when that player is local; remote owners, missing owners
        /// and read failures all give 0, which CurrentLocalVolley never matches.
        /// </summary>
        internal static ulong ReadShooterLookup(Gear.BulletWeapon weapon)
        { try { Player.PlayerAgent owner = weapon != null ? ((Item)weapon).Owner : null; SNetwork.SNet_Player player = owner != null ? owner.Owner : null; return player != null && player.IsLocal ? player.Lookup : 0UL; } catch { return 0UL; } }

        internal static bool IsNestedPelletHit()
        {
            // With no scope stack on this thread, null is passed to the volley state.
            return Volley.IsBodyHit(_scopeStack != null ? _scopeStack.Current : null);
        }
        private static void RegisterCategory(uint gearCategoryId)
        {
            ShotgunCategoryRegistry.Register(gearCategoryId);
        }
        internal static bool IsShotgunCategory(uint gearCategoryId)
        {
            return ShotgunCategoryRegistry.IsKnown(gearCategoryId);
        }
        /// <summary>
        /// A count of zero, a negative count, missing archetype data or a read failure all give 0,
        /// so only a result above 1 marks a multi-pellet weapon.
        /// </summary>
        internal static int ReadShotgunBulletCount(Gear.BulletWeapon weapon)
        {
            if (weapon == null) return 0;
            try
            {
                Gear.BulletWeaponArchetype arch = weapon.m_archeType;
                if (arch == null) return 0;
                GameData.ArchetypeDataBlock data = arch.m_archetypeData;
                if (data == null) return 0;
                int count = data.ShotgunBulletCount;
                return count > 0 ? count : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// The weapon's native pointer value serves as its identity in volley state and log slots;
        /// 0 means no weapon or an unreadable pointer.
        /// </summary>
        private static long OwnerHandle(Gear.BulletWeapon weapon)
        {
            if (weapon == null) return 0L;
            try { IntPtr ptr = weapon.Pointer; return ptr.ToInt64(); }
            catch { return 0L; }
        }

        /// <summary>
        /// Returns the innermost scope only when the same nonzero shooter opened it; a lookup of 0
        /// (remote or unknown shooter) always gets null.
        /// </summary>
        internal static ShotgunDamageNumberScope CurrentLocalVolley(ulong shooterLookup)
        {
            ShotgunDamageNumberScope scope = _scopeStack != null ? _scopeStack.Current : null;
            return shooterLookup != 0 && scope != null && scope.ShooterLookup == shooterLookup ? scope : null;
        }

        internal static bool IsActiveFireCategory(uint gearCategoryId, DamageOrigin origin, ulong shooterLookup = 0, bool nestedSameShot = false)
        {
            // Unscaled time keeps the window in real seconds, unaffected by the game's time scale.
            return Volley.IsWindowOpen(UnityEngine.Time.unscaledTime, gearCategoryId, origin, shooterLookup, nestedSameShot);
        }

        internal static ShotgunDamageNumberScope BeginFire(Gear.BulletWeapon weapon, VolleyEntry entry, bool requireMultiPellet = false)
        {
            try
            {
                uint gearCategoryId = ReadCategoryId(weapon);
                ulong shooter = ReadShooterLookup(weapon);
                int frame = UnityEngine.Time.frameCount;
                float now = UnityEngine.Time.unscaledTime;
                long owner = OwnerHandle(weapon);
                bool foreign = Volley.IsForeignShot(owner);
                // Shotgun patches pass requireMultiPellet false and are always eligible; base
                // bullet weapons qualify only with more than one pellet, so an archetype with a
                // count of 1 leaves its category unregistered.
                bool eligible = !requireMultiPellet || ReadShotgunBulletCount(weapon) > 1;
                if (eligible) RegisterCategory(gearCategoryId);
                // Created on the first fire on this thread, because the field is thread-static.
                _scopeStack ??= new ShotgunDamageNumberScopeStack();
                ShotgunDamageNumberScope active, settled;
                int settledFrames;
                // Config entries that are null count as showing and merging numbers.
                ShotOpenResult decision = Volley.BeginShot(
                    owner,
                    frame,
                    now,
                    gearCategoryId,
                    ReadShotgunBulletCount(weapon),
                    Plugin.ShowShotgunDamageNumbers?.Value ?? true,
                    Plugin.MergeShotgunPellets?.Value ?? true,
                    entry,
                    eligible,
                    shooter,
                    _scopeStack,
                    out active,
                    out settled,
                    out settledFrames);
                // A volley settled by this shot is drawn even when no new volley opens; its reason
                // is foreign-fire when the owner was reported foreign before BeginShot ran.
                DrawSettled(settled, settledFrames, frame, foreign ? "foreign-fire" : "drained");
                // An unreadable owner records the reason for later drop logs, logs once per entry
                // signature and opens nothing.
                if (decision == ShotOpenResult.Unattributable)
                {
                    _lastSettle = "owner-unavailable";
                    LogOwnerUnavailable(entry);
                    return null;
                }
                // Any outcome other than Opened returns null, which EndFire ignores; an exception
                // anywhere above also returns null, so the prefix never throws into the game's
                // Fire.
                if (decision != ShotOpenResult.Opened) return null;
                LogVolley(active, weapon, owner, now);
                return active;
            }
            catch { return null; }
        }

        internal static ShotgunDamageNumberScope BeginMultiPelletFire(Gear.BulletWeapon weapon, VolleyEntry entry)
        {
            return BeginFire(weapon, entry, true);
        }

        /// <summary>
        /// Returns the previous target so the caller can hand it back to ExitTarget; the stack is
        /// created on first use per thread.
        /// </summary>
        internal static long EnterTarget(long target)
        {
            _targetStack ??= new ShotgunDamageTargetScopeStack();
            return _targetStack.Enter(target);
        }
        /// <summary>
        /// Restores the previous target and returns the exception unchanged, so the Harmony
        /// finalizer rethrows it or, when it is null, reports nothing.
        /// </summary>
        internal static Exception ExitTarget(long previous, Exception error)
        {
            _targetStack?.Exit(previous);
            return error;
        }
        internal static void ReportRefusedPellet(PelletCaptureDecision decision, int frame)
        {
            LogPelletDrop(decision, frame);
        }
        /// <summary>
        /// Does nothing unless the stack accepts this scope as ending. When numbers are hidden or
        /// the merge policy declines, the volley is forgotten at once and the reason kept for drop
        /// logs; otherwise it stays open for Tick or the next shot to settle. The exception always
        /// passes through.
        /// </summary>
        internal static Exception EndFire(ShotgunDamageNumberScope scope, Exception error)
        {
            if (scope == null || _scopeStack == null || !_scopeStack.TryEnd(scope)) return error;
            if (!scope.ShowNumbers || !FeedbackPolicy.ShouldMergeShotgunDamageNumbers(true, scope.MergePellets))
            {
                _lastSettle = scope.ShowNumbers ? "forgotten:merge" : "forgotten:show";
                Volley.Forget(scope);
            }
            return error;
        }

        internal static void Tick(float now)
        {
            // Only when the volley state reports its window over at this time is the volley ended
            // and drawn with reason drained.
            if (Volley.ShouldEnd(now)) DrainVolley(UnityEngine.Time.frameCount);
        }

        private static void DrainVolley(int frame, string reason = "drained")
        {
            int frames;
            ShotgunDamageNumberScope scope = Volley.End(frame, out frames);
            DrawSettled(scope, frames, frame, reason);
        }

        /// <summary>
        /// A null scope means nothing settled. Volleys the policy declines for their show flag and
        /// pellet hit count only log an empty drain; otherwise each merged entry becomes one damage
        /// number at its position. Exceptions are swallowed, so a failure skips the remaining
        /// numbers and the merged log line.
        /// </summary>
        private static void DrawSettled(ShotgunDamageNumberScope scope, int frames, int frame, string reason)
        {
            if (scope == null) return;
            _lastSettle = reason;
            if (!FeedbackPolicy.ShouldDrawDrainedVolley(scope.ShowNumbers, scope.PelletHits)) { LogEmptyDrain(scope, frames); return; }
            try
            {
                MergedShotgunDamageNumber[] merged = scope.Batch.Drain();
                for (int i = 0; i < merged.Length; i++)
                    DamageNumbers.AddMergedShotgun(
                        new UnityEngine.Vector3(merged[i].X, merged[i].Y, merged[i].Z),
                        merged[i].Damage,
                        merged[i].Kind,
                        merged[i].TriggerDamage);
                LogMerged(scope, merged, frames);
            }
            catch { }
        }

        internal static void Reset()
        {
            Volley.Clear();
            // The thread-static stacks are nulled only for the calling thread; other threads keep
            // theirs.
            _scopeStack = null;
            _targetStack = null;
            VolleyLog.Reset();
            MergedLog.Reset();
            DropLog.Reset();
            DrainLog.Reset();
            DropSignatures.Clear();
            OwnerSlots.Clear();
            LastFireAt.Clear();
            _lastSettle = "none";
            _volleySerial = 0;
            ShotgunCategoryRegistry.Reset();
        }

        /// <summary>
        /// Shares the drop budget and DropSignatures with pellet drop logging, so each entry
        /// signature logs at most once.
        /// </summary>
        private static void LogOwnerUnavailable(VolleyEntry entry)
        {
            if (!DropLog.TryUse(DropLogLines)) return;
            string reason = "owner-unavailable";
            string signature = reason + ":" + entry.ToString();
            if (!DropSignatures.Add(signature)) return;
            Plugin plugin = Plugin.Instance;
            if (plugin != null) plugin.Log.LogInfo($"[DN] volley=skip;reason={reason};entry={entry};note=weapon-pointer-unreadable-immediate-numbers-only");
        }

        /// <summary>
        /// Gives handles small numbers in first-seen order: the first new handle gets 1, the second
        /// 2, up to 16. Handle 0 and every handle after the sixteenth get 0, printed as unknown.
        /// </summary>
        private static int OwnerSlot(long handle)
        {
            if (handle == 0) return 0;
            int value;
            if (OwnerSlots.TryGetValue(handle, out value)) return value;
            if (OwnerSlots.Count >= MaxOwnerSlots) return 0;
            value = OwnerSlots.Count + 1;
            OwnerSlots.Add(handle, value);
            return value;
        }
        private static string OwnerText(long handle)
        {
            int slot = OwnerSlot(handle);
            return slot > 0 ? "#" + slot.ToString(System.Globalization.CultureInfo.InvariantCulture) : "unknown";
        }
        private static void LogVolley(ShotgunDamageNumberScope scope, Gear.BulletWeapon weapon, long owner, float now)
        {
            if (!VolleyLog.TryUse(VolleyLogLines)) return;
            string weaponName;
            try { weaponName = weapon != null ? weapon.GetType().Name : "null"; }
            catch { weaponName = "unknown"; }
            string bullets = scope.ExpectedPellets > 0 ? scope.ExpectedPellets.ToString(System.Globalization.CultureInfo.InvariantCulture) : "unknown";
            float previous;
            LastFireAt.TryGetValue(owner, out previous);
            // The gap since this owner's last logged volley, with three decimals; - for a first
            // shot or when time went backwards.
            string delta = previous > 0f && now >= previous ? (now - previous).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : "-";
            // Timing is kept for at most 16 owners, so a seventeenth new owner always logs -.
            if (LastFireAt.Count < MaxTrackedOwners || LastFireAt.ContainsKey(owner))
                LastFireAt[owner] = now;
            Plugin plugin = Plugin.Instance;
            // The serial increments only when a line is actually written, so seq counts logged
            // volleys.
            if (plugin != null) plugin.Log.LogInfo($"[DN] volley;frame={scope.FireFrame};weapon={weaponName};bullets={bullets};category={scope.GearCategoryId};entry={scope.Entry};owner={OwnerText(scope.OwnerHandle)};seq={++_volleySerial};sincePrev={delta};t={scope.StartTime.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)}");
        }
        /// <summary>
        /// Sums damage over every merged entry but lists only the first four as identity:damage,
        /// then +N for the rest; six enemies give four pairs followed by ,+2. An empty batch logs
        /// nothing.
        /// </summary>
        private static void LogMerged(ShotgunDamageNumberScope scope, MergedShotgunDamageNumber[] merged, int frames)
        {
            if (merged.Length == 0) return;
            if (!MergedLog.TryUse(MergedLogLines)) return;
            double total = 0;
            var each = new System.Text.StringBuilder();
            for (int i=0;i<merged.Length;i++)
            {
                total += merged[i].Damage;
                if (i < MergedDetailEnemies)
                {
                    if (i > 0) each.Append(',');
                    each.Append(merged[i].EnemyIdentity.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':').Append(merged[i].Damage.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            if (merged.Length > MergedDetailEnemies) each.Append(",+").Append((merged.Length - MergedDetailEnemies).ToString(System.Globalization.CultureInfo.InvariantCulture));
            string bullets = scope.ExpectedPellets > 0 ? scope.ExpectedPellets.ToString(System.Globalization.CultureInfo.InvariantCulture) : "unknown";
            Plugin plugin = Plugin.Instance;
            if (plugin != null) plugin.Log.LogInfo($"[DN] merged;enemies={merged.Length};pellets={scope.PelletHits};nested={scope.NestedHits};learned={scope.PelletCategoryId};expected={bullets};frames={frames};total={total:0.##};each={each};entry={scope.Entry};owner={OwnerText(scope.OwnerHandle)}");
        }
        private static void LogEmptyDrain(ShotgunDamageNumberScope scope, int frames)
        {
            if (!DrainLog.TryUse(DrainLogLines)) return;
            // hidden means numbers were switched off; no-pellets means they were shown but the
            // policy still declined.
            string reason = scope.ShowNumbers ? "no-pellets" : "hidden";
            Plugin plugin = Plugin.Instance;
            if (plugin != null)
                plugin.Log.LogInfo($"[DN] drain;taken=0;reason={reason};frames={frames};fireFrame={scope.FireFrame};pellets={scope.PelletHits};nested={scope.NestedHits};learned={scope.PelletCategoryId};category={scope.GearCategoryId};entry={scope.Entry};owner={OwnerText(scope.OwnerHandle)}");
        }
        private static void LogPelletDrop(PelletCaptureDecision decision, int frame)
        {
            // The signature combines refusal, categories, nested or async, origin, target
            // knowledge and the last settle reason, so repeats of the same refusal in the same
            // context log once.
            string key = ((int)decision.Refusal).ToString(System.Globalization.CultureInfo.InvariantCulture) + ":"
                + decision.VolleyCategory.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":"
                + decision.HitCategory.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":"
                + decision.LearnedPelletCategory.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":"
                + (decision.NestedSameShot ? "nested" : "async") + ":"
                + ((int)decision.Origin).ToString() + ":"
                + (decision.TargetKnown ? "target" : "no-target")
                + ":" + _lastSettle;
            // Once six signatures are stored, unseen signatures are dropped without being added,
            // and already stored ones return at the Add below.
            if (DropSignatures.Count >= DropLogLines && !DropSignatures.Contains(key)) return;
            if (!DropSignatures.Add(key)) return;
            if (!DropLog.TryUse(DropLogLines)) return;
            Plugin.Instance?.Log.LogInfo(PelletCaptureReceipt.Explain(decision, frame, _lastSettle));
        }

        /// <summary>
        /// Thread-local, so nested scopes from fires on different threads never mix.
        /// </summary>
        [ThreadStatic]
        private static ShotgunDamageNumberScopeStack _scopeStack;
        [ThreadStatic]
        private static ShotgunDamageTargetScopeStack _targetStack;
        /// <summary>
        /// Shared by all threads, unlike the two stacks.
        /// </summary>
        private static readonly ShotgunVolleyState Volley = new ShotgunVolleyState();

        private static int _volleySerial;
        /// <summary>
        /// Reason of the latest settle or skip, read by drop signatures and pellet explanations.
        /// </summary>
        private static string _lastSettle = "none";
        private static readonly Dictionary<long, float> LastFireAt = new Dictionary<long, float>();

        /// <summary>
        /// Caps passed to each DiagnosticBudget.TryUse; the drop cap also bounds DropSignatures.
        /// </summary>
        private const int VolleyLogLines = 8;
        private const int MergedLogLines = 8;
        private const int DropLogLines = 6;
        private const int DrainLogLines = 4;
        private const int MaxOwnerSlots = 16;
        private const int MaxTrackedOwners = 16;
        private const int MergedDetailEnemies = 4;
        private static readonly DiagnosticBudget VolleyLog = new DiagnosticBudget();
        private static readonly DiagnosticBudget MergedLog = new DiagnosticBudget();
        private static readonly DiagnosticBudget DropLog = new DiagnosticBudget();
        private static readonly DiagnosticBudget DrainLog = new DiagnosticBudget();
        private static readonly HashSet<string> DropSignatures = new HashSet<string>();
        private static readonly Dictionary<long, int> OwnerSlots = new Dictionary<long, int>();
    }
}

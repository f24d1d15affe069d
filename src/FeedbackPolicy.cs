/*
 * Pure policy functions and tuning constants for a kill feed. They cover on-screen damage numbers,
 * corpse bursts and ragdoll launches, shotgun volley grouping and kill-card layout. Methods take
 * plain values and return a decision, number or string, so callers keep all state (ages, attempt
 * counters, lease handles and generations) and pass it in on each tick. Many inputs go through
 * Clamp, which turns values failing KillPolicy.IsFinite into a fallback, so bad input yields
 * defaults instead of spreading NaN. Corpse timing hangs off burstAt: lookups are spread up to
 * RagdollLookupDeadline, and CorpseEndAt closes the launch window. Launch speed comes from
 * inverting a drag-and-slide travel model, so a travel budget in metres maps to an initial speed.
 */
using System;
using UnityEngine;

namespace SelroTra.GTFOKillFeed
{
    /// <summary>
    /// Holds no fields besides constants; every member is static and its result depends only on its
    /// arguments.
    /// </summary>
    internal static class FeedbackPolicy
    {
        /// <summary>
        /// Seconds over which burst damage is spread to get a rate in Strength; also Strength's
        /// fallback when the given window fails the finite check.
        /// </summary>
        internal const float BurstWindow = 0.65f;
        internal const float NumberLifetime = 0.72f;
        /// <summary>
        /// Fallback for burstAt in RagdollLookupDeadline and CorpseEndAt when the given burstAt is
        /// not finite.
        /// </summary>
        internal const float CorpseBurstDelay = 0.1f;
        internal const float MinCorpseBurstDelay = 0.1f;
        /// <summary>
        /// Upper bound on burstAt in the deadline and end-time sums, so a late burst cannot stretch
        /// the lookup window without limit.
        /// </summary>
        internal const float MaxCorpseBurstDelay = 1.5f;
        internal const float CorpseSoundInterval = 0.12f;
        /// <summary>
        /// Added to the clamped burstAt in CorpseEndAt; with the fallback burstAt of 0.1 the corpse
        /// window ends at 0.85.
        /// </summary>
        internal const float CorpsePostBurstHold = 0.75f;
        internal const float CorpseCleanupDelay = 0.85f;
        /// <summary>
        /// Compared against squared distances, so the effective threshold is 10000 in squared
        /// units.
        /// </summary>
        internal const float CorpseOffSceneDistance = 100f;
        internal const int MaxNumbers = 64;
        /// <summary>
        /// Body volume that gives SizeFactor exactly 1.
        /// </summary>
        internal const float SizeBaselineVolume = 1.4f;
        internal const float CorpseBurstSpreadBase = 1.6f;
        /// <summary>
        /// Bounds for SizeFactor and BodySize; every size-scaled quantity below is derived from a
        /// factor inside this range.
        /// </summary>
        internal const float SizeFactorMin = .7f, SizeFactorMax = 2.4f;
        internal const float DefaultPanelOpacity = 0f;
        internal const float DefaultMinDistance = 12f, DefaultMaxDistance = 18f;
        /// <summary>
        /// Range that LaunchBudget clamps configured min and max distances into.
        /// </summary>
        internal const float MinLaunchDistanceMetres = .5f, MaxLaunchDistanceMetres = 30f;
        /// <summary>
        /// AppliedTravel multiplies travel by the slack and caps it at the ceiling; LaunchSpeedRaw
        /// also caps its travel input at the ceiling.
        /// </summary>
        internal const float AbsoluteDistanceCeiling = 40f, LaunchClampSlack = 1.25f;
        internal const float DefaultDeathStrength = .5f;
        internal const float MinTravelClampMetres = 2.5f;
        /// <summary>
        /// Seconds added after the clamped burstAt before ragdoll lookup gives up.
        /// </summary>
        internal const float RagdollLookupGrace = .3f;
        /// <summary>
        /// Lookup attempts are numbered 0 through this value, so there are up to 17 scheduled ages.
        /// </summary>
        internal const int MaxRagdollLookupAttempts = 16;
        /// <summary>
        /// Extra seconds past the deadline during which a retry or reapplied launch is still
        /// allowed.
        /// </summary>
        internal const float RagdollLookupFinalProbeSlack = .05f;
        internal const float FirstLaunchAttemptAge = .02f;
        /// <summary>
        /// At most two launches per corpse; the second is allowed only when ShouldReapplyLaunch
        /// sees a different lease.
        /// </summary>
        internal const int MaxLaunchApplications = 2;
        /// <summary>
        /// Compared by value in ShouldKeepCorpseForPendingLaunch against the reason the caller
        /// passes.
        /// </summary>
        internal const string CorpseDespawnReason = "enemy-despawn";
        /// <summary>
        /// Volley limits in seconds: hard volley length, required quiet gap after the last pellet,
        /// and the shorter window in which pellets are captured.
        /// </summary>
        internal const float MaxVolleySeconds = .5f, VolleySilenceSeconds = .05f, MaxPelletCaptureLag = .3f;
        internal const int VolleyQuietTicks = 2;
        internal const float MinLaunchHeadingLength = .1f;
        /// <summary>
        /// Linear drag coefficient, gravity and release height used by LaunchAirTime and
        /// LaunchTravelFraction.
        /// </summary>
        internal const float CorpseDrag = .8f, CorpseGravity = 9.81f, CorpseLaunchHeightMetres = 1f;
        internal const float SlideRecovery = .35f;
        internal const float MinLaunchSpeed = .1f, MinTravelBudgetMetres = .05f, MaxLaunchSpeed = 42f;
        /// <summary>
        /// LaunchVelocityCap allows speed times the slack, but never less than the fixed cap.
        /// </summary>
        internal const float LaunchVelocitySlack = 1.15f, LegacyVelocityCap = 9f;
        /// <summary>
        /// Used by NeedsContinuousCollision: distance moved in one fixed step is compared with the
        /// per-step limit.
        /// </summary>
        internal const float CorpseFixedTimeStep = .02f, MaxDiscreteTravelPerStep = .25f;
        internal const float DefaultNumberOpacity = 1f;
        internal const bool DefaultApproachEffect = false;
        /// <summary>
        /// Approach tuning shared by ApproachT, ApproachScale, ApproachTargetX/Y and
        /// FlightProgress; the prismatic variants below replace some of these.
        /// </summary>
        internal const float ApproachWindowFraction = 1f, ApproachEasePower = 2.6f, ApproachGrowth = .45f;
        internal const float ApproachFanFraction = 1.5f, ApproachRiseFraction = .25f, ApproachRisePixels = 10f;
        internal const float PrismaticApproachGrowth = 1.45f, PrismaticApproachEasePower = 2.2f;
        internal const float PrismaticApproachFan = 0f, PrismaticApproachRisePixels = 4f, PrismaticApproachRiseFraction = 0f;
        internal const float PrismaticFlyJitterDegrees = 52f, PrismaticSwingPixels = 72f, PrismaticSwingFloor = .55f;
        internal const float BodyDropFraction = .1f, BodyCrossFraction = .78f;
        internal const float NumberFlyJitterDegrees = 58f, ExitOvershootFraction = .42f;

        /// <summary>
        /// Values failing KillPolicy.IsFinite return the fallback; others are clamped. If min
        /// exceeds max, Math.Min runs first and Math.Max wins, so the result is min. Example:
        /// Clamp(5, 0, 1, 0) gives 1.
        /// </summary>
        internal static float Clamp(float value, float min, float max, float fallback)
            => KillPolicy.IsFinite(value) ? Math.Max(min, Math.Min(max, value)) : fallback;
        /// <summary>
        /// A generation of zero or below never counts as current, so 0 can mean no lease.
        /// </summary>
        internal static bool IsLeaseCurrent(int captured, int current) => captured > 0 && captured == current;
        /// <summary>
        /// Clamps to 0..1 and sends non-finite values to 0.
        /// </summary>
        internal static float Unit(float value) => Clamp(value, 0f, 1f, 0f);
        /// <summary>
        /// Maps a damage rate onto 0..1 with a log curve where 0 per second gives 0 and 800 per
        /// second gives 1. Example: 100 damage over 0.65 s is about 153.8 per second;
        /// ln(1+4.396)/ln(1+22.857) ≈ 1.686/3.172 ≈ 0.53.
        /// </summary>
        internal static float Strength(float burstDamage, float window = BurstWindow)
        {
            // The window is kept within 0.2..1.5 s so a tiny window cannot blow up the rate.
            window = Clamp(window, .2f, 1.5f, BurstWindow);
            float dps = Math.Max(0f, Clamp(burstDamage, 0f, 100000f, 0f)) / window;
            return Unit((float)(Math.Log(1 + dps / 35) / Math.Log(1 + 800f / 35)));
        }
        /// <summary>
        /// Cube root of the volume ratio turns volume into a linear size. Example: volume 11.2 (8 ×
        /// 1.4) gives 2; volume 0.175 gives 0.5, which is raised to 0.7. Non-finite or non-positive
        /// volume gives 1.
        /// </summary>
        internal static float SizeFactor(float volume) => !KillPolicy.IsFinite(volume) || volume <= 0
            ? 1f : Clamp((float)Math.Pow(volume / SizeBaselineVolume, 1 / 3f), SizeFactorMin, SizeFactorMax, 1f);
        /// <summary>
        /// Re-clamps a size factor that callers may pass unchecked, with 1 as the fallback.
        /// </summary>
        static float BodySize(float sizeFactor) => Clamp(sizeFactor, SizeFactorMin, SizeFactorMax, 1f);
        internal static float PanelAlpha(float opacity) => Clamp(opacity, 0f, .9f, 0f);
        /// <summary>
        /// Example: panel alpha 0.5 gives 0.275; results always stay within 0.05..0.35.
        /// </summary>
        internal static float RuleAlpha(float panelAlpha) => Clamp(panelAlpha * .55f, .05f, .35f, .22f);
        /// <summary>
        /// Ranges from 0.925 at the smallest size to 1.35 at the largest.
        /// </summary>
        internal static float TravelBias(float sizeFactor) => .75f + .25f * BodySize(sizeFactor);
        /// <summary>
        /// Interpolates from the min to the max distance by strength. Example with the defaults 12
        /// and 18 and strength 0.5: 15 m.
        /// </summary>
        internal static float LaunchBudget(float strength, float minDistance, float maxDistance)
        {
            var min = Clamp(minDistance, MinLaunchDistanceMetres, MaxLaunchDistanceMetres, DefaultMinDistance);
            // The lower bound of max is min itself, so the range never inverts; a non-finite max
            // falls back to at least min.
            var max = Clamp(maxDistance, min, MaxLaunchDistanceMetres, Math.Max(min, DefaultMaxDistance));
            return min + (max - min) * Unit(strength);
        }
        /// <summary>
        /// Scales with body size, but bodies below factor 1 keep the 2.5 m floor.
        /// </summary>
        internal static float TravelClampFloor(float sizeFactor) => Math.Max(MinTravelClampMetres, MinTravelClampMetres * BodySize(sizeFactor));
        internal static float AppliedTravel(float travel) => AppliedTravel(travel, 1f);
        /// <summary>
        /// Example: travel 15 gives 18.75, inside the floor and the 40 m ceiling; non-finite travel
        /// gives 12.
        /// </summary>
        internal static float AppliedTravel(float travel, float sizeFactor)
            => Clamp(travel * LaunchClampSlack, TravelClampFloor(sizeFactor), AbsoluteDistanceCeiling, DefaultMinDistance);
        /// <summary>
        /// Compares squared values so callers can skip a square root; non-finite or non-positive
        /// max never clamps.
        /// </summary>
        internal static bool ShouldClampTravel(float distanceSquared, float maxDistance)
            => KillPolicy.IsFinite(distanceSquared) && KillPolicy.IsFinite(maxDistance) && maxDistance > 0f
               && distanceSquared > maxDistance * maxDistance;
        internal static float GibScale(float sizeFactor) => BodySize(sizeFactor);
        /// <summary>
        /// Ranges from 0.88 to 1.56 across the size range.
        /// </summary>
        internal static float GibScatter(float sizeFactor) => .6f + .4f * BodySize(sizeFactor);
        /// <summary>
        /// Gives 3 to 7 pieces: size and strength each add 0, 1 or 2 after rounding half away from
        /// zero. Example: size 1.4 gives t ≈ 0.41 → 0.82 → 1, and strength 0.75 → 1.5 → 2, for a
        /// total of 6.
        /// </summary>
        internal static int BurstCount(float sizeFactor, float strength = 0f)
        {
            float t = Unit((BodySize(sizeFactor) - SizeFactorMin) / (SizeFactorMax - SizeFactorMin));
            return 3 + (int)Math.Round(t * 2, MidpointRounding.AwayFromZero)
                   + (int)Math.Round(Unit(strength) * 2, MidpointRounding.AwayFromZero);
        }
        /// <summary>
        /// Base spread times size scatter times 0.8..1.2 by strength.
        /// </summary>
        internal static float BurstSpread(float strength, float sizeFactor) => CorpseBurstSpreadBase * GibScatter(sizeFactor) * (.8f + .4f * Unit(strength));
        /// <summary>
        /// 5.5 at strength 0 up to 12 at strength 1.
        /// </summary>
        internal static float GibLaunchSpeed(float strength) => 5.5f + 6.5f * Unit(strength);
        /// <summary>
        /// True only before the burst time; a negative burstAt counts as 0 and non-finite inputs
        /// give false.
        /// </summary>
        internal static bool ShouldWaitForRagdoll(float age, float burstAt) => KillPolicy.IsFinite(age) && KillPolicy.IsFinite(burstAt) && age < Math.Max(0f, burstAt);
        /// <summary>
        /// Example: burstAt 0.1 gives a deadline of 0.4; burstAt 3 is cut to 1.5, giving 1.8.
        /// </summary>
        internal static float RagdollLookupDeadline(float burstAt) => Clamp(burstAt, 0f, MaxCorpseBurstDelay, CorpseBurstDelay) + RagdollLookupGrace;
        /// <summary>
        /// Spaces attempt ages evenly from 0.02 (attempt 0) to the deadline (attempt 16);
        /// out-of-range attempts are clamped. Example: burstAt 0.1 gives steps of 0.38/16 =
        /// 0.02375, so attempt 8 falls at 0.21.
        /// </summary>
        internal static float RagdollLookupAttemptAge(int attempt, float burstAt)
        {
            float deadline = RagdollLookupDeadline(burstAt), first = FirstLaunchAttemptAge;
            if (!KillPolicy.IsFinite(deadline) || deadline <= first) return first;
            int index = attempt < 0 ? 0 : attempt > MaxRagdollLookupAttempts ? MaxRagdollLookupAttempts : attempt;
            return first + (deadline - first) * (index / (float)MaxRagdollLookupAttempts);
        }
        /// <summary>
        /// Retries only while no ragdoll is held, the counter is within 0..16, age has reached this
        /// attempt's scheduled age, and age is no later than deadline plus 0.05.
        /// </summary>
        internal static bool ShouldRetryRagdollLookup(bool haveRagdoll, int attempts, float age, float burstAt)
            => !haveRagdoll && attempts >= 0 && attempts <= MaxRagdollLookupAttempts
               && KillPolicy.IsFinite(age) && age >= RagdollLookupAttemptAge(attempts, burstAt)
               && age <= RagdollLookupDeadline(burstAt) + RagdollLookupFinalProbeSlack;
        /// <summary>
        /// Requires more than the 0.3 s grace since waitStart; a negative waitStart means no wait
        /// began and never retries.
        /// </summary>
        internal static bool ShouldRetryInactiveLease(int attempts, float waitStart, float age)
            => attempts >= 0 && attempts <= MaxRagdollLookupAttempts && KillPolicy.IsFinite(age)
               && KillPolicy.IsFinite(waitStart) && waitStart >= 0f && age - waitStart > RagdollLookupGrace;
        /// <summary>
        /// Gives up on a non-finite age, more than 16 attempts, or age past deadline plus slack.
        /// Example with burstAt 0.1: abandonment after 0.45, while ShouldRunFinalRagdollProbe's
        /// window runs from 0.4 up to 0.85.
        /// </summary>
        internal static bool ShouldAbandonRagdollLookup(bool haveRagdoll, int attempts, float age, float burstAt)
            => !haveRagdoll && (!KillPolicy.IsFinite(age) || attempts > MaxRagdollLookupAttempts
               || age > RagdollLookupDeadline(burstAt) + RagdollLookupFinalProbeSlack);
        /// <summary>
        /// Example: burstAt 0.1 ends at 0.85; burstAt 1.5 ends at 2.25.
        /// </summary>
        internal static float CorpseEndAt(float burstAt) => Clamp(burstAt, 0f, MaxCorpseBurstDelay, CorpseBurstDelay) + CorpsePostBurstHold;
        /// <summary>
        /// A single probe, gated by finalProbeDone, between the lookup deadline and CorpseEndAt.
        /// </summary>
        internal static bool ShouldRunFinalRagdollProbe(bool haveRagdoll, int attempts, bool finalProbeDone, float age, float burstAt)
            => !haveRagdoll && !finalProbeDone && attempts <= MaxRagdollLookupAttempts
               && KillPolicy.IsFinite(age) && age >= RagdollLookupDeadline(burstAt) && age < CorpseEndAt(burstAt);
        internal enum RagdollLease { Missing, Empty, Usable }
        /// <summary>
        /// A missing or stale lease is Missing whatever its body count; a current lease with no
        /// bodies is Empty.
        /// </summary>
        internal static RagdollLease ClassifyRagdoll(bool haveLease, int bodyCount, bool leaseCurrent)
            => haveLease && leaseCurrent ? bodyCount <= 0 ? RagdollLease.Empty : RagdollLease.Usable : RagdollLease.Missing;
        internal static bool ShouldApplyLaunch(RagdollLease lease) => lease == RagdollLease.Usable;
        internal static bool IsRagdollLive(bool activeInHierarchy) => activeInHierarchy;
        /// <summary>
        /// Only Empty leases are replaced; Missing ones go back to resolution through
        /// ShouldResolveRagdoll.
        /// </summary>
        internal static bool ShouldReplaceRagdollLease(RagdollLease lease) => lease == RagdollLease.Empty;
        /// <summary>
        /// Resolves when there is no usable lease, or when an inactive-lease retry is due and the
        /// lease is not live.
        /// </summary>
        internal static bool ShouldResolveRagdoll(bool haveUsableLease, bool leaseLive, bool retryInactive)
            => !haveUsableLease || (retryInactive && !leaseLive);
        /// <summary>
        /// With no usable lease any candidate may be taken; otherwise only a live candidate that
        /// does not overlap the host.
        /// </summary>
        internal static bool CanCaptureRagdollCandidate(bool haveUsableLease, bool overlappingHost, bool candidateLive)
            => !haveUsableLease || (!overlappingHost && candidateLive);
        internal enum RagdollRung { RagdollInstance, RagdollScript, EnemyRagdollRef, RawBodies }
        internal readonly struct RagdollCandidate
        {
            /// <summary>
            /// Evidence flags read by AcceptRagdollCandidate; which of them matter depends on the
            /// rung.
            /// </summary>
            internal readonly bool LivingHost, ScriptKnown, Ragdolled, NonKinematicBody;
            internal RagdollCandidate(bool livingHost, bool scriptKnown, bool ragdolled, bool nonKinematicBody)
            { LivingHost = livingHost; ScriptKnown = scriptKnown; Ragdolled = ragdolled; NonKinematicBody = nonKinematicBody; }
        }
        /// <summary>
        /// A living host is rejected on every rung. Instance and reference rungs need nothing else,
        /// the script rung needs a known script that reports ragdolled, and the raw-bodies rung
        /// needs a non-kinematic body.
        /// </summary>
        internal static bool AcceptRagdollCandidate(RagdollRung rung, RagdollCandidate evidence)
        {
            if (evidence.LivingHost) return false;
            switch (rung)
            {
                case RagdollRung.RagdollInstance:
                case RagdollRung.EnemyRagdollRef: return true;
                case RagdollRung.RagdollScript: return evidence.ScriptKnown && evidence.Ragdolled;
                case RagdollRung.RawBodies: return evidence.NonKinematicBody;
                default: return false;
            }
        }

        internal enum RagdollInstanceVerdict { Accept, Missing, ModelRoot, NoBodies, Unreadable }
        /// <summary>
        /// Checked in order: unreadable beats missing, and missing beats model root.
        /// </summary>
        internal static RagdollInstanceVerdict ClassifyRagdollInstance(
            bool present, bool isLivingModelRoot, bool unreadable)
        {
            if (unreadable) return RagdollInstanceVerdict.Unreadable;
            if (!present) return RagdollInstanceVerdict.Missing;
            if (isLivingModelRoot) return RagdollInstanceVerdict.ModelRoot;
            return RagdollInstanceVerdict.Accept;
        }
        /// <summary>
        /// Only an Accept verdict is rechecked for bodies, and only a count of exactly zero becomes
        /// NoBodies.
        /// </summary>
        internal static RagdollInstanceVerdict ClassifyRagdollBodies(
            RagdollInstanceVerdict verdict, int bodies)
            => verdict == RagdollInstanceVerdict.Accept && bodies == 0 ? RagdollInstanceVerdict.NoBodies : verdict;
        internal static bool AcceptRagdollInstance(RagdollInstanceVerdict verdict) => verdict == RagdollInstanceVerdict.Accept;
        /// <summary>
        /// Short tag for logs; Accept and any other value map to "instance-accepted".
        /// </summary>
        internal static string Reason(RagdollInstanceVerdict verdict) => verdict switch
        {
            RagdollInstanceVerdict.Missing => "instance-missing",
            RagdollInstanceVerdict.ModelRoot => "instance-is-model-root",
            RagdollInstanceVerdict.NoBodies => "instance-no-bodies",
            RagdollInstanceVerdict.Unreadable => "instance-unreadable",
            _ => "instance-accepted"
        };
        /// <summary>
        /// Requires the same non-zero handle and a current generation, so a reused handle from an
        /// older generation does not match.
        /// </summary>
        internal static bool IsSameLaunchLease(nint launchLease, int launchLeaseGeneration, nint currentLease, int currentGeneration)
            => launchLease != 0 && launchLease == currentLease && IsLeaseCurrent(launchLeaseGeneration, currentGeneration);
        /// <summary>
        /// With two allowed launches, only the first application can be followed by another, and
        /// only on a different lease before deadline plus slack.
        /// </summary>
        internal static bool ShouldReapplyLaunch(int applications, bool sameLease, float age, float burstAt)
            => applications > 0 && applications < MaxLaunchApplications && !sameLease && KillPolicy.IsFinite(age)
               && age <= RagdollLookupDeadline(burstAt) + RagdollLookupFinalProbeSlack;
        /// <summary>
        /// A launch needs a live, usable ragdoll before CorpseEndAt, and is either the first one or
        /// an allowed reapplication.
        /// </summary>
        internal static bool CanApplyLaunch(RagdollLease lease, bool live, int applications, bool sameLease, float age, float burstAt)
            => IsRagdollLive(live) && ShouldApplyLaunch(lease)
               && KillPolicy.IsFinite(age) && age < CorpseEndAt(burstAt) && (applications <= 0 || ShouldReapplyLaunch(applications, sameLease, age, burstAt));
        /// <summary>
        /// Uses the bare deadline, without the 0.05 s slack that ShouldReapplyLaunch allows.
        /// </summary>
        internal static bool ShouldCloseAppliedLaunch(int applications, float age, float burstAt)
            => applications >= MaxLaunchApplications || !KillPolicy.IsFinite(age) || age > RagdollLookupDeadline(burstAt);
        /// <summary>
        /// Holds the corpse through a despawn only while a usable ragdoll is still waiting for its
        /// first launch.
        /// </summary>
        internal static bool ShouldKeepCorpseForPendingLaunch(RagdollLease lease, int applications, string reason)
            => applications == 0 && lease == RagdollLease.Usable && reason == CorpseDespawnReason;
        internal static bool ShouldReportUnavailableLaunch(int applications, bool alreadyReported, bool launchActive) => launchActive && applications == 0 && !alreadyReported;
        /// <summary>
        /// Hides once a launch was applied, or whenever the ragdoll is not marked inactive.
        /// </summary>
        internal static bool ShouldHideCorpse(int applications, bool ragdollInactive) => applications > 0 || !ragdollInactive;
        internal static bool ShouldAttemptCorpseFade(int applications, bool ragdollInactive) => ShouldHideCorpse(applications, ragdollInactive);
        internal static bool IsInactiveRagdollLaunch(int applications, bool ragdollInactive, bool live)
            => applications == 0 && ragdollInactive && !live;
        /// <summary>
        /// Example: 2 applications give "applied#2"; invariant culture keeps the digits the same in
        /// every locale.
        /// </summary>
        internal static string LaunchState(int applications, bool closed)
            => applications <= 0
                ? closed ? "unavailable" : "pending"
                : "applied#" + applications.ToString(System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Prefers the tried ladder, then the last one, then "none".
        /// </summary>
        internal static string LadderText(string tried, string last)
            => !string.IsNullOrEmpty(tried) ? tried : string.IsNullOrEmpty(last) ? "none" : last;
        /// <summary>
        /// Example: a 0.75 s hold covers a 0.3 s grace.
        /// </summary>
        internal static bool EndAtCoversLaunchLookup(float holdSeconds, float grace) => holdSeconds > grace;
        /// <summary>
        /// Non-shotgun numbers and previews are always kept; shotgun numbers only when the setting
        /// is on.
        /// </summary>
        internal static bool ShouldKeepShotgunDamageNumbers(bool showShotgunNumbers, bool isShotgun, bool isPreview)
            => !isShotgun || isPreview || showShotgunNumbers;
        internal static bool ShouldMergeShotgunDamageNumbers(bool isShotgun, bool mergePellets)
            => isShotgun && mergePellets;
        internal static bool ShouldDisplayDamageNumber(bool masterEnabled, bool showShotgunNumbers, bool isShotgun)
            => masterEnabled && (!isShotgun || showShotgunNumbers);
        /// <summary>
        /// Current only while not drained and now lies from volley start up to 0.5 s after it.
        /// </summary>
        internal static bool IsShotgunFireScopeCurrent(float volleyStartTime, float now, bool drained)
            => !drained && KillPolicy.IsFinite(volleyStartTime) && KillPolicy.IsFinite(now)
               && now >= volleyStartTime && now - volleyStartTime <= MaxVolleySeconds;
        /// <summary>
        /// Same as the fire scope but limited to 0.3 s after the start.
        /// </summary>
        internal static bool IsPelletCaptureWindow(float volleyStartTime, float now, bool drained)
            => IsShotgunFireScopeCurrent(volleyStartTime, now, drained) && now - volleyStartTime <= MaxPelletCaptureLag;
        /// <summary>
        /// Accepts only bullet hits in an open window. Shooters are compared only when both lookups
        /// are non-zero. A nested hit from the same shot passes while no pellet category is
        /// learned. A non-zero category other than the volley's passes only if it equals the
        /// learned pellet category; a zero or matching category passes.
        /// </summary>
        internal static bool IsVolleyHit(bool windowOpen, uint volleyCategoryId, uint learnedPelletCategoryId,
            uint hitCategoryId, DamageOrigin hitOrigin, bool nestedSameShot,
            ulong volleyShooterLookup, ulong hitShooterLookup)
        {
            if (!windowOpen || hitOrigin != DamageOrigin.Bullet) return false;
            if (volleyShooterLookup != 0 && hitShooterLookup != 0 && volleyShooterLookup != hitShooterLookup) return false;
            if (nestedSameShot && learnedPelletCategoryId == 0) return true;
            if (hitCategoryId != 0 && hitCategoryId != volleyCategoryId) return learnedPelletCategoryId != 0 && hitCategoryId == learnedPelletCategoryId;
            return true;
        }
        /// <summary>
        /// A new entry with Unknown origin inherits the enclosing origin; a reused entry keeps a
        /// known existing origin, else takes the entry's.
        /// </summary>
        internal static DamageOrigin ResolveOrigin(bool reused, DamageOrigin existing, DamageOrigin entry, DamageOrigin enclosing)
        {
            if (!reused) return entry == DamageOrigin.Unknown ? enclosing : entry;
            return existing != DamageOrigin.Unknown ? existing : entry;
        }
        /// <summary>
        /// Previews never count; a bullet counts when its category is a known shotgun category or
        /// the active fire category.
        /// </summary>
        internal static bool IsShotgunDamageNumber(bool preview, DamageOrigin origin, bool knownShotgunCategory, bool activeFireCategory)
            => !preview && origin == DamageOrigin.Bullet && (knownShotgunCategory || activeFireCategory);
        /// <summary>
        /// A zero volley owner never counts as foreign.
        /// </summary>
        internal static bool IsForeignVolleyOwner(long volleyOwnerHandle, long fireOwnerHandle)
            => volleyOwnerHandle != 0 && volleyOwnerHandle != fireOwnerHandle;
        /// <summary>
        /// Needs at least one pellet and 0.05 s since the last one.
        /// </summary>
        internal static bool SilenceElapsed(int pellets, float lastPelletAt, float now)
            => pellets > 0 && KillPolicy.IsFinite(lastPelletAt) && KillPolicy.IsFinite(now)
               && now - lastPelletAt >= VolleySilenceSeconds;
        /// <summary>
        /// Drains once only. Non-finite times force a drain; silence drains only after two quiet
        /// ticks; otherwise the 0.5 s cap drains. Example: start 0, last pellet 0.1, now 0.16 with
        /// 2 quiet ticks drains; with 1 quiet tick it waits until 0.5.
        /// </summary>
        internal static bool ShouldDrainVolley(int pellets, float startTime, float lastPelletAt, float now, bool drained, int quietTicks)
        {
            if (drained) return false;
            if (!KillPolicy.IsFinite(now) || !KillPolicy.IsFinite(startTime)) return true;
            if (SilenceElapsed(pellets, lastPelletAt, now) && quietTicks >= VolleyQuietTicks) return true;
            return now - startTime >= MaxVolleySeconds;
        }
        internal static bool ShouldDrawDrainedVolley(bool showNumbers, int pellets) => showNumbers && pellets > 0;
        /// <summary>
        /// Suppresses only in a matching scope, outside previews, with shotgun numbers off.
        /// </summary>
        internal static bool ShouldSuppressShotgunDamageNumber(bool scopeMatches, bool preview, bool showShotgunNumbers)
            => scopeMatches && !preview && !showShotgunNumbers;
        /// <summary>
        /// Non-finite distances count as off-scene, so a corrupt position never keeps a corpse on
        /// scene.
        /// </summary>
        internal static bool IsCorpseOffSceneDistanceSquared(float distanceSquared)
            => !KillPolicy.IsFinite(distanceSquared) || distanceSquared > CorpseOffSceneDistance * CorpseOffSceneDistance;
        /// <summary>
        /// If either the enemy or its body is off-scene, the burst uses the captured origin.
        /// </summary>
        internal static bool ShouldUseCapturedBurstOrigin(float enemyDistanceSquared, float bodyDistanceSquared)
            => IsCorpseOffSceneDistanceSquared(enemyDistanceSquared) || IsCorpseOffSceneDistanceSquared(bodyDistanceSquared);
        internal static bool ShouldBreakCorpseLimbs(bool offSceneCleanupApplied, bool dismemberActive)
            => dismemberActive && !offSceneCleanupApplied;
        internal static bool ShouldPlayCorpseBurstFx(CorpseSwitches switches) => switches.BurstVisualActive;
        /// <summary>
        /// With burst visuals off the plan has 0 pieces but still carries the sound flag.
        /// </summary>
        internal static CorpseBurstPlan BurstPlan(CorpseSwitches switches, float sizeFactor, float strength)
            => ShouldPlayCorpseBurstFx(switches)
                ? new CorpseBurstPlan(BurstCount(sizeFactor, strength), switches.BurstSoundActive)
                : new CorpseBurstPlan(0, switches.BurstSoundActive);
        /// <summary>
        /// Also waits until age 0.02, the same first age used by the lookup schedule.
        /// </summary>
        internal static bool ShouldApplyLaunch(bool launchActive, bool launchClosed, float age)
            => launchActive && !launchClosed && age >= FirstLaunchAttemptAge;
        internal static bool ShouldLimitRagdoll(bool launchActive, bool offSceneCleanupApplied)
            => launchActive && !offSceneCleanupApplied;
        internal static bool ShouldTrackChunks(bool chunksActive) => chunksActive;
        internal static bool ShouldFlushCorpseSound(bool burstSoundActive) => burstSoundActive;
        /// <summary>
        /// Example: strength 1 and size 2.4 give 18 × 1.35 = 24.3 m with the default distances.
        /// </summary>
        internal static float Travel(float strength) => LaunchBudget(strength, DefaultMinDistance, DefaultMaxDistance);
        internal static float Travel(float strength, float sizeFactor) => Travel(strength) * TravelBias(sizeFactor);
        internal static float Travel(float strength, float minDistance, float maxDistance, float sizeFactor)
            => LaunchBudget(strength, minDistance, maxDistance) * TravelBias(sizeFactor);
        /// <summary>
        /// Falls through three sources in order: horizontal damage direction, camera yaw, then
        /// world forward (0, 1). Each source must be finite and at least 0.1 long.
        /// </summary>
        internal static LaunchHeadingSource LaunchHeading(float dirX, float dirZ,
            bool cameraAvailable, float cameraYawX, float cameraYawZ, out float headingX, out float headingZ)
        {
            headingX = 0f;
            headingZ = 1f;
            if (TryNormalizeHeading(dirX, dirZ, out headingX, out headingZ))
                return LaunchHeadingSource.Damage;
            if (cameraAvailable && TryNormalizeHeading(cameraYawX, cameraYawZ, out headingX, out headingZ))
                return LaunchHeadingSource.CameraYaw;
            // A failed TryNormalizeHeading leaves the outputs at zero, so forward is written again
            // here.
            headingX = 0f;
            headingZ = 1f;
            return LaunchHeadingSource.WorldForward;
        }
        /// <summary>
        /// Rejects vectors shorter than 0.1 by comparing squares. Example: (3, 4) becomes (0.6,
        /// 0.8).
        /// </summary>
        static bool TryNormalizeHeading(float x, float z, out float headingX, out float headingZ)
        {
            headingX = 0f;
            headingZ = 0f;
            if (!KillPolicy.IsFinite(x) || !KillPolicy.IsFinite(z)) return false;
            float lengthSq = x * x + z * z;
            if (lengthSq < MinLaunchHeadingLength * MinLaunchHeadingLength) return false;
            float length = (float)Math.Sqrt(lengthSq);
            headingX = x / length;
            headingZ = z / length;
            return true;
        }
        /// <summary>
        /// Arcsine of the normalised vertical component in degrees; y is clamped to ±1 against
        /// rounding past asin's domain. Example: (1, 1, 0) gives 45.
        /// </summary>
        internal static bool TryLaunchPitchDegrees(float dirX, float dirY, float dirZ, out float pitch)
        {
            pitch = 0f;
            if (!KillPolicy.IsFinite(dirX) || !KillPolicy.IsFinite(dirY) || !KillPolicy.IsFinite(dirZ)) return false;
            float length = (float)Math.Sqrt(dirX * dirX + dirY * dirY + dirZ * dirZ);
            if (length <= .0001f) return false;
            float y = Math.Max(-1, Math.Min(1, dirY / length));
            pitch = (float)(Math.Asin(y) * (180 / Math.PI));
            return true;
        }
        internal static float LaunchPitchDegrees(float dirX, float dirY, float dirZ)
            => TryLaunchPitchDegrees(dirX, dirY, dirZ, out float pitch) ? pitch : 0f;
        /// <summary>
        /// Pitch is shown rounded to whole degrees.
        /// </summary>
        internal static string PitchText(bool available, float pitch) => available
            ? pitch.ToString("0", System.Globalization.CultureInfo.InvariantCulture) : "unavailable";
        internal static string HeadingText(LaunchHeadingSource source) => source switch { LaunchHeadingSource.Damage => "damage", LaunchHeadingSource.CameraYaw => "camera-yaw", _ => "world-forward" };
        /// <summary>
        /// With the 0.02 s step and 0.25 limit this turns on above 12.5 per second.
        /// </summary>
        internal static bool NeedsContinuousCollision(float speed) => KillPolicy.IsFinite(speed) && speed * CorpseFixedTimeStep > MaxDiscreteTravelPerStep;
        /// <summary>
        /// 1.6 at strength 0 up to 2.6 at strength 1.
        /// </summary>
        internal static float LaunchUpSpeed(float strength) => 1.6f + Unit(strength);
        /// <summary>
        /// Positive root of h + up·t − g·t²/2 = 0, the time to land from the release height.
        /// Example at strength 0: (1.6 + √22.18)/9.81 ≈ 0.643 s.
        /// </summary>
        internal static float LaunchAirTime(float strength)
        { float up = LaunchUpSpeed(strength); return (up + (float)Math.Sqrt(up*up + 2f*CorpseGravity*CorpseLaunchHeightMetres))/CorpseGravity; }
        /// <summary>
        /// Under linear drag k the airborne distance is v/k·(1 − e^(−kT)); the leftover e^(−kT)
        /// share is partly recovered by sliding. Example at strength 0: e^(−0.514) ≈ 0.598, so
        /// 0.402 + 0.35·0.598 ≈ 0.611.
        /// </summary>
        internal static float LaunchTravelFraction(float strength)
        { float e = (float)Math.Exp(-CorpseDrag*LaunchAirTime(strength)); return 1-e + SlideRecovery*e; }
        /// <summary>
        /// Inverts the travel model, v = travel·k/fraction. Example: 15 m at strength 0 gives
        /// 15·0.8/0.611 ≈ 19.6. The fraction is floored at 0.05 and travel is kept within 0.05..40.
        /// </summary>
        internal static float LaunchSpeedRaw(float travel, float strength)
        {
            float fraction=LaunchTravelFraction(strength);
            if(!KillPolicy.IsFinite(fraction)||fraction<=.05f)fraction=.05f;
            float safeTravel=KillPolicy.IsFinite(travel)?Math.Max(travel,MinTravelBudgetMetres):MinTravelBudgetMetres;
            if(safeTravel>AbsoluteDistanceCeiling)safeTravel=AbsoluteDistanceCeiling;
            return safeTravel*CorpseDrag/fraction;
        }
        internal static float LaunchSpeedFor(float travel, float strength) => Clamp(LaunchSpeedRaw(travel,strength),MinLaunchSpeed,MaxLaunchSpeed,MinLaunchSpeed);
        /// <summary>
        /// Example: 40 m at strength 0 needs about 52.4, above the 42 cap.
        /// </summary>
        internal static bool LaunchSpeedCapped(float travel, float strength) => LaunchSpeedRaw(travel,strength)>MaxLaunchSpeed;
        /// <summary>
        /// The forward model matching LaunchSpeedRaw, so an uncapped speed maps back to its travel.
        /// </summary>
        internal static float LaunchDistance(float speed, float strength) => Clamp(speed,0f,MaxLaunchSpeed,0f)/CorpseDrag*LaunchTravelFraction(strength);
        /// <summary>
        /// Example: 19.6 gives 22.5; 5 gives the floor of 9.
        /// </summary>
        internal static float LaunchVelocityCap(float speed) => Math.Max(LegacyVelocityCap,Clamp(speed,0f,MaxLaunchSpeed,0f)*LaunchVelocitySlack);
        /// <summary>
        /// 2 at strength 0 up to 6 at strength 1.
        /// </summary>
        internal static int Fragments(float strength) => 2 + (int)Math.Floor(4 * Unit(strength));
        internal static float FragmentRadius(float strength) => .65f + 1.35f * Unit(strength);
        internal static float FragmentRadius(float strength, float sizeFactor) => FragmentRadius(strength) * GibScatter(sizeFactor);
        /// <summary>
        /// Negative or non-finite values print nothing. Values below 0.01 keep up to four decimals
        /// so they do not show as 0. Examples: weakspot 7.5 → "7.5!", armor 20 → "[20]".
        /// </summary>
        internal static string DamageText(float value, HitKind kind)
        {
            if (!KillPolicy.IsFinite(value) || value < 0) return string.Empty;
            var text = value > 0 && value < .01f ? value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) : value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            return kind == HitKind.Weakspot ? text + "!" : kind == HitKind.Armor ? "[" + text + "]" : text;
        }
        /// <summary>
        /// A pop over the first 0.14 s: sin(πt)·(1 − t) rises and returns to zero, then the hit
        /// kind's base scale holds. Example: age 0.035 gives t = 0.25 and a normal scale ≈ 1.148.
        /// </summary>
        internal static float NumberScale(float age, HitKind kind)
        {
            var t = Unit(age / .14f);
            var amount = (float)Math.Sin(t * Math.PI) * (1 - t);
            return (kind == HitKind.Weakspot ? 1.18f : kind == HitKind.Armor ? .82f : 1f) * (1 + .28f * amount);
        }
        /// <summary>
        /// Full until the last 0.22 s, then linear to zero. Example: lifetime 0.72 at age 0.61
        /// gives 0.5.
        /// </summary>
        internal static float Alpha(float age, float lifetime) => Unit((lifetime - age) / .22f);
        internal static float NumberOpacity(float opacity) => Clamp(opacity, 0f, 1f, DefaultNumberOpacity);
        internal static bool ShowsNumber(float opacity) => NumberOpacity(opacity) > 0f;
        internal static float NumberAlpha(float age, float lifetime, float opacity) => Alpha(age, lifetime) * NumberOpacity(opacity);
        internal static float NumberTextAlpha(float colorAlpha, float alpha) => colorAlpha * alpha;
        internal const float DefaultNumberWeight = 1f, MinNumberWeight = 0f, MaxNumberWeight = 2f;
        internal const float BoldWeightThreshold = 0.5f;
        internal const int NumberThickenPassesMax = 4;
        /// <summary>
        /// Weight 0..2: bold from 0.5, outline radius 0.9..2.3, and four thicken passes only above
        /// 1, with radius up to 0.55 at weight 2.
        /// </summary>
        internal static float NumberWeight(float configured) => Clamp(configured, MinNumberWeight, MaxNumberWeight, DefaultNumberWeight);
        internal static bool NumberUsesBold(float configured) => NumberWeight(configured) >= BoldWeightThreshold;
        internal static float NumberOutlineRadius(float configured) => .9f + .7f * NumberWeight(configured);
        internal static int NumberThickenPasses(float configured) => NumberWeight(configured) <= 1f ? 0 : NumberThickenPassesMax;
        internal static float NumberThickenRadius(float configured) => (NumberWeight(configured) - 1f)*.55f;
        /// <summary>
        /// Hashes the seed into -1..1, the same value for the same seed. Unchecked lets the
        /// multiplications wrap, and the low 16 bits map linearly onto the range.
        /// </summary>
        internal static float FlyJitter(int seed)
        {
            unchecked
            {
                int z = (seed * (int)0x9E3779B1 ^ (int)((uint)(seed * (int)0x9E3779B1) >> 15)) * (int)0x85EBCA77;
                z = (z ^ (int)((uint)z >> 13)) & 0xFFFF;
                return (z / 65535f) * 2f - 1f;
            }
        }

        /// <summary>
        /// Scales the jitter to ±52 degrees in radians.
        /// </summary>
        internal static float FlyJitterRadians(int seed) => FlyJitter(seed) * (PrismaticFlyJitterDegrees * (float)(Math.PI / 180));
        /// <summary>
        /// Standard 2D rotation about the target; any non-finite input returns the point unchanged.
        /// </summary>
        internal static void RotateAroundTarget(float x, float y, float targetX, float targetY, float radians, out float rotatedX, out float rotatedY)
        {
            rotatedX = x; rotatedY = y;
            if (!KillPolicy.IsFinite(x) || !KillPolicy.IsFinite(y) || !KillPolicy.IsFinite(targetX) || !KillPolicy.IsFinite(targetY) || !KillPolicy.IsFinite(radians)) return;
            float dx = x - targetX, dy = y - targetY;
            float cos = (float)Math.Cos(radians), sin = (float)Math.Sin(radians);
            rotatedX = targetX + dx * cos - dy * sin; rotatedY = targetY + dx * sin + dy * cos;
        }
        /// <summary>
        /// Moves along the straight line by t, rotates around the target by jitter·t, then pushes
        /// sideways by the swing. At t = 1 the point sits on the target, so the rotation has no
        /// effect there. The straight outputs are the point before rotation and swing.
        /// </summary>
        internal static void PrismaticFlightPoint(int seed, float approach, float startX, float startY,
            float targetX, float targetY, float resolution, out float x, out float y, out float straightX, out float straightY)
        {
            float t = Unit(approach);
            straightX = ApproachAxis(startX, targetX, t);
            straightY = ApproachAxis(startY, targetY, t);
            x = straightX; y = straightY;
            if (!KillPolicy.IsFinite(x) || !KillPolicy.IsFinite(y) || !KillPolicy.IsFinite(targetX) || !KillPolicy.IsFinite(targetY)) return;
            RotateAroundTarget(x, y, targetX, targetY, FlyJitterRadians(seed) * t, out x, out y);
            float swing = PrismaticSwing(seed, t, resolution);
            if (swing == 0) return;
            float tdx = targetX - startX, tdy = targetY - startY;
            float length = (float)Math.Sqrt(tdx * tdx + tdy * tdy);
            if (!KillPolicy.IsFinite(length) || length <= .0001f) return;
            // (tdy, −tdx)/length is the unit perpendicular to the start-to-target line.
            x += tdy / length * swing;
            y += -tdx / length * swing;
        }
        internal static void PrismaticFlightPoint(int seed, float approach, float startX, float startY,
            float targetX, float targetY, float resolution, out float x, out float y)
            => PrismaticFlightPoint(seed, approach, startX, startY, targetX, targetY, resolution, out x, out y, out _, out _);
        internal static float NumberFlyRadians(int seed) => FlyJitter(seed) * (NumberFlyJitterDegrees * (float)(Math.PI / 180));
        /// <summary>
        /// Body point is centreY + 0.1·height. The exit point overshoots by 0.42·height along (cos,
        /// 0.55 + 0.65·sin), with y floored at 0.05 so the exit always lies further along +y.
        /// Example height 1080, direction 0: body y + 108, exit offset (453.6, 249.5).
        /// </summary>
        internal static void FlightTarget(float centreX,float centreY,float screenHeight,int seed,out float bodyX,out float bodyY,out float exitX,out float exitY)
        {
            bodyX=centreX;bodyY=centreY;exitX=centreX;exitY=centreY;
            if(!KillPolicy.IsFinite(centreX)||!KillPolicy.IsFinite(centreY)||!KillPolicy.IsFinite(screenHeight))return;
            float height=Math.Max(1f,screenHeight);
            bodyY = centreY + BodyDropFraction * height;
            float direction = NumberFlyRadians(seed);
            float dx = (float)Math.Cos(direction), dy = Math.Max(.05f, .55f + (float)Math.Sin(direction) * .65f);
            float overshoot = ExitOvershootFraction * height;
            exitX = bodyX + dx * overshoot; exitY = bodyY + dy * overshoot;
        }
        /// <summary>
        /// Linear over lifetime × window fraction, never dividing by less than 0.01.
        /// </summary>
        internal static float FlightProgress(float age,float lifetime) => Unit(age/Math.Max(.01f,lifetime*ApproachWindowFraction));
        /// <summary>
        /// Two linear legs: the first 78% of t runs start → middle, the rest middle → end. Example:
        /// t = 0.89 lands halfway along the second leg.
        /// </summary>
        internal static float SegmentedAxis(float start,float middle,float end,float t)
        {
            if(!KillPolicy.IsFinite(start)||!KillPolicy.IsFinite(middle)||!KillPolicy.IsFinite(end))return start;
            t=Unit(t);
            if(t<=BodyCrossFraction)
            {
                float local=t/BodyCrossFraction;
                return start+(middle-start)*local;
            }
            float exitLocal=(t-BodyCrossFraction)/Math.Max(.0001f,1f-BodyCrossFraction);
            return middle+(end-middle)*exitLocal;
        }
        /// <summary>
        /// Ease-in of power 2.6: slow start, fast arrival. Example: linear 0.5 gives about 0.165.
        /// </summary>
        internal static float ApproachT(float age, float lifetime)
        {
            float arrival = Math.Max(.01f, lifetime * ApproachWindowFraction);
            float linear = Unit(age / arrival);
            if (linear <= 0f) return 0f;
            if (linear >= 1f) return 1f;
            return (float)Math.Pow(linear, ApproachEasePower);
        }
        internal static float ApproachAxis(float start, float target, float t) => KillPolicy.IsFinite(start) && KillPolicy.IsFinite(target) ? start + (target - start) * Unit(t) : start;
        /// <summary>
        /// 1 up to 1.45; the prismatic scale goes up to 2.45.
        /// </summary>
        internal static float ApproachScale(float t) => 1f + ApproachGrowth * Unit(t);
        internal static float PrismaticApproachScale(float t) => 1f + PrismaticApproachGrowth * Unit(t);
        internal static float PrismaticApproachT(float age, float lifetime)
        {
            float arrival = Math.Max(.01f, lifetime * ApproachWindowFraction);
            float linear = Unit(age / arrival); if (linear <= 0f) return 0f; if (linear >= 1f) return 1f;
            return (float)Math.Pow(linear, PrismaticApproachEasePower);
        }
        /// <summary>
        /// A sine hump that is zero at both ends and peaks at t = 0.5. Its sign follows the jitter
        /// sign and its magnitude runs 0.55..1.0 × 72 px × resolution. Example: jitter −0.5 peaks
        /// at about −55.8 px per unit resolution.
        /// </summary>
        internal static float PrismaticSwing(int seed, float approach, float resolution)
        {
            float t = Unit(approach);
            if (t <= 0f || t >= 1f) return 0f;
            if (!KillPolicy.IsFinite(resolution) || resolution <= 0f) return 0f;
            float direction = FlyJitter(seed);
            var magnitude = PrismaticSwingFloor + .45f * Math.Abs(direction);
            return (direction < 0f ? -1f : 1f) * magnitude * PrismaticSwingPixels * resolution * (float)Math.Sin(Math.PI * t);
        }
        /// <summary>
        /// The prismatic fan is 0, so prismatic targets stay on the centre column.
        /// </summary>
        internal static float ApproachTargetX(float centreX, float side, float resolution, bool prismatic = false)
        {
            if (!KillPolicy.IsFinite(centreX) || !KillPolicy.IsFinite(side) || !KillPolicy.IsFinite(resolution)) return centreX;
            var fan = prismatic ? PrismaticApproachFan : ApproachFanFraction;
            return centreX + side * fan * resolution;
        }
        /// <summary>
        /// Subtracts rise plus |side| × rise fraction, scaled by resolution.
        /// </summary>
        internal static float ApproachTargetY(float centreY, float side, float resolution, bool prismatic = false)
        {
            if (!KillPolicy.IsFinite(centreY) || !KillPolicy.IsFinite(side) || !KillPolicy.IsFinite(resolution)) return centreY;
            var rise = prismatic ? PrismaticApproachRisePixels : ApproachRisePixels;
            var riseFan = prismatic ? PrismaticApproachRiseFraction : ApproachRiseFraction;
            return centreY - (rise + Math.Abs(side) * riseFan) * resolution;
        }
        /// <summary>
        /// Cycles through −33..33 in steps of 11 for non-negative sequences; a negative sequence
        /// gives a negative remainder, so −1 gives −44.
        /// </summary>
        internal static float NumberSide(int sequence) => ((sequence % 7) - 3) * 11f;
        /// <summary>
        /// Sideways drift grows with age from 0.35 × side.
        /// </summary>
        internal static float NumberDriftX(float hitX, float side, float age, float resolution) => hitX + side * (.35f + age * 1.7f) * resolution;
        /// <summary>
        /// Moves toward −y at first and reverses after age ≈ 0.452 (95/210). Example: at 0.72 the
        /// offset is about −14 per unit resolution.
        /// </summary>
        internal static float NumberDriftY(float hitY, float age, float resolution) => hitY + (-95f * age + 105f * age * age) * resolution;
        /// <summary>
        /// Three modes: plain drift, a prismatic approach toward screen centre, or a segmented
        /// flight through a body point to an exit. Base size is clamped to 16..42, falling back to
        /// 27.
        /// </summary>
        internal static void NumberPose(bool prismatic, bool approach, int seed, float side,
            float age, float lifetime, float opacity, float hitX, float hitY, float width, float height, float resolution,
            HitKind kind, float baseSize, out float x, out float y, out float size, out float alpha,
            out float straightX, out float straightY)
        {
            float driftX = NumberDriftX(hitX, side, age, resolution), driftY = NumberDriftY(hitY, age, resolution);
            alpha = NumberAlpha(age, lifetime, opacity);
            if (!approach)
            {
                x = driftX; y = driftY;
                size = Clamp(baseSize, 16f, 42f, 27f) * NumberScale(age, kind) * resolution;
                straightX = driftX; straightY = driftY;
                return;
            }
            float progress = prismatic ? PrismaticApproachT(age, lifetime) : ApproachT(age, lifetime);
            size = Clamp(baseSize, 16f, 42f, 27f) * NumberScale(age, kind) * (prismatic ? PrismaticApproachScale(progress) : ApproachScale(progress)) * resolution;
            if (prismatic)
            {
                var prismaticTarget = (
                    x: ApproachTargetX(width * .5f, side, resolution, true),
                    y: ApproachTargetY(height * .5f, side, resolution, true));
                PrismaticFlightPoint(seed, progress, driftX, driftY,
                    prismaticTarget.x, prismaticTarget.y, resolution, out x, out y, out straightX, out straightY);
                return;
            }
            FlightTarget(width*.5f,height*.5f,height,seed,out float bodyX,out float bodyY,out float exitX,out float exitY);
            float flightProgress = FlightProgress(age, lifetime);
            x = SegmentedAxis(driftX, bodyX, exitX, flightProgress);
            y = SegmentedAxis(driftY, bodyY, exitY, flightProgress);
            // In segmented flight the straight outputs are the fixed body point, not the current
            // path point.
            straightX = bodyX;
            straightY = bodyY;
        }
        /// <summary>
        /// Icon plus 30 × scale padding plus text, capped at the maximum. Example: icon 32, text
        /// 200, scale 1, max 400 gives 262.
        /// </summary>
        internal static float CardWidth(float iconWidth, float textWidth, float scale, float maximumWidth)
        {
            float safeMaximum = Clamp(maximumWidth, 0f, 10000f, 0f);
            float preferred = Math.Max(0f, iconWidth) + 30f * Clamp(scale, .5f, 2f, 1f) + Math.Max(0f, Clamp(textWidth, 0f, 10000f, 0f));
            return Math.Max(0f, Math.Min(safeMaximum, preferred));
        }
        /// <summary>
        /// Margin is capped at half the width and the card at width minus both margins. Example:
        /// width 1920, card 400, offset 0 gives 760; offset 2000 is held at 1508.
        /// </summary>
        internal static float CenteredCardX(float screenWidth,float cardWidth,float offset,float margin=12f)
        {
            float safeWidth=Clamp(screenWidth,1f,100000f,1f),safeMargin=Clamp(margin,0f,safeWidth*.5f,0f);
            float safeCard=Clamp(cardWidth,0f,Math.Max(0f,safeWidth-safeMargin*2),Math.Max(0f,safeWidth-safeMargin*2));
            float center=(safeWidth-safeCard)*.5f;
            return Clamp(center+offset,safeMargin,Math.Max(safeMargin,safeWidth-safeCard-safeMargin),center);
        }
        /// <summary>
        /// Distance and health texts are each followed by a separator when enabled, then the enemy
        /// name.
        /// </summary>
        internal static string CardDetail(KillCard card, bool distance, bool health)
        {
            string value = distance ? card.DistanceText + "   /   " : string.Empty;
            if (health) value += card.HealthText + "   /   ";
            return value + card.EnemyName;
        }
    }

    /// <summary>
    /// Other and Unknown are one value: the tracker passes Other where ResolveOrigin lets a root inherit
    /// the enclosing Fire or Push origin from Unknown.
    /// </summary>
    internal enum DamageOrigin { Unknown, Bullet, Melee, Fire, Push, Other = Unknown }

    /// <summary>
    /// Returned by LaunchHeading to name which source supplied the heading; HeadingText turns it
    /// into a log tag.
    /// </summary>
    internal enum LaunchHeadingSource { Damage, CameraYaw, WorldForward }
}

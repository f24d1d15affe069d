/*
 * Holds the rules and constants for the hit-marker HUD. It clamps configured size and durations,
 * computes fade alpha and on-screen visibility, picks a marker kind for an incoming hit, and
 * decides how a new marker combines with an existing one of the same identity. ImpactScopeStack is
 * a bounded stack of recent local impacts. One caller pushes a scope before a hit is processed and
 * pops it afterwards. Indicator handlers in between match it by frame and by world distance within
 * 0.25 m, newest first.
 */
namespace SelroTra.GTFOKillFeed
{
    internal static class HitMarkerPolicy
    {
        internal const bool DefaultEnabled = true;
        internal const float DefaultSize = 64f;
        internal const float MinSize = 16f;
        internal const float MaxSize = 200f;
        /// <summary>
        /// These are seconds of fade. Duration clamps any lifetime into the range 0.05 to 1.
        /// </summary>
        internal const float DefaultHitDurationSeconds = 0.18f;
        internal const float DefaultKillDurationSeconds = 0.34f;
        internal const float MinDurationSeconds = 0.05f;
        internal const float MaxDurationSeconds = 1f;
        /// <summary>
        /// Capacity maps values of 0 or below to 12 and caps anything larger at 24.
        /// </summary>
        internal const int DefaultCapacity = 12;
        internal const int MaxCapacity = 24;
        internal const float ImpactMatchDistanceMetres = 0.25f;
        /// <summary>
        /// Comparing squared distances (0.0625) avoids a square root when matching impacts.
        /// </summary>
        internal const float ImpactMatchDistanceSquared = ImpactMatchDistanceMetres * ImpactMatchDistanceMetres;
        /// <summary>
        /// A scope matches in the frame it was pushed and in the next one.
        /// </summary>
        internal const int ImpactFrameWindow = 1;
        internal const int MaxImpactDepth = 8;
        /// <summary>
        /// These multiply the configured size per kind. Normal uses 1.
        /// </summary>
        internal const float WeakspotSizeScale = 1.18f;
        internal const float ArmorSizeScale = 0.92f;
        internal const float KillSizeScale = 1.35f;
        /// <summary>
        /// TintFor in the HUD uses these same colours as float fallbacks.
        /// </summary>
        internal const string DefaultNormalColor = "#FFFFFF";
        internal const string DefaultWeakspotColor = "#FF8C00";
        internal const string DefaultArmorColor = "#49ADC9";
        internal const string DefaultKillColor = "#B92828";

        internal static float Size(float configured)
        {
            // Example: NaN or infinity gives 64, 10 gives 16, and 500 gives 200.
            if (float.IsNaN(configured) || float.IsInfinity(configured))
            {
                return DefaultSize;
            }
            if (configured < MinSize)
            {
                return MinSize;
            }
            return configured > MaxSize ? MaxSize : configured;
        }

        internal static float Duration(float configured)
        {
            if (float.IsNaN(configured) || float.IsInfinity(configured))
            {
                // A non-finite value falls back to the hit duration, even when the caller asked
                // about a kill.
                return DefaultHitDurationSeconds;
            }
            if (configured < MinDurationSeconds)
            {
                return MinDurationSeconds;
            }
            return configured > MaxDurationSeconds ? MaxDurationSeconds : configured;
        }

        /// <summary>
        /// The lifetime is fixed per kind and reads no config.
        /// </summary>
        internal static float Lifetime(HitMarkerKind kind)
        {
            return kind == HitMarkerKind.Kill ? DefaultKillDurationSeconds : DefaultHitDurationSeconds;
        }

        internal static int Capacity(int configured)
        {
            if (configured <= 0)
            {
                return DefaultCapacity;
            }
            if (configured <= MaxCapacity)
            {
                return configured;
            }
            return MaxCapacity;
        }

        /// <summary>
        /// Example: age 0.09 with lifetime 0.18 gives 1 − 0.5 = 0.5. A negative or non-finite age
        /// gives 0, so a marker stamped in the future stays hidden.
        /// </summary>
        internal static float Alpha(float age, float lifetime)
        {
            if (float.IsNaN(age) || float.IsInfinity(age))
            {
                return 0f;
            }
            // The lifetime goes through Duration, so a value below 0.05 is raised and one above 1
            // is capped before dividing.
            float duration = Duration(lifetime);
            if (age < 0f)
            {
                return 0f;
            }
            if (age >= duration)
            {
                return 0f;
            }
            float remaining = 1f - age / duration;
            // The final clamp keeps float rounding inside 0 to 1.
            return remaining < 0f ? 0f : (remaining > 1f ? 1f : remaining);
        }

        internal static bool ShouldDraw(bool enabled, HitMarkerKind kind, float alpha)
        {
            return enabled && kind != HitMarkerKind.None && !float.IsNaN(alpha) && alpha > 0f;
        }

        internal static bool ChannelEnabled(bool enabled, bool channel)
        {
            return enabled && channel;
        }

        /// <summary>
        /// Only Kill uses the kill channel. Every other kind, None included, uses the hit channel.
        /// </summary>
        internal static bool ChannelForKind(bool hitEnabled, bool killEnabled, HitMarkerKind kind)
        {
            return kind == HitMarkerKind.Kill ? killEnabled : hitEnabled;
        }

        internal static bool AcceptsSubmission(bool channelEnabled, HitMarkerKind kind)
        {
            return channelEnabled && kind != HitMarkerKind.None;
        }

        /// <summary>
        /// Priority is kill, then armor, then weakspot, then normal. An armor hit that is also on a
        /// weakspot is therefore Armor.
        /// </summary>
        internal static HitMarkerKind KindFor(bool weakspot, bool armor, bool kill)
        {
            if (kill)
            {
                return HitMarkerKind.Kill;
            }
            if (armor)
            {
                return HitMarkerKind.Armor;
            }
            return weakspot ? HitMarkerKind.Weakspot : HitMarkerKind.Normal;
        }

        internal static string IconKey(HitMarkerKind kind)
        {
            switch (kind)
            {
                case HitMarkerKind.Kill:
                    return "hitmark-kill";
                case HitMarkerKind.Armor:
                    return "hitmark-armor";
                case HitMarkerKind.Weakspot:
                    return "hitmark-weakspot";
                case HitMarkerKind.Normal:
                    return "hitmark-normal";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Example: Kill gives "hitmark-kill.png". None gives an empty string rather than ".png".
        /// </summary>
        internal static string IconFile(HitMarkerKind kind)
        {
            return kind == HitMarkerKind.None ? string.Empty : IconKey(kind) + ".png";
        }

        internal static float SizeScale(HitMarkerKind kind)
        {
            switch (kind)
            {
                case HitMarkerKind.Kill:
                    return KillSizeScale;
                case HitMarkerKind.Armor:
                    return ArmorSizeScale;
                case HitMarkerKind.Weakspot:
                    return WeakspotSizeScale;
                default:
                    return 1f;
            }
        }

        /// <summary>
        /// z is the depth in front of the camera, as WorldToScreenPoint returns it. Values up to
        /// 0.05, including anything behind the camera, are rejected. A negative or NaN margin
        /// counts as 0. Example: x = −1 with margin 0 fails.
        /// </summary>
        internal static bool IsProjectable(
            float z,
            float x,
            float y,
            float screenWidth,
            float screenHeight,
            float margin)
        {
            if (!IsFinite(z) || !IsFinite(x) || !IsFinite(y))
            {
                return false;
            }
            if (!IsFinite(screenWidth) || !IsFinite(screenHeight) || screenWidth <= 0f || screenHeight <= 0f)
            {
                return false;
            }
            if (margin < 0f || float.IsNaN(margin))
            {
                margin = 0f;
            }
            if (z <= 0.05f)
            {
                return false;
            }
            return x >= -margin && x <= screenWidth + margin && y >= -margin && y <= screenHeight + margin;
        }

        internal static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Any non-finite input gives positive infinity, which can never be at or under the match
        /// radius.
        /// </summary>
        internal static float DistanceSquared(float ax, float ay, float az, float bx, float by, float bz)
        {
            if (!IsFinite(ax) || !IsFinite(ay) || !IsFinite(az) || !IsFinite(bx) || !IsFinite(by) || !IsFinite(bz))
            {
                return float.PositiveInfinity;
            }
            float dx = ax - bx;
            float dy = ay - by;
            float dz = az - bz;
            return dx * dx + dy * dy + dz * dz;
        }

        internal static bool ImpactMatches(int currentFrame, int scopeFrame, float distanceSquared)
        {
            return ImpactFrameCurrent(currentFrame, scopeFrame) &&
                distanceSquared <= ImpactMatchDistanceSquared;
        }

        /// <summary>
        /// Example: a scope from frame 100 is current at frames 100 and 101, not at 102. A current
        /// frame lower than the scope frame also fails.
        /// </summary>
        internal static bool ImpactFrameCurrent(int currentFrame, int scopeFrame)
        {
            if (currentFrame < scopeFrame)
            {
                return false;
            }
            return currentFrame - scopeFrame <= ImpactFrameWindow;
        }

        /// <summary>
        /// Friendly hits never produce a marker. A no-damage hit produces one only inside a
        /// matching Armor scope, and then it is always Armor. A damaging hit inside an armor scope
        /// is Armor even on a weakspot. Otherwise the hit is Weakspot or Normal.
        /// </summary>
        internal static bool TryDecide(
            bool enabled,
            bool friendly,
            bool noDamage,
            bool scopeMatched,
            HitKind scopeKind,
            bool weakspot,
            out HitMarkerKind kind)
        {
            kind = HitMarkerKind.None;
            if (!enabled || friendly)
            {
                return false;
            }
            bool scopedArmor = scopeMatched && scopeKind == HitKind.Armor;
            if (noDamage)
            {
                if (!scopedArmor)
                {
                    return false;
                }
                kind = HitMarkerKind.Armor;
                return true;
            }
            kind = KindFor(weakspot, scopedArmor, false);
            return true;
        }

        /// <summary>
        /// A different identity, or an incoming identity of 0 or below, always adds a separate
        /// marker. A kill over a non-kill of the same identity upgrades it. Any other same-identity
        /// pair merges, including a hit arriving after a kill. The HUD then overwrites the slot
        /// with the incoming kind.
        /// </summary>
        internal static HitMarkerAction Resolve(
            HitMarkerKind existing,
            int existingIdentity,
            HitMarkerKind incoming,
            int incomingIdentity)
        {
            if (incoming == HitMarkerKind.None)
            {
                return HitMarkerAction.Dropped;
            }
            if (existing == HitMarkerKind.None)
            {
                return HitMarkerAction.Added;
            }
            if (incomingIdentity <= 0 || incomingIdentity != existingIdentity)
            {
                return HitMarkerAction.Added;
            }
            if (incoming == HitMarkerKind.Kill && existing != HitMarkerKind.Kill)
            {
                return HitMarkerAction.Upgraded;
            }
            return HitMarkerAction.Merged;
        }
    }

    /// <summary>
    /// Scopes are kept in push order, oldest first. Lookups scan newest first, so nested or
    /// repeated impacts match the most recent scope.
    /// </summary>
    internal sealed class ImpactScopeStack
    {
        private readonly ImpactScope[] _scopes = new ImpactScope[HitMarkerPolicy.MaxImpactDepth];
        private int _count;
        /// <summary>
        /// Ids grow with each push and are not reused after Reset. Should the counter reach 0, that
        /// value is skipped, so 0 always means no scope.
        /// </summary>
        private int _nextId;

        internal int Depth { get { return _count; } }

        /// <summary>
        /// Non-finite positions are rejected. Stale scopes are pruned before the capacity check, so
        /// a full stack of old scopes still takes a new push. A full stack of current ones returns
        /// 0.
        /// </summary>
        internal int Push(float x, float y, float z, HitKind kind, int frame)
        {
            if (!HitMarkerPolicy.IsFinite(x) || !HitMarkerPolicy.IsFinite(y) || !HitMarkerPolicy.IsFinite(z))
            {
                return 0;
            }
            PruneExpired(frame);
            if (_count >= _scopes.Length)
            {
                return 0;
            }
            int id = ++_nextId;
            if (id == 0)
            {
                id = ++_nextId;
            }
            _scopes[_count++] = new ImpactScope
            {
                Id = id,
                X = x,
                Y = y,
                Z = z,
                Kind = kind,
                Frame = frame
            };
            return id;
        }

        /// <summary>
        /// Removes the newest scope with this id and keeps the order of the rest. Id 0 never
        /// matches.
        /// </summary>
        internal bool Pop(int id)
        {
            if (id == 0)
            {
                return false;
            }
            for (int i = _count - 1; i >= 0; i--)
            {
                if (_scopes[i].Id != id)
                {
                    continue;
                }
                RemoveAt(i);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the newest unclaimed scope within range, limited to Armor scopes when armourOnly
        /// is set, and marks it claimed. On a miss the outputs stay Normal and 0.
        /// </summary>
        internal bool TryClaim(int frame, float x, float y, float z, bool armourOnly, out HitKind kind, out int id)
        {
            kind = HitKind.Normal;
            id = 0;
            int index = Find(frame, x, y, z, armourOnly, true);
            if (index < 0)
            {
                return false;
            }
            kind = _scopes[index].Kind;
            id = _scopes[index].Id;
            _scopes[index].Claimed = true;
            return true;
        }

        /// <summary>
        /// Unlike TryClaim, this ignores claims and never marks anything. It only reports the id of
        /// the newest matching scope.
        /// </summary>
        internal bool TryIdentify(int frame, float x, float y, float z, out int id)
        {
            id = 0;
            int index = Find(frame, x, y, z, false, false);
            if (index < 0)
            {
                return false;
            }
            id = _scopes[index].Id;
            return true;
        }

        /// <summary>
        /// Only the count is cleared. Old entries are overwritten by later pushes, and _nextId
        /// keeps counting.
        /// </summary>
        internal void Reset()
        {
            _count = 0;
        }

        private int Find(int frame, float x, float y, float z, bool armourOnly, bool unclaimedOnly)
        {
            for (int i = _count - 1; i >= 0; i--)
            {
                ImpactScope scope = _scopes[i];
                if (unclaimedOnly && scope.Claimed)
                {
                    continue;
                }
                if (armourOnly && scope.Kind != HitKind.Armor)
                {
                    continue;
                }
                float distance = HitMarkerPolicy.DistanceSquared(scope.X, scope.Y, scope.Z, x, y, z);
                if (HitMarkerPolicy.ImpactMatches(frame, scope.Frame, distance))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Pruning happens only inside Push. Example: a scope pushed at frame 100 and never popped
        /// is removed by a push at frame 102.
        /// </summary>
        private void PruneExpired(int frame)
        {
            for (int i = _count - 1; i >= 0; i--)
            {
                if (!HitMarkerPolicy.ImpactFrameCurrent(frame, _scopes[i].Frame))
                {
                    RemoveAt(i);
                }
            }
        }

        private void RemoveAt(int index)
        {
            for (int i = index; i < _count - 1; i++)
            {
                _scopes[i] = _scopes[i + 1];
            }
            _count--;
        }
    }

    /// <summary>
    /// None means no marker. Policy methods drop or refuse it, and it maps to an empty icon key.
    /// </summary>
    internal enum HitMarkerKind { None, Normal, Weakspot, Armor, Kill }

    internal enum HitMarkerAction { Dropped, Added, Merged, Upgraded }

    /// <summary>
    /// Frame is the frame counter at push time. Claimed is set only by TryClaim.
    /// </summary>
    internal struct ImpactScope
    {
        internal int Id;
        internal float X, Y, Z;
        internal HitKind Kind;
        internal int Frame;
        internal bool Claimed;
    }
}

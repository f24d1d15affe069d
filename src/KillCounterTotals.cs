/*
 * Keeps per-tier kill counts for the current level under one lock, split into confirmed counts
 * from Add and optional client estimates. ObserveClientHit adds up damage per agent life, and
 * ConfirmClientDeath may turn a lethal life into an estimate. A later Add for the same agent
 * replaces that estimate, so the kill is not counted twice. After Reset, EnterLevel must be called
 * before client hits are accepted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SelroTra.GTFOKillFeed;

/// <summary>Host-confirmed local damage counters, reset for every level.</summary>
internal sealed class KillCounterTotals {
    private readonly object _gate = new();
    private readonly int[] _counts = new int[3];
    private readonly int[] _estimates = new int[3];
    private readonly Dictionary<long, ClientLife> _client = new();
    private bool _inLevel;
    /// <summary>
    /// Milliseconds by which a death may trail the lethal hit, and by which hits of one volley may
    /// be apart.
    /// </summary>
    internal const long ClientWindowMs = 750;

    private struct ClientLife {
        internal long DamagePointer;
        internal long HitAt;
        internal ushort NetworkId;
        internal object Volley;
        internal float Health;
        internal float Dealt;
        internal KillTier Tier;
        internal bool Closed;
        internal bool Estimated;
    }

    internal void Add(KillTier tier, long agent = 0) {
        int index = (int)tier; if ((uint)index >= 3) return;
        lock (_gate) {
            if (agent != 0 && _client.TryGetValue(agent, out ClientLife life)) {
                // Undoes this life's estimate because the confirmed count now covers it. Closing
                // the life blocks later hits and death confirmation for it.
                if (life.Estimated) _estimates[(int)life.Tier]--;
                life.Estimated = false; life.Closed = true; life.Volley = null; _client[agent] = life;
            }
            // Saturates at int.MaxValue instead of wrapping.
            if (_counts[index] < int.MaxValue) _counts[index]++;
        }
    }

    // Tracks damage dealt to one life; a hit with a different damage id or network id starts a new life.
    internal bool ObserveClientHit(long agent, long damagePointer, ushort networkId, long now, float health, float dealt, object volley) {
        if (agent == 0 || damagePointer == 0 || !float.IsFinite(health) || health <= 0 || !float.IsFinite(dealt) || dealt <= 0) return false;
        lock (_gate) {
            if (!_inLevel) return false;
            bool existing = _client.TryGetValue(agent, out ClientLife life);
            bool reused = existing && life.DamagePointer == damagePointer && life.NetworkId == networkId;
            if (reused && life.Closed) return false;
            // A hit joins the current life only with the same volley object, identical health and
            // a time inside the window; otherwise the damage total restarts from zero. Example:
            // health 100 with hits of 60 then 50 from one volley gives Dealt 60, then min(100,
            // 110) = 100, returning true.
            bool sameVolley = reused && volley != null && life.Volley == volley && life.Health == health
                && now >= life.HitAt && now - life.HitAt <= ClientWindowMs;
            if (!sameVolley) life = new ClientLife { DamagePointer = damagePointer, NetworkId = networkId, Health = health, Volley = volley };
            // HitAt stops moving once the volley has dealt lethal damage.
            if (life.Dealt < life.Health) life.HitAt = now;
            life.Dealt = (float)Math.Min(health, life.Dealt + (double)dealt);
            _client[agent] = life;
            return life.Dealt >= health;
        }
    }

    // One life enters the optional estimate only once, and only when its lethal hit lies within the client window.
    internal bool ConfirmClientDeath(long agent, long damagePointer, ushort networkId, long now, KillTier tier, bool competingSource) {
        int index = (int)tier;
        lock (_gate) {
            if (!_inLevel || (uint)index >= 3 || !_client.TryGetValue(agent, out ClientLife life)
                || life.Closed || life.DamagePointer != damagePointer || life.NetworkId != networkId) return false;
            long age = now - life.HitAt;
            // A competing source, a lethal hit that is too old or in the future, or damage short
            // of health still closes the life, just without an estimate.
            bool valid = !competingSource && age >= 0 && age <= ClientWindowMs && life.Dealt >= life.Health;
            life.Closed = true; life.Volley = null; life.Tier = tier;
            life.Estimated = valid && _estimates[index] < int.MaxValue;
            if (life.Estimated) _estimates[index]++;
            _client[agent] = life; return life.Estimated;
        }
    }

    internal void ForgetClientLife(long agent) { lock (_gate) _client.Remove(agent); }
    internal void EnterLevel() { lock (_gate) _inLevel = true; }

    internal int Get(KillTier tier) => Get(tier, out _);
    internal int Get(KillTier tier, out bool estimated) {
        int index = (int)tier;
        lock (_gate) {
            estimated = (uint)index < 3 && _estimates[index] != 0;
            // Summed in long and clamped, so counts plus estimates cannot overflow.
            return (uint)index < 3 ? (int)Math.Min((long)int.MaxValue, (long)_counts[index] + _estimates[index]) : 0;
        }
    }
    /// <summary>
    /// Also clears _inLevel, so client hits and deaths are ignored until EnterLevel; Add still
    /// counts.
    /// </summary>
    internal void Reset() { lock (_gate) { _inLevel = false; _client.Clear(); Array.Clear(_counts, 0, _counts.Length); Array.Clear(_estimates, 0, _estimates.Length); } }

    /// <summary>
    /// The ~ appears only for a positive estimated value, and negatives show as 0.
    /// </summary>
    internal static string Format(int value, bool estimated = false)
        => (estimated && value > 0 ? "~" : "") + Math.Max(0, value).ToString(CultureInfo.InvariantCulture);
}

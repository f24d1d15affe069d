/*
 * An immutable set of corpse effect settings built once from seven flags. The Active properties
 * give each flag combined with its master switches, while the raw fields keep the values exactly
 * as passed, so code that reads a raw field bypasses the gating.
 */
namespace SelroTra.GTFOKillFeed
{
    // Corpse effect switches; every effect is gated by the master Effects switch, and the
    // burst parts also by ExplosionFx.
    internal readonly struct CorpseSwitches
    {
        internal readonly bool Effects;
        internal readonly bool Launch;
        internal readonly bool Dismember;
        internal readonly bool Chunks;
        internal readonly bool ExplosionFx;
        internal readonly bool BurstVisual;
        internal readonly bool BurstSound;

        internal CorpseSwitches(bool effects, bool launch, bool dismember, bool chunks,
            bool explosionFx, bool burstVisual, bool burstSound)
        {
            Effects = effects;
            Launch = launch;
            Dismember = dismember;
            Chunks = chunks;
            ExplosionFx = explosionFx;
            BurstVisual = burstVisual;
            BurstSound = burstSound;
        }

        internal bool LaunchActive
        {
            get { return Effects && Launch; }
        }

        internal bool DismemberActive
        {
            get { return Effects && Dismember; }
        }

        internal bool ChunksActive
        {
            get { return Effects && Chunks; }
        }

        internal bool BurstVisualActive
        {
            get { return Effects && ExplosionFx && BurstVisual; }
        }

        internal bool BurstSoundActive
        {
            get { return Effects && ExplosionFx && BurstSound; }
        }

        /// <summary>
        /// True when either burst part would run. It is false whenever Effects or ExplosionFx is
        /// off, whatever the two burst flags say.
        /// </summary>
        internal bool AnyBurstActive
        {
            get { return BurstVisualActive || BurstSoundActive; }
        }

        /// <summary>
        /// Reports the gated values, not the raw flags, so with Effects off every entry after
        /// effects reads False. ExplosionFx has no entry of its own and shows only through the two
        /// burst values, giving text like effects=True;launch=False;dismember=True;...
        /// </summary>
        internal string Describe()
        {
            return "effects=" + Effects.ToString()
                + ";launch=" + LaunchActive.ToString()
                + ";dismember=" + DismemberActive.ToString()
                + ";chunks=" + ChunksActive.ToString()
                + ";burstFx=" + BurstVisualActive.ToString()
                + ";burstSound=" + BurstSoundActive.ToString();
        }
    }
}

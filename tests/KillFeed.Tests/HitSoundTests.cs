/*
 * Checks the hit and kill cues end to end and the policies behind them. Play scripts shots and
 * kills; the device records each buffer's voice, sample count and peak, and Played drains those
 * records as sample counts, which Cue maps back to embedded WAV files by length. Other tests call
 * HitSound, CueWavePlayer, SoundConfigBinding, HitSoundPolicy and HitSoundState directly for
 * volume scaling, migration of the old volume key, cue fallback chains, the interval gate, voice
 * reuse and WAV parsing.
 */
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using KillFeed.Example;
using SelroTra.GTFOKillFeed;
using Xunit;

namespace KillFeed.Tests;

/// <summary>
/// Hit and kill cues through CueWavePlayer and the winmm stand-in. The device records only the sample
/// count and peak of each buffer, so the cues are told apart by length: each placeholder WAV has its own.
/// </summary>
public sealed class HitSoundTests : GameTest
{
    /// <summary>
    /// One limb per hit kind: a normal chest, a head weakspot and an armored plate.
    /// </summary>
    const string Target = "limb=body:normal:Chest:1 limb=head:weakspot:Head:1.6 limb=plate:armor:Stomach:0.8";

    public HitSoundTests(GameFixture fixture) : base(fixture)
    {
        // Drains buffers left by earlier tests so Played sees only this test's cues.
        Script.TakeDevice();
    }

    /// <summary>The sample count of each buffer the device was handed since the last call.</summary>
    static int[] Played() =>
        Script.TakeDevice().Select(l => int.Parse(Regex.Match(l, @"samples=(\d+)").Groups[1].Value)).ToArray();

    /// <summary>The length of a shipped cue, read as the plugin reads it; no other cue has that length.</summary>
    static int Cue(string file)
    {
        // Another hit resource with the same length would make the sample count ambiguous, so
        // Assert.Single guards the lookup.
        int length = Samples("KillFeed.Audio." + file);
        Assert.Single(typeof(Plugin).Assembly.GetManifestResourceNames(), n => n.StartsWith("KillFeed.Audio.hit-") && Samples(n) == length);
        return length;
    }

    static int Samples(string resource)
    {
        // Reads the embedded bytes whole and counts the samples ParsePcm16Mono returns.
        using var stream = typeof(Plugin).Assembly.GetManifestResourceStream(resource)!;
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return HitSound.ParsePcm16Mono(bytes.ToArray()).Length;
    }

    [Fact]
    public void BodyWeakspotAndArmorHitsEachPlayTheirOwnCue()
    {
        Plugin.HitSoundHitEnabled.Value = true;
        Play($"spawn a Striker health=500 {Target}", "shoot a body 5", "wait 5", "shoot a head 5", "wait 5", "shoot a plate 5", "wait 5");
        // Each hit kind plays its own bf5 cue, in shot order.
        Assert.Equal(new[] { Cue("hit-bf5-hit.wav"), Cue("hit-bf5-weakspot.wav"), Cue("hit-bf5-armor.wav") }, Played());
    }

    [Fact]
    public void KillPlaysTheCueOfItsTierAndFlightInTheChosenStyle()
    {
        Plugin.HitSoundKillEnabled.Value = true;
        Plugin.HitSoundStyle.Value = "BF1";
        // The 60-health Striker gives BF1's minor kill cue.
        Play("spawn a Striker health=60 limb=body:normal:Chest:1", "shoot a body 100", "wait 5");
        Plugin.HitSoundStyle.Value = "BF6";
        // Under BF6 the 500-health flyer gives the flying elite cue, and the 2000-health Tank the
        // boss cue.
        Play("spawn b Flyer health=500 flyer limb=body:normal:Chest:1", "shoot b body 1000", "wait 5");
        Play("spawn c Tank health=2000 limb=body:normal:Chest:1", "shoot c body 5000", "wait 5");
        Plugin.HitSoundStyle.Value = "BF5";
        // The plate limb in Target makes this 60-health flyer armored, so it gives the armored
        // flying minor kill.
        Play($"spawn d Flyer health=60 flyer {Target}", "shoot d body 100", "wait 5");
        // BF6 has no boss kill, so that one falls back to BF5's.
        Assert.Equal(new[] { Cue("hit-bf1-kill-minor.wav"), Cue("hit-bf6-kill-flyer-elite.wav"),
            Cue("hit-bf5-kill-boss.wav"), Cue("hit-bf5-kill-armor-flyer-minor.wav") }, Played());
    }

    [Fact]
    public void HitsCloserThanMinIntervalPlayOnce()
    {
        Plugin.HitSoundHitEnabled.Value = true;
        Plugin.HitSoundMinIntervalSeconds.Value = 0.5f;
        // Three body hits spread over 32 frames, and only two pass the 0.5 s gate.
        Play($"spawn a Striker health=500 {Target}", "shoot a body 5", "wait 20", "shoot a body 5", "wait 12", "shoot a body 5");
        Assert.Equal(2, Played().Length);
    }

    [Fact]
    public void MasterSwitchAndChannelsGateHitAndKillCues()
    {
        Plugin.HitSoundHitEnabled.Value = true;
        Plugin.HitSoundKillEnabled.Value = true;
        Play("spawn a Striker health=60 limb=body:normal:Chest:1", "shoot a body 100", "wait 5");
        Assert.Equal(new[] { Cue("hit-bf5-hit.wav"), Cue("hit-bf5-kill-minor.wav") }, Played());
        // Kill volume 0 silences only the kill channel; the hit cue still plays.
        Plugin.HitSoundKillVolume.Value = 0f;
        Play("spawn b Striker health=60 limb=body:normal:Chest:1", "shoot b body 100", "wait 5");
        Assert.Equal(new[] { Cue("hit-bf5-hit.wav") }, Played());
        // The master switch silences both channels.
        Plugin.HitSoundEnabled.Value = false;
        Play("spawn c Striker health=60 limb=body:normal:Chest:1", "shoot c body 100", "wait 5");
        Assert.Empty(Played());
    }

    [Fact]
    public void ChannelAndMasterVolumesScaleThePeak()
    {
        var loud = Enumerable.Repeat((short)20000, 480).ToArray();
        Plugin.HitSoundHitVolume.Value = 0.5f;
        Plugin.HitSoundVolume.Value = 0.4f; // master gain 0.4 / 0.8 = 0.5
        // HitVolume already folds in the master gain: 20000 × 0.5 × 0.5 = 5000; the kill channel
        // at 0.4 gives 20000 × 0.4 × 0.5 = 4000.
        Assert.True(CueWavePlayer.Play(loud, loud.Length, HitSound.Current().HitVolume));
        Assert.True(CueWavePlayer.Play(loud, loud.Length, HitSound.Current().KillVolume));
        // Above 1 the samples clamp to the 16-bit range instead of wrapping.
        Assert.True(CueWavePlayer.Play(loud, loud.Length, 2f));
        // Each device record splits on spaces into voice, samples and peak, so index 2 is the
        // peak.
        Assert.Equal(new[] { "peak=5000", "peak=4000", "peak=32767" }, Script.TakeDevice().Select(l => l.Split(' ')[2]));
    }

    [Fact]
    public void LegacyVolumeKeyKeepsItsLoudnessAndSwitch()
    {
        string dir = Directory.CreateTempSubdirectory("killfeed-legacy-").FullName;
        // Volume 0.4 under the old HitSound keys becomes a master gain of 0.4 / 0.8 = 0.5, with
        // both channels on at 0.4.
        var loud = Bind(dir, "a.cfg", "[HitSound]\nEnabled = true\nVolume = 0.4\nStyle = BF1\n");
        Assert.Equal("master=True;gain=0.5;hit=True@0.4;kill=True@0.4", loud.Current().Describe());
        // The old key stays bound: moving it to 0.8 gives gain 1 and both channels at 0.8.
        loud.LegacyVolume.Value = 0.8f;
        Assert.Equal("master=True;gain=1;hit=True@0.8;kill=True@0.8", loud.Current().Describe());
        // A file with Enabled = false keeps everything silent until the master switch is turned
        // on, which enables both channels with it.
        var off = Bind(dir, "b.cfg", "[HitSound]\nEnabled = false\n");
        Assert.False(off.Current().AnyPlays);
        off.Master.Value = true;
        Assert.True(off.Current().HitPlays && off.Current().KillPlays);
        // A new install keeps both channels off at 0.4.
        Assert.Equal("master=True;gain=1;hit=False@0.4;kill=False@0.4", Bind(dir, "c.cfg", "").Current().Describe());
    }

    static SoundConfigBinding Bind(string dir, string name, string text)
    {
        string path = Path.Combine(dir, name);
        if (text.Length > 0) File.WriteAllText(path, text);
        // An empty text means a fresh install: no file is written and the plan is told that none
        // existed.
        return SoundConfigBinding.Bind(new ConfigFile(path, true), SoundConfigPlan.FromText(text.Length > 0 ? text : null!, text.Length > 0));
    }

    [Fact]
    public void MuteVanillaIndicatorSkipsOnlyTheIndicatorPosts()
    {
        // Before the mute a weakspot hit posts both its hit event and the indicator event.
        Play($"spawn a Striker health=500 {Target}", "shoot a head 5");
        Plugin.HitSoundMuteVanillaIndicator.Value = true;
        // After the mute the weakspot hit posts only its hit event, and the body hit posts its own
        // as usual.
        Play("shoot a head 5", "shoot a body 5");
        string[] posts;
        // Takes the second field of each recorded post, the event name, while holding the list's
        // lock.
        lock (Stubs.Trace.Sounds) posts = Stubs.Trace.Sounds.Select(s => s.Split(' ')[1]).ToArray();
        Assert.Equal(new[] { "BULLETHITENEMYWEAKSPOTLOCAL", "BULLETHITENEMYWEAKSPOTLOCALINDICATOR",
            "BULLETHITENEMYWEAKSPOTLOCAL", "BULLETHITENEMYLOCAL" }, posts);
    }

    [Fact]
    public void CueChainFallsBackStyleThenFlightThenBodyHit()
    {
        // The chain tries the style's own cue, then BF5's, then BF5's without the flight, and ends
        // at the body hit.
        Assert.Equal(new[] { "KillFeed.Audio.hit-bf1-kill-armor-flyer-elite.wav", "KillFeed.Audio.hit-bf5-kill-armor-flyer-elite.wav",
            "KillFeed.Audio.hit-bf5-kill-elite.wav", "KillFeed.Audio.hit-bf5-hit.wav" },
            HitSoundPolicy.CueChain(HitSoundStyle.Bf1, HitCueKind.Kill, KillTier.Elite, KillFlight.ArmoredFlying));
        // A style that lacks the cue starts its chain at BF5, as BF6 does for the flying boss.
        Assert.Equal(new[] { "KillFeed.Audio.hit-bf5-kill-flyer-boss.wav", "KillFeed.Audio.hit-bf5-kill-boss.wav", "KillFeed.Audio.hit-bf5-hit.wav" },
            HitSoundPolicy.CueChain(HitSoundStyle.Bf6, HitCueKind.Kill, KillTier.Boss, KillFlight.Flying));
        // Plain hits always use BF5's cues, whatever the style.
        Assert.Equal(new[] { "KillFeed.Audio.hit-bf5-weakspot.wav", "KillFeed.Audio.hit-bf5-hit.wav" },
            HitSoundPolicy.CueChain(HitSoundStyle.Bf1, HitCueKind.WeakspotHit));
        Assert.Equal(new[] { "KillFeed.Audio.hit-bf5-hit.wav" }, HitSoundPolicy.CueChain(HitSoundStyle.Bf6, HitCueKind.Hit));
        // ParseStyle trims and ignores case; an unknown style falls back to Bf5.
        Assert.Equal(HitSoundStyle.Bf6, HitSoundPolicy.ParseStyle(" bf6 "));
        Assert.Equal(HitSoundStyle.Bf5, HitSoundPolicy.ParseStyle("BF4"));
    }

    [Fact]
    public void EveryFirstChoiceCueIsShipped()
    {
        var shipped = typeof(Plugin).Assembly.GetManifestResourceNames();
        // Takes the first choice of every chain across all styles, kinds, tiers and flights.
        var first = (from style in Enum.GetValues<HitSoundStyle>()
                     from kind in Enum.GetValues<HitCueKind>()
                     from tier in Enum.GetValues<KillTier>()
                     from flight in Enum.GetValues<KillFlight>()
                     select HitSoundPolicy.CueChain(style, kind, tier, flight)[0]).Distinct().ToArray();
        Assert.All(first, name => Assert.Contains(name, shipped));
        // The distinct first choices match ShippedCueCount exactly.
        Assert.Equal(HitSoundPolicy.ShippedCueCount, first.Length);
    }

    [Fact]
    public void IntervalGateKeepsHitAndKillApartAndIgnoresFailedPlays()
    {
        var state = new HitSoundState();
        // The first argument picks the channel; the delegate reports whether the play succeeded.
        Assert.True(state.TryPlay(false, 1.0, 0.25, () => true));
        // 0.125 s after a hit the same channel is still inside the 0.25 s gate, while the other
        // channel plays.
        Assert.False(state.TryPlay(false, 1.125, 0.25, () => true));
        Assert.True(state.TryPlay(true, 1.125, 0.25, () => true));
        // A failed play returns false and leaves the last play time alone, so the retry at 1.25,
        // exactly 0.25 after 1.0, passes.
        Assert.False(state.TryPlay(false, 1.25, 0.25, () => false));
        Assert.True(state.TryPlay(false, 1.25, 0.25, () => true));
        // Played counts only successful plays.
        Assert.Equal(3, state.Played);
        // MinInterval clamps to the range 0.02 to 3 and turns NaN into 0.05.
        Assert.Equal(0.02, HitSoundPolicy.MinInterval(0));
        Assert.Equal(3, HitSoundPolicy.MinInterval(10));
        Assert.Equal(0.05, HitSoundPolicy.MinInterval(double.NaN));
    }

    [Fact]
    public void ShutdownReleasesEveryVoiceSoTheNextCueReopensTheFirst()
    {
        var cue = new short[48];
        // Plays once on every voice so that all of them are taken.
        for (int i = 0; i < CueWavePlayer.VoiceCount; i++) CueWavePlayer.Play(cue, cue.Length, 1f);
        CueWavePlayer.Shutdown();
        CueWavePlayer.Play(cue, cue.Length, 1f);
        // After Shutdown the cue lands on voice 0 again; its silent samples give peak 0.
        Assert.Equal("voice=0 samples=48 peak=0", Script.TakeDevice().Last());
    }

    [Fact]
    public void ParserTakesOnlyPcm16Mono48kAndSkipsOddChunks()
    {
        // Builds a minimal WAV: a 16-byte fmt chunk declaring PCM, one channel, the given rate and
        // 16 bits, an optional extra chunk, then a 4-byte data chunk holding the samples 1 and 2.
        byte[] Wav(int rate, string extra) => System.Text.Encoding.ASCII.GetBytes("RIFF\0\0\0\0WAVE")
            .Concat(System.Text.Encoding.ASCII.GetBytes("fmt ")).Concat(BitConverter.GetBytes(16))
            .Concat(new byte[] { 1, 0, 1, 0 }).Concat(BitConverter.GetBytes(rate)).Concat(BitConverter.GetBytes(rate * 2))
            .Concat(new byte[] { 2, 0, 16, 0 }).Concat(System.Text.Encoding.ASCII.GetBytes(extra))
            .Concat(System.Text.Encoding.ASCII.GetBytes("data")).Concat(BitConverter.GetBytes(4)).Concat(new byte[] { 1, 0, 2, 0 }).ToArray();
        // The LIST chunk has the odd length 3 plus a pad byte; the parser skips it and still
        // reaches the data.
        Assert.Equal(new short[] { 1, 2 }, HitSound.ParsePcm16Mono(Wav(48000, "LIST\x03\0\0\0abc\0")));
        // A 44.1 kHz file is refused with null.
        Assert.Null(HitSound.ParsePcm16Mono(Wav(44100, "")));
    }
}

/*
 * Checks three config rules by feeding them hand-made inputs and asserting exact results. The
 * first is ConfigHotReloadGate, driven by a timeline of (last-write stamp, length, time) samples.
 * The second is the kill-view switches: raw .cfg text goes through KillViewConfigFile.Parse and
 * then KillViewPolicy.ResolveSwitches. The third is the hit-sound migration in SoundConfigPlan,
 * whose defaults are compared as Describe() strings. Only the last test touches disk, through a
 * real BepInEx ConfigFile in a temp file.
 */
using BepInEx.Configuration;
using SelroTra.GTFOKillFeed;
using Xunit;

namespace KillFeed.Tests;

/// <summary>The config rules: the hot-reload gate, the kill-view switches from raw .cfg text, the sound migration.</summary>
public sealed class ConfigRuleTests
{
    /// <summary>
    /// A fixed UTC stamp stands for the file's last-write time; the gate tests only use offsets
    /// from it.
    /// </summary>
    private static readonly DateTime Saved = new(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public void GateReloadsOnlyAStampSeenUnchangedForTheStableTime()
    {
        // The seeded stamp and length count as already applied. A new pair must then be seen
        // unchanged for 0.5 s: first seen at 10, it reloads at 10.5 but not at 10.375.
        var gate = new ConfigHotReloadGate();
        gate.Seed(Saved, 100);
        Assert.False(gate.ShouldReload(Saved, 100, 10f));
        var edit = Saved.AddSeconds(5);
        Assert.False(gate.ShouldReload(edit, 120, 10f));
        Assert.False(gate.ShouldReload(edit, 120, 10.375f));
        Assert.True(gate.ShouldReload(edit, 120, 10.5f));
        // A file still being written (length moves) restarts the wait.
        Assert.False(gate.ShouldReload(edit, 130, 10.75f));
        Assert.False(gate.ShouldReload(edit, 130, 11f));
        Assert.True(gate.ShouldReload(edit, 130, 11.25f));
        gate.MarkApplied(edit, 130);
        // After MarkApplied, the same pair never reloads again, however much later it is seen.
        Assert.False(gate.ShouldReload(edit, 130, 20f));
    }

    [Fact]
    public void GateDropsACandidateWhenTheFileReturnsAndHoldsOffASecondAfterAFailure()
    {
        var gate = new ConfigHotReloadGate();
        gate.Seed(Saved, 100);
        var edit = Saved.AddSeconds(5);
        Assert.False(gate.ShouldReload(edit, 120, 10f));
        // Seeing the seeded pair again drops the pending candidate, so the edit's 0.5 s wait
        // starts over at 10.5 and ends at 11.
        Assert.False(gate.ShouldReload(Saved, 100, 10.25f));
        // Seen again after the revert: a new candidate, timed from then.
        Assert.False(gate.ShouldReload(edit, 120, 10.5f));
        Assert.False(gate.ShouldReload(edit, 120, 10.875f));
        Assert.True(gate.ShouldReload(edit, 120, 11f));
        gate.MarkFailed(11f);
        // MarkFailed(11) blocks reloads for one second: 11.5 is refused and 12 is allowed for the
        // same unchanged pair.
        Assert.False(gate.ShouldReload(edit, 120, 11.5f));
        Assert.True(gate.ShouldReload(edit, 120, 12f));
    }

    [Fact]
    public void EmptyFileGivesCardOnHeadOffAndWritesAllThreeKeys()
    {
        // With no keys at all, the result is the card view alone, all values come from defaults,
        // and all three keys are written out.
        var view = Resolve("");
        Assert.Equal((false, true, ViewMode.Explicit, "Explicit"), (view.HeadEnabled, view.CardEnabled, view.Mode, view.ModeToken));
        Assert.Equal((SwitchOrigin.Default, SwitchOrigin.Default), (view.HeadOrigin, view.CardOrigin));
        Assert.True(view.WriteHead && view.WriteCard && view.WriteMode);
    }

    [Fact]
    public void LegacyDisplayAloneIsMigratedToItsExclusiveView()
    {
        var card = Resolve("[KillIcon]\nDisplay = Cards\n");
        Assert.Equal((false, true, ViewMode.Legacy, "Legacy:Card"), (card.HeadEnabled, card.CardEnabled, card.Mode, card.ModeToken));
        Assert.True(card.WriteHead && card.WriteCard && card.WriteMode);
        // Anything but Card(s) is the old head view.
        var head = Resolve("[KillIcon]\nDisplay = Overhead\n");
        // Any value other than Card or Cards gives the head view alone, and both switches are
        // marked as coming from the legacy key.
        Assert.Equal((true, false, "Legacy:Head"), (head.HeadEnabled, head.CardEnabled, head.ModeToken));
        Assert.Equal((SwitchOrigin.Legacy, SwitchOrigin.Legacy), (head.HeadOrigin, head.CardOrigin));
    }

    [Fact]
    public void SwitchesMirroringTheLegacyDisplayStayLegacyAndAreNotRewritten()
    {
        // Card off and head on agree with Display = Head, so the switches keep their own text and
        // stay Legacy; only the ViewMode key is added.
        var view = Resolve("[Card]\nEnabled = false\n[KillIcon]\nDisplay = Head\nHeadEnabled = true\n");
        Assert.Equal((true, false, ViewMode.Legacy), (view.HeadEnabled, view.CardEnabled, view.Mode));
        Assert.False(view.WriteHead || view.WriteCard);
        Assert.True(view.WriteMode);
    }

    [Fact]
    public void AnExplicitSwitchBesideTheLegacyKeyWinsAndTheLegacyKeyFillsTheOther()
    {
        // HeadEnabled is set explicitly and the card switch is filled from Display = Card, so both
        // views are on. Only the filled card key needs writing.
        var view = Resolve("[KillIcon]\nDisplay = Card\nHeadEnabled = true\n");
        Assert.Equal((true, true, ViewMode.Explicit), (view.HeadEnabled, view.CardEnabled, view.Mode));
        Assert.Equal((SwitchOrigin.Configured, SwitchOrigin.Legacy), (view.HeadOrigin, view.CardOrigin));
        Assert.Equal((false, true), (view.WriteHead, view.WriteCard));
    }

    [Fact]
    public void ALegacyModeTokenContradictedByASwitchFallsToExplicit()
    {
        // Legacy:Card means the head view is off, so HeadEnabled = true contradicts it. The mode
        // falls to Explicit and the token is rewritten.
        var view = Resolve("[Card]\nEnabled = true\n[KillIcon]\nViewMode = Legacy:Card\nHeadEnabled = true\n");
        Assert.Equal((true, true, ViewMode.Explicit), (view.HeadEnabled, view.CardEnabled, view.Mode));
        Assert.True(view.WriteMode);
    }

    [Fact]
    public void ALegacyModeTokenWithoutADisplayValueKeepsItsOwnKind()
    {
        // No Display key, and the blank one Bind writes on the next start.
        foreach (var text in new[] { "[KillIcon]\nViewMode = Legacy:Card\n", "[KillIcon]\nViewMode = Legacy:Card\nDisplay = \n" })
        {
            var view = Resolve(text);
            Assert.Equal((false, true, ViewMode.Legacy, "Legacy:Card"), (view.HeadEnabled, view.CardEnabled, view.Mode, view.ModeToken));
            Assert.False(view.WriteMode);
        }
    }

    [Fact]
    public void UnderExplicitModeTheLegacyKeyOnlyFillsAMalformedSwitch()
    {
        // "yes" does not parse as a bool, so Display = Card fills the card switch. " explicit "
        // still reads as Explicit despite its case and trailing space.
        var view = Resolve("[Card]\nEnabled = yes\n[KillIcon]\nViewMode = explicit \nDisplay = Card\nHeadEnabled = false\n");
        Assert.Equal((false, true), (view.HeadEnabled, view.CardEnabled));
        Assert.Equal((SwitchOrigin.Configured, SwitchOrigin.Legacy), (view.HeadOrigin, view.CardOrigin));
        // Present keys keep their text, and the mode already reads Explicit.
        Assert.False(view.WriteHead || view.WriteCard || view.WriteMode);
        var noLegacy = Resolve("[KillIcon]\nViewMode = Explicit\nHeadEnabled = 1\n");
        // "1" is not accepted as a bool either. With no legacy key to fall back on, the head
        // switch takes its default, off, marked DefaultMalformed.
        Assert.Equal((false, SwitchOrigin.DefaultMalformed), (noLegacy.HeadEnabled, noLegacy.HeadOrigin));
    }

    [Fact]
    public void RawReaderTakesBomCrlfCaseCommentsAndTheLastRepeat()
    {
        // Needs a leading BOM, CRLF line ends, case-blind section and key names, and ';' or '#'
        // comment lines to be handled. Among repeats the last one wins, so head ends up on.
        var view = Resolve("\uFEFF[killicon]\r\n; HeadEnabled = false\r\n# ViewMode = Legacy:Head\r\nHEADENABLED = false\r\nheadenabled = true\r\nViewMode = Explicit\r\n");
        Assert.Equal((true, SwitchOrigin.Configured, false), (view.HeadEnabled, view.HeadOrigin, view.WriteMode));
    }

    [Fact]
    public void NoSoundBlockIsANewInstallWithBothChannelsOff()
    {
        var plan = SoundConfigPlan.FromText(null!, false);
        Assert.Equal(SoundConfigMode.BlockAbsent, plan.Mode);
        // A new install starts with master on at gain 1 and both channels off at 0.4.
        Assert.Equal("master=True;gain=1;hit=False@0.4;kill=False@0.4", plan.Defaults().Describe());
    }

    [Fact]
    public void LegacySoundKeysKeepTheOldSwitchAndLoudness()
    {
        var plan = SoundConfigPlan.FromText("[HitSound]\nEnabled = false\nVolume = 0.4\n", true);
        Assert.Equal(SoundConfigMode.LegacyPresent, plan.Mode);
        // Off stays off; both channels follow it, at the old loudness 0.8 x 0.4/0.8.
        Assert.Equal("master=False;gain=0.5;hit=True@0.4;kill=True@0.4", plan.Defaults().Describe());
        // Presence is by key: a Style that does not parse still marks an old install.
        Assert.Equal(SoundConfigMode.LegacyPresent, SoundConfigPlan.FromText("[HitSound]\nStyle = ???\n", true).Mode);
    }

    [Fact]
    public void SplitChannelKeysWinAndAMissingChannelVolumeTakesTheLegacySeed()
    {
        // The split keys decide whenever any is present: hit stays off, and KillVolume 3 comes out
        // as 1. The missing hit volume takes the legacy 0.8, which also gives gain 0.8/0.8 = 1.
        var plan = SoundConfigPlan.FromText("[HitSound]\nVolume = 0.8\nHitEnabled = false\nKillVolume = 3\n", true);
        Assert.Equal((SoundConfigMode.ChannelsPresent, true), (plan.Mode, plan.LegacyPresent));
        Assert.Equal("master=True;gain=1;hit=False@0.8;kill=True@1", plan.Defaults().Describe());
    }

    [Fact]
    public void UnreadableFileKeepsTheWholeFeatureOnAtLegacyDefaults()
    {
        var plan = SoundConfigPlan.FromUnreadableFile();
        Assert.Equal(SoundConfigMode.Unreadable, plan.Mode);
        // When the file cannot be read, master and both channels are on at 0.8, and gain is 1.
        Assert.Equal("master=True;gain=1;hit=True@0.8;kill=True@0.8", plan.Defaults().Describe());
    }

    [Fact]
    public void BindingALegacyFileStartsWithThePlannedSettingsAndAddsTheChannelKeys()
    {
        // The process id in the name keeps parallel test runs from sharing one file; the finally
        // block removes it.
        string path = Path.Combine(Path.GetTempPath(), $"killfeed-sound-{Environment.ProcessId}.cfg");
        File.WriteAllText(path, "[HitSound]\n\nEnabled = true\n\nVolume = 0.4\n");
        try
        {
            var plan = SoundConfigPlan.FromText(File.ReadAllText(path), true);
            // Bind must start from the plan's values and write the per-channel keys. The re-read
            // that follows then sees ChannelsPresent, the untouched legacy 0.4 and the same
            // defaults.
            var binding = SoundConfigBinding.Bind(new ConfigFile(path, false), plan);
            Assert.Equal(plan.Defaults().Describe(), binding.Current().Describe());
            Assert.Equal("master=True;gain=0.5;hit=True@0.4;kill=True@0.4", binding.Current().Describe());
            // The next start reads the split layout, with the old volume untouched.
            var next = SoundConfigPlan.FromText(File.ReadAllText(path), true);
            Assert.Equal((SoundConfigMode.ChannelsPresent, 0.4f), (next.Mode, next.LegacyVolumeValue));
            Assert.Equal(plan.Defaults().Describe(), next.Defaults().Describe());
        }
        finally { File.Delete(path); }
    }

    /// <summary>
    /// Parses raw .cfg text and resolves the kill-view switches, exactly as the plugin does at
    /// start.
    /// </summary>
    private static KillViewSwitches Resolve(string text) => KillViewPolicy.ResolveSwitches(KillViewConfigFile.Parse(text));
}

/*
 * Drives a scripted game through Play with text commands that spawn enemies, aim, shoot and wait.
 * It then reads the drawn labels, textures and log lines to check kill cards, head icons, the
 * minor/elite/boss counter and damage numbers. Settings are changed on Plugin before or between
 * Play calls, and later Play calls run with the new values. The last tests call KillPolicy and
 * DamageFxPolicy directly to pin the boundary rules the scripted tests depend on, such as which
 * tier a health or running-damage value falls into.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using SelroTra.GTFOKillFeed;
using Stubs;
using Xunit;

namespace KillFeed.Tests;

/// <summary>Kill credit: cards, head icons, the kill counter and damage numbers from real hits.</summary>
public sealed class KillCreditTests : GameTest
{
    public KillCreditTests(GameFixture fixture) : base(fixture) { }

    /// <summary>
    /// Builds a spawn command for a Striker at x,0,10 with body, head-weakspot and armor-plate
    /// limbs. Invariant culture keeps the decimal point a dot, so the script parses the same on any
    /// locale; for example Spawn("a", 60, -2) gives health=60 at=-2,0,10.
    /// </summary>
    private static string Spawn(string id, float health, float x = 0f) =>
        $"spawn {id} Striker data=1 health={health.ToString(CultureInfo.InvariantCulture)} at={x.ToString(CultureInfo.InvariantCulture)},0,10 " +
        "limb=body:normal:Chest:1 limb=head:weakspot:Head:1.6 limb=plate:armor:Chest:1.2";

    /// <summary>The counter's three count labels, minor/elite/boss.</summary>
    private string[] Counter() => Labels.Where(l => l.Contains("size=14 align=MiddleLeft")).Select(Text).ToArray();

    /// <summary>
    /// Counts credit log lines, one per credited kill, so tests can prove whether a kill was
    /// credited.
    /// </summary>
    private int Credited => Log.Count(l => l.Contains("[KILLFEED] kill=credited"));

    [Fact]
    public void LocalBulletKillShowsCardInChineseAndEnglish()
    {
        // The enemy stands 10 m straight ahead, which the card's subtitle shows as 10m.
        Play(Spawn("a", 60), "aim a", "shoot a body 100", "wait 2");
        Assert.Single(LabelsOf("击杀确认"), l => l.Contains("color=(0.91,0.925,0.92,1)"));
        Assert.NotEmpty(LabelsOf("10m   /   60 HP   /   Striker"));
        // Changing Language mid-run swaps the card title on later frames without a new kill.
        Plugin.Language.Value = "en";
        Play("wait 1");
        Assert.NotEmpty(LabelsOf("KILL CONFIRMED"));
        Assert.Empty(LabelsOf("击杀确认"));
    }

    [Fact]
    public void CardHidesMaxHealthAndCapsDistance()
    {
        Plugin.ShowEnemyHealth.Value = false;
        Plugin.MaxDistance.Value = 5f;
        Play(Spawn("a", 60), "aim a", "shoot a body 100", "wait 2");
        // The distance of 10 exceeds the 5 m cap, so it reads 5m+, and with health hidden the HP
        // part is dropped.
        Assert.NotEmpty(LabelsOf("5m+   /   Striker"));
    }

    [Fact]
    public void CardsAreCappedAtMaxCardsAndFadeAfterLifetime()
    {
        Plugin.MaxCards.Value = 2;
        Plugin.CardLifetime.Value = 1f;
        Plugin.FadeSeconds.Value = 0.5f;
        // Three kills against a cap of two, so only two cards stay.
        Play(Spawn("a", 60, -2), Spawn("b", 60), Spawn("c", 60, 2), "shoot a body 100", "shoot b body 100", "shoot c body 100", "wait 6");
        // Labels drawn in a colour starting with black are excluded, which leaves only the visible
        // card text.
        var bodies = LabelsOf("击杀确认").Where(l => !l.Contains("color=(0,0,0")).ToArray();
        Assert.Equal(2, bodies.Length);
        Assert.All(bodies, l => Assert.Equal(1f, Color(l)[3]));
        Play("wait 36");
        // Partway through the fade, every card is neither fully opaque nor gone.
        Assert.All(LabelsOf("击杀确认").Where(l => !l.Contains("color=(0,0,0")), l => Assert.InRange(Color(l)[3], 0.01f, 0.99f));
        Play("wait 20");
        Assert.Empty(LabelsOf("击杀确认"));
    }

    [Fact]
    public void WeakspotKillShowsWeakspotTitleAndIcon()
    {
        Plugin.CardLifetime.Value = 10f;
        Play(Spawn("a", 60), "aim a", "shoot a head 100", "wait 2");
        Assert.Contains(LabelsOf("弱点击杀"), l => l.Contains("color=(0.9,0.67,0.34,1)"));
        // The tier icon sits at the card's left edge, left of the title.
        Until(() => Drawn.Any(l => Regex.IsMatch(l, @"^texture 64x64#\d+ rect=\(832,8\d\d")));
        Assert.Contains(Drawn, l => Regex.IsMatch(l, @"^texture 64x64#\d+ rect=\(832,8\d\d"));
    }

    [Fact]
    public void HeadIconOverDeadEnemyAndCardSwitchedOff()
    {
        Plugin.KillIconHeadEnabled.Value = true;
        Plugin.KillCardEnabled.Value = false;
        Plugin.KillIconLifetime.Value = 6f;
        Play(Spawn("a", 60), "aim a", "shoot a body 100", "wait 2");
        // The credit line must report a non-zero icon even though the card is switched off.
        Assert.Contains(Log, l => Regex.IsMatch(l, @"\[KILLFEED\] kill=credited;.*;icon=[1-9]"));
        // Centred on the screen (straight ahead) and above its middle: over the dead enemy's head.
        Func<string, bool> overHead = l => Regex.Match(l, @"^texture 64x64#\d+ rect=\(937,([\d.]+)") is { Success: true } m
            && float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) < 540f - 46f;
        Until(() => Drawn.Any(overHead));
        Assert.Contains(Drawn, l => overHead(l));
        Assert.Empty(LabelsOf("击杀确认"));
    }

    [Fact]
    public void TeammateKillIsNeverCredited()
    {
        Play("teammate bob at=2,0,0", Spawn("a", 60), "aim a", "shoot a body 100 by=bob", "wait 2");
        // The enemy did die; only the credit is withheld, because bob fired the shot.
        Assert.True(World.Enemies[0].Damage.Health <= 0f);
        Assert.Equal(0, Credited);
        Assert.Empty(LabelsOf("击杀确认"));
        // A teammate's hit also draws no damage number.
        Assert.Empty(LabelsOf("100"));
        Assert.Equal(new[] { "0", "0", "0" }, Counter());
    }

    [Fact]
    public void CounterShowsMinorEliteBossByTheThresholdLines()
    {
        Plugin.KillMinorHealthThreshold.Value = 50f;
        Plugin.KillHeavyHealthThreshold.Value = 100f;
        // With floors of 50 and 100, a at 49 is minor, b at 50 and d at 99 are elite, and c at 100
        // is boss, which gives 1, 2, 1.
        Play(Spawn("a", 49, -2), Spawn("b", 50), Spawn("c", 100, 2), Spawn("d", 99, 4),
            "shoot a body 500", "shoot b body 500", "shoot c body 500", "shoot d body 500", "wait 2");
        Assert.Equal(new[] { "1", "2", "1" }, Counter());
    }

    [Fact]
    public void CounterEstimatesWhenTheLocalPlayerIsAClient()
    {
        // With master off the local player is a client, so the kill is estimated and shown with a
        // ~ instead of being credited.
        Play("master off", Spawn("a", 60), "aim a", "shoot a body 100", "wait 2");
        Assert.False(World.Enemies[0].Alive);
        Assert.Contains(Log, l => l.Contains("[KILLCOUNTER] client=credited;estimated=true"));
        Assert.Equal(new[] { "~1", "0", "0" }, Counter());
        Assert.Equal(0, Credited);
    }

    [Fact]
    public void CounterClearsWhenTheLevelIsLeftAndHidesWhenOff()
    {
        Play(Spawn("a", 60), "shoot a body 100", "wait 2");
        Assert.Equal(new[] { "1", "0", "0" }, Counter());
        // Leaving and re-entering the level resets every count to zero.
        Play("level leave", "level enter", "wait 20");
        Assert.Equal(new[] { "0", "0", "0" }, Counter());
        Plugin.KillCounterEnabled.Value = false;
        Play("wait 1");
        // When switched off, the counter draws no labels at all.
        Assert.Empty(Counter());
    }

    [Fact]
    public void EachLocalHitDrawsANumberByKind()
    {
        // High health keeps the enemy alive, so each hit draws its own number, styled by limb
        // kind.
        Play(Spawn("a", 1000), "aim a", "shoot a body 12", "shoot a head 7", "shoot a plate 9", "wait 2");
        Assert.Contains(LabelsOf("12"), l => l.Contains("color=(0.91,0.925,0.92,1)"));
        Assert.NotEmpty(LabelsOf("14!"));
        Assert.Contains(LabelsOf("[0]"), l => l.Contains("color=(0.65,0.72,0.77,1)"));
    }

    [Fact]
    public void HitAboveThePrismaticThresholdDrawsPrismatic()
    {
        Plugin.DamageFxPrismaticThreshold.Value = 30f;
        Play(Spawn("a", 1000), "aim a", "shoot a body 30", "shoot a body 30.5", "wait 2");
        // A hit of exactly 30 is not above the threshold and draws the plain nine labels; 30.5
        // draws more, in more than four distinct colours.
        Assert.Equal(9, LabelsOf("30").Count());
        Assert.True(LabelsOf("30.5").Count() > 9);
        Assert.True(LabelsOf("30.5").Select(l => string.Join(",", Color(l).Take(3))).Distinct().Count() > 4);
    }

    [Fact]
    public void RunningDamageReachesTheFourTiers()
    {
        Plugin.DamageFxWhiteThreshold.Value = 10;
        Plugin.DamageFxSilverThreshold.Value = 20;
        Plugin.DamageFxGoldThreshold.Value = 30;
        Plugin.DamageFxDiamondThreshold.Value = 40;
        // A running damage of 9 stays under the white floor of 10 and draws in the base colour.
        Play(Spawn("a", 1000), "aim a", "shoot a body 9", "wait 1");
        Assert.Contains(LabelsOf("9"), l => l.Contains("color=(0.91,0.925,0.92,1)"));
        // Each hit of 10 lifts the running total to 19, 29, 39 and 49, crossing white, silver,
        // gold and diamond in turn.
        foreach (string tier in new[] { "1,1,1,1", "0.784,0.816,0.847,1", "0.941,0.761,0.29,1", "0.498,0.914,1,1" })
        {
            Play("shoot a body 10", "wait 1");
            Assert.Contains(LabelsOf("10"), l => l.Contains("color=(" + tier + ")"));
        }
    }

    [Fact]
    public void ApproachEffectSendsNumbersTowardTheViewer()
    {
        Play(Spawn("a", 1000), "aim a", "shoot a body 80", "wait 20");
        // Measures the last 80 label after it has drifted, then compares its size once the
        // approach effect is on.
        float drifting = Size(LabelsOf("80").Last());
        Plugin.DamageNumberApproachEffect.Value = true;
        Play("wait 1");
        Assert.True(Size(LabelsOf("80").Last()) > drifting * 1.2f);
    }

    [Fact]
    public void DamageNumbersSwitchedOffDrawNone()
    {
        Plugin.ShowDamageNumbers.Value = false;
        Play(Spawn("a", 1000), "aim a", "shoot a body 12", "shoot a body 80", "wait 2");
        Assert.Empty(LabelsOf("12"));
        Assert.Empty(LabelsOf("80"));
    }

    [Fact]
    public void FireAndPushDamageCarryTheirOrigin()
    {
        Play(Spawn("a", 1000), "aim a", "fire a 11", "push a 13", "wait 2");
        Assert.Contains(Log, l => l.Contains("[FEEDBACK] number=11;kind=Normal;origin=Fire;"));
        Assert.Contains(Log, l => l.Contains("[FEEDBACK] number=13;kind=Normal;origin=Push;"));
        Assert.NotEmpty(LabelsOf("11"));
    }

    [Fact]
    public void LethalHitClassification()
    {
        // A hit is credited only when the first argument is true, the second is finite and
        // positive, and the third is at or below zero; a third of 0.5 or a NaN second is refused.
        Assert.False(KillPolicy.ClassifyLethalHit(false, 10f, 0f, true, true).Credited);
        Assert.False(KillPolicy.ClassifyLethalHit(true, 0f, -5f, true, false).Credited);
        Assert.False(KillPolicy.ClassifyLethalHit(true, 10f, 0.5f, true, false).Credited);
        Assert.False(KillPolicy.ClassifyLethalHit(true, float.NaN, 0f, true, false).Credited);
        // With the fourth and fifth arguments both true the kill is a weakspot kill; with the
        // fourth false a credited kill is Normal.
        var weak = KillPolicy.ClassifyLethalHit(true, 10f, 0f, true, true);
        Assert.True(weak.Credited);
        Assert.Equal(KillKind.Weakspot, weak.Kind);
        Assert.Equal(KillKind.Normal, KillPolicy.ClassifyLethalHit(true, 10f, -3f, false, true).Kind);
    }

    [Fact]
    public void KillTierBoundaries()
    {
        var b = KillPolicy.ResolveTierBoundaries(120f, 1000f);
        // Health at the Minor floor counts as Elite, and health at the Boss floor counts as Boss;
        // infinite health falls back to Minor.
        Assert.Equal(KillTier.Minor, KillPolicy.ClassifyTier(119.9f, in b));
        Assert.Equal(KillTier.Elite, KillPolicy.ClassifyTier(120f, in b));
        Assert.Equal(KillTier.Elite, KillPolicy.ClassifyTier(999.9f, in b));
        Assert.Equal(KillTier.Boss, KillPolicy.ClassifyTier(1000f, in b));
        Assert.Equal(KillTier.Minor, KillPolicy.ClassifyTier(float.PositiveInfinity, in b));
        // A Boss floor at or under the Minor floor leaves no Elite band.
        var overlap = KillPolicy.ResolveTierBoundaries(500f, 300f);
        Assert.Equal(KillTier.Boss, KillPolicy.ClassifyTier(400f, in overlap));
        // A negative Minor floor falls back to 120.
        Assert.Equal(120f, KillPolicy.ResolveTierBoundaries(-1f, 1000f).Minor);
    }

    [Fact]
    public void DamageTierBoundaries()
    {
        var t = DamageFxPolicy.ResolveTiers(3000, 5000, 10000, 20000);
        // Each tier starts at its own floor: 2999 is None and 3000 is White. With the second
        // argument false, every value is None.
        Assert.Equal(DamageTier.None, DamageFxPolicy.TierFor(2999, true, in t));
        Assert.Equal(DamageTier.White, DamageFxPolicy.TierFor(3000, true, in t));
        Assert.Equal(DamageTier.Silver, DamageFxPolicy.TierFor(5000, true, in t));
        Assert.Equal(DamageTier.Gold, DamageFxPolicy.TierFor(19999, true, in t));
        Assert.Equal(DamageTier.Diamond, DamageFxPolicy.TierFor(20000, true, in t));
        Assert.Equal(DamageTier.None, DamageFxPolicy.TierFor(20000, false, in t));
        // A lower tier set above a higher one is pressed back, so every tier stays reachable in order.
        var inverted = DamageFxPolicy.ResolveTiers(9000, 5000, 10000, 20000);
        // Here White is set to 9000, above Silver at 5000, and a value of 9000 reads as Silver.
        Assert.Equal(DamageTier.Silver, DamageFxPolicy.TierFor(9000, true, in inverted));
    }

    [Fact]
    public void OneCreditPerEnemyLifeThoughEveryDeathHookCompletes()
    {
        Play(Spawn("a", 60), "aim a", "shoot a body 100", "wait 2");
        Assert.Equal(1, Credited);
        Assert.Single(LabelsOf("击杀确认"), l => !l.Contains("color=(0,0,0"));
        Assert.Equal(new[] { "1", "0", "0" }, Counter());
        // Brought back without a new spawn, the same enemy is not credited twice.
        var a = World.Enemies[0];
        // The enemy is revived by setting its fields directly, with no spawn, so it is still the
        // same life.
        a.Alive = true;
        a.Damage.Health = 60f;
        Play("shoot a body 100", "wait 1");
        Assert.Equal(1, Credited);
        // A real respawn (Setup) starts a new life that can be credited.
        Play("setup a", "shoot a body 100", "wait 1");
        Assert.Equal(2, Credited);
    }

    [Fact]
    public void DespawnWithUnreadableDamageReleasesTheRememberedIdentity()
    {
        Play(Spawn("a", 60), "aim a", "shoot a body 100", "wait 1");
        var a = World.Enemies[0];
        var damage = a.Damage;
        // Despawning with a null damage reference must still release the remembered identity and
        // log no skip.
        a.Damage = null!;
        a.OnDeSpawn();
        Assert.DoesNotContain(Log, l => l.Contains("identity=release-skipped"));
        // The same damage base back in play without a spawn (a reused pointer) can be credited again.
        a.Damage = damage;
        a.gameObject.SetActive(true);
        a.Alive = true;
        damage.Health = 60f;
        Play("shoot a body 100", "wait 1");
        // The second credit shows that the identity was released at despawn.
        Assert.Equal(2, Credited);
    }
}

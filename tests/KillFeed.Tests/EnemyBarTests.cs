/*
 * Drives the focused-enemy bar through scripted play and reads back the recorded draw lines. Each
 * test spawns enemies, aims, waits some frames, then filters Drawn and Labels: Rects pulls the
 * rect of bar strips by colour, Outline the colours of the focus outline strips, Shows looks for a
 * label. Config values set on Plugin between Play calls take effect on the following frames. The
 * last four tests call BarPolicy, EnemyNamePolicy and FocusOutlinePolicy directly with worked
 * inputs.
 */
using Enemies;
using SelroTra.GTFOKillFeed;
using Stubs;
using Xunit;

namespace KillFeed.Tests;

/// <summary>The focused-enemy health bar: focus, colours, ghost, anchor, tags, stagger line, outline and names.</summary>
public sealed class EnemyBarTests : GameTest
{
    public EnemyBarTests(GameFixture fixture) : base(fixture) { }

    /// <summary>
    /// A 100-health Striker ten units ahead with a normal chest limb and a head weakspot; the
    /// weakspot, stagger and outline tests need both limbs.
    /// </summary>
    private const string Striker = "spawn a Striker data=1 health=100 at=0,0,10 limb=body:normal:Chest:1 limb=head:weakspot:Head:1.6";
    /// <summary>
    /// Fill colours per health band plus the ghost strip; Rects matches each as the leading three
    /// channels followed by a comma, so the alpha never matters.
    /// </summary>
    private const string Base = "0.91,0.925,0.922", Yellow = "0.902,0.722,0.298", Red = "0.937,0.298,0.298", Ghost = "0.659,0.69,0.698";
    /// <summary>
    /// Colour of a damage number whose hit caused a stagger.
    /// </summary>
    private const string StaggerInk = "0.471,0.863,0.627";

    /// <summary>
    /// The names file sits beside the plugin's config; tests that write it delete it in finally so
    /// later tests start with raw names.
    /// </summary>
    private string NamesPath => Path.Combine(Path.GetDirectoryName(Host.ConfigPath)!, EnemyNames.FileName);

    // Full-colour bar rects ("x,y,w,h") drawn in one colour.
    private IEnumerable<string> Rects(string rgb) => Drawn
        .Where(l => l.StartsWith("texture whiteTexture") && l.Contains("color=(" + rgb + ","))
        .Select(l => Inside(l, "rect"));

    // Colours of the focus outline's strips: the only bar rects drawn at the full 0.55 opacity.
    private List<string> Outline() => Drawn
        .Where(l => l.StartsWith("texture whiteTexture") && l.Contains(",0.55) "))
        .Select(l => Inside(l, "color")).Select(rgba => rgba[..rgba.LastIndexOf(',')]).ToList();

    /// <summary>
    /// True when any recorded label contains the text.
    /// </summary>
    private bool Shows(string text) => LabelsOf(text).Any();

    [Fact]
    public void AimedEnemyGetsNameNumbersBandColoursAndAGhostAfterAHit()
    {
        Play("spawn a Striker data=1 health=100 at=0,0,10 limb=body:normal:Chest:1", "aim a", "wait 30");
        Assert.True(Shows("Striker") && Shows("100 / 100"));
        // Full health fills the whole 200 px in the base colour, centred on the 1920 px screen: x
        // = (1920 − 200) / 2 = 860.
        Assert.Contains("860,436.4,200,5", Rects(Base));

        Play("shoot a body 40", "wait 1");
        Assert.True(Shows("60 / 100"));
        // 60 of 100 left fills 0.6 × 200 = 120 px, and at the default thresholds 60 % falls in the
        // yellow band.
        Assert.Contains("860,436.4,120,5", Rects(Yellow));
        // One frame after the hit the ghost still covers part of the lost health, so it is wider
        // than the 120 px fill.
        var ghost = Assert.Single(Rects(Ghost));
        Assert.True(float.Parse(ghost.Split(',')[2]) > 120f, ghost);

        // A red threshold of 60 puts exactly 60 % in red, since a band includes its threshold; by
        // the end of the 30-frame wait the ghost has gone.
        Plugin.EnemyBarRedThresholdPercent.Value = 60f;
        Play("wait 30");
        Assert.Contains("860,436.4,120,5", Rects(Red));
        Assert.Empty(Rects(Ghost));
    }

    [Fact]
    public void AWallInFrontOrADistancePastTheLimitDrawsNoBar()
    {
        // The wall sits at z = 5, between the origin and the Striker at z = 10, so no bar is
        // drawn.
        Play("spawn a Striker data=1 health=100 at=0,0,10 limb=body:normal:Chest:1", "wall 0,1,5 4,4,0.2", "aim a", "wait 30");
        Assert.False(Shows("Striker"));

        // The Runner is 70 units away, past the default distance limit; raising the limit to 80
        // brings its bar back without aiming again.
        Play("spawn b Runner data=2 health=100 at=0,0,-70 limb=body:normal:Chest:1", "aim b", "wait 10");
        Assert.False(Shows("Runner"));
        Plugin.EnemyBarMaxDistance.Value = 80f;
        Play("wait 10");
        Assert.True(Shows("Runner"));
    }

    [Fact]
    public void ScreenAnchorPutsTheBarAtTheScreenFraction()
    {
        // The Screen anchor places the bar at a fraction of the screen height instead of following
        // the enemy.
        Plugin.EnemyBarAnchor.Value = "Screen";
        Plugin.EnemyBarScreenAnchor.Value = 0.25f;
        Play(Striker, "aim a", "wait 30");
        // 0.25 x 1080 plus the -8 px vertical offset, centred on the 1920 px screen.
        Assert.Contains("860,262,200,5", Rects(Base));
    }

    [Fact]
    public void WeakspotAndFoamTagsFollowTheirSwitchAndTheGlueGun()
    {
        // The weakspot tag shows by default and disappears one frame after its switch is turned
        // off.
        Play(Striker, "aim a", "wait 30");
        Assert.True(Shows("[头2×]"));
        Plugin.EnemyBarShowWeakspotPart.Value = false;
        Play("wait 1");
        Assert.False(Shows("[头2×]"));

        // Glue tolerance 10 needs four blobs; the glue gun wins over the weakspot switch.
        Play("glue on", "wait 1");
        Assert.True(Shows("[结沫*4]"));
        // Turning the glue gun off removes every foam label.
        Play("glue off", "wait 1");
        Assert.DoesNotContain(Labels, l => l.Contains("结沫"));
    }

    [Fact]
    public void StaggerLineFollowsItsSwitch()
    {
        Play(Striker, "aim a", "wait 30");
        // The stagger line shows the body group's limit and the 25-point budget that the
        // staggering-hit test relies on.
        Assert.True(Shows("[躯体：40][普通(阈值)：25]"));
        Plugin.EnemyBarShowStaggerLine.Value = false;
        Play("wait 1");
        Assert.DoesNotContain(Labels, l => l.Contains("躯体"));
    }

    [Fact]
    public void AStaggeringHitShowsItsShareInGreen()
    {
        // A single 10-point hit stays under the 25 budget, so its number is not drawn in the
        // stagger colour.
        Play(Striker, "aim a", "wait 30", "shoot a body 10", "wait 1");
        Assert.DoesNotContain(Labels, l => l.StartsWith("label \"10\"") && l.Contains(StaggerInk));
        // 10 + 20 passes the 25 budget: a Light hitreact.
        Play("shoot a body 20", "wait 1");
        // The log marks the staggering hit, and its 20-point number is drawn in the stagger
        // colour.
        Assert.Contains(Log, l => l.Contains("[DN] stagger=green") && l.Contains("type=3"));
        Assert.Contains(Labels, l => l.StartsWith("label \"20\"") && l.Contains("color=(" + StaggerInk));
    }

    [Fact]
    public void OutlineIsOrangeOnTheBackRedOnAWeakspotPrismaticOnBoth()
    {
        // Aimed at the chest from the front, the hit is neither on the back nor on a weakspot, so
        // no outline strips are drawn.
        Play(Striker, "aim a", "wait 30");
        Assert.Empty(Outline());
        // Aiming 1.6 higher lands on the head weakspot, which gives four strips in a single
        // colour.
        Play("aim a up=1.6", "wait 1");
        Assert.Equal(Enumerable.Repeat("0.898,0.282,0.302", 4), Outline());
        // turn a faces the Striker away, so the chest hit is on its back.
        Play("turn a", "aim a", "wait 1");
        Assert.Equal(Enumerable.Repeat("1,0.541,0.118", 4), Outline());
        // A weakspot on the back gives the prismatic outline: 20 strips with at least ten distinct
        // colours.
        Play("aim a up=1.6", "wait 1");
        var foil = Outline();
        Assert.Equal(20, foil.Count);
        Assert.True(foil.Distinct().Count() >= 10, string.Join(" ", foil));
    }

    [Fact]
    public void ANameOverrideWrittenWhileRunningRenamesTheBarAndTheNextCard()
    {
        try
        {
            // Data block 7 is the id the override rule written below names.
            Play("spawn a Shade data=7 health=100 at=0,0,10 limb=body:normal:Chest:1", "aim a", "wait 30");
            Assert.True(Shows("Shade"));
            // The file command writes the rule while the game runs; 40 frames are left for the
            // reload before checking the bar.
            Play("file " + EnemyNames.FileName + " [{\"DataBlockId\":7,\"RawName\":\"Shade\",\"DisplayName\":\"Wraith\"}]", "wait 40");
            Assert.True(Shows("Wraith"));
            // Killing the Shade puts a card on the feed that already carries the new name.
            Play("shoot a body 100", "wait 2");
            Assert.Contains(Labels, l => l.Contains("/   Wraith\""));
        }
        finally { File.Delete(NamesPath); }
    }

    [Fact]
    public void ABadNamesFileKeepsTheRulesAndRemovingItDropsThem()
    {
        try
        {
            // DataBlockId 0 makes the rule match any id with the raw name Shade.
            Play("spawn a Shade data=7 health=100 at=0,0,10 limb=body:normal:Chest:1", "aim a",
                "file " + EnemyNames.FileName + " [{\"DataBlockId\":0,\"RawName\":\"Shade\",\"DisplayName\":\"Wraith\"}]", "wait 40");
            Assert.True(Shows("Wraith"));
            // Invalid JSON is rejected and logged, and the Wraith rule from the previous file
            // stays in force.
            Play("file " + EnemyNames.FileName + " {broken", "wait 40");
            Assert.True(Shows("Wraith"));
            Assert.Contains(Log, l => l.Contains("[NAMES]") && l.Contains("kept the previous rules"));
        }
        finally { File.Delete(NamesPath); }
        // Runs after finally has deleted the file: with no file the rules are dropped and the raw
        // name returns.
        Play("wait 40");
        Assert.True(Shows("Shade"));
    }

    [Fact]
    public void ADeadEnemyInFrontDoesNotHideTheLivingOneBehind()
    {
        // Without corpse effects the dead enemy's hitboxes stay where it fell.
        Plugin.CorpseEffects.Value = false;
        // The Striker's chest is scaled 1.3 and lies between the origin and the Runner at z = 20,
        // so the aim ray meets the corpse first.
        Play("spawn a Striker data=1 health=100 at=0,0,10 limb=body:normal:Chest:1.3",
            "spawn b Runner data=2 health=100 at=0,0,20 limb=body:normal:Chest:1", "shoot a body 100", "aim b", "wait 10");
        Assert.True(Shows("Runner"));
        // EnemyHits of two shows the ray met both enemies, yet the focus passed over the dead one.
        Assert.Equal(2, EnemyFocus.EnemyHits);
    }

    [Fact]
    public void StaggerLineGroupsByBodyPartKeepsTheLargestLimitAndNeedsABreakHitreact()
    {
        Play("spawn a Striker data=1 health=100 at=0,0,10 limb=arm:normal:ArmUpperLeft:1.3 limb=leg:normal:LegLowerRight:0.5 limb=body:normal:Chest:1 limb=head:weakspot:Head:1.6");
        // Limb order follows the spawn line: 0 arm, 1 leg, 2 chest, 3 head.
        var limbs = World.Enemies[0].Damage.DamageLimbs;
        // Raising the arm's limit to 60 makes it the largest in its group.
        limbs[0].m_healthMax = 60f;
        // The chest now breaks with no hitreact, which drops it from the stagger line.
        limbs[2].HitreactOnLimbDestruction = ES_HitreactType.None;
        Play("aim a", "wait 30");
        // Arm 60 beats leg 40; the chest breaks without a hitreact and the head is in no group.
        Assert.True(Shows("[四肢：60][普通(阈值)：25]"));
    }

    [Fact]
    public void HealthBandsIncludeTheirThresholdAndAReversedRedFoldsIntoYellow()
    {
        // Yellow at 50 and red at 25 on health fractions: 0.75 is base, 0.5 is yellow because the
        // threshold is included, 0.25 is red.
        Assert.Equal(BarPolicy.HealthBand.Base, BarPolicy.HealthColorBand(0.75f, 50f, 25f));
        Assert.Equal(BarPolicy.HealthBand.Yellow, BarPolicy.HealthColorBand(0.5f, 50f, 25f));
        Assert.Equal(BarPolicy.HealthBand.Red, BarPolicy.HealthColorBand(0.25f, 50f, 25f));
        // With red 50 above yellow 30 the red threshold folds down to 30: 0.4 stays base and 0.3
        // is red, leaving no yellow band.
        Assert.Equal(BarPolicy.HealthBand.Base, BarPolicy.HealthColorBand(0.4f, 30f, 50f));
        Assert.Equal(BarPolicy.HealthBand.Red, BarPolicy.HealthColorBand(0.3f, 30f, 50f));
        // NaN health reads as base.
        Assert.Equal(BarPolicy.HealthBand.Base, BarPolicy.HealthColorBand(float.NaN, 50f, 25f));
    }

    [Fact]
    public void NameRulesGoIdThenAnyIdThenDefaultThenRawName()
    {
        // Rule order does not pick the winner: the exact-id Seven rule is listed after the any-id
        // rule yet wins for id 7.
        var rules = new[]
        {
            new EnemyNameRule { DataBlockId = 0, RawName = "Shade", DisplayName = "Any" },
            new EnemyNameRule { DataBlockId = 7, RawName = "Shade", DisplayName = "Seven" },
            new EnemyNameRule { DataBlockId = 8, RawName = "Shade", DisplayName = " " },
            new EnemyNameRule { DataBlockId = 0, RawName = "Unknown", DisplayName = "Nameless" },
        };
        // Per-id defaults are consulted only after the rules, and a blank default counts as none.
        var defaults = new Dictionary<uint, string> { [9] = "Default", [10] = " " };
        Assert.Equal("Seven", EnemyNamePolicy.Resolve(7, "Shade", rules, defaults));
        // Id 8's rule has a blank display name, so it is skipped and the any-id rule answers.
        Assert.Equal("Any", EnemyNamePolicy.Resolve(8, "Shade", rules, defaults));
        // No rule names id 9, but the any-id Shade rule still beats the id 9 default.
        Assert.Equal("Any", EnemyNamePolicy.Resolve(9, "Shade", rules, defaults));
        // Raw names match case-sensitively: shade matches no rule, so the default for 9 is used.
        Assert.Equal("Default", EnemyNamePolicy.Resolve(9, "shade", rules, defaults));
        // Id 10's default is blank, so the raw name itself is shown.
        Assert.Equal("Ghoul", EnemyNamePolicy.Resolve(10, "Ghoul", rules, defaults));
        // A blank raw name is matched as Unknown.
        Assert.Equal("Nameless", EnemyNamePolicy.Resolve(11, " ", rules, defaults));
    }

    [Fact]
    public void OutlineKindsAndTheBackHemisphere()
    {
        // No back and no weakspot classify as None, and ShouldDraw(false, …) refuses even
        // Prismatic.
        Assert.Equal(FocusOutlineKind.None, FocusOutlinePolicy.Classify(false, false));
        Assert.False(FocusOutlinePolicy.ShouldDraw(false, FocusOutlineKind.Prismatic));
        // Enemy facing +z: a hit at its position or straight above is not on the back; just behind is.
        Assert.False(FocusOutlinePolicy.IsBehind(FocusOutlinePolicy.DirectionDot(0f, 0f, 1f, 0f, 0f, 0f)));
        Assert.False(FocusOutlinePolicy.IsBehind(FocusOutlinePolicy.DirectionDot(0f, 0f, 1f, 0f, 2f, 0f)));
        // IsBehind needs a strictly negative dot; −0.01 on z is enough.
        Assert.True(FocusOutlinePolicy.IsBehind(FocusOutlinePolicy.DirectionDot(0f, 0f, 1f, 0f, 2f, -0.01f)));
        // DirectionDot normalises the offset, so five units straight behind give exactly −1.
        Assert.Equal(-1f, FocusOutlinePolicy.DirectionDot(0f, 0f, 1f, 0f, 0f, -5f), 4);
    }
}

/*
 * Tests the parts under the simulation by building them directly rather than through a Sim: the
 * card dealer's eligibility and rarity weights, cover queries on discs and capsules, the wave
 * director's phase clock and budget, and the enemy and shell pools. The director tests feed a
 * fixed DirectorDef and report spawns, removals and hurts by hand, so each phase change can be
 * pinned to an exact tick. The tick counts imply 60 ticks a second: the two-second lull ends on
 * the 120th Advance and a shell covering 100 at 300 a second lands after 20 ticks.
 */
using DeadGround.Content;
using DeadGround.Core;
using DeadGround.Director;
using DeadGround.Entities;
using DeadGround.Stats;
using DeadGround.Upgrades;

namespace DeadGround.Tests;

/// <summary>The rules the jobs rest on: dealing cards, cover, the director, the pools.</summary>
public class RuleTests
{
    /// <summary>
    /// The id doubles as the name, and every card carries one Damage add modifier; only rarity,
    /// stack cap, minimum level and weapon list vary. A null weapon list leaves the card open to
    /// the carbine the dealer below serves.
    /// </summary>
    private static UpgradeDef Card(string id, Rarity rarity, int maxStacks = 1, int minLevel = 1, string[]? weapons = null) =>
        new(id, id, "", rarity, UpgradeCategory.Offence, maxStacks, minLevel,
            [new Modifier(Stat.Damage, ModifierOp.Add, 1f, 0)], [], 0f, weapons);

    [Fact]
    public void TheDealerDrawsDistinctEligibleCardsByRarityWeight()
    {
        // Registry order fixes the indices the asserts use: stacked 0, late 1, other-gun 2,
        // own-gun 3, weightless 4, plain 5, crown 6.
        var registry = new UpgradeRegistry([
            Card("stacked", Rarity.Common, maxStacks: 2), Card("late", Rarity.Common, minLevel: 5),
            Card("other-gun", Rarity.Common, weapons: ["mortar"]), Card("own-gun", Rarity.Common, weapons: ["carbine", "mortar"]),
            Card("weightless", Rarity.Rare), Card("plain", Rarity.Uncommon), Card("crown", Rarity.Legendary),
        ]);
        // The zero third weight is what keeps the Rare card at index 4 out of every deal below.
        var progression = ProgressionDef.Default with { RarityWeights = [1f, 1f, 0f, 1f] };
        var dealer = new CardDealer(registry, progression, "carbine");
        var rng = new Pcg32(7, 0);
        var stacks = new int[registry.Count];
        // Room for up to five dealt indices; Deal returns how many it wrote.
        var into = new int[5];

        for (var round = 0; round < 20; round++)
        {
            var dealt = dealer.Deal(ref rng, 1, stacks, into);
            // At level 1 only 0, 3 and 5 qualify: late needs level 5, other-gun is mortar-only,
            // weightless has zero weight and the legendary is left out. All three come back every
            // round, so a deal never repeats a card.
            Assert.Equal([0, 3, 5], into[..dealt].Order());
        }

        stacks[0] = 2; // its stacks are used up
        // At level 5 late becomes eligible, and stacked drops out once its two stacks are taken.
        Assert.Equal([1, 3, 5], into[..dealer.Deal(ref rng, 5, stacks, into)].Order());
        // DealLegendary offers only the legendary card.
        Assert.Equal([6], into[..dealer.DealLegendary(ref rng, 1, stacks, into)]);

        stacks[6] = 1;
        // Once the one-stack legendary is held, nothing is left to deal.
        Assert.Equal(0, dealer.DealLegendary(ref rng, 1, stacks, into));
        // At level 1, with stacked used up, only own-gun and plain remain, so the count is 2.
        Assert.Equal(2, dealer.Deal(ref rng, 1, stacks, new int[2]));
    }

    [Fact]
    public void CoverStopsCirclesAtItsSurface()
    {
        // The first cover has both ends at one point, so it acts as a disc of radius 20; the
        // second is a vertical capsule from (300, 100) to (300, 300) with radius 10.
        var cover = new CoverField([new CoverDef(new Vec2(100, 100), new Vec2(100, 100), 20f),
            new CoverDef(new Vec2(300, 100), new Vec2(300, 300), 10f)]);

        // 125 − 100 = 25 is within 20 + 6 = 26, so it touches; at 127 the gap of 27 is too far.
        Assert.True(cover.Covers(new Vec2(125, 100), 6f));
        Assert.False(cover.Covers(new Vec2(127, 100), 6f));
        // 15 from the capsule's lower end is within 10 + 6.
        Assert.True(cover.Covers(new Vec2(285, 300), 6f));

        // Out along the line from the segment; along the fallback when the centre is on it.
        var inside = new Vec2(110, 100);
        // Pushed from the centre outward to 100 + 20 + 5 = 125.
        Assert.True(cover.PushOut(ref inside, 5f, Vec2.Zero));
        Assert.Equal(new Vec2(125, 100), inside);
        var onSegment = new Vec2(300, 200);
        // With the centre on the segment there is no outward direction, so the circle moves 10 + 5
        // = 15 along the fallback (0, −3): 200 − 15 = 185.
        Assert.True(cover.PushOut(ref onSegment, 5f, new Vec2(0, -3)));
        Assert.Equal(new Vec2(300, 185), onSegment);
        var clear = new Vec2(200, 200);
        // A circle touching nothing reports false.
        Assert.False(cover.PushOut(ref clear, 5f, Vec2.Right));

        // The first block along the path, and where the moving circle first touches it.
        Assert.Equal(0, cover.Hit(new Vec2(0, 100), new Vec2(400, 100), 5f, out var stop));
        Assert.Equal(75f, stop.X, 3);
        // Against the capsule it stops at 300 − 10 − 5 = 285.
        Assert.Equal(1, cover.Hit(new Vec2(250, 200), new Vec2(350, 200), 5f, out stop));
        Assert.Equal(new Vec2(285, 200), stop);
        // A clear path returns −1, with stop set to the path's end.
        Assert.Equal(-1, cover.Hit(new Vec2(0, 0), new Vec2(400, 0), 5f, out stop));
        Assert.Equal(new Vec2(400, 0), stop);

        // Against the capsule's face, the way along it that is nearer the heading.
        Assert.Equal(new Vec2(0, 1), cover.Around(new Vec2(285, 200), 5f, new Vec2(1, 0.2f)));
        Assert.Equal(new Vec2(0, -1), cover.Around(new Vec2(285, 200), 5f, new Vec2(1, -0.2f)));
        // Away from every cover there is no way around, so the result is zero.
        Assert.Equal(Vec2.Zero, cover.Around(new Vec2(200, 200), 5f, Vec2.Right));
    }

    /// <summary>
    /// Wave budget is max(3, 0.5 × 10) = 5 points. Spawns come every 0.5 s (30 ticks) over a 1.5 s
    /// release, so three bursts split the wave's 6 bodies two at a time. A hurt holds bursts off
    /// for 0.75 s (45 ticks), the lull lasts 2 s and a wave times out after 10 s. MaxEnemies 4 caps
    /// the live count.
    /// </summary>
    private static DirectorDef Director => new(
        BudgetBase: 10f, BudgetPerMinute: 0f, BudgetPerMinuteSquared: 0f, MaxEnemies: 4, SuppressionSeconds: 0.75f,
        SpawnIntervalSeconds: 0.5f, MaxSpawnsPerWave: 6, SpawnRadius: 100f, SpawnRadiusJitter: 0f, WaveFraction: 0.5f,
        MinimumWaveCost: 3f, ReleaseSeconds: 1.5f, ClearedFraction: 0.25f, WaveTimeoutSeconds: 10f, LullSeconds: 2f,
        LullSecondsPerMinute: 0f, MinimumLullSeconds: 1f);

    private static void Advance(WaveDirector director, int ticks)
    {
        for (var k = 0; k < ticks; k++)
        {
            // Each call is one tick of the director's clock.
            director.Advance();
        }
    }

    [Fact]
    public void TheDirectorReleasesAWaveInBurstsWithinItsCaps()
    {
        // Two waves an act, so the second clear brings the boss.
        var director = new WaveDirector(Director, ContentPack.Default.Enemies, 2);
        Advance(director, 119);
        // WaveSize takes the live count and returns how many to spawn now; during the lull it is
        // zero.
        Assert.Equal((WavePhase.Lull, 0), (director.Phase, director.WaveSize(0)));

        // The lull's two seconds are up: a wave of max(3, 0.5 × 10) points, 6 bodies over 3 bursts.
        director.Advance();
        Assert.Equal((WavePhase.Release, 2), (director.Phase, director.WaveSize(0)));
        // Three alive leaves room for one under the cap of 4.
        Assert.Equal(1, director.WaveSize(3)); // the floor holds 4
        // Each call records a spawn of archetype 0; the second argument is a scale, 1 for a
        // full-sized body.
        director.NoteSpawned(0, 1f);
        director.NoteSpawned(0, 1f);
        director.Advance();
        // The next burst is due 30 ticks after the first.
        Assert.Equal(0, director.WaveSize(0)); // between bursts

        // Hurt, the next burst is held off; the one after it brings what is left of the count.
        director.NotePlayerHurt();
        // The 45-tick hold outlasts the burst due 30 ticks after the first one.
        Advance(director, 29);
        Assert.Equal(0, director.WaveSize(0));
        Advance(director, 30);
        // The burst that follows brings the 6 − 2 = 4 bodies the wave still owes.
        Assert.Equal(4, director.WaveSize(0));
        Assert.True(director.HasRoom(2));
        director.NoteSpawned(2, 1f); // a charger costs 3: the wave's 5 points are spent
        Assert.False(director.HasRoom(2));
        // Two runners at 1 each plus the charger's 3 spends the budget: 1 + 1 + 3 = 5.
        Assert.Equal(5f, director.SpentBudget);
    }

    [Fact]
    public void AWaveIsClearedByLiveCostOrTimeoutAndTheActsWavesBringTheBoss()
    {
        var director = new WaveDirector(Director, ContentPack.Default.Enemies, 2);
        // 120 ticks end the lull and start the release.
        Advance(director, 120);
        for (var k = 0; k < 4; k++)
        {
            director.NoteSpawned(0, 1f);
        }
        // 90 more ticks end the 1.5 s release and move the wave to Hold.
        Advance(director, 90);
        Assert.Equal(WavePhase.Hold, director.Phase);

        director.NoteRemoved(0, 1f);
        director.NoteRemoved(0, 1f);
        // Two of four costs removed leaves half, above the 0.25 cleared fraction, so the wave
        // holds.
        Advance(director, 5);
        Assert.Equal((WavePhase.Hold, 0), (director.Phase, director.WavesCleared));
        director.NoteRemoved(0, 1f); // one of four left: a quarter of what it spent
        // The clear takes effect on the next tick.
        director.Advance();
        Assert.Equal((WavePhase.Lull, 1), (director.Phase, director.WavesCleared));

        // The second wave never dies: it times out ten seconds after it began, and the boss comes.
        Advance(director, 120);
        Assert.Equal(WavePhase.Release, director.Phase);
        director.NoteSpawned(0, 1f);
        // 599 ticks is one short of the 600-tick timeout counted from the release's start.
        Advance(director, 599);
        Assert.Equal(WavePhase.Hold, director.Phase);
        director.Advance();
        // The timeout counts as a clear; with the act's two waves done the phase turns to Boss.
        Assert.Equal((WavePhase.Boss, 2), (director.Phase, director.WavesCleared));
        // No bodies are released while the boss is up.
        Assert.Equal(0, director.WaveSize(0));

        director.BeginAct(1);
        // A new act resets the phase, clock and spent budget, but WavesCleared keeps its count.
        Assert.Equal((WavePhase.Lull, 0, 0f, 2), (director.Phase, director.Clock, director.SpentBudget, director.WavesCleared));
    }

    [Fact]
    public void TheDirectorPicksOnlyKindsWhoseMinuteHasCome()
    {
        var enemies = ContentPack.Default.Enemies;
        // Built with one wave an act, though the waves do not matter to archetype picks.
        var director = new WaveDirector(Director, enemies, 1);
        var rng = new Pcg32(3, 0);
        var picked = new HashSet<int>();
        for (var k = 0; k < 200; k++)
        {
            picked.Add(director.PickArchetype(ref rng));
        }
        // At minute zero the default content allows only runners, so 200 picks never yield another
        // kind.
        Assert.Equal([enemies.IndexOf("runner")], picked); // the others' first minutes have not come

        // Two minutes at 60 ticks a second.
        Advance(director, 2 * 60 * 60);
        for (var k = 0; k < 400; k++)
        {
            picked.Add(director.PickArchetype(ref rng));
        }
        // After two minutes every non-boss kind has been picked at least once in 400 draws.
        Assert.Equal(6, picked.Count); // every kind but the bosses
    }

    [Fact]
    public void PoolsRemoveBySwappingTheLastEntryIn()
    {
        // Capacity 3, so the fourth Add fails with −1.
        var enemies = new EnemyPool(3);
        var def = ContentPack.Default.Enemies[0];
        var elites = ContentPack.Default.Enemies.Elites;
        enemies.Add(new Vec2(1, 0), 0, def, EnemyElite.None, elites, 1f);
        enemies.Add(new Vec2(2, 0), 0, def, EnemyElite.Armoured, elites, 1f);
        // Add returns the slot it filled; the extra 0.5 is the body's scale and the final 1 its
        // generation.
        Assert.Equal(2, enemies.Add(new Vec2(3, 0), 0, def, EnemyElite.Hasted, elites, 0.5f, 1));
        Assert.Equal(-1, enemies.Add(Vec2.Zero, 0, def, EnemyElite.None, elites, 1f));

        // Removal moves the last entry into the freed slot, so slot 0 now holds the third body and
        // the count drops to 2.
        enemies.RemoveAt(0);
        Assert.Equal(2, enemies.Count);
        // Ids follow the order of adds, so the third body's id of 3 travels with it into slot 0.
        Assert.Equal((new Vec2(3, 0), 3L, EnemyElite.Hasted, (byte)1), (enemies.Position[0], enemies.Id[0], enemies.Elite[0], enemies.Generation[0]));
        // Scale halves both health and radius, the elite health multiplier also applies to a
        // hasted body, and haste multiplies speed.
        Assert.Equal((def.MaxHealth * 0.5f * elites.HealthMultiplier, def.Radius * 0.5f, def.Speed * elites.HastedSpeedMultiplier),
            (enemies.Health[0], enemies.Radius[0], enemies.Speed[0]));
        // The armoured body in slot 1 is untouched and keeps its armour reduction.
        Assert.Equal((def.MaxHealth * elites.HealthMultiplier, elites.ArmouredReduction), (enemies.Health[1], enemies.Armour[1]));

        // A shell lands on its mark after distance / speed.
        var shells = new ShellPool(2);
        // 100 at 300 a second is a third of a second, which is 20 ticks.
        Assert.True(shells.Add(Vec2.Zero, new Vec2(100, 0), 0, 300f, 5f, 20f));
        Assert.Equal(20, shells.TicksLeft[0]);
        // The stored velocity over those 20 ticks carries the shell exactly onto its target.
        Assert.Equal(new Vec2(100, 0), shells.Position[0] + (shells.Velocity[0] * (20 * GameTime.SecondsPerTick)));
    }
}

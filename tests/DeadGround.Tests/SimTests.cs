/*
 * Tests whole runs through the Sim's public surface: construction from a seed and content,
 * stepping with input frames, draining events, snapshots, card choices and the end-of-run record.
 * Content comes from TestContent.Pack with JSON documents edited per test; the Sturdy config and
 * the Empty edit are shared with the effect tests to make the player hard to kill or keep spawns
 * out of reach. Most tests step a run until a predicate holds or a tick limit passes, then assert
 * on the final state and on the events gathered along the way.
 */
using System.Text.Json.Nodes;
using DeadGround.Content;
using DeadGround.Core;
using DeadGround.Director;
using DeadGround.Entities;
using DeadGround.Run;
using DeadGround.Upgrades;

namespace DeadGround.Tests;

/// <summary>The jobs a run offers, through <see cref="Sim"/> as a shell drives it.</summary>
public class SimTests
{
    /// <summary>
    /// A million health lets hunts of thousands of ticks run without the player dying.
    /// </summary>
    internal static readonly SimConfig Sturdy = SimConfig.Default with { PlayerMaxHealth = 1_000_000f };

    /// <summary>Waves that never come: nothing spawns, so the player has the floor alone.</summary>
    internal static void Empty(Dictionary<string, JsonNode> documents) => documents["director.json"]["spawnRadius"] = 5000;

    [Fact]
    public void ARunStartsAtTheCentreOfTheArenaPathAndBossesItsSeedDraws()
    {
        var pack = ContentPack.Default;
        // A seed alone uses the default content pack, as the comparison with the explicit pack
        // shows.
        var sim = new Sim(5);
        var again = new Sim(5, pack);

        Assert.Equal((SimStatus.Running, 1, 0), (sim.Status, sim.Act, sim.Tick));
        Assert.Equal(pack.Arenas[sim.Arenas[0]].Centre, sim.PlayerPosition);
        // The same seed with the same content draws the same arenas and bosses.
        Assert.Equal(sim.Arenas.ToArray(), again.Arenas.ToArray());
        Assert.Equal(sim.Bosses.ToArray(), again.Bosses.ToArray());
        Assert.NotEqual(sim.Arenas[0], sim.Arenas[1]); // one shuffle of two arenas for the first two acts

        var seeds = Enumerable.Range(1, 16).Select(seed => new Sim((ulong)seed)).ToList();
        // Across seeds 1 to 16 both arenas and both bosses turn up in the first act's slot, so the
        // draw depends on the seed.
        Assert.Equal(2, seeds.Select(run => run.Arenas[0]).Distinct().Count());
        Assert.Equal(2, seeds.Select(run => run.Bosses[0]).Distinct().Count());

        var chosen = new Sim(5, pack, weapon: 1, arena: 1);
        // Choosing an arena fixes it for every act, and the run starts at that arena's centre.
        Assert.Equal([1, 1, 1], chosen.Arenas.ToArray());
        Assert.Equal(new Vec2(900, 800), chosen.PlayerPosition);
        // Health starts at the configured max.
        Assert.Equal(250f, new Sim(5, SimConfig.Default with { PlayerMaxHealth = 250f }).PlayerHealth);
    }

    [Fact]
    public void ThePlayerMovesIsStoppedByTheEdgeAndCoverAndDodgesOnACooldown()
    {
        var pack = TestContent.Pack(Empty);
        var yard = new Sim(1, pack, 0, 0);
        // Ten seconds of running right press the player against the arena edge at x = 2000, so its
        // centre stops one player radius short.
        TestContent.Play(yard, 600, _ => new InputFrame(Vec2.Right, Vec2.Right, false, false));
        Assert.Equal(2000f - SimConfig.Default.PlayerRadius, yard.PlayerPosition.X);

        // Arena 1 has a cover disc of radius 70 centred on (450, 450).
        var depot = new Sim(1, pack, 0, 1);
        var disc = new Vec2(450, 450);
        var closest = float.MaxValue;
        TestContent.Play(depot, 400, run =>
        {
            closest = MathF.Min(closest, MathF.Sqrt(run.PlayerPosition.DistanceSquaredTo(disc)));
            // The player heads straight for the disc centre every tick, while closest records how
            // near it gets.
            return new InputFrame(disc - run.PlayerPosition, Vec2.Right, false, false);
        });
        // Cover holds it at 70 + 14 from the centre, with one unit of slack for the last step.
        Assert.InRange(closest, 70f + 14f - 0.01f, 70f + 14f + 1f);

        var dodger = new Sim(1, pack, 0, 0);
        dodger.Step(new InputFrame(Vec2.Right, Vec2.Right, false, true));
        Assert.True(dodger.IsInvulnerable);
        // The dodge's speed is 150 / 0.2, which is 750.
        Assert.Equal(150f / 0.2f, dodger.PlayerVelocity.X, 2);
        // After 1 + 11 ticks the dodge is over.
        TestContent.Play(dodger, 11);
        Assert.False(dodger.IsInvulnerable);
        dodger.Step(new InputFrame(Vec2.Right, Vec2.Right, false, true));
        // A dodge pressed during the cooldown is ignored.
        Assert.False(dodger.IsInvulnerable); // still cooling down
        // 60 more ticks let the cooldown run out, so the next dodge takes effect.
        TestContent.Play(dodger, 60);
        dodger.Step(new InputFrame(Vec2.Right, Vec2.Right, false, true));
        Assert.True(dodger.IsInvulnerable);
    }

    [Fact]
    public void VolleysFanOutHurtAndKillEnemiesAndStopOnCover()
    {
        // Three projectiles a volley, so one trigger pull fans out three shots.
        var pack = TestContent.Pack(documents => documents["weapons.json"]["weapons"]![0]!["projectileCount"] = 3, Sturdy);
        var sim = new Sim(2, pack, 0, 0);
        // Waits until something has spawned, so the hunting step below fires.
        TestContent.Play(sim, 2000, until: run => run.EnemyCount > 0);
        sim.Step(TestContent.Hunt(sim));
        // Checked right after a single step, so all three come from one volley.
        Assert.Equal(3, sim.ProjectileCount);

        var events = TestContent.Play(sim, 900, TestContent.Hunt);
        Assert.Contains(events, happened => happened.Kind == SimEventKind.EnemyHurt);
        Assert.True(sim.Kills > 0);

        var depot = new Sim(2, TestContent.Pack(Empty), 0, 1);
        var blocked = TestContent.Play(depot, 60, run => new InputFrame(Vec2.Zero, new Vec2(450, 450) - run.PlayerPosition, true, false))
            .First(happened => happened.Kind == SimEventKind.ShotBlocked);
        // Shots fired at the depot's cover disc are stopped 70 + 4 from its centre, to within a
        // unit.
        Assert.Equal(70f + 4f, MathF.Sqrt(blocked.Position.DistanceSquaredTo(new Vec2(450, 450))), 1);
    }

    [Fact]
    public void ALobbedWeaponLandsItsShellAtTheAimedRange()
    {
        var sim = new Sim(1, TestContent.Pack(Empty), 1, 0);
        // The fifth field is the aim range: aiming straight along +y from the arena-0 start at
        // (1000, 700) marks (1000, 900).
        sim.Step(new InputFrame(Vec2.Zero, new Vec2(0, 1), true, false, 200f));
        var target = new Vec2(1000, 700 + 200);
        Assert.Equal(target, sim.Snapshot().ShellTargets[0]);

        var landed = TestContent.Play(sim, 60).First(happened => happened.Kind == SimEventKind.ShellLanded);
        // The shell lands on the marked spot, and its event carries the value 70.
        Assert.Equal((target, 70f), (landed.Position, landed.Value));
    }

    [Fact]
    public void TheDirectorSendsTheActsWavesWithLullsBetweenThenTheBoss()
    {
        var sim = new Sim(1, Sturdy);
        var phases = new List<WavePhase>();
        // Records each change of phase; the player does nothing, and Sturdy keeps it alive until
        // the boss appears.
        var events = TestContent.Play(sim, 20_000, run =>
        {
            if (phases.Count == 0 || phases[^1] != run.WavePhase) phases.Add(run.WavePhase);
            return default;
        }, run => run.BossAlive);

        Assert.True(sim.BossAlive);
        Assert.Equal([WavePhase.Lull, WavePhase.Release, WavePhase.Hold, WavePhase.Lull], phases.Take(4));
        // Four waves cleared before the boss, with one arrival.
        Assert.Equal(4, events.Count(happened => happened.Kind == SimEventKind.WaveCleared));
        Assert.Single(events, happened => happened.Kind == SimEventKind.BossArrived);
    }

    [Theory]
    [InlineData("runner", EnemyState.Chase, SimEventKind.PlayerHurt)]
    [InlineData("lobber", EnemyState.Standoff, SimEventKind.ShellFired)]
    [InlineData("charger", EnemyState.Dash, SimEventKind.PlayerHurt)]
    [InlineData("orbiter", EnemyState.Orbit, SimEventKind.ShellFired)]
    [InlineData("shielder", EnemyState.Chase, SimEventKind.ShotBlocked)]
    public void EachArchetypeRunsItsMoves(string id, EnemyState state, SimEventKind attack)
    {
        // Only one enemy kind is left in the content, so every body on the floor behaves the same
        // way.
        var sim = new Sim(3, TestContent.Pack(documents => TestContent.OnlyEnemy(documents, id), Sturdy), 0, 0);
        var inState = false;
        var events = TestContent.Play(sim, 3000, run =>
        {
            // Any body in the expected state during any tick is enough.
            inState |= run.Snapshot().EnemyStates.Contains(state);
            // The player hunts only in the shielder row, whose check is a blocked shot; in every
            // other row it stands still and is attacked.
            return id == "shielder" ? TestContent.Hunt(run) : default;
        });

        Assert.True(inState);
        Assert.Contains(events, happened => happened.Kind == attack);
        // No other kind appears, not even through splits.
        Assert.All(Enumerable.Range(0, sim.EnemyCount), k => Assert.Equal(id, ContentPack.Default.Enemies[sim.Snapshot().EnemyTypes[k]].Id));
    }

    [Fact]
    public void SplittingKindsAndSplittingElitesLeaveSmallerBodies()
    {
        var blobs = new Sim(4, TestContent.Pack(documents => TestContent.OnlyEnemy(documents, "blob"), Sturdy), 0, 0);
        TestContent.Play(blobs, 3000, TestContent.Hunt, run => run.Kills > 0);
        // A blob's piece has 50 × 0.6 = 30 max health.
        Assert.Contains(50f * 0.6f, blobs.Snapshot().EnemyMaxHealth.ToArray());

        // Removal refunds what a body cost at its own scale (a whole blob costs 3 at 50 health), so when the wave
        // clears, what stands is within its cleared fraction.
        var held = false;
        // Runs until a Hold phase has been seen and then left, which is the wave clearing.
        TestContent.Play(blobs, 3000, TestContent.Hunt, run => (held |= run.WavePhase == WavePhase.Hold) && run.WavePhase != WavePhase.Hold);
        // A body's cost scales with its max health, for example a 30-health piece stands for 3 ×
        // 30 / 50 = 1.8.
        var standing = blobs.Snapshot().EnemyMaxHealth.ToArray().Sum(health => 3f * health / 50f);
        Assert.True(standing <= 0.2f * blobs.SpentBudget, $"{standing} of {blobs.SpentBudget} stands");

        var elites = new Sim(4, TestContent.Pack(documents =>
        {
            TestContent.OnlyEnemy(documents, "runner");
            // A chance of 1000 per minute capped at 1 from minute zero makes every eligible spawn
            // an elite.
            documents["enemies.json"]["elites"]!["chancePerMinute"] = 1000;
            documents["enemies.json"]["elites"]!["maxChance"] = 1;
            documents["enemies.json"]["elites"]!["firstMinute"] = 0;
        }, Sturdy), 0, 0);
        // Stops once a body with no elite type stands on the floor.
        TestContent.Play(elites, 5000, TestContent.Hunt, run => run.Snapshot().EnemyElites.Contains(EnemyElite.None));
        var world = elites.Snapshot();
        for (var k = 0; k < world.EnemyElites.Length; k++)
        {
            // Plain runners have 24 max health and elites 24 × 2.5 = 60.
            Assert.Equal(world.EnemyElites[k] == EnemyElite.None ? 24f : 24f * 2.5f, world.EnemyMaxHealth[k]);
        }
    }

    [Fact]
    public void KillsDropGemsWhoseXpPausesTheRunForCardsThatApplyWhenChosen()
    {
        var pack = TestContent.Pack(documents =>
        {
            TestContent.OnlyEnemy(documents, "runner"); // runners die at the player's feet, where their gems fall
            // Two cards replace the whole upgrade list, so both must be offered.
            documents["upgrades.json"] = JsonNode.Parse("""
            { "upgrades": [
              { "id": "sharp", "name": "Sharp", "rarity": "Common", "category": "Offence", "modifiers": [ { "stat": "Damage", "op": "Multiply", "value": 2 } ] },
              { "id": "sturdy", "name": "Sturdy", "rarity": "Common", "category": "Defence", "modifiers": [ { "stat": "MaxHealth", "op": "Add", "value": 50 } ] } ] }
            """)!;
        }, Sturdy);
        var sim = new Sim(6, pack, 0, 0);
        Assert.Throws<InvalidOperationException>(() => sim.ChooseUpgrade(0)); // nothing is on offer yet
        // Hunts until the first level-up pauses the run for a choice.
        var events = TestContent.Play(sim, 5000, TestContent.Hunt, run => run.AwaitingChoice);

        Assert.Equal((SimStatus.AwaitingUpgrade, 2), (sim.Status, sim.Level));
        Assert.Contains(events, happened => happened.Kind == SimEventKind.GemDropped);
        Assert.Contains(events, happened => happened.Kind == SimEventKind.GemCollected);
        Assert.Equal(["sharp", "sturdy"], sim.OfferedCards.ToArray().Select(card => card.Id).Order());
        var tick = sim.Tick;
        // A step while awaiting a choice returns the pending status and does not advance the tick.
        Assert.Equal(SimStatus.AwaitingUpgrade, sim.Step(TestContent.Hunt(sim)));
        Assert.Equal(tick, sim.Tick);
        // Only two cards are offered, so index 2 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => sim.ChooseUpgrade(2));

        var health = sim.PlayerHealth;
        // The offer order is not fixed, so the index of sturdy is looked up.
        var sturdy = sim.OfferedCards[0].Id == "sturdy" ? 0 : 1;
        sim.ChooseUpgrade(sturdy);
        // The MaxHealth card raises both the cap and current health by 50.
        Assert.Equal((Sturdy.PlayerMaxHealth + 50f, health + 50f), (sim.StatValue(DeadGround.Stats.Stat.MaxHealth), sim.PlayerHealth));
        // UpgradeStacks follows registry order, where sturdy is the second card.
        Assert.Equal(("sturdy", 1), (sim.UpgradesTaken[0].Id, sim.UpgradeStacks[1]));
    }

    [Fact]
    public void EachActsBossEndsItWithALegendaryOfferAndTheLastBossWinsTheRun()
    {
        // Two one-wave acts with weak bosses keep the whole run short.
        var pack = TestContent.Pack(documents => documents["progression.json"]["acts"] = JsonNode.Parse(
            """[ { "waves": 1, "bossHealth": 80 }, { "waves": 1, "bossHealth": 80 } ]"""), Sturdy);
        var sim = new Sim(7, pack);
        // Hunts until the first boss falls and the run pauses for its reward.
        var events = TestContent.Play(sim, 20_000, TestContent.Hunt, run => run.Status == SimStatus.AwaitingBossReward);

        Assert.Equal(SimStatus.AwaitingBossReward, sim.Status);
        Assert.Contains(events, happened => happened.Kind == SimEventKind.BossArrived);
        Assert.Contains(events, happened => happened.Kind == SimEventKind.BossKilled);
        Assert.All(sim.OfferedCards.ToArray(), card => Assert.Equal(Rarity.Legendary, card.Rarity));
        Assert.Equal((1, 1, false), (sim.ActsCleared, sim.BossesKilled, sim.BossAlive));

        // Taking the reward starts act 2 in the second drawn arena, back at its centre and in a
        // lull.
        sim.ChooseUpgrade(0);
        Assert.Equal((2, sim.Arenas[1]), (sim.Act, sim.ArenaIndex));
        Assert.Equal(pack.Arenas[sim.Arenas[1]].Centre, sim.PlayerPosition);
        Assert.Equal(WavePhase.Lull, sim.WavePhase);

        TestContent.Play(sim, 20_000, TestContent.Hunt);
        Assert.Equal((SimStatus.PlayerWon, 2, 2), (sim.Status, sim.ActsCleared, sim.BossesKilled));
        // Ends once the second boss falls, winning the run.
        Assert.Equal(sim.Level, sim.UpgradesTaken.Count); // a card for each level gained, and the boss's legendary

        // A pulse takes 7 a tick off the boss from its arrival, so it falls on the tick its first blow kills the player:
        // the run is lost, not won.
        var even = TestContent.Pack(documents =>
        {
            Empty(documents);
            documents["weapons.json"]["weapons"]![0]!["hooks"] = JsonNode.Parse(
                """[ { "on": "Tick", "effect": "PulseAroundPlayer", "radius": 5000, "fraction": 0.5, "everyTicks": 1 } ]""");
            // One act, so this boss is the last one.
            documents["progression.json"]["acts"] = JsonNode.Parse("""[ { "waves": 1, "bossHealth": 2140 } ]""");
        }, SimConfig.Default with { PlayerMaxHealth = 1f });
        var last = new Sim(2, even, 0, 0);
        TestContent.Play(last, 5000);
        // The boss is counted as killed, but the act is not cleared and the run is lost.
        Assert.Equal((SimStatus.PlayerDead, 1, 0), (last.Status, last.BossesKilled, last.ActsCleared));
    }

    [Theory]
    [InlineData("breaker", BossTelegraph.Slam, SimEventKind.BossSweep)]
    [InlineData("harrier", BossTelegraph.Crouch, SimEventKind.BossStrike)]
    public void BossesTelegraphTheirMovesAndTurnAtHalfHealth(string id, BossTelegraph move, SimEventKind attack)
    {
        var pack = TestContent.Pack(documents =>
        {
            // One wave and 2000 health leave the boss alive long enough to use its moves and pass
            // half health.
            documents["progression.json"]["acts"] = JsonNode.Parse("""[ { "waves": 1, "bossHealth": 2000 } ]""");
            var bosses = documents["bosses.json"]["bosses"]!.AsArray();
            // Drops the first boss whose id differs from the one under test.
            bosses.Remove(bosses.First(boss => (string)boss!["id"]! != id));
        }, Sturdy);
        var sim = new Sim(8, pack, 0, 0);
        var telegraphs = new HashSet<BossTelegraph>();
        var cracked = false;
        var events = TestContent.Play(sim, 30_000, run =>
        {
            var world = run.Snapshot();
            telegraphs.Add(world.Telegraph);
            // Only the breaker leaves cracks, as the later assert expects.
            cracked |= world.Cracks.Length > 0;
            return TestContent.Hunt(run);
        });

        Assert.Contains(move, telegraphs);
        Assert.Contains(events, happened => happened.Kind == attack);
        // The half-health turn happens exactly once.
        Assert.Single(events, happened => happened.Kind == SimEventKind.BossPhase);
        Assert.Equal(id == "breaker", cracked);
        // A single act, so killing the boss wins the run.
        Assert.Equal(SimStatus.PlayerWon, sim.Status);
    }

    [Fact]
    public void ThePlayerDiesAtZeroHealthAndTheRecordSaysHowTheRunWent()
    {
        // 40 health lets the default enemies kill the hunting player within the limit.
        var pack = TestContent.Pack(config: SimConfig.Default with { PlayerMaxHealth = 40f });
        var sim = new Sim(9, pack, 0, 0);
        var events = TestContent.Play(sim, 30_000, TestContent.Hunt);

        // Health stops at exactly zero rather than going negative.
        Assert.Equal((SimStatus.PlayerDead, 0f), (sim.Status, sim.PlayerHealth));
        // Death is the last event; nothing is raised after it.
        Assert.Equal(SimEventKind.PlayerDied, events[^1].Kind);
        var result = sim.Result();
        Assert.Equal((9UL, pack.Hash, sim.Tick, SimStatus.PlayerDead, sim.Level, 0),
            (result.Seed, result.ContentHash, result.Ticks, result.Status, result.Level, result.ActsCleared));
        // The kills total equals the per-type counts summed.
        Assert.Equal(result.Kills, result.KillsByType.Sum());
        Assert.True(result.Kills > 0);
        // KilledBy indexes DamageByType, and the killer's type has dealt damage.
        Assert.True(result.DamageByType[result.KilledBy] > 0f);
        Assert.Equal(sim.UpgradesTaken.Select(taken => taken.Id), result.Upgrades.Select(taken => taken.Id));
        Assert.Equal(sim.Arenas.ToArray(), result.Arenas);
        // A finished run ignores further steps: the status stays and the tick does not move.
        Assert.Equal(SimStatus.PlayerDead, sim.Step(default));
        Assert.Equal(result.Ticks, sim.Tick);
    }

    [Fact]
    public void TheSameSeedContentAndInputsGiveTheSameState()
    {
        var first = new Sim(11);
        var second = new Sim(11);
        var other = new Sim(12);
        // Three runs step in lockstep, taking the first card whenever one is offered, so the
        // inputs stay identical.
        for (var tick = 0; tick < 3000; tick++)
        {
            foreach (var run in new[] { first, second, other })
            {
                if (run.AwaitingChoice) run.ChooseUpgrade(0);
                run.Step(TestContent.Hunt(run));
            }
            Assert.Equal(first.StateHash(), second.StateHash());
            // Drained events must also match, in order, on every tick.
            Assert.Equal(first.Drain().ToArray(), second.Drain().ToArray());
        }

        // A different seed ends in a different state.
        Assert.NotEqual(first.StateHash(), other.StateHash());
        var world = first.Snapshot();
        // The snapshot reflects the live run: the same tick, enemy count and player position.
        Assert.Equal((first.Tick, first.EnemyCount, first.PlayerPosition), (world.Tick, world.EnemyPositions.Length, world.PlayerPosition));
    }
}

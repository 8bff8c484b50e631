/*
 * Tests each card effect by writing it into the first weapon's hooks array, building a run on seed
 * 1 with weapon 0 and arena 0, and driving it with an input function. Armed is the shared entry
 * point: it replaces the hooks, lets a test edit other documents, and defaults to the Sturdy
 * config so long hunts do not end in death. Most checks drain events, filter them by kind and
 * compare their values against 14, which is what an unscaled ShotFired event carries in these
 * runs, or against a scaled share of it.
 */
using System.Text.Json.Nodes;
using DeadGround.Core;
using DeadGround.Run;

namespace DeadGround.Tests;

/// <summary>Each card effect on its hook kind, hung on the starting weapon the way a weapon's own hooks are.</summary>
public class EffectTests
{
    /// <summary>
    /// The hooks text is wrapped in brackets, so one string may hold several comma-separated hook
    /// objects, as the lifesteal, escalation and wave-heal tests pass. The edit runs after the
    /// hooks are set, so it can change other documents. The trailing 0, 0 pick the weapon and arena
    /// indices.
    /// </summary>
    private static Sim Armed(string hooks, Action<Dictionary<string, JsonNode>>? edit = null, SimConfig? config = null) =>
        new(1, TestContent.Pack(documents =>
        {
            // Index 0 is the weapon the run starts with, because Armed always builds the Sim with
            // weapon 0.
            documents["weapons.json"]["weapons"]![0]!["hooks"] = JsonNode.Parse($"[{hooks}]");
            edit?.Invoke(documents);
        }, config ?? SimTests.Sturdy), 0, 0);

    /// <summary>
    /// A cap of 100 keeps health checks in round numbers: one 30-point shot cost leaves 70.
    /// </summary>
    private static readonly SimConfig Frail = SimConfig.Default with { PlayerMaxHealth = 100f };

    /// <summary>Lobbers only: they keep off and shell the player, so the player is hurt while it hunts.</summary>
    private static void Lobbers(Dictionary<string, JsonNode> documents) => TestContent.OnlyEnemy(documents, "lobber");

    /// <summary>
    /// No movement, aim right, fire held and no dodge; the sim argument is ignored so it fits the
    /// Play input signature.
    /// </summary>
    private static InputFrame FireRight(Sim sim) => new(Vec2.Zero, Vec2.Right, true, false);

    /// <summary>
    /// Keeps the order in which events were raised, so tests can compare whole sequences.
    /// </summary>
    private static float[] Values(IEnumerable<SimEvent> events, SimEventKind kind) =>
        events.Where(happened => happened.Kind == kind).Select(happened => happened.Value).ToArray();

    [Fact]
    public void EchoRepeatFiresEveryNthVolleyAgainAtAFraction()
    {
        // Empty keeps spawns out of reach, so every ShotFired event comes from the held trigger or
        // its echo.
        var sim = Armed("""{ "on": "ShotFired", "effect": "EchoRepeat", "every": 2, "fraction": 0.5 }""", SimTests.Empty);
        // With every 2 and fraction 0.5, each second volley is followed by an echo at 14 × 0.5 =
        // 7, so the pattern 14, 14, 7 repeats; 60 ticks of held fire give five volleys and two
        // echoes.
        Assert.Equal([14f, 14f, 7f, 14f, 14f, 7f, 14f], Values(TestContent.Play(sim, 60, FireRight), SimEventKind.ShotFired));
    }

    [Fact]
    public void HealthCostPerShotCostsHealthButNeverKills()
    {
        // Frail caps health at 100 so the cost reads directly off PlayerHealth.
        var sim = Armed("""{ "on": "ShotFired", "effect": "HealthCostPerShot", "cost": 30 }""", SimTests.Empty, Frail);
        TestContent.Play(sim, 1, FireRight);
        // One volley costs 30: 100 − 30 = 70.
        Assert.Equal(70f, sim.PlayerHealth);
        TestContent.Play(sim, 60, FireRight);
        // After many more volleys the cost stops with health at 1, and the run is still Running
        // rather than lost.
        Assert.Equal((1f, SimStatus.Running), (sim.PlayerHealth, sim.Status));
    }

    /// <summary>
    /// Each row names the event kind and value that prove the effect ran: an explosion of radius 55
    /// or 95, a chained hop worth 14 × 0.5 = 7, or a split projectile hit worth 14 × 0.5 = 7.
    /// </summary>
    [Theory]
    [InlineData("""{ "on": "ProjectileHit", "effect": "ExplodeOnHit", "radius": 55, "fraction": 0.4 }""", SimEventKind.Explosion, 55f)]
    [InlineData("""{ "on": "ProjectileHit", "effect": "ChainToNearby", "hops": 2, "range": 400, "fraction": 0.5 }""", SimEventKind.HookEffect, 7f)]
    [InlineData("""{ "on": "ProjectileHit", "effect": "SplitOnHit", "share": 0.5, "spreadDegrees": 20 }""", SimEventKind.ProjectileHit, 7f)]
    [InlineData("""{ "on": "Tick", "effect": "PulseAroundPlayer", "radius": 95, "fraction": 0.5, "everyTicks": 30 }""", SimEventKind.Explosion, 95f)]
    public void HitAndTickEffectsStrikeAroundThem(string hook, SimEventKind kind, float value)
    {
        // Enemies spawn here, so the hunt supplies hits for the on-hit rows; the value only has to
        // appear once in 2000 ticks.
        var events = TestContent.Play(Armed(hook), 2000, TestContent.Hunt);
        Assert.Contains(value, Values(events, kind));
    }

    [Fact]
    public void LifestealHealsOnKillsUpToACapAWindow()
    {
        // A 100-point cost per shot keeps the sturdy player below full health, so kills always
        // have room to heal. With heal 2 and cap 3, one kill heals 2 and a second kill in the same
        // window can add only 1.
        var sim = Armed("""
            { "on": "ShotFired", "effect": "HealthCostPerShot", "cost": 100 },
            { "on": "EnemyKilled", "effect": "LifestealOnKill", "heal": 2, "cap": 3 }
            """);
        var heals = new List<float>();
        for (var tick = 0; tick < 3000; tick++)
        {
            var before = sim.PlayerHealth;
            sim.Step(TestContent.Hunt(sim));
            var events = sim.Drain().ToArray();
            // A heal is counted only on ticks that both report a kill and raise health, so gains
            // from other causes on quiet ticks are ignored.
            if (Values(events, SimEventKind.EnemyKilled).Length > 0 && sim.PlayerHealth > before)
            {
                heals.Add(sim.PlayerHealth - before);
            }
            // Clearing card offers keeps the run moving; a step made while a choice is pending
            // does not advance the tick.
            if (sim.AwaitingChoice) sim.ChooseUpgrade(0);
        }
        Assert.Contains(2f, heals);
        Assert.Contains(1f, heals); // the rest of the window's cap
    }

    [Fact]
    public void EmpowerAfterHitScalesTheVolleysWhileThePlayerIsUntouchable()
    {
        // The player holds fire until the runners reach it, then fires on.
        var events = TestContent.Play(Armed("""{ "on": "DamageTaken", "effect": "EmpowerAfterHit", "scale": 1.5 }"""), 3000,
            run => run.PlayerHealth < SimTests.Sturdy.PlayerMaxHealth ? TestContent.Hunt(run) : default);
        // The first volley comes only after health has dropped below max, so it is already
        // empowered: 14 × 1.5 = 21.
        Assert.Equal(14f * 1.5f, Values(events, SimEventKind.ShotFired)[0]);
    }

    [Fact]
    public void EscalationGrowsWithEachWaveClearedAndResetsOnAHit()
    {
        // Lobbers shell the player from range while it hunts, so both wave clears and hits happen
        // within the run.
        var events = TestContent.Play(Armed("""
            { "on": "WaveCleared", "effect": "EscalateOnWaveCleared", "step": 0.5 },
            { "on": "DamageTaken", "effect": "ResetEscalation" }
            """, Lobbers), 20_000, TestContent.Hunt);
        // The first volley above 14 marks the first escalation.
        var escalated = events.FindIndex(happened => happened.Kind == SimEventKind.ShotFired && happened.Value > 14f);
        // The search starts at the escalated volley, so this finds the first hit that follows it.
        var reset = events.FindIndex(escalated, happened => happened.Kind == SimEventKind.PlayerHurt);
        Assert.True(escalated > 0 && reset > escalated);
        // Of the wave clears and hits before the escalated volley, the last must be a clear, which
        // ties the step up to the clear and not to a hit.
        Assert.Equal(SimEventKind.WaveCleared, events.Take(escalated).Last(happened => happened.Kind is SimEventKind.WaveCleared or SimEventKind.PlayerHurt).Kind);
        // The first volley after that hit is back at 14, so the reset took away every step.
        Assert.Equal(14f, Values(events.Skip(reset), SimEventKind.ShotFired)[0]);
    }

    [Fact]
    public void HealOnWaveClearedHealsWhenTheDirectorClearsAWave()
    {
        var sim = Armed("""
            { "on": "ShotFired", "effect": "HealthCostPerShot", "cost": 30 },
            { "on": "WaveCleared", "effect": "HealOnWaveCleared", "heal": 15 }
            """, SimTests.Empty, Frail);
        // One volley costs 30, leaving 70 of Frail's 100.
        TestContent.Play(sim, 1, FireRight);
        // The until predicate drains events every tick and stops on the first tick that reports
        // WaveCleared.
        TestContent.Play(sim, 3000, until: run => run.Drain().ToArray().Any(happened => happened.Kind == SimEventKind.WaveCleared));
        // One clear heals 15: 70 + 15 = 85.
        Assert.Equal(85f, sim.PlayerHealth);
    }

    [Fact]
    public void ImmuneToContactAtSpeedTurnsAwayBodiesWhileThePlayerRuns()
    {
        // A local edit so both runs meet the same single enemy kind.
        void Runners(Dictionary<string, JsonNode> documents) => TestContent.OnlyEnemy(documents, "runner");
        // Full rightward movement with no fire and no dodge, so speed is the only thing that
        // separates the two runs below.
        var run = new InputFrame(Vec2.Right, Vec2.Right, false, false);
        var immune = TestContent.Play(Armed("""{ "on": "DamageIncoming", "effect": "ImmuneToContactAtSpeed", "speedFraction": 0.8 }""", Runners), 3000, _ => run);
        // The control run arms an unrelated hook, so it differs from the immune run only by the
        // immunity.
        var plain = TestContent.Play(Armed("""{ "on": "DamageTaken", "effect": "ResetEscalation" }""", Runners), 3000, _ => run);

        Assert.Empty(Values(immune, SimEventKind.PlayerHurt));
        Assert.NotEmpty(Values(plain, SimEventKind.PlayerHurt));
    }

    [Fact]
    public void ReviveOnLethalHitSavesThePlayerOnceAnAct()
    {
        // Max health 5 makes a runner's first hit lethal, so the revive is triggered early and
        // sets health to 40.
        var sim = Armed("""{ "on": "DamageIncoming", "effect": "ReviveOnLethalHit", "health": 40 }""",
            documents => TestContent.OnlyEnemy(documents, "runner"), SimConfig.Default with { PlayerMaxHealth = 5f });
        // Stops on the tick that reports Revived, so the checks below see health just after the
        // revive.
        var events = TestContent.Play(sim, 5000, until: run => run.Drain().ToArray().Any(happened => happened.Kind == SimEventKind.Revived));
        Assert.Equal((40f, SimStatus.Running), (sim.PlayerHealth, sim.Status));

        // With the revive spent, the next lethal hit ends the run.
        TestContent.Play(sim, 5000);
        Assert.Equal(SimStatus.PlayerDead, sim.Status);
    }

    [Fact]
    public void BurstOnDodgeEndBlastsAroundThePlayerWhenTheDodgeEnds()
    {
        // Empty leaves no enemies, so the explosion can only come from the dodge-end hook.
        var sim = Armed("""{ "on": "DodgeEnded", "effect": "BurstOnDodgeEnd", "radius": 130, "fraction": 1, "knockback": 60 }""", SimTests.Empty);
        // A dodge uses up one tick here; Play supplies DodgeDurationTicks − 1 more, so the dodge
        // ends on the last tick played.
        sim.Step(new InputFrame(Vec2.Right, Vec2.Right, false, true));
        var events = TestContent.Play(sim, SimConfig.Default.DodgeDurationTicks - 1);
        // The last event raised is the blast, centred on where the player stopped and carrying the
        // 130 radius as its value.
        Assert.Equal((SimEventKind.Explosion, sim.PlayerPosition, 130f), (events[^1].Kind, events[^1].Position, events[^1].Value));
    }
}

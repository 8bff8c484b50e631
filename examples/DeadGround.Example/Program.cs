// The console example: it does a shell's part and no more. It steps the sim with a plain autopilot
// read off the snapshot, takes the card an automatic player wants most, and prints what happens.
// Usage: dotnet run --project examples/DeadGround.Example -- [seed] [weapon] [arena] [content-folder]
using System.Globalization;
using DeadGround;
using DeadGround.Content;
using DeadGround.Core;
using DeadGround.Run;

// Caps the run at thirty minutes of game time, counted in ticks.
const int GameTicks = 30 * 60 * GameTime.TicksPerSecond;

// Missing arguments fall back to seed 1, weapon 0 and arena -1. A non-numeric argument throws from
// Parse, outside the try below.
var seed = args.Length > 0 ? ulong.Parse(args[0], CultureInfo.InvariantCulture) : 1UL;
var weapon = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 0;
var arena = args.Length > 2 ? int.Parse(args[2], CultureInfo.InvariantCulture) : -1;

ContentPack content;
try
{
    // Only ContentException or IOException from loading are caught; the message goes to stderr and
    // the exit code is 1.
    content = args.Length > 3 ? Load(args[3]) : ContentPack.Default;
}
catch (Exception exception) when (exception is ContentException or IOException)
{
    Console.Error.WriteLine(exception.Message);
    return 1;
}

var sim = new Sim(seed, content, weapon, arena);
var reported = 0; // Drain holds the whole step's events, and a choice between steps adds to them
// The weapon is clamped into the catalogue's range for these lookups, so an out-of-range argument
// names the first or last weapon, while Sim gets the raw value.
var lobbed = content.Weapons[Math.Clamp(weapon, 0, content.Weapons.Count - 1)].Kind == WeaponKind.Lobbed;
Console.WriteLine($"seed {seed}, {content.Weapons[Math.Clamp(weapon, 0, content.Weapons.Count - 1)].Name}, " +
                  $"act 1 in {sim.Arena.Name}");

// The loop ends on the tick cap, on death or on a win. The two awaiting states keep it going
// through the choice branch.
while (sim.Tick < GameTicks && sim.Status is not (SimStatus.PlayerDead or SimStatus.PlayerWon))
{
    if (sim.AwaitingChoice)
    {
        var reward = sim.Status == SimStatus.AwaitingBossReward;
        var best = 0;
        // Strict > keeps the earlier card on a tie: BotValues 3, 5, 5 choose index 1.
        for (var k = 1; k < sim.OfferedCards.Length; k++)
        {
            if (content.Upgrades[sim.OfferedCards[k].Index].BotValue > content.Upgrades[sim.OfferedCards[best].Index].BotValue)
            {
                best = k;
            }
        }
        var card = sim.OfferedCards[best];
        Print(reward ? $"boss reward: took {card.Name} ({card.Rarity})" : $"level {sim.Level}: took {card.Name} ({card.Rarity})");
        sim.ChooseUpgrade(best);
    }
    else
    {
        // A new step starts a fresh event list, so nothing of it has been printed yet.
        sim.Step(Pilot(sim.Snapshot()));
        reported = 0;
    }
    // Only events past those already printed are shown. For example, a step yields 4 events and
    // reported becomes 4; a choice then adds one, and Drain's length of 5 prints just [4..].
    Report(sim.Drain()[reported..]);
    reported = sim.Drain().Length;
}

var result = sim.Result();
Print($"the end: {result.Status}");
Console.WriteLine($"  ticks {result.Ticks}, level {result.Level}, kills {result.Kills}, acts cleared {result.ActsCleared}");
// A negative KilledBy means no enemy killed the player.
Console.WriteLine($"  killed by {(result.KilledBy >= 0 ? content.Enemies[result.KilledBy].Name : "nothing")}");
Console.WriteLine($"  cards taken: {string.Join(", ", result.Upgrades.Select(taken => taken.Id))}");
Console.WriteLine($"  state hash {sim.StateHash():x16}");
return 0;

// Aim at and fire on the nearest body, keep away from it, and dodge what is about to touch.
InputFrame Pilot(WorldSnapshot world)
{
    var player = world.PlayerPosition;
    // Squared distances are enough to rank, so no square root is taken; nearest stays -1 on an
    // empty floor.
    var nearest = -1;
    var nearestDistance = float.MaxValue;
    for (var k = 0; k < world.EnemyPositions.Length; k++)
    {
        var distance = world.EnemyPositions[k].DistanceSquaredTo(player);
        if (distance < nearestDistance)
        {
            nearest = k;
            nearestDistance = distance;
        }
    }

    // Drift back to the middle so the walls do not pin the player.
    var move = (world.ArenaSize * 0.5f - player) * 0.002f;
    var dodge = false;
    if (nearest >= 0)
    {
        var away = (player - world.EnemyPositions[nearest]).Normalized();
        // Inside 320 units the player flees at full unit speed; beyond it, a pull of 0.3 toward
        // the enemy keeps it near that ring. The centre drift is small by comparison: 500 units
        // off centre gives only 1.0.
        move += nearestDistance < 320f * 320f ? away : away * -0.3f;
        // Close contact, under 50 units, triggers a dodge.
        dodge = nearestDistance < 50f * 50f;
    }
    for (var k = 0; k < world.ShellTargets.Length; k++)
    {
        var radius = world.ShellBlastRadii[k] + 20f;
        dodge |= !world.ShellDirect[k] && world.ShellTicksLeft[k] < 15
                 && world.ShellTargets[k].DistanceSquaredTo(player) < radius * radius;
    }
    if (world.Telegraph != BossTelegraph.None)
    {
        dodge |= world.TelegraphCentre.DistanceSquaredTo(player) < world.TelegraphRadius * world.TelegraphRadius;
    }

    // With no enemy the current aim is kept.
    var aim = nearest >= 0 ? world.EnemyPositions[nearest] - player : world.PlayerAim;
    // Only lobbed weapons get a range: the true distance to the nearest enemy. Otherwise 0.
    var range = lobbed && nearest >= 0 ? MathF.Sqrt(nearestDistance) : 0f;
    return new InputFrame(move, aim, nearest >= 0, dodge, range);
}

void Report(ReadOnlySpan<SimEvent> events)
{
    foreach (var happened in events)
    {
        switch (happened.Kind)
        {
            // Level-ups with cards are printed by the choice branch, so this case covers only
            // those that leave nothing on offer.
            case SimEventKind.LevelUp when sim.Status != SimStatus.AwaitingUpgrade:
                Print($"level {happened.Value}: no card on offer");
                break;
            case SimEventKind.WaveCleared:
                Print($"wave {happened.Value} cleared");
                break;
            case SimEventKind.BossArrived:
                // A fresh snapshot is taken only to read the boss's name.
                Print($"{sim.Snapshot().BossName} arrives with {happened.Value} health");
                break;
            case SimEventKind.BossPhase:
                Print("the boss enters phase two");
                break;
            case SimEventKind.BossKilled:
                Print($"boss killed ({happened.Value} so far)");
                break;
            case SimEventKind.ActStarted:
                Print($"act {happened.Value} starts in {sim.Arena.Name}");
                break;
            case SimEventKind.PlayerDied:
                Print("the player dies");
                break;
            case SimEventKind.PlayerWon:
                Print("the last boss falls: the run is won");
                break;
        }
    }
}

void Print(string line)
{
    // Integer division truncates: 125 seconds prints as [02:05].
    var seconds = sim.Tick / GameTime.TicksPerSecond;
    Console.WriteLine($"[{seconds / 60:00}:{seconds % 60:00}] {line}");
}

// Static, so it cannot touch sim. It reads seven JSON files from the folder; a missing file throws
// an IOException, which the caller's filter catches.
static ContentPack Load(string folder)
{
    string Read(string file) => File.ReadAllText(Path.Combine(folder, file));
    return ContentParser.Parse(Read("upgrades.json"), Read("progression.json"), Read("enemies.json"),
        Read("director.json"), Read("weapons.json"), Read("arenas.json"), Read("bosses.json"));
}

using System.Text.Json;
using System.Text.Json.Nodes;
using DeadGround.Content;
using DeadGround.Core;
using DeadGround.Run;

namespace DeadGround.Tests;

/// <summary>The shipped documents, edited where a test needs other balance, and a plain way to play them.</summary>
internal static class TestContent
{
    /// <summary>
    /// Order matters: Parse hands these texts to the parser by position, so this list must follow
    /// its parameter order.
    /// </summary>
    public static readonly string[] Files =
        ["upgrades.json", "progression.json", "enemies.json", "director.json", "weapons.json", "arenas.json", "bosses.json"];

    public static string Shipped(string file)
    {
        using var stream = typeof(ContentPack).Assembly.GetManifestResourceStream(file)!;
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    /// <summary>The seven shipped texts, one of them with <paramref name="find"/> replaced.</summary>
    public static string[] Texts(string file = "", string find = "", string replace = "") =>
        Files.Select(name => name == file ? Replace(Shipped(name), find, replace) : Shipped(name)).ToArray();

    public static ContentPack Parse(string[] texts, SimConfig? config = null) =>
        ContentParser.Parse(texts[0], texts[1], texts[2], texts[3], texts[4], texts[5], texts[6], config);

    /// <summary>The shipped documents as JSON trees, changed by <paramref name="edit"/>, through the parser.</summary>
    public static ContentPack Pack(Action<Dictionary<string, JsonNode>>? edit = null, SimConfig? config = null)
    {
        // Fresh trees each call, so one test's edits never reach another.
        var documents = Files.ToDictionary(name => name, name => JsonNode.Parse(Shipped(name))!);
        edit?.Invoke(documents);
        return Parse(Files.Select(name => documents[name].ToJsonString()).ToArray(), config);
    }

    /// <summary>A pack whose only enemy kind is <paramref name="id"/>, there from the first minute.</summary>
    public static void OnlyEnemy(Dictionary<string, JsonNode> documents, string id)
    {
        foreach (var enemy in documents["enemies.json"]["enemies"]!.AsArray())
        {
            var only = (string)enemy!["id"]! == id;
            // The other kinds keep zero weight, and zero growth per minute keeps them at zero.
            enemy["weight"] = only ? 1 : 0;
            enemy["weightPerMinute"] = 0;
            enemy["firstMinute"] = 0;
        }
    }

    /// <summary>Aims and fires at the nearest body, standing still; a lobbed weapon aims its range.</summary>
    public static InputFrame Hunt(Sim sim)
    {
        var world = sim.Snapshot();
        var nearest = -1;
        for (var k = 0; k < world.EnemyPositions.Length; k++)
        {
            if (nearest < 0 || world.EnemyPositions[k].DistanceSquaredTo(world.PlayerPosition)
                < world.EnemyPositions[nearest].DistanceSquaredTo(world.PlayerPosition))
            {
                nearest = k;
            }
        }
        if (nearest < 0)
        {
            // With no enemies the default frame neither aims nor fires.
            return default;
        }
        var aim = world.EnemyPositions[nearest] - world.PlayerPosition;
        // The distance to the target is the range a lobbed weapon aims at.
        return new InputFrame(Vec2.Zero, aim, true, false, MathF.Sqrt(aim.LengthSquared));
    }

    /// <summary>
    /// Steps until <paramref name="until"/> holds or <paramref name="ticks"/> pass, taking the first card
    /// of any offer; returns every event raised.
    /// </summary>
    public static List<SimEvent> Play(Sim sim, int ticks, Func<Sim, InputFrame>? pilot = null, Func<Sim, bool>? until = null)
    {
        var events = new List<SimEvent>();
        for (var k = 0; k < ticks && sim.Status is not (SimStatus.PlayerDead or SimStatus.PlayerWon); k++)
        {
            // Checked before each step, so a condition already true steps nothing.
            if (until?.Invoke(sim) == true)
            {
                break;
            }
            // Any offer is answered with its first card before stepping, so the run never stalls
            // waiting on a choice.
            if (sim.AwaitingChoice)
            {
                sim.ChooseUpgrade(0);
            }
            sim.Step(pilot?.Invoke(sim) ?? default);
            events.AddRange(sim.Drain().ToArray());
        }
        return events;
    }

    private static string Replace(string text, string find, string replace)
    {
        // A find string absent from the text fails the test here, rather than leaving the shipped
        // balance quietly in place.
        Assert.Contains(find, text);
        return text.Replace(find, replace);
    }
}

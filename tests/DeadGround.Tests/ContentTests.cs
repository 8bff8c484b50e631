/*
 * Checks that the document texts parse into a content pack, that a broken or empty document throws
 * a ContentException whose message starts with the file and entry, and that StatBlock recomputes
 * stats from the modifiers given. Each parse test gets the texts from TestContent, sometimes with
 * one edit to one file, then asserts on the resulting pack or on the error's message.
 */
using DeadGround.Content;
using DeadGround.Core;
using DeadGround.Stats;
using DeadGround.Upgrades;

namespace DeadGround.Tests;

public class ContentTests
{
    [Fact]
    public void ShippedDocumentsParseIntoAPackWithOneBodyPerBoss()
    {
        var texts = TestContent.Texts();
        var pack = TestContent.Parse(texts);

        Assert.Equal(ContentParser.Hash(texts), pack.Hash);
        Assert.Equal([WeaponKind.Projectile, WeaponKind.Lobbed], [pack.Weapons[0].Kind, pack.Weapons[1].Kind]);
        Assert.Single(pack.Weapons[0].Hooks);
        Assert.Equal(2, pack.Arenas.CoverFor(1).Radius.Length);
        Assert.Equal(3, pack.Progression.Acts.Count);
        // The catalogue holds enemies.json's six kinds followed by one body per boss, so two
        // bosses are expected here.
        Assert.Equal(6 + 2, pack.Enemies.Count);
        for (var k = 0; k < pack.Bosses.Count; k++)
        {
            // EnemyType is an index into the catalogue; the body must be a Boss-archetype def with
            // the boss's own id, weight 0 and the boss's knockback resistance.
            var body = pack.Enemies[pack.Bosses[k].EnemyType];
            Assert.Equal((EnemyArchetype.Boss, pack.Bosses[k].Id, 0f), (body.Archetype, body.Id, body.Weight));
            Assert.Equal(pack.Bosses[k].KnockbackResistance, body.KnockbackResistance);
        }
        // EnemyCatalogue tracks boss and non-boss widths apart, so the 42-unit boss body leaves
        // MaxRadius at 20.
        Assert.Equal(42f, pack.Enemies.MaxBossRadius);
        Assert.Equal(20f, pack.Enemies.MaxRadius);

        var effects = Enumerable.Range(0, pack.Upgrades.Count).SelectMany(k => pack.Upgrades[k].Hooks).Select(hook => hook.Effect);
        // Every EffectId must be hung on at least one card's hook, which the distinct count
        // compares against the enum's size.
        Assert.Equal(Enum.GetValues<EffectId>().Length, effects.Distinct().Count());
        // Index 6 relies on the registry keeping upgrades.json's order.
        var echo = pack.Upgrades[6].Hooks[0];
        Assert.Equal(new HookDef(HookKind.ShotFired, EffectId.EchoRepeat, new EffectParams(3f, 0.6f, 0f)), echo);
        Assert.Equal(["carbine"], pack.Upgrades[5].RequiresWeapons!);
    }

    [Theory]
    [InlineData("weapons.json", "\"damage\": 14,", "", "weapons.json: missing required field 'damage'.")]
    [InlineData("enemies.json", "\"archetype\": \"Lobber\"", "\"archetype\": \"Sniper\"", "'lobber' has archetype 'Sniper', which is not a known EnemyArchetype.")]
    [InlineData("arenas.json", "\"at\": [450, 450]", "\"at\": [900, 700]", "arenas.json: 'depot' has cover within 220 units of the centre")]
    [InlineData("upgrades.json", "\"requiresWeapon\": \"carbine\"", "\"requiresWeapon\": \"railgun\"", "upgrades.json: 'twin-barrel' requires weapon 'railgun'")]
    [InlineData("upgrades.json", "\"on\": \"ProjectileHit\", \"effect\": \"ExplodeOnHit\"", "\"on\": \"Tick\", \"effect\": \"ExplodeOnHit\"", "upgrades.json: 'volatile-rounds' hangs ExplodeOnHit on Tick, but it fires on ProjectileHit.")]
    [InlineData("upgrades.json", "\"hops\": 2, ", "", "upgrades.json: missing required field 'hops'.")]
    [InlineData("weapons.json", "\"every\": 4, ", "", "weapons.json: missing required field 'every'.")]
    [InlineData("progression.json", "{ \"waves\": 4, \"bossHealth\": 1400 },", "{ \"waves\": 0, \"bossHealth\": 1400 },", "progression.json: act 1 runs for 0 waves")]
    [InlineData("enemies.json", "\"splitInto\": \"runner\"", "\"splitInto\": \"ghost\"", "enemies.json: elites.splitInto names 'ghost'")]
    [InlineData("director.json", "\"maxEnemies\": 60,", "\"maxEnemies\": 60", "director.json: ")]
    public void BrokenDocumentsFailNamingTheFileAndTheEntry(string file, string find, string replace, string message)
    {
        var error = Assert.Throws<ContentException>(() => TestContent.Parse(TestContent.Texts(file, find, replace)));
        Assert.StartsWith(message, error.Message);
    }

    [Theory]
    [InlineData("upgrades.json", "upgrades")]
    [InlineData("weapons.json", "weapons")]
    [InlineData("arenas.json", "arenas")]
    [InlineData("bosses.json", "bosses")]
    [InlineData("enemies.json", "enemies")]
    [InlineData("progression.json", "acts")]
    public void AnEmptyListIsRefused(string file, string list)
    {
        var texts = TestContent.Texts();
        // Files and Texts share one order, so the file's position finds its text.
        var index = Array.IndexOf(TestContent.Files, file);
        var node = System.Text.Json.Nodes.JsonNode.Parse(texts[index])!;
        // The named list becomes an empty array, and the edited document is written back as JSON
        // text.
        node[list] = new System.Text.Json.Nodes.JsonArray();
        texts[index] = node.ToJsonString();

        var error = Assert.Throws<ContentException>(() => TestContent.Parse(texts));
        Assert.StartsWith(file, error.Message);
    }

    [Fact]
    public void StatsAreBasePlusAddsTimesMultipliesOverTheModifiersGivenNow()
    {
        var stats = new StatBlock();
        stats.SetBase(Stat.Damage, 10f);
        stats.SetBase(Stat.Armour, 1f);

        // Adds sum before multiplies apply: (10 + 2 + 4) × 1.5 × 2 = 48. Armour has no modifier,
        // so it keeps its base of 1.
        stats.Recompute([
            new Modifier(Stat.Damage, ModifierOp.Add, 2f, 0), new Modifier(Stat.Damage, ModifierOp.Multiply, 1.5f, 1),
            new Modifier(Stat.Damage, ModifierOp.Add, 4f, 2), new Modifier(Stat.Damage, ModifierOp.Multiply, 2f, 3),
        ]);
        Assert.Equal((10f + 2f + 4f) * 1.5f * 2f, stats[Stat.Damage]);
        Assert.Equal(1f, stats[Stat.Armour]);

        // Recompute resets adds and scales on every call, so damage falls back to its base 10
        // while armour becomes 1 × 0.5.
        stats.Recompute([new Modifier(Stat.Armour, ModifierOp.Multiply, 0.5f, 0)]);
        Assert.Equal((10f, 0.5f), (stats[Stat.Damage], stats[Stat.Armour]));
    }
}

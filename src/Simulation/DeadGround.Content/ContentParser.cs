/*
 * Turns seven JSON documents into one ContentPack for the simulation, throwing a ContentException
 * that names the file whenever a required field, id, enum name or range is wrong. Parse calls each
 * per-file parser. Each parser opens its text through Read, pulls fields through Require, and
 * copies them into definition records before its JsonDocument is disposed. Checks that span two
 * sources run only once both sides exist: card weapon requirements against the weapon list, and
 * the elite split target against the archetypes of the same file. The pack also carries an FNV-1a
 * hash of all seven raw texts.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using DeadGround.Core;
using DeadGround.Run;
using DeadGround.Stats;
using DeadGround.Upgrades;

namespace DeadGround.Content;

/// <summary>
/// Stateless: every member is static, and the only shared values are the clearance constant and the
/// read-only JSON options.
/// </summary>
public static class ContentParser
{
    /// <summary>
    /// Extra distance, in arena units, that every block of cover must keep between its edge and the
    /// arena centre; ParseCover adds it to the block's radius.
    /// </summary>
    private const float StartClearance = 220f;

    // The JSON sources hold the balance: a required field that is missing is an error, not a default.
    public static ContentPack Parse(
        string upgradesJson, string progressionJson, string enemiesJson,
        string directorJson, string weaponsJson, string arenasJson, string bossesJson,
        SimConfig? config = null)
    {
        // Each parser reads only its own document, so their order only decides which file's error
        // is reported first when several are broken.
        var progression = ParseProgression(progressionJson);
        var upgrades = ParseUpgrades(upgradesJson);
        var director = ParseDirector(directorJson);
        var weapons = ParseWeapons(weaponsJson);
        var arenas = ParseArenas(arenasJson);
        var bosses = ParseBosses(bossesJson);
        var enemies = ParseEnemies(enemiesJson);
        // Runs after both registries exist, because it looks up each required weapon id in the
        // parsed catalogue.
        RejectCardsForWeaponsThatDoNotExist(upgrades, weapons);
        // The hash is over the raw text, so changing whitespace or a JSON comment changes it even
        // when no value does.
        var hash = Hash(upgradesJson, progressionJson, enemiesJson, directorJson, weaponsJson, arenasJson, bossesJson);
        // A null config means SimConfig.Default; the config itself is not part of the hash.
        return new ContentPack(config ?? SimConfig.Default, upgrades, progression, enemies, director, hash,
            weapons, arenas, bosses);
    }

    // A card may require one weapon id or a list of them; a card that names no real weapon is rejected later.
    private static IReadOnlyList<string>? ParseRequiredWeapons(JsonElement element, string upgradeId)
    {
        // An absent field yields null, which RejectCardsForWeaponsThatDoNotExist skips.
        if (!element.TryGetProperty("requiresWeapon", out var required)) return null;
        // A single string becomes a one-element list, so callers always see a list.
        if (required.ValueKind == JsonValueKind.String) return new[] { required.GetString()! };
        if (required.ValueKind != JsonValueKind.Array)
            throw new ContentException($"upgrades.json: '{upgradeId}' has a requiresWeapon that is neither an id nor a list of them.");

        // Each array item must be a string; a JSON null is rejected here with the card named.
        var ids = new List<string>();
        foreach (var one in required.EnumerateArray())
            ids.Add(one.GetString() ?? throw new ContentException($"upgrades.json: '{upgradeId}' has a null weapon id."));
        // An empty array is an error rather than meaning no requirement, since leaving the field
        // out already means that.
        if (ids.Count <= 0)
            throw new ContentException($"upgrades.json: '{upgradeId}' requires an empty list of weapons.");
        return ids;
    }

    /// <summary>
    /// Checks every card's required weapon ids against the catalogue and throws on the first id
    /// with no match, naming both the card and the id.
    /// </summary>
    private static void RejectCardsForWeaponsThatDoNotExist(UpgradeRegistry upgrades, WeaponCatalogue weapons)
    {
        for (var i = 0; i < upgrades.Count; i++)
        {
            // RequiresWeapons holds what ParseRequiredWeapons returned: null, or a list with at
            // least one id.
            var unlocks = upgrades[i].RequiresWeapons;
            if (unlocks == null) continue;
            for (var weapon = 0; weapon < unlocks.Count; weapon++)
            {
                // A negative index from IndexOf means the id is not in the catalogue.
                if (weapons.IndexOf(unlocks[weapon]) >= 0) continue;
                throw new ContentException(
                    $"upgrades.json: '{upgrades[i].Id}' requires weapon '{unlocks[weapon]}', " +
                    "which is not in weapons.json.");
            }
        }
    }

    public static WeaponCatalogue ParseWeapons(string json)
    {
        // The using disposes the document when the method returns; every value has been copied
        // into a WeaponDef by then.
        using var document = Read(json, "weapons.json");
        var entries = Require(document.RootElement, "weapons", "weapons.json");
        var defs = new List<WeaponDef>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var element in entries.EnumerateArray())
        {
            var id = Require(element, "id", "weapons.json").GetString()
                     ?? throw new ContentException("weapons.json: a weapon has a null id.");
            // Ids are compared ordinally, so they are case-sensitive, and a repeat throws instead
            // of overwriting.
            if (!seen.Add(id)) throw new ContentException($"weapons.json: duplicate weapon id '{id}'.");

            // Arguments are positional and follow WeaponDef's constructor order. Name falls back
            // to the id and description to empty text when absent or null, while every number is
            // required. spreadDegrees is converted to radians here, and hooks are parsed with this
            // file's name so their errors point at weapons.json.
            defs.Add(new WeaponDef(
                id,
                element.TryGetProperty("name", out var name) ? name.GetString() ?? id : id,
                element.TryGetProperty("description", out var description) ? description.GetString() ?? string.Empty : string.Empty,
                ParseEnum<WeaponKind>(Require(element, "kind", "weapons.json").GetString(), id, "kind"),
                Require(element, "damage", "weapons.json").GetSingle(),
                Require(element, "shotsPerSecond", "weapons.json").GetSingle(),
                Require(element, "projectileSpeed", "weapons.json").GetSingle(),
                WeaponCatalogue.Radians(Require(element, "spreadDegrees", "weapons.json").GetSingle()),
                Require(element, "pierce", "weapons.json").GetInt32(),
                Require(element, "lifetimeSeconds", "weapons.json").GetSingle(),
                Require(element, "projectileCount", "weapons.json").GetInt32(),
                Require(element, "blastRadius", "weapons.json").GetSingle(),
                ParseHooks(element, id, "weapons.json")));
        }

        if (defs.Count == 0)
            throw new ContentException("weapons.json: no weapons, so a run could not start.");
        return new WeaponCatalogue(defs);
    }

    public static ArenaCatalogue ParseArenas(string json)
    {
        using var document = Read(json, "arenas.json");
        var entries = Require(document.RootElement, "arenas", "arenas.json");
        var defs = new List<ArenaDef>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var element in entries.EnumerateArray())
        {
            var id = Require(element, "id", "arenas.json").GetString()
                     ?? throw new ContentException("arenas.json: an arena has a null id.");
            if (!seen.Add(id)) throw new ContentException($"arenas.json: duplicate arena id '{id}'.");

            // size is an [x, y] pair, and both parts must be strictly positive because the cover
            // bounds and the centre are derived from it.
            var size = ParsePoint(Require(element, "size", "arenas.json"), id, "size");
            if (size.X <= 0f || size.Y <= 0f)
                throw new ContentException($"arenas.json: '{id}' has a size of {size}.");

            // enclosure is read as a whole number with no range check here.
            var enclosure = Require(element, "enclosure", "arenas.json").GetInt32();
            defs.Add(new ArenaDef(id,
                element.TryGetProperty("name", out var name) ? name.GetString() ?? id : id, size,
                ParseCover(element, id, size), enclosure));
        }

        if (defs.Count == 0)
            throw new ContentException("arenas.json: no arenas, so a run would have nowhere to happen.");
        return new ArenaCatalogue(defs);
    }

    private static IReadOnlyList<CoverDef> ParseCover(JsonElement element, string arenaId, Vec2 size)
    {
        // Cover is optional; an arena without the field gets an empty list.
        if (!element.TryGetProperty("cover", out var cover)) return Array.Empty<CoverDef>();

        // The centre is half the size: a 2000 by 1500 arena has its centre at (1000, 750).
        var centre = size * 0.5f;
        var defs = new List<CoverDef>();
        foreach (var block in cover.EnumerateArray())
        {
            var hasAt = block.TryGetProperty("at", out var at);
            var hasFrom = block.TryGetProperty("from", out var from);
            // Exactly one of 'at' and 'from' must be present; having both or neither is an error.
            if (hasAt == hasFrom)
                throw new ContentException(
                    $"arenas.json: '{arenaId}' has a block of cover that is neither a disc, written as 'at', " +
                    "nor a capsule, written as 'from' and 'to'.");

            // A disc is stored as a capsule whose two ends coincide, so one distance-to-segment
            // test serves both shapes.
            var start = hasAt ? ParsePoint(at, arenaId, "at") : ParsePoint(from, arenaId, "from");
            var end = hasAt ? start : ParsePoint(Require(block, "to", "arenas.json"), arenaId, "to");
            var radius = Require(block, "radius", "arenas.json").GetSingle();

            // Zero and negative radii are rejected.
            if (radius <= 0f)
                throw new ContentException($"arenas.json: '{arenaId}' has a block of cover with radius {radius}.");
            // The two end points are tested against the arena rectangle, edges included.
            if (!Within(start, size) || !Within(end, size))
                throw new ContentException($"arenas.json: '{arenaId}' has a block of cover outside the arena.");

            // The player always opens on the centre, so cover must keep clear of it.
            if (Geometry.DistanceSquaredToSegment(centre, start, end) <= (radius + StartClearance) * (radius + StartClearance))
                throw new ContentException(
                    $"arenas.json: '{arenaId}' has cover within {StartClearance} units of the centre, " +
                    "where the run starts.");

            // Reaching here means the block passed the clearance test, which compares squared
            // distances to avoid a square root. With centre (1000, 750), a disc at (1000, 1000) of
            // radius 40 is 250 away, not more than 40 + 220 = 260, so it is rejected; at (1000,
            // 1100) it is 350 away and is kept. A distance exactly equal to the limit is rejected.
            defs.Add(new CoverDef(start, end, radius));
        }
        return defs;
    }

    /// <summary>
    /// All four edges are inclusive, so a point lying exactly on the border counts as inside.
    /// </summary>
    private static bool Within(Vec2 point, Vec2 size) =>
        point.X >= 0f && point.Y >= 0f && point.X <= size.X && point.Y <= size.Y;

    /// <summary>
    /// Expects a two-element array; the message names arenas.json because only arena fields call
    /// this.
    /// </summary>
    private static Vec2 ParsePoint(JsonElement element, string ownerId, string field)
    {
        if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() != 2)
            throw new ContentException($"arenas.json: '{ownerId}' has a {field} that is not a pair of numbers.");
        return new Vec2(element[0].GetSingle(), element[1].GetSingle());
    }

    public static DirectorDef ParseDirector(string json)
    {
        using var document = Read(json, "director.json");
        var root = document.RootElement;
        // All seventeen fields are required at the top level, none is range-checked here, and
        // their order must match DirectorDef's constructor.
        return new DirectorDef(
            Require(root, "budgetBase", "director.json").GetSingle(),
            Require(root, "budgetPerMinute", "director.json").GetSingle(),
            Require(root, "budgetPerMinuteSquared", "director.json").GetSingle(),
            Require(root, "maxEnemies", "director.json").GetInt32(),
            Require(root, "suppressionSeconds", "director.json").GetSingle(),
            Require(root, "spawnIntervalSeconds", "director.json").GetSingle(),
            Require(root, "maxSpawnsPerWave", "director.json").GetInt32(),
            Require(root, "spawnRadius", "director.json").GetSingle(),
            Require(root, "spawnRadiusJitter", "director.json").GetSingle(),
            Require(root, "waveFraction", "director.json").GetSingle(),
            Require(root, "minimumWaveCost", "director.json").GetSingle(),
            Require(root, "releaseSeconds", "director.json").GetSingle(),
            Require(root, "clearedFraction", "director.json").GetSingle(),
            Require(root, "waveTimeoutSeconds", "director.json").GetSingle(),
            Require(root, "lullSeconds", "director.json").GetSingle(),
            Require(root, "lullSecondsPerMinute", "director.json").GetSingle(),
            Require(root, "minimumLullSeconds", "director.json").GetSingle());
    }

    public static EnemyCatalogue ParseEnemies(string json)
    {
        using var document = Read(json, "enemies.json");
        // The root must hold an 'enemies' array; each entry needs every numeric field below, while
        // tuning is optional.
        var entries = Require(document.RootElement, "enemies", "enemies.json");
        var defs = new List<EnemyDef>();

        foreach (var element in entries.EnumerateArray())
        {
            var id = Require(element, "id", "enemies.json").GetString()
                     ?? throw new ContentException("enemies.json: an entry has a null id.");
            // With no tuning object, Number and TicksOf read every field as 0, so an entry may
            // write only the fields it needs.
            var tuning = element.TryGetProperty("tuning", out var raw) ? raw : (JsonElement?)null;

            // Seconds become whole ticks through TicksOf, splitCount is truncated toward zero (2.9
            // becomes 2), and the two shield values are converted by EnemyTuning helpers before
            // they are stored.
            defs.Add(new EnemyDef(
                id,
                element.TryGetProperty("name", out var name) ? name.GetString() ?? id : id,
                ParseEnum<EnemyArchetype>(Require(element, "archetype", "enemies.json").GetString(), id, "archetype"),
                Require(element, "maxHealth", "enemies.json").GetSingle(),
                Require(element, "contactDamage", "enemies.json").GetSingle(),
                Require(element, "speed", "enemies.json").GetSingle(),
                Require(element, "radius", "enemies.json").GetSingle(),
                Require(element, "spawnCost", "enemies.json").GetSingle(),
                Require(element, "firstMinute", "enemies.json").GetSingle(),
                Require(element, "weight", "enemies.json").GetSingle(),
                Require(element, "weightPerMinute", "enemies.json").GetSingle(),
                new EnemyTuning(
                    TicksOf(tuning, "turnIntervalSeconds"),
                    Number(tuning, "turnRadians"),
                    Number(tuning, "standoffRange"),
                    TicksOf(tuning, "attackIntervalSeconds"),
                    Number(tuning, "shellSpeed"),
                    Number(tuning, "shellDamage"),
                    Number(tuning, "shellBlastRadius"),
                    Number(tuning, "triggerRange"),
                    TicksOf(tuning, "windupSeconds"),
                    Number(tuning, "dashSpeed"),
                    TicksOf(tuning, "dashSeconds"),
                    TicksOf(tuning, "recoverSeconds"),
                    (int)Number(tuning, "splitCount"),
                    Number(tuning, "splitScale"),
                    Number(tuning, "orbitRadius"),
                    Number(tuning, "orbitBias"),
                    EnemyTuning.ArcCosine(Number(tuning, "shieldArcDegrees")),
                    EnemyTuning.RadiansPerTick(Number(tuning, "shieldTurnDegreesPerSecond")))));
        }

        if (defs.Count == 0)
            throw new ContentException("enemies.json: no archetypes, so nothing would ever spawn.");
        // Elites are parsed last because splitInto must name one of the archetypes just read.
        return new EnemyCatalogue(defs, ParseElites(document.RootElement, defs));
    }

    private static EliteTuning ParseElites(JsonElement root, IReadOnlyList<EnemyDef> defs)
    {
        // The elites block and each of its fields are required, unlike the optional per-archetype
        // tuning.
        var elites = Require(root, "elites", "enemies.json");
        var split = Require(elites, "splitInto", "enemies.json").GetString()
                    ?? throw new ContentException("enemies.json: elites.splitInto is null.");
        var known = false;
        // A plain ordinal scan; the |= keeps looping after a match, and the result is the same as
        // stopping at the first one.
        for (var i = 0; i < defs.Count; i++) known |= string.Equals(defs[i].Id, split, StringComparison.Ordinal);
        if (!known)
            throw new ContentException($"enemies.json: elites.splitInto names '{split}', which is not an archetype here.");

        return new EliteTuning(
            Require(elites, "healthMultiplier", "enemies.json").GetSingle(),
            Require(elites, "spawnCostMultiplier", "enemies.json").GetSingle(),
            Require(elites, "armouredReduction", "enemies.json").GetSingle(),
            Require(elites, "hastedSpeedMultiplier", "enemies.json").GetSingle(),
            split,
            Require(elites, "splitCount", "enemies.json").GetInt32(),
            Require(elites, "firstMinute", "enemies.json").GetSingle(),
            Require(elites, "chancePerMinute", "enemies.json").GetSingle(),
            Require(elites, "maxChance", "enemies.json").GetSingle());
    }

    public static BossCatalogue ParseBosses(string json)
    {
        using var document = Read(json, "bosses.json");
        var entries = Require(document.RootElement, "bosses", "bosses.json");
        var defs = new List<BossDef>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var element in entries.EnumerateArray())
        {
            var id = Require(element, "id", "bosses.json").GetString()
                     ?? throw new ContentException("bosses.json: a boss has a null id.");
            if (!seen.Add(id)) throw new ContentException($"bosses.json: duplicate boss id '{id}'.");

            // kind is parsed before the record is built because it decides which tuning layout
            // Tuning reads.
            var kind = ParseEnum<BossKind>(Require(element, "kind", "bosses.json").GetString(), id, "kind");
            defs.Add(new BossDef(
                id,
                element.TryGetProperty("name", out var name) ? name.GetString() ?? id : id,
                kind,
                Require(element, "radius", "bosses.json").GetSingle(),
                Require(element, "speed", "bosses.json").GetSingle(),
                Tuning(kind, element),
                Resistance(element, id)));
        }

        if (defs.Count == 0)
            throw new ContentException("bosses.json: no bosses, so no act could end.");
        return new BossCatalogue(defs);
    }

    /// <summary>
    /// Harrier uses its own layout, and every other BossKind value falls through to the Breaker
    /// layout.
    /// </summary>
    private static BossTuning Tuning(BossKind kind, JsonElement element) => kind switch
    {
        BossKind.Harrier => HarrierTuning(element),
        _ => BreakerTuning(element),
    };

    /// <summary>
    /// Each of the five attack blocks must exist, but a number missing inside a block reads as 0
    /// through Number.
    /// </summary>
    private static BossTuning BreakerTuning(JsonElement element)
    {
        var slam = Require(element, "slam", "bosses.json");
        var sweep = Require(element, "sweep", "bosses.json");
        var fissure = Require(element, "fissure", "bosses.json");
        var fracture = Require(element, "fracture", "bosses.json");
        var lunge = Require(element, "lunge", "bosses.json");
        // BossTuning is one flat record shared by both kinds. The first 27 arguments hold Breaker
        // values, and the last 21 are Harrier values, which this method fills with zeros. Sweep
        // passes half the authored arc, so a 120-degree sweep gives 60 to ArcCosine.
        return new BossTuning(
            TicksOf(slam, "intervalSeconds"), TicksOf(slam, "windupSeconds"),
            Number(slam, "radius"), Number(slam, "damage"), Number(slam, "phaseTwoDamage"),
            TicksOf(sweep, "intervalSeconds"), TicksOf(sweep, "windupSeconds"),
            EnemyTuning.ArcCosine(Number(sweep, "arcDegrees") * 0.5f), Number(sweep, "range"),
            Number(sweep, "damage"), Number(sweep, "phaseTwoDamage"), Number(sweep, "knockback"),
            TicksOf(fissure, "intervalSeconds"), TicksOf(fissure, "windupSeconds"),
            (int)Number(fissure, "count"), Number(fissure, "spacing"), TicksOf(fissure, "stepSeconds"),
            Number(fissure, "radius"), Number(fissure, "damage"),
            (int)Number(fracture, "count"), TicksOf(fracture, "delaySeconds"), Number(fracture, "ring"),
            Number(fracture, "radius"), Number(fracture, "damage"),
            TicksOf(lunge, "intervalSeconds"), TicksOf(lunge, "seconds"), Number(lunge, "distance"),
            0f, 0f, 0f, 0, 0, 0, 0f, 0f,
            0f, 0f, 0, 0, 0, 0,
            0, 0f, 0f, 0f, 0f, 0, 0);
    }

    /// <summary>
    /// Mirrors BreakerTuning: the 27 Breaker slots are zero, and the 21 Harrier slots come from the
    /// orbit, dash, cut and plant blocks in BossTuning's constructor order. The cut arc is halved
    /// the same way the sweep arc is.
    /// </summary>
    private static BossTuning HarrierTuning(JsonElement element)
    {
        var orbit = Require(element, "orbit", "bosses.json");
        var dash = Require(element, "dash", "bosses.json");
        var cut = Require(element, "cut", "bosses.json");
        var plant = Require(element, "plant", "bosses.json");
        return new BossTuning(
            0, 0, 0f, 0f, 0f,
            0, 0, 0f, 0f, 0f, 0f, 0f,
            0, 0, 0, 0f, 0, 0f, 0f,
            0, 0, 0f, 0f, 0f,
            0, 0, 0f,
            Number(orbit, "radius"), Number(orbit, "phaseTwoRadius"), Number(orbit, "bias"),
            TicksOf(dash, "intervalSeconds"), TicksOf(dash, "windupSeconds"), TicksOf(dash, "seconds"),
            Number(dash, "distance"), Number(dash, "radius"), Number(dash, "damage"),
            Number(dash, "phaseTwoDamage"), (int)Number(dash, "phaseTwoCount"),
            TicksOf(dash, "phaseTwoWindupSeconds"),
            TicksOf(cut, "intervalSeconds"), TicksOf(cut, "windupSeconds"), TicksOf(cut, "gapSeconds"),
            EnemyTuning.ArcCosine(Number(cut, "arcDegrees") * 0.5f), Number(cut, "range"),
            Number(cut, "damage"), Number(cut, "phaseTwoDamage"),
            TicksOf(plant, "intervalSeconds"), TicksOf(plant, "seconds"));
    }

    /// <summary>
    /// Required for every boss; 0 and 1 themselves are allowed, and anything outside that range is
    /// rejected.
    /// </summary>
    private static float Resistance(JsonElement element, string id)
    {
        var value = Require(element, "knockbackResistance", "bosses.json").GetSingle();
        if (value is < 0f or > 1f)
            throw new ContentException($"bosses.json: '{id}' has knockbackResistance {value}, which is not between 0 and 1.");
        return value;
    }

    // FNV-1a over the documents' text, one character at a time, in the order given.
    public static ulong Hash(params string[] documents)
    {
        var value = 14695981039346656037UL;
        const ulong Prime = 1099511628211UL;
        // Documents are hashed back to back with no separator, so moving text from the end of one
        // to the start of the next leaves the hash unchanged.
        foreach (var document in documents)
        {
            foreach (var character in document)
            {
                // Each UTF-16 char is mixed in as a whole value rather than split into bytes.
                value ^= character;
                value *= Prime;
            }
        }
        return value;
    }

    /// <summary>
    /// Returns 0 when the element is null, is not an object, or lacks the property, which lets
    /// optional tuning blocks leave fields out.
    /// </summary>
    private static float Number(JsonElement? element, string property) =>
        element is { ValueKind: JsonValueKind.Object } table && table.TryGetProperty(property, out var value)
            ? value.GetSingle()
            : 0f;

    /// <summary>
    /// Seconds are read as a float and converted by Ticks.FromSeconds; a missing value is converted
    /// as 0 seconds.
    /// </summary>
    private static int TicksOf(JsonElement? element, string property) => Ticks.FromSeconds(Number(element, property)).Value;

    public static ProgressionDef ParseProgression(string json)
    {
        using var document = Read(json, "progression.json");
        var root = document.RootElement;

        // Weights keep file order, and their count must equal the number of Rarity values; four
        // rarities would need exactly four weights.
        var weightsJson = Require(root, "rarityWeights", "progression.json");
        var weights = new float[weightsJson.GetArrayLength()];
        var i = 0;
        foreach (var weight in weightsJson.EnumerateArray())
            weights[i++] = weight.GetSingle();
        if (weights.Length != Enum.GetValues<Rarity>().Length)
            throw new ContentException($"progression.json: rarityWeights has {weights.Length} entries, expected one per rarity.");

        var actsJson = Require(root, "acts", "progression.json");
        var acts = new ActDef[actsJson.GetArrayLength()];
        var a = 0;
        // Acts keep file order. a is the array index, and a + 1 is the act number shown in
        // messages.
        foreach (var actElement in actsJson.EnumerateArray())
        {
            var waves = Require(actElement, "waves", "progression.json").GetInt32();
            // An act must last at least one wave.
            if (waves <= 0) throw new ContentException($"progression.json: act {a + 1} runs for {waves} waves, so it would end before it began.");
            acts[a] = new ActDef(
                waves,
                Require(actElement, "bossHealth", "progression.json").GetSingle());
            a++;
        }
        // Checked after the loop, which does nothing for an empty array.
        if (acts.Length == 0)
            throw new ContentException("progression.json: no acts, so a run would have nothing to play.");

        return new ProgressionDef(
            Require(root, "xpBase", "progression.json").GetSingle(),
            Require(root, "xpExponent", "progression.json").GetSingle(),
            Require(root, "cardsOffered", "progression.json").GetInt32(),
            Require(root, "gemXpPerHealth", "progression.json").GetSingle(),
            weights,
            acts);
    }

    public static UpgradeRegistry ParseUpgrades(string json)
    {
        using var document = Read(json, "upgrades.json");
        var entries = Require(document.RootElement, "upgrades", "upgrades.json");
        var defs = new List<UpgradeDef>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var element in entries.EnumerateArray())
        {
            var id = Require(element, "id", "upgrades.json").GetString()
                     ?? throw new ContentException("upgrades.json: an upgrade has a null id.");
            // A repeated id throws before any of its fields are read, so the first entry with that
            // id is the one kept.
            if (!seen.Add(id)) throw new ContentException($"upgrades.json: duplicate upgrade id '{id}'.");

            var rarity = ParseEnum<Rarity>(Require(element, "rarity", "upgrades.json").GetString(), id, "rarity");
            var category = ParseEnum<UpgradeCategory>(Require(element, "category", "upgrades.json").GetString(), id, "category");
            // order is the card's zero-based position among accepted upgrades, read before Add,
            // and every modifier of the card carries it as its source id.
            var order = defs.Count;

            // name is required, but a JSON null falls back to the id; maxStacks and minLevel
            // default to 1 when absent. Without a botValue, the value is twice the rarity's
            // underlying number plus 3 for Transformative, so 2 gives 4, or 7.
            defs.Add(new UpgradeDef(
                id,
                Require(element, "name", "upgrades.json").GetString() ?? id,
                element.TryGetProperty("description", out var description) ? description.GetString() ?? string.Empty : string.Empty,
                rarity,
                category,
                element.TryGetProperty("maxStacks", out var stacks) ? stacks.GetInt32() : 1,
                element.TryGetProperty("minLevel", out var gate) ? gate.GetInt32() : 1,
                ParseModifiers(element, id, order),
                ParseHooks(element, id),
                ParseBotValue(element, rarity, category),
                ParseRequiredWeapons(element, id)));
        }

        if (defs.Count == 0)
            throw new ContentException("upgrades.json: the pool is empty.");
        return new UpgradeRegistry(defs);
    }

    // botValue is optional; without it the value follows rarity, with a bonus for transformative cards.
    private static float ParseBotValue(JsonElement element, Rarity rarity, UpgradeCategory category) =>
        element.TryGetProperty("botValue", out var authored)
            ? authored.GetSingle()
            : (int)rarity * 2f + (category == UpgradeCategory.Transformative ? 3f : 0f);

    private static IReadOnlyList<Modifier> ParseModifiers(JsonElement element, string upgradeId, int sourceId)
    {
        // hooks counts only when it is a non-empty array, and it allows a card to omit modifiers
        // or give an empty list.
        var hooks = element.TryGetProperty("hooks", out var raw) && raw.GetArrayLength() > 0;
        if (!element.TryGetProperty("modifiers", out var list))
        {
            if (!hooks)
                throw new ContentException($"upgrades.json: '{upgradeId}' has neither modifiers nor hooks, so it would do nothing.");
            return Array.Empty<Modifier>();
        }

        var modifiers = new List<Modifier>();
        // Every modifier needs stat, op and value, and all of them share the card's source id.
        foreach (var entry in list.EnumerateArray())
        {
            modifiers.Add(new Modifier(
                ParseEnum<Stat>(Require(entry, "stat", "upgrades.json").GetString(), upgradeId, "stat"),
                ParseEnum<ModifierOp>(Require(entry, "op", "upgrades.json").GetString(), upgradeId, "op"),
                Require(entry, "value", "upgrades.json").GetSingle(),
                sourceId));
        }
        // An empty modifiers array is accepted only when hooks are present to give the card an
        // effect.
        if (modifiers.Count == 0 && !hooks)
            throw new ContentException($"upgrades.json: '{upgradeId}' has an empty modifier list and no hooks.");
        return modifiers;
    }

    private static IReadOnlyList<HookDef> ParseHooks(JsonElement element, string ownerId, string file = "upgrades.json")
    {
        // Without hooks the owner gets an empty list; upgrades and weapons both use this method.
        if (!element.TryGetProperty("hooks", out var hooks)) return Array.Empty<HookDef>();

        var defs = new List<HookDef>();
        foreach (var entry in hooks.EnumerateArray())
        {
            var effect = ParseEnum<EffectId>(Require(entry, "effect", file).GetString(), ownerId, "effect");
            var on = ParseEnum<HookKind>(Require(entry, "on", file).GetString(), ownerId, "hook");
            // Each effect has one fixed trigger in EffectSchema, and naming any other trigger is
            // an error rather than being remapped.
            var required = EffectSchema.KindOf(effect);
            if (on != required)
                throw new ContentException(
                    $"{file}: '{ownerId}' hangs {effect} on {on}, but it fires on {required}.");
            defs.Add(new HookDef(on, effect, ParseEffectParams(entry, ownerId, effect, file)));
        }
        return defs;
    }

    // An effect's numbers are read by their names, each one required; the slots it does not use stay 0.
    private static EffectParams ParseEffectParams(JsonElement entry, string ownerId, EffectId effect, string file)
    {
        // Names come from EffectSchema in slot order, so the first name fills the first
        // EffectParams slot.
        var names = EffectSchema.ParameterNames(effect);
        // The three slots start at zero on the stack, and an effect with fewer names leaves the
        // remaining slots at 0.
        Span<float> values = stackalloc float[3];
        for (var k = 0; k < names.Count; k++)
            values[k] = Require(entry, names[k], file).GetSingle();
        return new EffectParams(values[0], values[1], values[2]);
    }

    // Unknown names are input errors, with the owner named.
    private static TEnum ParseEnum<TEnum>(string? value, string entryId, string field) where TEnum : struct, Enum
    {
        // Matching ignores case, so 'rare' and 'Rare' both parse; a null value goes straight to
        // the error.
        if (value != null && Enum.TryParse<TEnum>(value, ignoreCase: true, out var parsed))
            return parsed;
        throw new ContentException($"'{entryId}' has {field} '{value}', which is not a known {typeof(TEnum).Name}.");
    }

    private static JsonElement Require(JsonElement element, string property, string file)
    {
        // Only presence is checked here; a JSON null passes, which is why the id reads add their
        // own null checks.
        if (element.TryGetProperty(property, out var value))
            return value;
        throw new ContentException($"{file}: missing required field '{property}'.");
    }

    private static JsonDocument Read(string json, string file)
    {
        try
        {
            // Malformed JSON comes out as a ContentException that names the file instead of a raw
            // JsonException.
            return JsonDocument.Parse(json, Options);
        }
        catch (JsonException exception)
        {
            throw new ContentException($"{file}: {exception.Message}");
        }
    }

    /// <summary>
    /// Lets hand-edited balance files carry comments and trailing commas without a parse error.
    /// </summary>
    private static readonly JsonDocumentOptions Options = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };
}

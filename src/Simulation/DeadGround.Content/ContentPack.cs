using DeadGround.Run;
using DeadGround.Upgrades;

namespace DeadGround.Content;

/// <summary>Everything a run reads: the config and the seven documents' catalogues.</summary>
public sealed class ContentPack
{
    private static ContentPack? _default;

    /// <summary>A pack over the given parts; a part left null is the shipped default's.</summary>
    /// <remarks>
    /// <see cref="Enemies"/> is the given catalogue with one body per boss appended in boss order, and
    /// each boss's <see cref="BossDef.EnemyType"/> points at its body.
    /// </remarks>
    public ContentPack(
        SimConfig config, UpgradeRegistry upgrades, ProgressionDef progression, EnemyCatalogue enemies,
        DirectorDef? director = null, ulong hash = 0, WeaponCatalogue? weapons = null,
        ArenaCatalogue? arenas = null, BossCatalogue? bosses = null)
    {
        Config = config;
        Upgrades = upgrades;
        Progression = progression;
        Director = director ?? Default.Director;
        Hash = hash;
        Weapons = weapons ?? Default.Weapons;
        Arenas = arenas ?? Default.Arenas;

        bosses ??= Default.Bosses;
        var bodies = new List<EnemyDef>(enemies.Count + bosses.Count);
        for (var k = 0; k < enemies.Count; k++)
        {
            bodies.Add(enemies[k]);
        }
        var placed = new BossDef[bosses.Count];
        for (var k = 0; k < bosses.Count; k++)
        {
            var boss = bosses[k];
            placed[k] = boss with { EnemyType = bodies.Count };
            // Weight 0, so the director never picks it; the act sets its health when it spawns.
            bodies.Add(new EnemyDef(boss.Id, boss.Name, EnemyArchetype.Boss, 1f, 0f, boss.Speed, boss.Radius,
                0f, 0f, 0f, 0f, default, boss.KnockbackResistance));
        }
        Enemies = new EnemyCatalogue(bodies, enemies.Elites);
        Bosses = new BossCatalogue(placed);
    }

    /// <summary>The seven shipped documents through <see cref="ContentParser.Parse"/>.</summary>
    public static ContentPack Default => _default ??= ContentParser.Parse(
        Shipped("upgrades.json"), Shipped("progression.json"), Shipped("enemies.json"),
        Shipped("director.json"), Shipped("weapons.json"), Shipped("arenas.json"), Shipped("bosses.json"));

    public SimConfig Config { get; }
    public UpgradeRegistry Upgrades { get; }
    public ProgressionDef Progression { get; }
    public EnemyCatalogue Enemies { get; }
    public DirectorDef Director { get; }

    /// <summary>The documents' hash, recorded with every run so a record names the balance it was played on.</summary>
    public ulong Hash { get; }

    public WeaponCatalogue Weapons { get; }
    public ArenaCatalogue Arenas { get; }
    public BossCatalogue Bosses { get; }

    /// <summary>A shipped document's text, embedded in this assembly under its file name.</summary>
    internal static string Shipped(string file)
    {
        using var stream = typeof(ContentPack).Assembly.GetManifestResourceStream(file)
                           ?? throw new ContentException($"{file}: not shipped in {typeof(ContentPack).Assembly.GetName().Name}.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}

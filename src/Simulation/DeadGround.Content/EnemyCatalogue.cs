namespace DeadGround.Content;

/// <summary>Every body a run can hold, indexed by type: enemies.json's kinds, then one per boss.</summary>
public sealed class EnemyCatalogue
{
    private static EnemyCatalogue? _default;

    private readonly IReadOnlyList<EnemyDef> _defs;

    public EnemyCatalogue(IReadOnlyList<EnemyDef> defs, EliteTuning elites)
    {
        _defs = defs;
        Elites = elites;
        for (var k = 0; k < defs.Count; k++)
        {
            if (defs[k].Archetype == EnemyArchetype.Boss)
            {
                MaxBossRadius = MathF.Max(MaxBossRadius, defs[k].Radius);
            }
            else
            {
                MaxRadius = MathF.Max(MaxRadius, defs[k].Radius);
            }
        }
    }

    /// <summary>The shipped enemies.json, with no boss bodies: a <see cref="ContentPack"/> adds those.</summary>
    public static EnemyCatalogue Default => _default ??= ContentParser.ParseEnemies(ContentPack.Shipped("enemies.json"));

    public int Count => _defs.Count;

    public EnemyDef this[int index] => _defs[index];

    public EliteTuning Elites { get; }

    /// <summary>The widest body that is not a boss.</summary>
    public float MaxRadius { get; }

    /// <summary>The widest boss body.</summary>
    public float MaxBossRadius { get; }

    /// <summary>The kind's index, or -1 when there is none of that id.</summary>
    public int IndexOf(string id)
    {
        for (var k = 0; k < _defs.Count; k++)
        {
            if (string.Equals(_defs[k].Id, id, StringComparison.Ordinal))
            {
                return k;
            }
        }
        return -1;
    }
}

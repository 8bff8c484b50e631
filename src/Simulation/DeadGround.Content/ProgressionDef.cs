namespace DeadGround.Content;

/// <summary>progression.json: the XP curve, the offer, and the acts.</summary>
/// <param name="RarityWeights">One weight per <see cref="Upgrades.Rarity"/>, in its order.</param>
public sealed record ProgressionDef(
    float XpBase,
    float XpExponent,
    int CardsOffered,
    float GemXpPerHealth,
    float[] RarityWeights,
    IReadOnlyList<ActDef> Acts)
{
    /// <summary>The shipped progression.json.</summary>
    public static ProgressionDef Default => ContentPack.Default.Progression;

    /// <summary>The XP that reaching <paramref name="level"/> takes: XpBase × (level − 1)^XpExponent.</summary>
    public float XpForLevel(int level) => XpBase * MathF.Pow(level - 1, XpExponent);
}

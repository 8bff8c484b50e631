using DeadGround.Content;
using DeadGround.Core;

namespace DeadGround.Upgrades;

/// <summary>
/// Deals cards: distinct eligible cards, each drawn with its rarity's weight. A card is eligible while
/// it has stacks left, the player has reached its level, and it suits the run's weapon.
/// </summary>
public sealed class CardDealer
{
    private readonly UpgradeRegistry _upgrades;
    private readonly float[] _rarityWeights;
    private readonly bool[] _suitsWeapon;
    private readonly float[] _weights; // this draw's weight per card; 0 = not in the draw

    public CardDealer(UpgradeRegistry upgrades, ProgressionDef progression, string weaponId)
    {
        _upgrades = upgrades;
        _rarityWeights = progression.RarityWeights;
        _suitsWeapon = new bool[upgrades.Count];
        _weights = new float[upgrades.Count];
        for (var i = 0; i < upgrades.Count; i++)
        {
            var required = upgrades[i].RequiresWeapons;
            _suitsWeapon[i] = required == null || required.Contains(weaponId);
        }
    }

    /// <summary>Up to <c>into.Length</c> level-up cards, as registry indices; returns how many.</summary>
    [HotPath]
    public int Deal(ref Pcg32 rng, int level, int[] stacks, int[] into) => Draw(ref rng, level, stacks, into, false);

    /// <summary>The same draw over the legendary cards: a boss's own pool.</summary>
    [HotPath]
    public int DealLegendary(ref Pcg32 rng, int level, int[] stacks, int[] into) => Draw(ref rng, level, stacks, into, true);

    private int Draw(ref Pcg32 rng, int level, int[] stacks, int[] into, bool legendary)
    {
        for (var i = 0; i < _weights.Length; i++)
        {
            var card = _upgrades[i];
            var eligible = stacks[i] < card.MaxStacks && level >= card.MinLevel && _suitsWeapon[i]
                           && (card.Rarity == Rarity.Legendary) == legendary;
            _weights[i] = eligible ? MathF.Max(0f, _rarityWeights[(int)card.Rarity]) : 0f;
        }

        var dealt = 0;
        while (dealt < into.Length)
        {
            var total = 0f;
            for (var i = 0; i < _weights.Length; i++)
            {
                total += _weights[i];
            }
            if (total <= 0f)
            {
                break;
            }

            var chosen = rng.NextWeighted(_weights, total);
            into[dealt++] = chosen;
            _weights[chosen] = 0f; // distinct cards in one offer
        }
        return dealt;
    }
}

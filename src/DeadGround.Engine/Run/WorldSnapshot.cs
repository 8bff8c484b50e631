/*
 * Carries one tick's view of the run out to a shell: plain values plus read-only spans over the
 * sim's own pools. Because it is a ref struct it cannot be stored on the heap or kept past the
 * call that got it, which suits spans whose arrays the next step rewrites. The console pilot reads
 * a snapshot and turns it into an InputFrame in one call.
 */
using DeadGround.Content;
using DeadGround.Core;
using DeadGround.Entities;
using DeadGround.Upgrades;

namespace DeadGround.Run;

/// <summary>
/// What a shell draws this tick: views into the sim's own pools, valid until the next step.
/// </summary>
public readonly ref struct WorldSnapshot
{
    public int Tick { get; init; }
    public Vec2 ArenaSize { get; init; }

    public Vec2 PlayerPosition { get; init; }
    public Vec2 PlayerVelocity { get; init; }
    public Vec2 PlayerAim { get; init; }
    public float PlayerHealth { get; init; }
    public float PlayerMaxHealth { get; init; }
    public bool PlayerInvulnerable { get; init; }
    public float DodgeReadyFraction { get; init; }

    /// <summary>
    /// Index k names a body only within this snapshot, because removal swaps the last body into the
    /// gap; EnemyIds stays fixed for a body across ticks.
    /// </summary>
    public ReadOnlySpan<Vec2> EnemyPositions { get; init; }
    public ReadOnlySpan<Vec2> EnemyVelocities { get; init; }
    public ReadOnlySpan<float> EnemyHealth { get; init; }
    public ReadOnlySpan<long> EnemyIds { get; init; }
    public ReadOnlySpan<int> EnemyTypes { get; init; }
    public ReadOnlySpan<EnemyState> EnemyStates { get; init; }
    public ReadOnlySpan<float> EnemyMaxHealth { get; init; }
    public ReadOnlySpan<EnemyElite> EnemyElites { get; init; }
    public ReadOnlySpan<Vec2> EnemyHeadings { get; init; }

    public ReadOnlySpan<Vec2> ProjectilePositions { get; init; }
    public ReadOnlySpan<Vec2> ProjectileVelocities { get; init; }
    public ReadOnlySpan<Vec2> GemPositions { get; init; }

    public ReadOnlySpan<Vec2> CoverFrom { get; init; }
    public ReadOnlySpan<Vec2> CoverTo { get; init; }
    public ReadOnlySpan<float> CoverRadii { get; init; }

    /// <summary>
    /// The pilot reads these spans with one shared index, so they must line up slot for slot.
    /// </summary>
    public ReadOnlySpan<Vec2> ShellPositions { get; init; }
    public ReadOnlySpan<Vec2> ShellTargets { get; init; }
    public ReadOnlySpan<Vec2> ShellVelocities { get; init; }
    public ReadOnlySpan<float> ShellBlastRadii { get; init; }
    /// <summary>
    /// The pilot dodges a shell that is not direct, has fewer than 15 ticks left, and lands within
    /// its blast radius plus 20 of the player.
    /// </summary>
    public ReadOnlySpan<int> ShellTicksLeft { get; init; }
    public ReadOnlySpan<bool> ShellDirect { get; init; }

    public int Level { get; init; }
    public float Xp { get; init; }
    public float XpToNextLevel { get; init; }
    public ReadOnlySpan<UpgradeCard> OfferedCards { get; init; }

    public int Act { get; init; }

    /// <summary>The boss's slot in the enemy spans, or -1 when no boss stands.</summary>
    public int BossIndex { get; init; }
    public float BossMaxHealth { get; init; }
    /// <summary>
    /// Read by the console report when a boss arrives.
    /// </summary>
    public string BossName { get; init; }
    public BossKind BossKind { get; init; }
    public int BossPhase { get; init; }

    /// <summary>
    /// When this is not None, the pilot treats the circle given by TelegraphCentre and
    /// TelegraphRadius as ground to dodge out of.
    /// </summary>
    public BossTelegraph Telegraph { get; init; }
    public Vec2 TelegraphCentre { get; init; }
    public Vec2 TelegraphDirection { get; init; }
    public float TelegraphRadius { get; init; }
    public float TelegraphArcCosine { get; init; }
    public float TelegraphProgress { get; init; }

    public ReadOnlySpan<Vec2> Cracks { get; init; }
    public ReadOnlySpan<int> CrackTicksLeft { get; init; }
    public float CrackRadius { get; init; }
}

using System.Runtime.InteropServices;
using DeadGround.Content;
using DeadGround.Core;
using DeadGround.Director;
using DeadGround.Entities;
using DeadGround.Run;
using DeadGround.Stats;
using DeadGround.Upgrades;

namespace DeadGround;

/// <summary>
/// The simulation. It advances only in tick increments, owns every world structure, and reaches
/// no time, rendering, scene, or platform API — those shells call it.
/// </summary>
/// <remarks>
/// <para>
/// It allocates nothing while ticking; entities are stored struct-of-arrays in fixed pools owned
/// by the instance. Two runs of the same seed, build, content, and inputs are bit-identical.
/// </para>
/// </remarks>
public sealed class Sim
{
    /// <remarks>The radius of an orbiter's bolt, against the player and against cover.</remarks>
    private const float BoltRadius = 5f;

    /// <remarks>The source id of the starting weapon's hooks, and of damage with no enemy behind it.</remarks>
    private const int WeaponSource = -1;

    private readonly ContentPack _content;
    private readonly WeaponDef _weapon;
    private readonly int _weaponIndex;
    private float _aimRange; // this volley's placement range, from the input stream (0 = the far end)
    private readonly SimConfig _config;
    private readonly RunRng _rng;
    private readonly int[] _arenaSequence;
    private ArenaDef _arena;
    private CoverField _cover;
    private readonly EnemyPool _enemies;
    private readonly ProjectilePool _projectiles;
    private readonly GemPool _gems;
    private readonly ShellPool _shells;
    private readonly SimEvent[] _events;
    private readonly SpatialHash _enemyHash;
    private float _hitMargin; // the widest body radius on the floor; widened while a boss stands
    private readonly WaveDirector _director;
    private readonly int[] _blast;
    private readonly int[] _neighbours = new int[64];
    private readonly int[] _hits = new int[16];

    // Upgrades. The owned table is the count array; the taken list keeps the pickup order.
    private readonly int[] _stacks;
    private readonly CardDealer _dealer;
    private readonly int[] _offeredIndices;
    private readonly UpgradeCard[] _offeredCards;
    private int _offeredCount;
    private int _eventCount;
    private readonly StatBlock _stats = new StatBlock();
    private readonly List<Modifier> _modifiers = new List<Modifier>();
    private readonly List<TakenUpgrade> _taken = new List<TakenUpgrade>();

    // Run metrics, folded each tick into what the run file needs.
    private readonly float[] _damageByType;
    private readonly int[] _killsByType;
    private readonly int[] _offersByUpgrade;
    private int _lastDamageType = -1;

    // Player
    private Vec2 _playerPosition;
    private Vec2 _playerVelocity;
    private Vec2 _playerKnockback;
    private Vec2 _playerAim = Vec2.Right;
    private Vec2 _dodgeDirection = Vec2.Right;
    private float _playerHealth;
    private int _dodgeTicksLeft;
    private int _dodgeCooldownLeft;
    private int _invulnerableTicks;
    private int _fireCooldownTicks;

    // Cached from the stat block at the last upgrade; the hot paths never touch the block.
    private int _fireIntervalTicks;
    private int _dodgeCooldownTicks;
    private int _dodgeInvulnerableTicks;
    private int _hitInvulnerableTicks;
    private int _projectileLifetimeTicks;

    // Progression
    private int _level = 1;
    private float _xp;
    private float _xpToNextLevel;

    // Which upgrades are running, grouped by hook kind. One bit per kind in _insideHooks keeps a
    // hook from re-firing from inside its own effect.
    private readonly List<ActiveHook>[] _hooks;
    private int _volleysFired;
    private int _insideHooks;
    private int _healWindowStart;
    private float _healedThisWindow;
    private int _empoweredUntil;
    private float _empowerScale = 1f;
    private float _escalation;
    private float _incomingDamage;
    private DamageKind _incomingKind;
    private bool _revivedThisAct;
    private bool _hitFromSplit;
    private bool _clearShells;
    private int _wavesCleared;

    // Bosses. The act's cracks are kept here and cleared when the boss dies.
    private int _act;
    private readonly int[] _bossSequence;
    private int _crackCount;
    private readonly Vec2[] _cracks = new Vec2[12];
    private readonly int[] _crackTicks = new int[12];
    private BossFight _boss = new BossFight { Index = -1 };

    public SimStatus Status { get; private set; } = SimStatus.Running;

    public int BossIndex => _boss.Index;
    public bool BossAlive => _boss.Index >= 0;
    public int BossesKilled { get; private set; }

    private void SpawnBoss()
    {
        var boss = _content.Bosses[_bossSequence[_act]];
        var progression = _content.Progression.Acts[_act];

        // From the boss stream, so where the boss arrives comes out of the same seed as which boss it is.
        ref var bossRng = ref _rng.Stream(RngStream.Boss);
        var bearing = bossRng.NextAngle();
        var range = _content.Director.SpawnRadius + boss.Radius;
        // The fallback when no rotation finds open floor is the first bearing, clamped, even if it
        // lands on cover.
        var position = ClampToArena(_playerPosition + Vec2.FromAngle(bearing) * range, boss.Radius);

        // Onto open floor when the angle allowed, the way waves avoid cover.
        for (var attempt = 0; attempt < 16; attempt++)
        {
            // Sixteen bearings 22.5 degrees apart, starting from the drawn one; candidates off the
            // arena or on cover are skipped.
            var candidate = _playerPosition + Vec2.FromAngle(bearing + (attempt * MathF.Tau / 16)) * range;
            if (!IsInsideArena(candidate, boss.Radius) || _cover.Covers(candidate, boss.Radius))
            {
                continue;
            }
            position = candidate;
            break;
        }

        // The floor is cleared for the fight before the boss is added, so the pool has room for
        // it.
        _enemies.Clear();
        _shells.Clear();

        var index = _enemies.Add(position, boss.EnemyType, _content.Enemies[boss.EnemyType], EnemyElite.None,
            default, 1f);
        if (index < 0)
        {
            return; // no room: the boss stays pending
        }

        // Boss health comes from the act's progression, not from the enemy def.
        _enemies.Health[index] = progression.BossHealth;
        _enemies.MaxHealth[index] = progression.BossHealth;
        _enemies.Heading[index] = (_playerPosition - position).Normalized(Vec2.Right);

        _boss = new BossFight
        {
            Spawned = true,
            Index = index,
            Def = _bossSequence[_act],
            MaxHealth = progression.BossHealth,
            Action = BossAction.None,
            Locked = _enemies.Heading[index],
            SlamLeft = boss.Tuning.SlamIntervalTicks,
            SweepLeft = boss.Tuning.SweepIntervalTicks,
            FissureLeft = boss.Tuning.FissureIntervalTicks,
            LungeLeft = boss.Tuning.LungeIntervalTicks,
            DashLeft = boss.Tuning.DashIntervalTicks,
            CutLeft = boss.Tuning.CutIntervalTicks,
            PlantLeft = boss.Tuning.PlantIntervalTicks,
            OrbitSign = (_enemies.Id[index] & 1) == 0 ? 1 : -1,
        };

        // Widened so queries padded by _hitMargin still reach the boss's body.
        _hitMargin = _content.Enemies.MaxBossRadius;
        _crackCount = 0;

        Emit(SimEventKind.BossArrived, position, _enemies.Heading[index], progression.BossHealth, _enemies.Id[index]);
    }

    /// <summary>
    /// What the boss does this tick, turning it to face the player and spending this tick's reads
    /// of the cooldowns it keeps.
    /// </summary>
    /// <remarks>
    /// It draws nothing: everything here is geometry and the build's tables.
    /// </remarks>
    [HotPath]
    private Vec2 BossIntent(int index)
    {
        // A body at zero health is waiting to be reaped. It gets no intent, and cracks and
        // cooldowns stop ticking with it.
        if (_enemies.Health[index] <= 0f)
        {
            return Vec2.Zero;
        }

        var boss = _content.Bosses[_boss.Def];
        var tuning = boss.Tuning;

        // One flip, at half health.
        if (!_boss.PhaseTwo && _enemies.Health[index] <= _boss.MaxHealth * 0.5f)
        {
            _boss.PhaseTwo = true;
            Emit(SimEventKind.BossPhase, _enemies.Position[index], Vec2.Zero, 2f, _enemies.Id[index]);
        }

        // Cracks age and cooldowns tick before the action step. Cracks laid by this tick's slam or
        // fissure first count down on the next tick, and cooldowns keep running through a wind-up.
        EruptCracks();
        TickCooldowns();

        if (_boss.Action != BossAction.None)
        {
            return ContinueAction(index, tuning);
        }

        var toPlayer = _playerPosition - _enemies.Position[index];
        var facing = toPlayer.Normalized(_enemies.Heading[index]);
        _enemies.Heading[index] = facing;
        var distanceSquared = toPlayer.LengthSquared;

        return boss.Kind switch
        {
            BossKind.Harrier => HarrierIntent(index, tuning, facing, distanceSquared),
            _ => BreakerIntent(index, tuning, facing, distanceSquared),
        };
    }

    [HotPath]
    private void TickCooldowns()
    {
        if (_boss.SlamLeft > 0) _boss.SlamLeft--;
        if (_boss.SweepLeft > 0) _boss.SweepLeft--;
        if (_boss.FissureLeft > 0) _boss.FissureLeft--;
        if (_boss.LungeLeft > 0) _boss.LungeLeft--;
        if (_boss.DashLeft > 0) _boss.DashLeft--;
        if (_boss.CutLeft > 0) _boss.CutLeft--;
        if (_boss.PlantLeft > 0) _boss.PlantLeft--;
    }

    /// <summary>The breaker: holds its ground, winds up a slam at close range and a sweep past it.</summary>
    [HotPath]
    private Vec2 BreakerIntent(int index, in BossTuning tuning, Vec2 facing, float distanceSquared)
    {
        // Checked nearest first: the slam inside its radius, then the sweep, then the moves that
        // need distance beyond the sweep.
        if (_boss.SlamLeft <= 0 && distanceSquared <= tuning.SlamRadius * tuning.SlamRadius)
        {
            return Begin(BossAction.Slam, tuning.SlamWindupTicks, facing);
        }

        if (_boss.SweepLeft <= 0 && distanceSquared <= tuning.SweepRange * tuning.SweepRange)
        {
            return Begin(BossAction.Sweep, tuning.SweepWindupTicks, facing);
        }

        // A fissure wants room around it, so the boss lays the floor when it is past the sweep.
        if (_boss.FissureLeft <= 0 && tuning.FissureCount > 0 && distanceSquared > tuning.SweepRange * tuning.SweepRange)
        {
            return Begin(BossAction.Fissure, tuning.FissureWindupTicks, facing);
        }

        // Lunges come only in phase two.
        if (_boss.PhaseTwo && _boss.LungeLeft <= 0 && tuning.LungeTicks > 0 && distanceSquared > tuning.SweepRange * tuning.SweepRange)
        {
            // A lunge is the boss's own motion, so it may come back on its fixed interval.
            _boss.LungeLeft = tuning.LungeIntervalTicks;
            return Begin(BossAction.Lunge, tuning.LungeTicks, facing);
        }

        return facing * _enemies.Speed[index];
    }

    /// <summary>The harrier: circles at its orbit radius, crouches for a dash, cuts, and plants.</summary>
    [HotPath]
    private Vec2 HarrierIntent(int index, in BossTuning tuning, Vec2 facing, float distanceSquared)
    {
        // In phase two, a due plant comes before every other move.
        if (_boss.PhaseTwo && tuning.PlantTicks > 0 && _boss.PlantLeft <= 0)
        {
            // A planted pause, then the reverse of the orbit, so the fight does not settle into one loop.
            _boss.PlantLeft = tuning.PlantIntervalTicks;
            return Begin(BossAction.Plant, tuning.PlantTicks, facing);
        }

        if (_boss.CutLeft <= 0 && distanceSquared <= tuning.CutRange * tuning.CutRange)
        {
            _boss.Repeats = 1; // one more cut, read as part of the same movement
            return Begin(BossAction.Cut, tuning.CutWindupTicks, facing);
        }

        if (_boss.DashLeft <= 0 && tuning.DashTicks > 0)
        {
            // DashChain counts strikes, so 3 gives 2 repeats after the first.
            _boss.Repeats = _boss.PhaseTwo ? Math.Max(0, tuning.DashChain - 1) : 0;
            return Begin(BossAction.Crouch, tuning.DashWindupTicks, facing);
        }

        return Circle(index, tuning, facing, distanceSquared);
    }

    /// <summary>A boss outside its orbit closes on it; inside, it walks the ring.</summary>
    [HotPath]
    private Vec2 Circle(int index, in BossTuning tuning, Vec2 facing, float distanceSquared)
    {
        var speed = _enemies.Speed[index];
        // Phase two may use a second radius; zero keeps the first.
        var orbit = _boss.PhaseTwo && tuning.OrbitRadiusTwo > 0f ? tuning.OrbitRadiusTwo : tuning.OrbitRadius;
        // Beyond the ring, the boss closes straight in.
        if (distanceSquared > orbit * orbit)
        {
            return facing * speed;
        }

        var tangent = _boss.OrbitSign >= 0 ? new Vec2(-facing.Y, facing.X) : new Vec2(facing.Y, -facing.X);
        // Inside the ring the pull is zero or negative and pushes outward. An orbit of 200 at
        // distance 100 gives -0.5, scaled by OrbitBias and clamped to -1..1.
        var pull = (MathF.Sqrt(distanceSquared) - orbit) / MathF.Max(orbit, 1f);
        var inward = facing * Math.Clamp(pull * tuning.OrbitBias, -1f, 1f);

        return (tangent + inward).Normalized(tangent) * speed;
    }

    // ---- Attack state machine ----

    private Vec2 Begin(BossAction action, int ticks, Vec2 facing)
    {
        _boss.Action = action;
        // An action lasts at least one tick, so it always reaches ContinueAction.
        _boss.ActionLeft = Math.Max(1, ticks);
        _boss.ActionTicks = _boss.ActionLeft;
        _boss.Locked = facing;

        if (action == BossAction.Lunge)
        {
            var tuning = _content.Bosses[_boss.Def].Tuning;
            // A speed that covers LungeDistance over the action's ticks; the lunge already moves
            // on this first tick.
            return facing * (tuning.LungeDistance / (_boss.ActionTicks * GameTime.SecondsPerTick));
        }

        return Vec2.Zero;
    }

    [HotPath]
    private Vec2 ContinueAction(int index, in BossTuning tuning)
    {
        _boss.ActionLeft--;

        if (_boss.Action == BossAction.Lunge)
        {
            var intent = _boss.Locked * (tuning.LungeDistance / (_boss.ActionTicks * GameTime.SecondsPerTick));
            if (_boss.ActionLeft <= 0)
            {
                _boss.Action = BossAction.None;
            }
            return intent;
        }

        if (_boss.Action == BossAction.Strike)
        {
            // It holds its line to the end rather than bending back, which is the whole point of
            // having crouched onto it.
            var claw = _boss.Locked * (tuning.DashDistance / (_boss.ActionTicks * GameTime.SecondsPerTick));
            if (_boss.ActionLeft <= 0)
            {
                EndStrike(index, tuning);
            }
            return claw;
        }

        // Wind-ups stand still until their clock runs out, and the move lands on the tick it
        // reaches zero.
        if (_boss.ActionLeft > 0)
        {
            return Vec2.Zero;
        }

        switch (_boss.Action)
        {
            case BossAction.Slam:
                Slam(index, tuning);
                _boss.SlamLeft = tuning.SlamIntervalTicks;
                break;
            case BossAction.Fissure:
                Fissure(index, tuning); // the floor is laid along the locked facing
                _boss.FissureLeft = tuning.FissureIntervalTicks;
                break;
            case BossAction.Sweep:
                Sweep(index, tuning);
                _boss.SweepLeft = tuning.SweepIntervalTicks;
                break;
            case BossAction.Crouch:
                // The wind-up for a strike: the facing is taken, so the crouch announces which way
                // the boss will go, and a dodge off that line is the answer.
                _boss.ActionHit = false;
                Emit(SimEventKind.BossStrike, _enemies.Position[index], _boss.Locked, tuning.DashDistance, _enemies.Id[index]);
                // The strike starts moving next tick, because Begin returns zero for it. ActionHit
                // was cleared above, so each strike can hurt once.
                return Begin(BossAction.Strike, tuning.DashTicks, _boss.Locked);
            case BossAction.Cut:
            {
                var next = Cut(index, tuning);
                if (_boss.Action == BossAction.Cut)
                {
                    return next; // Cut chains, so the action may still be running
                }
                break;
            }
            case BossAction.Plant:
                _boss.OrbitSign = -_boss.OrbitSign; // the pause doubles as the change of lap
                break;
        }

        // Every finished move except a chaining cut or a crouch ends here.
        _boss.Action = BossAction.None;
        return Vec2.Zero;
    }

    private void EndStrike(int index, in BossTuning tuning)
    {
        if (_boss.Repeats > 0)
        {
            // A second strike follows from a shorter wind-up: it is still telegraphed, and the boss
            // still has to face its new line.
            _boss.Repeats--;
            var heading = (_playerPosition - _enemies.Position[index]).Normalized(_boss.Locked);
            _enemies.Heading[index] = heading;
            // The crouch's return value is dropped; this tick's movement is still the strike's.
            Begin(BossAction.Crouch, tuning.DashLinkWindupTicks, heading);
            return;
        }

        _boss.Action = BossAction.None;
        // The dash cooldown starts only after the whole chain is done.
        _boss.DashLeft = tuning.DashIntervalTicks;
    }

    private Vec2 Cut(int index, in BossTuning tuning)
    {
        SwingArc(index, tuning.CutRange, tuning.CutArcCosine, _boss.PhaseTwo ? tuning.CutDamageTwo : tuning.CutDamage, 0f);

        if (_boss.Repeats > 0)
        {
            _boss.Repeats--;
            // The second cut waits CutGapTicks inside the same action, then swings again.
            _boss.ActionLeft = Math.Max(1, tuning.CutGapTicks);
            _boss.ActionTicks = _boss.ActionLeft;
            return Vec2.Zero; // the boss stands still between the two
        }

        _boss.Action = BossAction.None;
        _boss.CutLeft = tuning.CutIntervalTicks;
        return Vec2.Zero;
    }

    /// <summary>
    /// A striking boss hurts the player once if the segment it travelled this tick passed within
    /// reach of them.
    /// </summary>
    private void BossMoved(int index, Vec2 from)
    {
        if (_boss.Index != index || _boss.Action != BossAction.Strike || _boss.ActionHit)
        {
            return;
        }

        var tuning = _content.Bosses[_boss.Def].Tuning;
        var reach = tuning.DashRadius + _config.PlayerRadius;
        // Tested against the whole segment from the last position to this one, so a fast strike
        // cannot pass through the player between ticks.
        if (IsInvulnerable || Geometry.DistanceSquaredToSegment(_playerPosition, from, _enemies.Position[index]) > reach * reach)
        {
            return;
        }

        // A strike hurts at most once.
        _boss.ActionHit = true;
        HurtPlayer(_boss.PhaseTwo ? tuning.DashDamageTwo : tuning.DashDamage, _enemies.Type[index], DamageKind.Blast);
    }

    private void Slam(int index, in BossTuning tuning)
    {
        var origin = _enemies.Position[index];
        var damage = _boss.PhaseTwo ? tuning.SlamDamageTwo : tuning.SlamDamage;

        Emit(SimEventKind.Explosion, origin, Vec2.Zero, tuning.SlamRadius);
        HurtPlayerWithin(origin, tuning.SlamRadius, damage, index);

        // Phase two's fractures ride the slam, so the two move together and read as one attack.
        if (!_boss.PhaseTwo || tuning.FractureCount <= 0)
        {
            return;
        }

        // Capped at the 12 crack slots, and a new set replaces any cracks still pending.
        _crackCount = Math.Min(tuning.FractureCount, _cracks.Length);
        _boss.CrackDamage = tuning.FractureDamage;
        _boss.CrackRadius = tuning.FractureRadius;
        _boss.CrackTicks = Math.Max(1, tuning.FractureDelayTicks);

        // Evenly around, from a bearing taken off the locked facing.
        var bearing = DeterministicMath.Atan2(_boss.Locked.Y, _boss.Locked.X);
        for (var k = 0; k < _crackCount; k++)
        {
            // With 4 fractures, the cracks sit 90 degrees apart on the FractureRing circle,
            // clamped inside the arena.
            _cracks[k] = ClampToArena(origin + Vec2.FromAngle(bearing + k * MathF.Tau / _crackCount) * tuning.FractureRing, 0f);
            _crackTicks[k] = _boss.CrackTicks;
        }
    }

    /// <summary>An evenly spaced line of cracks from where the boss stood, locked along its facing.</summary>
    private void Fissure(int index, in BossTuning tuning)
    {
        var origin = _enemies.Position[index];
        // Capped at the 12 crack slots, and the line replaces any cracks still pending.
        _crackCount = Math.Min(tuning.FissureCount, _cracks.Length);
        _boss.CrackDamage = tuning.FissureDamage;
        _boss.CrackRadius = tuning.FissureRadius;

        // Crack k erupts step·(k+1) ticks out, at spacing·(k+1) along the facing. A step of 6 with
        // 4 cracks erupts at 6, 12, 18 and 24 ticks.
        var step = Math.Max(1, tuning.FissureStepTicks);
        _boss.CrackTicks = step * _crackCount;

        Emit(SimEventKind.Explosion, origin, _boss.Locked, tuning.FissureSpacing);
        for (var k = 0; k < _crackCount; k++)
        {
            _cracks[k] = ClampToArena(origin + _boss.Locked * (tuning.FissureSpacing * (k + 1)), 0f);
            _crackTicks[k] = step * (k + 1);
        }
    }

    private void Sweep(int index, in BossTuning tuning)
    {
        SwingArc(index, tuning.SweepRange, tuning.SweepArcCosine,
            _boss.PhaseTwo ? tuning.SweepDamageTwo : tuning.SweepDamage, tuning.SweepKnockback);
    }

    private void SwingArc(int index, float range, float arcCosine, float damage, float knockback)
    {
        var boss = _enemies.Position[index];
        var toPlayer = _playerPosition - boss;
        // Emitted before the checks, so the swing is shown even when it misses.
        Emit(SimEventKind.BossSweep, boss, _boss.Locked, range, _enemies.Id[index]);

        if (IsInvulnerable || toPlayer.LengthSquared > range * range)
        {
            return;
        }
        var direction = toPlayer.Normalized(_boss.Locked);
        // A dot product of unit vectors against the arc cosine: 0.5 covers 60 degrees either side
        // of the locked facing. A player on the boss's centre falls back to the facing and counts
        // as in front.
        if (direction.X * _boss.Locked.X + direction.Y * _boss.Locked.Y < arcCosine)
        {
            return;
        }

        HurtPlayer(damage, _enemies.Type[index], DamageKind.Blast);
        ShovePlayer(direction, knockback);
    }

    /// <summary>Ages the act's standing cracks, striking the floor under each as its delay runs out.</summary>
    [HotPath]
    private void EruptCracks()
    {
        var pending = 0;
        for (var k = 0; k < _crackCount; k++)
        {
            // The short-circuit means a spent crack at -1 is never decremented and erupts only
            // once. Pending counts only the cracks still waiting after this tick's decrement.
            if (_crackTicks[k] > 0 && --_crackTicks[k] > 0)
            {
                pending++;
                continue;
            }
            // This crack reached zero on this tick, so it erupts and is marked spent with -1.
            if (_crackTicks[k] == 0)
            {
                Emit(SimEventKind.Explosion, _cracks[k], Vec2.Zero, _boss.CrackRadius);
                HurtPlayerWithin(_cracks[k], _boss.CrackRadius, _boss.CrackDamage, _boss.Index);
                _crackTicks[k] = -1;
            }
        }

        // Once nothing is waiting, the whole set is dropped, including cracks that erupted this
        // tick, so the snapshot stops drawing them.
        if (pending == 0)
        {
            _crackCount = 0;
        }
    }

    private void HurtPlayerWithin(Vec2 centre, float radius, float damage, int source)
    {
        if (IsInvulnerable || _playerPosition.DistanceSquaredTo(centre) > radius * radius)
        {
            return;
        }
        // A negative source has no body to charge the damage to, so it is recorded under
        // WeaponSource.
        HurtPlayer(damage, source >= 0 ? _enemies.Type[source] : WeaponSource, DamageKind.Blast);
    }

    /// <summary>The player shoved by a boss attack, through the knockback channel.</summary>
    private void ShovePlayer(Vec2 direction, float units)
    {
        if (units <= 0f)
        {
            return;
        }
        // The floor keeps a zero decay fraction from cancelling the shove.
        var rate = MathF.Max(_config.KnockbackDecayFraction, 0.0001f);
        // Knockback decays by f each tick after moving the player, so a speed v travels v·dt/f in
        // all. Setting v = units·f/dt makes the total travel equal units: a shove of 30 travels
        // 30.
        _playerKnockback += direction * (units * rate / GameTime.SecondsPerTick);
    }

    // ---- Legendary rewards: a boss kill offers cards from its own pool ----

    /// <summary>
    /// Hands the player a legendary offer once its boss drops. The sim waits for the card before the
    /// act carries on.
    /// </summary>
    private void OfferBossReward()
    {
        // Drawn from the Boss stream, the same stream that chose the bosses and their arrival
        // bearings.
        _offeredCount = _dealer.DealLegendary(ref _rng.Stream(RngStream.Boss), _level, _stacks, _offeredIndices);
        for (var k = 0; k < _offeredCount; k++)
        {
            _offersByUpgrade[_offeredIndices[k]]++;
            var upgrade = _content.Upgrades[_offeredIndices[k]];
            _offeredCards[k] = new UpgradeCard(_offeredIndices[k], upgrade.Id, upgrade.Name,
                upgrade.Description, upgrade.Rarity, upgrade.Category);
        }

        // With no card offered, Status stays Running and EndAct goes straight into the next act.
        if (_offeredCount > 0)
        {
            Status = SimStatus.AwaitingBossReward;
        }
    }

    /// <summary>Takes the boss slot back when the boss's body is removed.</summary>
    private void NoteBossRemoved(int index)
    {
        if (_boss.Index != index)
        {
            return;
        }

        _boss.Index = -1;
        _boss.Action = BossAction.None;
        _crackCount = 0;
        // The margin narrows back to ordinary bodies once the boss is gone.
        _hitMargin = _content.Enemies.MaxRadius;
        BossesKilled++;
    }

    /// <summary>Follows the boss through a swap-move in the pool.</summary>
    private void NoteBossMoved(int from, int to)
    {
        if (_boss.Index == from)
        {
            _boss.Index = to;
        }
    }

    /// <summary>
    /// A fresh game with the default content, or with the given config over the default catalogues.
    /// </summary>
    public Sim(ulong seed, SimConfig? config = null)
        : this(seed, config is null ? ContentPack.Default
            : new ContentPack(config, UpgradeRegistry.Empty, ProgressionDef.Default, EnemyCatalogue.Default), 0) { }

    public Sim(ulong seed, ContentPack content, int weapon = 0, int arena = -1)
    {
        _content = content;
        _config = content.Config;
        // An out-of-range weapon index clamps to the nearest weapon.
        _weaponIndex = Math.Clamp(weapon, 0, content.Weapons.Count - 1);
        _weapon = content.Weapons[_weaponIndex];
        _rng = new RunRng(seed);
        _arenaSequence = new int[content.Progression.Acts.Count];
        // The arena path is always drawn, even when a fixed arena overrides it, so the Arena
        // stream advances the same way in both cases.
        content.Arenas.DrawSequence(ref _rng.Stream(RngStream.Arena), _arenaSequence);
        if (arena >= 0)
        {
            var chosen = Math.Clamp(arena, 0, content.Arenas.Count - 1);
            for (var k = 0; k < _arenaSequence.Length; k++)
            {
                _arenaSequence[k] = chosen;
            }
        }

        ArenaIndex = _arenaSequence[0];
        _arena = content.Arenas[ArenaIndex];
        _cover = content.Arenas.CoverFor(ArenaIndex);

        _bossSequence = new int[content.Progression.Acts.Count];
        // Boss order comes from the Boss stream.
        content.Bosses.DrawSequence(ref _rng.Stream(RngStream.Boss), _bossSequence);

        _blast = new int[_config.EnemyCapacity];
        _enemies = new EnemyPool(_config.EnemyCapacity);
        _projectiles = new ProjectilePool(_config.ProjectileCapacity);
        _gems = new GemPool(_config.GemCapacity);
        _shells = new ShellPool(_config.ShellCapacity);
        _events = new SimEvent[512];

        // Sized to the first arena; BeginNextAct resets it for each new one.
        _enemyHash = new SpatialHash(_arena.Size, _config.HashCellSize, _config.EnemyCapacity);
        _hitMargin = content.Enemies.MaxRadius;
        _director = new WaveDirector(content.Director, content.Enemies, content.Progression.Acts[0].Waves);

        _damageByType = new float[content.Enemies.Count];
        _killsByType = new int[content.Enemies.Count];
        _offersByUpgrade = new int[content.Upgrades.Count];

        _hooks = new List<ActiveHook>[Enum.GetValues<HookKind>().Length];
        for (var k = 0;  k < _hooks.Length; k++)
        {
            _hooks[k] = [];
        }

        _stacks = new int[content.Upgrades.Count];
        _offeredIndices = new int[content.Progression.CardsOffered];
        _offeredCards = new UpgradeCard[content.Progression.CardsOffered];
        _dealer = new CardDealer(content.Upgrades, content.Progression, _weapon.Id);

        // The starting weapon's hooks apply before any upgrade, so cards layer over it.
        AddHooks(_weapon.Hooks, WeaponSource);

        SetStatBases();
        // SetStatBases must come before RecomputeStats, and both before MaxHealth is read below.
        RecomputeStats();

        _playerPosition = _arena.Centre;
        _playerHealth = _stats[Stat.MaxHealth];
        _xpToNextLevel = content.Progression.XpForLevel(_level + 1);
    }

    // ---- Observation ----

    public int Tick { get; private set; }

    /// <summary>The arena the fight is in now; <see cref="ArenaIndex"/> is its index in the catalogue.</summary>
    public ArenaDef Arena => _arena;

    /// <summary>The index of the arena the fight is in now, into the content's arena catalogue.</summary>
    public int ArenaIndex { get; private set; }

    /// <summary>The act-by-act arena path the seed drew, as an index into the arena catalogue: the order to show arenas in.</summary>
    public ReadOnlySpan<int> Arenas => _arenaSequence;

    /// <summary>The act now, counted from one.</summary>
    public int Act => _act + 1;

    /// <summary>The arenas the player has cleared.</summary>
    public int ActsCleared { get; private set; }

    public ulong Seed => _rng.Seed;

    [HotPath]
    public SimStatus Step(in InputFrame input)
    {
        // Reset before the status check, so a tick that does not advance drains no events.
        _eventCount = 0;
        if (Status != SimStatus.Running)
        {
            return Status; // a paused or finished run does not advance; the shell decides what to show
        }
        Tick++;

        _director.Advance();
        // Every query this tick sees start-of-tick positions. Bodies added later in the tick are
        // absent from the hash until the next rebuild.
        _enemyHash.Rebuild(_enemies.Position, _enemies.Count);

        UpdatePlayer(input);
        UpdateWeapon(input);
        UpdateProjectiles();
        UpdateEnemies();
        UpdateShells();
        // The clear waits until UpdateShells has finished, so a revive raised from inside the
        // shell loop does not empty the pool under that loop's backward index.
        if (_clearShells)
        {
            _shells.Clear();
            _clearShells = false;
        }
        UpdateGems();

        FireHooks(HookKind.Tick, _playerPosition, Vec2.Zero, 0f, -1);

        UpdateSpawning();
        NoteClearedWaves();
        // Reaping runs after waves are noted and before AdvanceAct, so a boss killed this tick has
        // given up its slot by the time the act is checked.
        ReapDead();
        AdvanceAct();

        return Status;
    }

    /// <summary>
    /// The spans alias the live pool arrays and stay valid only until the next Step.
    /// </summary>
    public WorldSnapshot Snapshot() => new()
    {
        Tick = Tick,
        ArenaSize = _arena.Size,
        PlayerPosition = _playerPosition,
        PlayerVelocity = _playerVelocity,
        PlayerAim = _playerAim,
        PlayerHealth = _playerHealth,
        PlayerMaxHealth = _stats[Stat.MaxHealth],
        PlayerInvulnerable = IsInvulnerable,
        DodgeReadyFraction = DodgeReady,
        EnemyPositions = _enemies.Position.AsSpan(0, _enemies.Count),
        EnemyVelocities = _enemies.Velocity.AsSpan(0, _enemies.Count),
        EnemyHealth = _enemies.Health.AsSpan(0, _enemies.Count),
        EnemyIds = _enemies.Id.AsSpan(0, _enemies.Count),
        ProjectilePositions = _projectiles.Position.AsSpan(0, _projectiles.Count),
        ProjectileVelocities = _projectiles.Velocity.AsSpan(0, _projectiles.Count),
        GemPositions = _gems.Position.AsSpan(0, _gems.Count),

        // The arena's cover, so the shell draws the floor the sim placed.
        CoverFrom = _cover.From,
        CoverTo = _cover.To,
        CoverRadii = _cover.Radius,

        EnemyTypes = _enemies.Type.AsSpan(0, _enemies.Count),
        EnemyStates = _enemies.State.AsSpan(0, _enemies.Count),
        EnemyMaxHealth = _enemies.MaxHealth.AsSpan(0, _enemies.Count),
        EnemyElites = _enemies.Elite.AsSpan(0, _enemies.Count),
        EnemyHeadings = _enemies.Heading.AsSpan(0, _enemies.Count),
        ShellPositions = _shells.Position.AsSpan(0, _shells.Count),
        ShellTargets = _shells.Target.AsSpan(0, _shells.Count),
        ShellVelocities = _shells.Velocity.AsSpan(0, _shells.Count),
        ShellBlastRadii = _shells.BlastRadius.AsSpan(0, _shells.Count),
        ShellTicksLeft = _shells.TicksLeft.AsSpan(0, _shells.Count),
        ShellDirect = _shells.Direct.AsSpan(0, _shells.Count),
        Level = _level,
        Xp = _xp,
        XpToNextLevel = _xpToNextLevel,
        OfferedCards = _offeredCards.AsSpan(0, _offeredCount),
        Act = _act + 1,
        BossIndex = _boss.Index,
        BossMaxHealth = _boss.MaxHealth,
        BossName = _boss.Index >= 0 ? _content.Bosses[_boss.Def].Name : string.Empty,
        BossKind = _boss.Index >= 0 ? _content.Bosses[_boss.Def].Kind : default,
        BossPhase = _boss.PhaseTwo ? 2 : 1,
        Telegraph = TelegraphKind,
        TelegraphCentre = _boss.Index >= 0 ? _enemies.Position[_boss.Index] : Vec2.Zero,
        TelegraphDirection = _boss.Locked,
        TelegraphRadius = TelegraphRadius,
        TelegraphArcCosine = TelegraphArcCosine,
        TelegraphProgress = _boss.ActionTicks > 0 ? 1f - (float)_boss.ActionLeft / _boss.ActionTicks : 0f,
        Cracks = _cracks.AsSpan(0, _crackCount),
        CrackTicksLeft = _crackTicks.AsSpan(0, _crackCount),
        CrackRadius = _boss.CrackRadius,
    };

    /// <summary>The warning in the boss's hands this tick, for the shell to draw.</summary>
    private BossTelegraph TelegraphKind => _boss.Index < 0 ? BossTelegraph.None : _boss.Action switch
    {
        BossAction.Slam => BossTelegraph.Slam,
        BossAction.Sweep => BossTelegraph.Sweep,
        BossAction.Fissure => BossTelegraph.Fissure,
        BossAction.Lunge => BossTelegraph.Lunge,
        BossAction.Crouch => BossTelegraph.Crouch,
        BossAction.Cut => BossTelegraph.Cut,
        BossAction.Plant => BossTelegraph.Plant,
        _ => BossTelegraph.None,
    };

    /// <summary>The reach of what the boss is winding up; the shell draws its warning from this.</summary>
    private float TelegraphRadius
    {
        get
        {
            if (_boss.Index < 0)
            {
                return 0f;
            }
            var tuning = _content.Bosses[_boss.Def].Tuning;
            return _boss.Action switch
            {
                BossAction.Slam => tuning.SlamRadius,
                BossAction.Sweep => tuning.SweepRange,
                BossAction.Fissure => tuning.FissureSpacing * tuning.FissureCount,
                BossAction.Lunge => tuning.LungeDistance,
                BossAction.Crouch => tuning.DashDistance,
                BossAction.Cut => tuning.CutRange,
                _ => 0f,
            };
        }
    }

    /// <summary>The width of the warning over an arc; zero means no arc.</summary>
    private float TelegraphArcCosine
    {
        get
        {
            if (_boss.Index < 0)
            {
                return 0f;
            }
            var tuning = _content.Bosses[_boss.Def].Tuning;
            return _boss.Action switch
            {
                BossAction.Sweep => tuning.SweepArcCosine,
                BossAction.Cut => tuning.CutArcCosine,
                _ => 0f,
            };
        }
    }

    /// <summary>The events raised this tick, in order. Discard the span contents after use.</summary>
    public ReadOnlySpan<SimEvent> Drain() => _events.AsSpan(0, _eventCount);

    /// <summary>A hash of the state that the golden path can check cheaply.</summary>
    public ulong StateHash()
    {
        // The FNV-1a offset basis. Floats go in by bit pattern, so matching hashes mean
        // bit-identical state, not merely close values.
        var hash = 1469598103934665603UL;
        Mix(ref hash, (ulong)Tick);
        Mix(ref hash, (ulong)Status);
        Mix(ref hash, (ulong)ArenaIndex);
        Mix(ref hash, (ulong)_act);
        Mix(ref hash, (ulong)_director.Clock);
        // Shifted by one so that no boss, at -1, hashes as zero.
        Mix(ref hash, (ulong)(_boss.Index + 1));
        Mix(ref hash, (ulong)_boss.Action);
        Mix(ref hash, (ulong)_boss.ActionLeft);
        Mix(ref hash, (ulong)_crackCount);
        MixVec(ref hash, _playerKnockback);
        MixVec(ref hash, _playerPosition);
        MixVec(ref hash, _playerVelocity);
        MixFloat(ref hash, _playerHealth);
        Mix(ref hash, (ulong)_level);
        MixFloat(ref hash, _xp);
        Mix(ref hash, (ulong)_gems.Count);
        Mix(ref hash, (ulong)_dodgeTicksLeft);
        Mix(ref hash, (ulong)_dodgeCooldownLeft);
        Mix(ref hash, (ulong)_invulnerableTicks);
        Mix(ref hash, (ulong)_enemies.Count);
        for (var k = 0;  k < _enemies.Count; k++)
        {
            MixVec(ref hash, _enemies.Position[k]);
            MixFloat(ref hash, _enemies.Health[k]);
            Mix(ref hash, (ulong)_enemies.Type[k]);
            Mix(ref hash, (byte)_enemies.State[k]);
            Mix(ref hash, (ulong)_enemies.Timer[k]);
        }
        Mix(ref hash, (ulong)_projectiles.Count);
        for (var k = 0;  k < _projectiles.Count; k++)
        {
            MixVec(ref hash, _projectiles.Position[k]);
        }
        Mix(ref hash, (ulong)_shells.Count);
        for (var k = 0;  k < _shells.Count; k++)
        {
            MixVec(ref hash, _shells.Position[k]);
            Mix(ref hash, (ulong)_shells.TicksLeft[k]);
        }
        return hash;
    }

    // ---- Combat / progression observation ----

    public int Level => _level;
    public float Xp => _xp;
    public float XpToNextLevel => _xpToNextLevel;
    public int GemCount => _gems.Count;
    public ReadOnlySpan<UpgradeCard> OfferedCards => _offeredCards.AsSpan(0, _offeredCount);
    public bool AwaitingChoice => Status is SimStatus.AwaitingUpgrade or SimStatus.AwaitingBossReward;
    public ReadOnlySpan<int> UpgradeStacks => _stacks;
    public float StatValue(Stat stat) => _stats[stat];

    /// <summary>Apply an offered card — the shell decides when, looks up nothing about content.</summary>
    public void ChooseUpgrade(int cardIndex)
    {
        if (Status is not (SimStatus.AwaitingUpgrade or SimStatus.AwaitingBossReward))
        {
            throw new InvalidOperationException("No upgrade is on offer.");
        }
        if (cardIndex < 0 || cardIndex >= _offeredCount)
        {
            throw new ArgumentOutOfRangeException(nameof(cardIndex), cardIndex, $"Only {_offeredCount} cards were offered.");
        }

        var upgradeIndex = _offeredIndices[cardIndex];
        var upgrade = _content.Upgrades[upgradeIndex];

        _stacks[upgradeIndex]++;
        _taken.Add(new TakenUpgrade(upgradeIndex, upgrade.Id, Tick, _level));
        // Read before the recompute so that only the growth is healed: a max going from 100 to 120
        // heals 20.
        var previousMax = _stats[Stat.MaxHealth];

        for (var k = 0; k < upgrade.Modifiers.Count; k++)
        {
            _modifiers.Add(upgrade.Modifiers[k]);
        }
        AddHooks(upgrade.Hooks, upgradeIndex);
        RecomputeStats();

        // A card that grows max health fills the new room.
        _playerHealth += MathF.Max(0f, _stats[Stat.MaxHealth] - previousMax);

        // Captured before Status is reset to Running.
        var bossReward = Status == SimStatus.AwaitingBossReward;
        _offeredCount = 0;
        // Running must be set first, because ResolvePendingLevels deals only while Running.
        Status = SimStatus.Running;
        if (bossReward)
        {
            // The next act starts before pending levels resolve, so a queued level card is dealt
            // in the new arena.
            BeginNextAct();
        }
        ResolvePendingLevels(); // card choices stack, one per level
    }

    public int EnemyCount => _enemies.Count;
    public int ProjectileCount => _projectiles.Count;
    public float PlayerHealth => _playerHealth;
    public int ShellCount => _shells.Count;

    /// <summary>The point cost the director has spent; read by reconcile to prove the ledger.</summary>
    public float SpentBudget => _director.SpentBudget;

    /// <summary>The act's point budget reached by now.</summary>
    public float SpawnBudget => _content.Director.BudgetAtTick(_director.Clock);

    /// <summary>The director's wave phase; observation only.</summary>
    public WavePhase WavePhase => _director.Phase;

    /// <summary>Director ticks gone in the act; observation only.</summary>
    public int WaveClock => _director.Clock;

    /// <summary>Which boss each act meets, in order — the same seed draws the same pairing.</summary>
    public ReadOnlySpan<int> Bosses => _bossSequence;

    public int LastDamageType => _lastDamageType;
    public ReadOnlySpan<float> DamageByType => _damageByType;

    // ---- Run metrics: what the run file records, folded as they happen ----

    public int Kills { get; private set; }
    public ReadOnlySpan<int> KillsByType => _killsByType;
    public IReadOnlyList<TakenUpgrade> UpgradesTaken => _taken;
    public ReadOnlySpan<int> OffersByUpgrade => _offersByUpgrade;

    /// <summary>The run record.</summary>
    public RunResult Result() => new(_rng.Seed, _content.Hash, Tick, Status, _level, _xp,
        Kills, (int[])_killsByType.Clone(), (float[])_damageByType.Clone(),
        (int[])_offersByUpgrade.Clone(), Status == SimStatus.PlayerDead ? _lastDamageType : -1, [.. _taken],
        (int[])_arenaSequence.Clone(), ActsCleared);

    public Vec2 PlayerPosition => _playerPosition;
    public Vec2 PlayerVelocity => _playerVelocity;
    /// <summary>
    /// The dodge's invulnerability covers its opening ticks. With a 10-tick dodge and 4
    /// invulnerable ticks it holds while more than 6 ticks are left. With zero invulnerable ticks
    /// it never holds, because the counter never exceeds the duration.
    /// </summary>
    public bool IsInvulnerable => _invulnerableTicks > 0 || _dodgeTicksLeft > _config.DodgeDurationTicks - _dodgeInvulnerableTicks;

    // ---- Player ----

    [HotPath]
    private void UpdatePlayer(in InputFrame input)
    {
        if (_dodgeCooldownLeft > 0)
        {
            _dodgeCooldownLeft--;
        }
        if (_invulnerableTicks > 0)
        {
            _invulnerableTicks--;
        }

        var intent = input.Move.LimitLength(1f);
        // A zero aim input keeps the previous aim.
        _playerAim = input.Aim.Normalized(_playerAim);

        // A dodge needs the previous one finished and its cooldown spent. The cooldown counts from
        // the press, not from the dodge's end.
        if (input.Dodge && _dodgeTicksLeft <= 0 && _dodgeCooldownLeft <= 0)
        {
            _dodgeTicksLeft = _config.DodgeDurationTicks;
            _dodgeCooldownLeft = _dodgeCooldownTicks;
            // Dodges along the move input, or along the aim when standing still.
            _dodgeDirection = intent.LengthSquared > 0f ? intent.Normalized(_playerAim) : _playerAim;
        }

        var dodgeEnded = false;
        if (_dodgeTicksLeft > 0)
        {
            _dodgeTicksLeft--;
            dodgeEnded = _dodgeTicksLeft == 0;
            // Dodge distance is spread over the dodge duration in ticks.
            var dodgeSpeed = _stats[Stat.DodgeDistance] / (_config.DodgeDurationTicks * GameTime.SecondsPerTick);
            _playerVelocity = _dodgeDirection * dodgeSpeed;
        }
        else
        {
            var target = intent * _stats[Stat.MoveSpeed];
            // The velocity closes this fraction of the gap to its target each tick.
            var rate = intent.LengthSquared > 0f ? _config.AccelerationFraction : _config.DecelerationFraction;
            _playerVelocity = Vec2.Lerp(_playerVelocity, target, rate);
        }

        // Knockback moves the player on top of the velocity and then decays separately, so it
        // never feeds the velocity the next tick lerps from.
        var next = ClampToArena(_playerPosition + (_playerVelocity + _playerKnockback) * GameTime.SecondsPerTick, _config.PlayerRadius);
        _playerKnockback = Vec2.Lerp(_playerKnockback, Vec2.Zero, _config.KnockbackDecayFraction);

        // Cover pushes the player out; the velocity becomes what the step actually moved.
        if (_cover.PushOut(ref next, _config.PlayerRadius, _playerPosition - next))
        {
            _playerVelocity = (next - _playerPosition) / GameTime.SecondsPerTick;
        }
        _playerPosition = next;
        // Fired after the final position is set, so a dodge-end burst is centred where the player
        // stopped.
        if (dodgeEnded)
        {
            FireHooks(HookKind.DodgeEnded, _playerPosition, _dodgeDirection, 0f, -1);
        }
    }

    [HotPath]
    private void UpdateWeapon(in InputFrame input)
    {
        // Counting down before the fire check makes an interval of N fire every N ticks while fire
        // is held.
        if (_fireCooldownTicks > 0)
        {
            _fireCooldownTicks--;
        }

        if (!input.Fire || _fireCooldownTicks > 0)
        {
            return;
        }

        _fireCooldownTicks = _fireIntervalTicks;
        // Counted before the hooks, so EchoRepeat sees this volley's number.
        _volleysFired++;
        // Only a firing tick takes the aim range, and LobShell reads it.
        _aimRange = input.AimRange;
        FireVolley(1f);
        FireHooks(HookKind.ShotFired, _playerPosition, _playerAim, DamageNow, -1);
    }

    /// <summary>One volley on the current stats; the rate does not change, so an echo cannot loop.</summary>
    [HotPath]
    private void FireVolley(float damageScale)
    {
        if (_weapon.Kind == WeaponKind.Lobbed)
        {
            LobShell(damageScale);
            return;
        }

        // Fractional counts round to the nearest whole ball, never below one.
        var count = Math.Max(1, (int)MathF.Round(_stats[Stat.ProjectileCount]));
        var speed = _stats[Stat.ProjectileSpeed];
        var spread = _stats[Stat.Spread];
        var pierce = Math.Max(0, (int)MathF.Round(_stats[Stat.Pierce]));

        // Extra balls share the volley's damage by the square root of their count, measured against
        // the weapon's own count.
        var damage = DamageNow * damageScale * MathF.Sqrt(Math.Max(1, _weapon.ProjectileCount)) / MathF.Sqrt(count);

        // With a weapon count of 1 firing 4 balls, each ball does half the damage and the volley
        // does twice the total. The fan is centred on the aim: 3 balls spaced 0.1 rad sit at -0.1,
        // 0 and 0.1.
        var firstAngle = -_config.FanSpreadRadians * ((count - 1) * 0.5f);
        Emit(SimEventKind.ShotFired, _playerPosition, _playerAim, damage);

        // Balls fanned evenly around the aim.
        for (var k = 0; k < count; k++)
        {
            var angle = firstAngle + (_config.FanSpreadRadians * k);
            var direction = _playerAim.Rotated(angle);
            if (spread > 0f)
            {
                // One draw per ball, only when the weapon has spread.
                ref var crit = ref _rng.Stream(RngStream.Crit);
                direction = direction.Rotated(crit.NextFloat(-spread, spread));
            }

            // Fired from the gun, which is kept outside the body.
            var origin = _playerPosition + direction * (_config.PlayerRadius + 6f);
            _projectiles.Add(origin, direction * speed, damage, _projectileLifetimeTicks, pierce, false);
        }
    }

    [HotPath]
    private void UpdateProjectiles()
    {
        // Padded by the widest body radius so no overlapping body is missed; the per-body test
        // below is exact.
        var reach = _hitMargin + _config.ProjectileRadius;
        for (var k = _projectiles.Count - 1; k >= 0; k--)
        {
            var previous = _projectiles.Position[k];
            _projectiles.Position[k] = previous + (_projectiles.Velocity[k] * GameTime.SecondsPerTick);
            _projectiles.TicksLeft[k]--;

            var position = _projectiles.Position[k];
            if (_projectiles.TicksLeft[k] <= 0 || !IsInsideArena(position))
            {
                _projectiles.RemoveAt(k);
                continue;
            }

            var hitAny = false;
            var hits = _enemyHash.Query(_enemies.Position, position, reach, _hits);
            for (var j = 0;  j < hits; j++)
            {
                var e = _hits[j];
                var combined = _enemies.Radius[e] + _config.ProjectileRadius;
                // LastHit stops a piercing shot from hitting the body it is still passing through
                // on the next tick. Only the most recent body is remembered.
                if (_enemies.Health[e] <= 0f || _enemies.Id[e] == _projectiles.LastHit[k]
                    || position.DistanceSquaredTo(_enemies.Position[e]) > combined * combined)
                {
                    continue;
                }

                // Damage, split flag and heading are read while slot k still holds this
                // projectile, before any removal below.
                var landed = _projectiles.Damage[k];
                var split = _projectiles.Split[k];
                var heading = _projectiles.Velocity[k].Normalized();
                Emit(SimEventKind.ProjectileHit, position, heading, landed);
                HurtEnemy(e, landed, heading);

                if (_projectiles.PierceLeft[k] > 0)
                {
                    _projectiles.PierceLeft[k]--;
                    _projectiles.LastHit[k] = _enemies.Id[e];
                }
                else
                {
                    _projectiles.RemoveAt(k);
                }

                // SplitOnHit reads this inside the hooks below, so split shots do not split again.
                _hitFromSplit = split;
                FireHooks(HookKind.ProjectileHit, position, heading, landed, e);
                hitAny = true;
                // A projectile lands at most one hit per tick.
                break;
            }

            if (!hitAny)
            {
                // A shot that hit no enemy may still end on cover.
                ShootCover(k, previous, position);
            }
        }
    }

    /// <summary>A shot that crossed the cover ends on it.</summary>
    [HotPath]
    private void ShootCover(int projectile, Vec2 previous, Vec2 position)
    {
        var cover = _cover.Hit(previous, position, _config.ProjectileRadius, out var stop);
        if (cover < 0)
        {
            return;
        }

        Emit(SimEventKind.ShotBlocked, stop, _projectiles.Velocity[projectile].Normalized(), _projectiles.Damage[projectile]);
        _projectiles.RemoveAt(projectile);
    }

    /// <summary>Gems pull in inside the pickup radius on a linear approach.</summary>
    [HotPath]
    private void UpdateGems()
    {
        var pickup = _stats[Stat.PickupRadius];
        var pullInRange = pickup * pickup;
        var collectRange = _config.GemCollectRadius * _config.GemCollectRadius;
        var gemGain = _stats[Stat.XpMultiplier];
        for (var k = _gems.Count - 1; k >= 0; k--)
        {
            var toPlayer = _playerPosition - _gems.Position[k];
            var distanceSquared = toPlayer.LengthSquared;

            // Collection is tested before the pull, and the value is scaled by the XP multiplier
            // at pickup time.
            if (distanceSquared <= collectRange)
            {
                var value = _gems.Value[k] * gemGain;
                Emit(SimEventKind.GemCollected, _gems.Position[k], Vec2.Zero, value);
                _gems.RemoveAt(k);
                GainXp(value);
                continue;
            }
            if (distanceSquared > pullInRange)
            {
                continue;
            }

            // A linear approach at a fixed speed.
            _gems.Position[k] += toPlayer.Normalized() * _config.GemAttractSpeed * GameTime.SecondsPerTick;
        }
    }

    /// <summary>Bank XP; level-ups resolve in order, each one dealing a card.</summary>
    private void GainXp(float amount)
    {
        _xp += amount;
        ResolvePendingLevels();
    }

    private void ResolvePendingLevels()
    {
        // Stops after each dealt card, because Status leaves Running, and ChooseUpgrade calls back
        // in for the next one. With 130 XP against a need of 100, 30 carries over and one card is
        // dealt. If the dealer offers nothing, levelling carries on.
        while (Status == SimStatus.Running && _xp >= _xpToNextLevel)
        {
            _xp -= _xpToNextLevel;
            _level++;
            _xpToNextLevel = _content.Progression.XpForLevel(_level + 1);
            Emit(SimEventKind.LevelUp, _playerPosition, Vec2.Zero, _level);

            // The dealer draws from its own stream, only at a level-up.
            _offeredCount = _dealer.Deal(ref _rng.Stream(RngStream.Cards), _level, _stacks, _offeredIndices);
            for (var k = 0; k < _offeredCount; k++)
            {
                _offersByUpgrade[_offeredIndices[k]]++;
                var upgrade = _content.Upgrades[_offeredIndices[k]];
                _offeredCards[k] = new UpgradeCard(_offeredIndices[k], upgrade.Id, upgrade.Name,
                    upgrade.Description, upgrade.Rarity, upgrade.Category);
            }

            if (_offeredCount > 0)
            {
                Status = SimStatus.AwaitingUpgrade;
            }
        }
    }

    // ---- Upgrades: the stat block carries every modifier ----

    private void SetStatBases()
    {
        _stats.SetBase(Stat.Damage, _weapon.Damage);
        _stats.SetBase(Stat.FireRate, _weapon.ShotsPerSecond);
        _stats.SetBase(Stat.ProjectileSpeed, _weapon.ProjectileSpeed);
        _stats.SetBase(Stat.ProjectileCount, _weapon.ProjectileCount);
        _stats.SetBase(Stat.ProjectileLifetime, _weapon.LifetimeSeconds);
        _stats.SetBase(Stat.Pierce, _weapon.Pierce);
        _stats.SetBase(Stat.Spread, _weapon.SpreadRadians);
        _stats.SetBase(Stat.BlastRadius, _weapon.BlastRadius);
        _stats.SetBase(Stat.MoveSpeed, _config.MoveSpeed);
        _stats.SetBase(Stat.MaxHealth, _config.PlayerMaxHealth);
        _stats.SetBase(Stat.DodgeCooldown, _config.DodgeCooldownSeconds);
        _stats.SetBase(Stat.PickupRadius, _config.PickupRadius);
        _stats.SetBase(Stat.XpMultiplier, 1f);
        _stats.SetBase(Stat.Armour, 0f);
        _stats.SetBase(Stat.DodgeDistance, _config.DodgeDistance);
        _stats.SetBase(Stat.DodgeInvulnerability, _config.DodgeInvulnerableSeconds);
        _stats.SetBase(Stat.HitInvulnerability, _config.HitInvulnerableSeconds);
    }

    /// <summary>Recompute every derived whole-tick value; called when modifiers change.</summary>
    private void RecomputeStats()
    {
        _stats.Recompute(CollectionsMarshal.AsSpan(_modifiers));

        // The rate is floored at 0.01 to keep the division finite. If TicksPerSecond were 60, a
        // rate of 4 would give 15 ticks.
        _fireIntervalTicks = Math.Max(1, (int)MathF.Round(GameTime.TicksPerSecond / MathF.Max(_stats[Stat.FireRate], 0.01f)));
        _dodgeCooldownTicks = Math.Max(0, Ticks.FromSeconds(_stats[Stat.DodgeCooldown]).Value);
        _projectileLifetimeTicks = Math.Max(1, Ticks.FromSeconds(_stats[Stat.ProjectileLifetime]).Value);
        // Clamped to the dodge length, so IsInvulnerable's threshold stays between zero and the
        // duration.
        _dodgeInvulnerableTicks = Math.Clamp(Ticks.FromSeconds(_stats[Stat.DodgeInvulnerability]).Value, 0, _config.DodgeDurationTicks);
        _hitInvulnerableTicks = Math.Max(0, Ticks.FromSeconds(_stats[Stat.HitInvulnerability]).Value);
    }

    /// <summary>A volley's damage per ball at this instant: the stat, escalation, and any empowerment window.</summary>
    private float DamageNow => _stats[Stat.Damage] * (1f + _escalation) * (_empoweredUntil > Tick ? _empowerScale : 1f);

    /// <summary>The dodge re-arm meter: 0 the instant the dodge starts, 1 once it can fire again.</summary>
    private float DodgeReady => _dodgeCooldownTicks <= 0 ? 1f : 1f - (float)_dodgeCooldownLeft / _dodgeCooldownTicks;

    // ---- Spawning: the budget is points, not a count ----

    [HotPath]
    private void UpdateSpawning()
    {
        ref var rng = ref _rng.Stream(RngStream.Spawn);

        // A zero quota skips the spawn stream's draws entirely this tick.
        var quota = _director.WaveSize(_enemies.Count);
        if (quota == 0)
        {
            return;
        }

        var director = _content.Director;
        for (var k = 0; k < quota; k++)
        {
            // Stops at the pool's cap or the director's cap, whichever comes first.
            if (_enemies.IsFull || !_director.HasRoom(_enemies.Count))
            {
                return;
            }

            // Archetype and elite are drawn before placement. A spawn that finds no open floor
            // still spends these draws, and each try spends two more.
            var archetype = _director.PickArchetype(ref rng);
            var def = _content.Enemies[archetype];
            var elite = RollElite(ref rng);

            // Bounded tries around the player; a full miss skips the spawn.
            for (var attempt = 0; attempt < 8; attempt++)
            {
                var radius = director.SpawnRadius + rng.NextFloat(0f, director.SpawnRadiusJitter);
                var candidate = _playerPosition + Vec2.FromAngle(rng.NextAngle()) * radius;
                if (!IsInsideArena(candidate, def.Radius) || _cover.Covers(candidate, def.Radius))
                {
                    continue;
                }

                // The new body is absent from the hash until the next tick's rebuild.
                _enemies.Add(candidate, archetype, def, elite, _content.Enemies.Elites, 1f);
                _director.NoteSpawned(archetype, CostOf(elite));
                break;
            }
        }
    }

    /// <summary>The elite roll, from the spawn stream.</summary>
    [HotPath]
    private EnemyElite RollElite(ref Pcg32 rng)
    {
        var roll = rng.NextFloat();
        var pick = rng.NextInt(0, 3); // drawn every spawn, so the chance does not change the draw count
        var chance = _content.Enemies.Elites.ChanceAt(Ticks.MinutesAt(_director.Clock));
        // The elite kinds are the three values after None.
        return roll < chance ? (EnemyElite)(1 + pick) : EnemyElite.None;
    }

    /// <summary>What the caps charge for an enemy.</summary>
    private float CostOf(EnemyElite elite) => elite == EnemyElite.None ? 1f : _content.Enemies.Elites.SpawnCostMultiplier;

    /// <summary>
    /// Puts a death's survivors on the floor around it, evenly spaced.
    /// </summary>
    private void Leave(Vec2 at, int type, int count, float scale, byte generation)
    {
        if (type < 0 || count <= 0)
        {
            return;
        }
        var def = _content.Enemies[type];
        // Survivors sit evenly on a ring of 2.5 body radii; three of them are 120 degrees apart.
        var spread = def.Radius * 2.5f;

        for (var k = 0; k < count; k++)
        {
            var offset = Vec2.FromAngle(MathF.Tau * k / count) * spread;
            var origin = ClampToArena(at + offset, def.Radius * scale);
            _cover.PushOut(ref origin, def.Radius * scale, offset); // never dropped inside cover

            // The director is charged only for bodies that found a slot, at the scale ReapDead
            // refunds.
            if (_enemies.Add(origin, type, def, EnemyElite.None, default, scale, generation) >= 0)
            {
                _director.NoteSpawned(type, scale);
            }
        }
    }

    /// <summary>A lobbed weapon's shell: it lands on a mark on the floor rather than flying as a projectile.</summary>
    private void LobShell(float damageScale)
    {
        // The aimed range, capped at what the shell can fly.
        var reach = _stats[Stat.ProjectileSpeed] * _stats[Stat.ProjectileLifetime];
        // An AimRange of zero or below means full reach: a speed of 300 over a 2-second lifetime
        // lands 600 units out unless aimed shorter.
        var range = _aimRange > 0f ? MathF.Min(_aimRange, reach) : reach;
        var target = ClampToArena(_playerPosition + _playerAim * range, 0f);
        var damage = DamageNow * damageScale;

        // True marks the shell as the player's, so it bursts on enemies and not on the player.
        if (!_shells.Add(_playerPosition, target, 0, _stats[Stat.ProjectileSpeed], damage, _stats[Stat.BlastRadius], true))
        {
            return; // the pool is full; the shot is dropped
        }

        Emit(SimEventKind.ShotFired, _playerPosition, _playerAim, damage);
    }

    /// <summary>One burst on every living body it touches.</summary>
    [HotPath]
    private void BurstOnEnemies(Vec2 centre, float radius, float damage)
    {
        Emit(SimEventKind.Explosion, centre, Vec2.Zero, radius);

        var reach = radius + _hitMargin; // a body's radius cannot exceed the margin, so the sweep is exact
        var hits = _enemyHash.Query(_enemies.Position, centre, reach, _blast);
        for (var k = 0; k < hits; k++)
        {
            var e = _blast[k];
            if (_enemies.Health[e] <= 0f)
            {
                continue;
            }

            var combined = radius + _enemies.Radius[e]; // body size counts: a burst reaches what it touches
            if (_enemies.Position[e].DistanceSquaredTo(centre) <= combined * combined)
            {
                HurtEnemy(e, damage, Vec2.Zero); // no travel direction: no knockback off a burst
            }
        }
    }

    /// <summary>One hit's arithmetic, shared by projectiles and bursts: shields, armour, knockback, death.</summary>
    [HotPath]
    private void HurtEnemy(int index, float damage, Vec2 knockback)
    {
        if (IsBehindAShield(index, knockback))
        {
            Emit(SimEventKind.ShotBlocked, _enemies.Position[index], knockback, damage, _enemies.Id[index]);
            return;
        }

        // Armour subtracts with a floor of one, so 5 damage into armour 8 still deals 1.
        var dealt = MathF.Max(1f, damage - _enemies.Armour[index]);
        _enemies.Health[index] -= dealt;
        Shove(index, knockback);

        // Death only marks the body. It stays in the pool at zero or less health until ReapDead,
        // and every loop skips it by health.
        if (_enemies.Health[index] <= 0f)
        {
            Kill(index);
            return;
        }
        Emit(SimEventKind.EnemyHurt, _enemies.Position[index], knockback, dealt, _enemies.Id[index]);
    }

    /// <summary>The push on a hit, after the body's knockback resistance.</summary>
    [HotPath]
    private void Shove(int index, Vec2 knockback)
    {
        var resistance = _enemies.KnockbackResistance[index];
        // With no resistance, knockback adds with no cap.
        if (resistance <= 0f)
        {
            _enemies.Knockback[index] += knockback * _config.KnockbackSpeed;
            return;
        }

        // A resistant body takes a smaller share, and its knockback is capped at that share.
        var share = _config.KnockbackSpeed * MathF.Max(0f, 1f - resistance);
        // Resistance 0.75 keeps a quarter of the push. Resistance 1 or more leaves a share of zero
        // and also cancels knockback already in progress.
        _enemies.Knockback[index] = (_enemies.Knockback[index] + knockback * share).LimitLength(share);
    }

    /// <summary>A shielder turns away hits that arrive against its facing.</summary>
    [HotPath]
    private bool IsBehindAShield(int index, Vec2 travel)
    {
        var def = _content.Enemies[_enemies.Type[index]];
        if (def.Archetype != EnemyArchetype.Shielder || travel.LengthSquared <= 0f)
        {
            return false;
        }

        var facing = _enemies.Heading[index];
        // Blocks a hit travelling against the facing: with ShieldArcCosine 0.5, a hit arriving
        // within 60 degrees of head-on. Zero travel, as from bursts and chains, is never blocked.
        return travel.X * facing.X + travel.Y * facing.Y < -def.Tuning.ShieldArcCosine;
    }

    private void Kill(int index)
    {
        var position = _enemies.Position[index];
        var type = _enemies.Type[index];
        var splits = _enemies.Elite[index] == EnemyElite.Splitting;
        Kills++;
        _killsByType[type]++;
        Emit(SimEventKind.EnemyKilled, position, Vec2.Zero, type);

        // Gem value follows max health: 40 health at 0.25 XP per health drops a gem worth 10.
        var gemValue = _enemies.MaxHealth[index] * _content.Progression.GemXpPerHealth;
        _gems.Add(position, gemValue);
        Emit(SimEventKind.GemDropped, position, Vec2.Zero, gemValue);

        // A splitting elite leaves the elite table's split bodies.
        if (splits)
        {
            var elites = _content.Enemies.Elites;
            // Elite splits come at full scale and generation zero, so they can split again if
            // their own kind splits.
            Leave(position, _content.Enemies.IndexOf(elites.SplitInto), elites.SplitCount, 1f, 0);
        }

        // A kind that splits leaves smaller copies of itself, once.
        var tuning = _content.Enemies[type].Tuning;
        // Only generation-zero bodies split, so the copies never split further.
        if (tuning.SplitCount > 0 && _enemies.Generation[index] == 0)
        {
            Leave(position, type, tuning.SplitCount, tuning.SplitScale, 1);
        }
        // The index is still valid here, because the body is removed only at reaping.
        FireHooks(HookKind.EnemyKilled, position, Vec2.Zero, 0f, index);
    }

    // ---- Act flow ----

    /// <summary>
    /// The boss spawns once its phase comes, its death ends the act, and the last act's end ends the game.
    /// </summary>
    private void AdvanceAct()
    {
        if (_director.Phase != WavePhase.Boss)
        {
            return;
        }

        // Spawned stays false when SpawnBoss found no slot, so the spawn is retried on every tick
        // of the boss phase.
        if (!_boss.Spawned)
        {
            SpawnBoss();
            return;
        }

        // A player who died on the same tick holds the act open. AwaitingUpgrade passes this
        // guard, and EndAct handles it.
        if (_boss.Index < 0 && Status is not (SimStatus.AwaitingBossReward or SimStatus.PlayerDead))
        {
            EndAct();
        }
    }

    private void EndAct()
    {
        // Banking the floor can level the player, so it must run before the card check below.
        SweepFloor();
        if (Status == SimStatus.AwaitingUpgrade)
        {
            return; // a level's card comes first, or the boss's offer would take its place; the act ends next tick
        }

        // Whatever is still on the floor goes with the arena.
        _enemies.Clear();
        _projectiles.Clear();
        _shells.Clear();
        // Emptied together with the pool, so no query before the next rebuild returns a cleared
        // index.
        _enemyHash.Rebuild(_enemies.Position, 0);

        ActsCleared = _act + 1;
        Emit(SimEventKind.BossKilled, _playerPosition, Vec2.Zero, BossesKilled);
        Emit(SimEventKind.ActCleared, _playerPosition, Vec2.Zero, ActsCleared);

        // The last act ends the game and offers no reward card.
        if (_act + 1 >= _content.Progression.Acts.Count)
        {
            Status = SimStatus.PlayerWon;
            Emit(SimEventKind.PlayerWon, _playerPosition, Vec2.Zero, ActsCleared);
            return;
        }

        // The next arena waits for the legendary card, when one is offered.
        OfferBossReward();
        if (Status == SimStatus.AwaitingBossReward)
        {
            return;
        }
        BeginNextAct();
    }

    /// <summary>Enters the next arena on the path, with the player at its centre.</summary>
    private void BeginNextAct()
    {
        _act++;
        ArenaIndex = _arenaSequence[_act];
        _arena = _content.Arenas[ArenaIndex];
        _cover = _content.Arenas.CoverFor(ArenaIndex);
        // Re-sized to the new arena's dimensions.
        _enemyHash.Reset(_arena.Size);
        _playerPosition = _arena.Centre;
        _playerVelocity = Vec2.Zero;
        _playerKnockback = Vec2.Zero;
        _dodgeTicksLeft = 0;
        // The revive is available once per act.
        _revivedThisAct = false;
        // A fresh fight with Spawned false, so the new act's boss phase spawns its own boss.
        _boss = new BossFight { Index = -1 };
        _director.BeginAct(_content.Progression.Acts[_act].Waves);
        Emit(SimEventKind.ActStarted, _playerPosition, Vec2.Zero, _act + 1);
    }

    /// <summary>
    /// Banks every gem still on the floor when the act closes.
    /// </summary>
    private void SweepFloor()
    {
        var gain = _stats[Stat.XpMultiplier];
        var banked = 0f;
        for (var k = 0; k < _gems.Count; k++)
        {
            // Banked at the current XP multiplier, with one collection event per gem.
            var value = _gems.Value[k] * gain;
            Emit(SimEventKind.GemCollected, _gems.Position[k], Vec2.Zero, value);
            banked += value;
        }
        _gems.Clear();

        if (banked > 0f)
        {
            GainXp(banked);
        }
    }

    private void ReapDead()
    {
        // Walks backward, so the body that RemoveAt swap-moves into slot k has already been
        // visited this pass.
        for (var k = _enemies.Count - 1; k >= 0; k--)
        {
            if (_enemies.Health[k] <= 0f)
            {
                // The kill already emitted and counted inside Kill(); removal is silent.
                // A split body came at its kind's split scale (see Kill), and is refunded at what it was charged.
                var scale = _enemies.Generation[k] > 0 ? _content.Enemies[_enemies.Type[k]].Tuning.SplitScale : 1f;
                _director.NoteRemoved(_enemies.Type[k], CostOf(_enemies.Elite[k]) * scale);
                // The boss slot is checked against k before RemoveAt moves another body into it.
                // After the removal, Count is the index that body came from, so NoteBossMoved
                // follows the boss if it was the last body.
                NoteBossRemoved(k);
                _enemies.RemoveAt(k);
                NoteBossMoved(_enemies.Count, k);
            }
        }
    }

    private void HurtPlayer(float damage, int sourceType, DamageKind kind)
    {
        // Armour divides the hit rather than taking it away, and a hit always lands for at least one.
        damage = MathF.Max(1f, damage / (1f + MathF.Max(0f, _stats[Stat.Armour])));

        // With 30 damage and armour 0.5, the hit is 20 at this point. A hook result of zero
        // absorbs the hit with no invulnerability window and no event.
        damage = Intercept(damage, sourceType, kind);
        if (damage <= 0f)
        {
            return;
        }

        _playerHealth -= damage;
        // The window restarts on every landed hit. Contact, bolts and bursts are gated by
        // IsInvulnerable while it lasts.
        _invulnerableTicks = _hitInvulnerableTicks;
        _lastDamageType = sourceType;
        _director.NotePlayerHurt();
        if (sourceType >= 0 && sourceType < _damageByType.Length)
        {
            _damageByType[sourceType] += damage;
        }

        Emit(SimEventKind.PlayerHurt, _playerPosition, Vec2.Zero, damage);
        FireHooks(HookKind.DamageTaken, _playerPosition, Vec2.Zero, damage, sourceType);

        // Death is checked only after the DamageTaken hooks have run.
        if (_playerHealth <= 0f)
        {
            _playerHealth = 0f;
            Status = SimStatus.PlayerDead;
            Emit(SimEventKind.PlayerDied, _playerPosition, Vec2.Zero, 0f);
        }
    }

    [HotPath]
    private float Intercept(float damage, int sourceType, DamageKind kind)
    {
        // Without DamageIncoming hooks, the shared incoming fields are left untouched.
        if (_hooks[(int)HookKind.DamageIncoming].Count == 0)
        {
            return damage;
        }
        // Hooks read and rewrite _incomingDamage in install order, so a later hook sees what
        // earlier hooks left, such as a zero from contact immunity before a revive check.
        _incomingDamage = damage;
        _incomingKind = kind;
        FireHooks(HookKind.DamageIncoming, _playerPosition, Vec2.Zero, damage, sourceType);
        return _incomingDamage;
    }

    /// <summary>
    /// Raises wave-cleared when the director's count moves; it runs before the dead are reaped.
    /// </summary>
    [HotPath]
    private void NoteClearedWaves()
    {
        if (_director.WavesCleared == _wavesCleared)
        {
            return;
        }
        _wavesCleared = _director.WavesCleared;
        Emit(SimEventKind.WaveCleared, _playerPosition, Vec2.Zero, _wavesCleared);
        FireHooks(HookKind.WaveCleared, _playerPosition, Vec2.Zero, _wavesCleared, -1);
    }

    private Vec2 ClampToArena(Vec2 position, float radius) =>
        new(
            Math.Clamp(position.X, radius, _arena.Size.X - radius),
            Math.Clamp(position.Y, radius, _arena.Size.Y - radius));

    private bool IsInsideArena(Vec2 position, float margin = 0f) =>
        position.X >= margin && position.Y >= margin
        && position.X <= _arena.Size.X - margin && position.Y <= _arena.Size.Y - margin;

    private void Emit(SimEventKind kind, Vec2 position, Vec2 direction, float value, long target = 0)
    {
        if (_eventCount >= _events.Length)
        {
            return; // events are disposable; never grow the buffer per tick
        }
        _events[_eventCount++] = new SimEvent(kind, position, direction, value, target);
    }

    private static void Mix(ref ulong hash, ulong value)
    {
        hash ^= value;
        hash *= 1099511628211UL; // FNV-1a prime
    }

    private static void MixFloat(ref ulong hash, float value) => Mix(ref hash, BitConverter.SingleToUInt32Bits(value));

    private static void MixVec(ref ulong hash, Vec2 value)
    {
        MixFloat(ref hash, value.X);
        MixFloat(ref hash, value.Y);
    }

    // ---- Upgrades: hooks run the current rules ----

    /// <param name="sourceId">The card's registry index, or <see cref="WeaponSource"/> for a starting weapon.</param>
    private void AddHooks(IReadOnlyList<HookDef> hooks, int sourceId)
    {
        for (var k = 0; k < hooks.Count; k++)
        {
            var hook = hooks[k];
            _hooks[(int)hook.On].Add(new ActiveHook(hook.Effect, hook.Params, sourceId));
        }
    }

    /// <summary>Run every hook of a kind, in install order, with the raising tick's context.</summary>
    [HotPath]
    private void FireHooks(HookKind kind, Vec2 position, Vec2 direction, float value, int subject)
    {
        var active = _hooks[(int)kind];
        var bit = 1 << (int)kind;
        // A kind already firing further up the stack is skipped, so an effect cannot raise its own
        // kind again. Other kinds still fire inside it, such as EnemyKilled from a hit that kills.
        // The bit is an int shift, which holds for up to 32 kinds.
        if (active.Count == 0 || (_insideHooks & bit) != 0)
        {
            return;
        }
        _insideHooks |= bit;

        // The span views the list's current storage. Hooks are added only from the constructor and
        // ChooseUpgrade, never while firing.
        var span = CollectionsMarshal.AsSpan(active);
        for (var k = 0; k < span.Length; k++)
        {
            switch (span[k].Effect)
            {
                case EffectId.EchoRepeat:
                    EchoRepeat(span[k].Params);
                    break;
                case EffectId.ExplodeOnHit:
                    ExplodeOnHit(span[k].Params, position, subject);
                    break;
                case EffectId.LifestealOnKill:
                    LifestealOnKill(span[k].Params);
                    break;
                case EffectId.ChainToNearby:
                    ChainToNearby(span[k].Params, position, subject);
                    break;
                case EffectId.HealthCostPerShot:
                    HealthCostPerShot(span[k].Params);
                    break;
                case EffectId.PulseAroundPlayer:
                    PulseAroundPlayer(span[k].Params);
                    break;
                case EffectId.SplitOnHit:
                    SplitOnHit(span[k].Params, position, direction, value);
                    break;
                case EffectId.EmpowerAfterHit:
                    EmpowerAfterHit(span[k].Params);
                    break;
                case EffectId.EscalateOnWaveCleared:
                    _escalation += span[k].Params.P0;
                    break;
                case EffectId.ResetEscalation:
                    _escalation = 0f;
                    break;
                case EffectId.HealOnWaveCleared:
                    HealOnWaveCleared(span[k].Params);
                    break;
                case EffectId.ImmuneToContactAtSpeed:
                    ImmuneToContactAtSpeed(span[k].Params);
                    break;
                case EffectId.BurstOnDodgeEnd:
                    BurstOnDodgeEnd(span[k].Params);
                    break;
                case EffectId.ReviveOnLethalHit:
                    ReviveOnLethalHit(span[k].Params);
                    break;
            }
        }
        // Cleared so the next raise of this kind runs.
        _insideHooks &= ~bit;
    }

    /// <summary>Every Nth volley fires again at a damage fraction: a fresh volley, never a rate change.</summary>
    [HotPath]
    private void EchoRepeat(in EffectParams parameters)
    {
        var count = Math.Max(1, (int)parameters.P0);
        // With P0 = 3, the 3rd, 6th and 9th volleys echo. FireVolley raises no ShotFired hooks, so
        // an echo never echoes.
        if (_volleysFired % count != 0)
        {
            return;
        }
        FireVolley(parameters.P1);
    }

    /// <summary>A burst around the player every Nth tick.</summary>
    [HotPath]
    private void PulseAroundPlayer(in EffectParams parameters)
    {
        var count = Math.Max(1, (int)parameters.P2);
        // Fires every P2-th tick by the sim clock; a P2 below 1 fires every tick.
        if (Tick % count != 0)
        {
            return;
        }
        BurstOnEnemies(_playerPosition, parameters.P0, DamageNow * parameters.P1);
    }

    /// <summary>An explosion where the hit landed, the body already hit excluded.</summary>
    [HotPath]
    private void ExplodeOnHit(in EffectParams parameters, Vec2 centre, int alreadyHit)
    {
        var radius = parameters.P0;
        var damage = DamageNow * parameters.P1;
        Emit(SimEventKind.Explosion, centre, Vec2.Zero, radius);

        var hits = _enemyHash.Query(_enemies.Position, centre, radius + _hitMargin, _blast);
        for (var k = 0; k < hits; k++)
        {
            var e = _blast[k];
            // The body the shot hit has already taken that hit's damage.
            if (e == alreadyHit || _enemies.Health[e] <= 0f)
            {
                continue;
            }
            var combined = radius + _enemies.Radius[e];
            if (_enemies.Position[e].DistanceSquaredTo(centre) > combined * combined)
            {
                continue;
            }
            HurtEnemy(e, damage, Vec2.Zero);
        }
    }

    /// <summary>Heal on kill, up to a cap per 60-tick window.</summary>
    [HotPath]
    private void LifestealOnKill(in EffectParams parameters)
    {
        // The window restarts at the first kill 60 or more ticks after the last restart.
        if (Tick - _healWindowStart >= 60)
        {
            _healWindowStart = Tick;
            _healedThisWindow = 0f;
        }

        var room = parameters.P1 - _healedThisWindow;
        var maxHealth = _stats[Stat.MaxHealth];
        if (room <= 0f || _playerHealth >= maxHealth || _playerHealth <= 0f)
        {
            return;
        }
        // Capped by the per-kill amount P0, the room left in the window, and the missing health: a
        // P0 of 5 with 2 room left heals 2.
        var heal = MathF.Min(MathF.Min(parameters.P0, room), maxHealth - _playerHealth);
        _playerHealth += heal;
        _healedThisWindow += heal;
    }

    /// <summary>Jump to the nearest other living body within the hop range, dealing a share of the damage.</summary>
    [HotPath]
    private void ChainToNearby(in EffectParams parameters, Vec2 from, int alreadyHit)
    {
        var hops = Math.Max(1, (int)parameters.P0);
        var range = parameters.P1;
        var damage = DamageNow * parameters.P2;

        var previous = alreadyHit;
        var origin = from;
        for (var hop = 0; hop < hops; hop++)
        {
            // Only the previous hop and the first body are excluded, so a chain can return to a
            // body two hops back.
            var next = NearestOtherThan(origin, range, previous, alreadyHit);
            if (next < 0)
            {
                return;
            }
            var target = _enemies.Position[next];
            Emit(SimEventKind.HookEffect, origin, (target - origin).Normalized(), damage);
            HurtEnemy(next, damage, Vec2.Zero);
            previous = next;
            origin = target;
        }
    }

    [HotPath]
    private int NearestOtherThan(Vec2 from, float range, int previous, int alreadyHit)
    {
        // The query is padded by the widest body, but the test below is centre-to-centre against
        // the range.
        var hits = _enemyHash.Query(_enemies.Position, from, range + _content.Enemies.MaxRadius, _blast);
        var best = -1;
        var bestDistanceSquared = float.MaxValue;
        for (var k = 0;  k < hits; k++)
        {
            var e = _blast[k];
            if (e == previous || e == alreadyHit || _enemies.Health[e] <= 0f)
            {
                continue;
            }
            var distanceSquared = _enemies.Position[e].DistanceSquaredTo(from);
            if (distanceSquared >= bestDistanceSquared || distanceSquared > range * range)
            {
                continue;
            }
            bestDistanceSquared = distanceSquared;
            best = e;
        }
        return best;
    }

    /// <summary>Two split shots off a hit, each carrying a share of the landed damage; split shots do not split again.</summary>
    [HotPath]
    private void SplitOnHit(in EffectParams parameters, Vec2 at, Vec2 heading, float landed)
    {
        if (_hitFromSplit || heading.LengthSquared <= 0f)
        {
            return;
        }
        var share = landed * parameters.P0;
        // P1 is in degrees.
        var spread = parameters.P1 * MathF.PI / 180f;

        var speed = _stats[Stat.ProjectileSpeed];
        // Split shots carry no pierce and are flagged as splits.
        _projectiles.Add(at, heading.Rotated(spread) * speed, share, _projectileLifetimeTicks, 0, true);
        _projectiles.Add(at, heading.Rotated(-spread) * speed, share, _projectileLifetimeTicks, 0, true);
    }

    /// <summary>Scales damage for the hit-invulnerability window after the player is hurt.</summary>
    [HotPath]
    private void EmpowerAfterHit(in EffectParams parameters)
    {
        _empowerScale = parameters.P0;
        // Lasts as long as the hit-invulnerability window; DamageNow applies it while Tick is
        // before _empoweredUntil.
        _empoweredUntil = Tick + _hitInvulnerableTicks;
    }

    [HotPath]
    private void HealOnWaveCleared(in EffectParams parameters)
    {
        var maxHealth = _stats[Stat.MaxHealth];
        if (_playerHealth <= 0f || _playerHealth >= maxHealth)
        {
            return;
        }
        _playerHealth = MathF.Min(maxHealth, _playerHealth + parameters.P0);
    }

    [HotPath]
    private void ImmuneToContactAtSpeed(in EffectParams parameters)
    {
        if (_incomingKind != DamageKind.Contact)
        {
            return;
        }
        // The threshold is a share of move speed: a P0 of 0.8 with speed 200 needs 160 units per
        // second.
        var run = _stats[Stat.MoveSpeed] * parameters.P0;
        if (_playerVelocity.LengthSquared >= run * run)
        {
            _incomingDamage = 0f;
        }
    }

    /// <summary>Cancels a lethal hit once per act, restoring health and clearing the shells after this tick's steps.</summary>
    [HotPath]
    private void ReviveOnLethalHit(in EffectParams parameters)
    {
        // Lethal means the incoming hit would take health to zero or below.
        if (_revivedThisAct || _incomingDamage < _playerHealth)
        {
            return;
        }
        _revivedThisAct = true;
        _incomingDamage = 0f;
        _playerHealth = MathF.Max(1f, parameters.P0);
        _invulnerableTicks = _hitInvulnerableTicks;
        // The shells are cleared in Step after UpdateShells, not here.
        _clearShells = true;
        Emit(SimEventKind.Revived, _playerPosition, Vec2.Zero, _playerHealth);
    }

    [HotPath]
    private void BurstOnDodgeEnd(in EffectParams parameters)
    {
        var radius = parameters.P0;
        var damage = DamageNow * parameters.P1;

        // How far unit knockback carries a body over its decay, so P2 can be a distance.
        var travel = _config.KnockbackSpeed * GameTime.SecondsPerTick / MathF.Max(_config.KnockbackDecayFraction, 0.0001f);
        // The knockback length whose decayed travel comes to P2 units; Shove then scales it by
        // KnockbackSpeed.
        var strength = parameters.P2 / MathF.Max(travel, 0.0001f);
        Emit(SimEventKind.Explosion, _playerPosition, Vec2.Zero, radius);

        var hits = _enemyHash.Query(_enemies.Position, _playerPosition, radius + _hitMargin, _blast);
        for (var k = 0; k < hits; k++)
        {
            var e = _blast[k];
            if (_enemies.Health[e] <= 0f)
            {
                continue;
            }
            var away = _enemies.Position[e] - _playerPosition;
            var combined = radius + _enemies.Radius[e];
            if (away.LengthSquared > combined * combined)
            {
                continue;
            }
            // Pushes away from the player; a body exactly on the player is pushed along the aim.
            HurtEnemy(e, damage, away.Normalized(_playerAim) * strength);
        }
    }

    /// <summary>Costs health, clamped at 1 so the cost can never kill.</summary>
    [HotPath]
    private void HealthCostPerShot(in EffectParams parameters)
    {
        _playerHealth = MathF.Max(1f, _playerHealth - parameters.P0);
    }

    // ---- Enemies ----

    /// <summary>Move every live enemy by its archetype's intent, then settle it against cover.</summary>
    [HotPath]
    private void UpdateEnemies()
    {
        // A query range that covers any pair of bodies: twice the widest radius plus slack.
        var spacing = _content.Enemies.MaxRadius * 2f + 2f;
        for (var k = 0; k < _enemies.Count; k++)
        {
            if (_enemies.Health[k] <= 0f)
            {
                continue; // dead: reaped at the end of the tick
            }
            var position = _enemies.Position[k];
            var toPlayer = _playerPosition - position;
            var distanceSquared = toPlayer.LengthSquared;
            var direction = toPlayer.Normalized(Vec2.Right);

            var def = _content.Enemies[_enemies.Type[k]];
            var intent = def.Archetype switch
            {
                EnemyArchetype.Runner => RunnerIntent(k, def, direction),
                EnemyArchetype.Lobber => LobberIntent(k, def, direction, distanceSquared),
                EnemyArchetype.Charger => ChargerIntent(k, def, direction, distanceSquared),
                EnemyArchetype.Orbiter => OrbiterIntent(k, def, direction, distanceSquared),
                EnemyArchetype.Shielder => ShielderIntent(k, def, direction),
                EnemyArchetype.Boss => BossIntent(k),
                _ => direction * _enemies.Speed[k],
            };

            // Knockback decays at a fixed rate and rides on top of the intent.
            _enemies.Knockback[k] = Vec2.Lerp(_enemies.Knockback[k], Vec2.Zero, _config.KnockbackDecayFraction);

            // A dashing body and a boss skip separation.
            var separation = _enemies.State[k] == EnemyState.Dash || def.Archetype == EnemyArchetype.Boss
                ? Vec2.Zero
                : Separation(k, position, spacing);
            // Knockback has already decayed this tick before it moves the body.
            var velocity = intent + (separation * _config.EnemySeparationSpeed) + _enemies.Knockback[k];
            _enemies.Velocity[k] = velocity;
            _enemies.Position[k] = Walk(position, velocity, _enemies.Radius[k]);
            if (def.Archetype == EnemyArchetype.Boss)
            {
                // Given the start position, so a strike tests its full path.
                BossMoved(k, position);
            }

            // Contact damage, against the whole body.
            var overlap = _config.PlayerRadius + _enemies.Radius[k];
            // Contact repeats on each tick of overlap, and the hit-invulnerability window spaces
            // the hits.
            if (!IsInvulnerable && _enemies.Position[k].DistanceSquaredTo(_playerPosition) < overlap * overlap)
            {
                HurtPlayer(_enemies.ContactDamage[k], _enemies.Type[k], DamageKind.Contact);
            }
        }
    }

    /// <summary>
    /// A move against cover: try the move, and if cover stopped most of it, step sideways along the
    /// cover instead.
    /// </summary>
    [HotPath]
    private Vec2 Walk(Vec2 position, Vec2 velocity, float radius)
    {
        var step = velocity * GameTime.SecondsPerTick;
        var moved = ClampToArena(position + step, radius);
        if (!_cover.PushOut(ref moved, radius, position - moved))
        {
            return moved;
        }

        var stepSquared = step.LengthSquared;
        // A squared comparison: the pushed position is kept if the body moved more than about 35%
        // of its step, so a step of 10 needs more than about 3.5.
        if (stepSquared <= 0f || (moved - position).LengthSquared > stepSquared * 0.12f)
        {
            return moved; // slid along: the wall made room and the body kept its line
        }

        var wall = _cover.Around(moved, radius, velocity.Normalized(Vec2.Right));
        if (wall == Vec2.Zero)
        {
            return moved;
        }
        // Otherwise the body sidesteps along the cover at 70% of its step, then is pushed out once
        // more.
        var detour = ClampToArena(moved + (wall * (MathF.Sqrt(stepSquared) * 0.7f)), radius);
        _cover.PushOut(ref detour, radius, -wall);
        return detour;
    }

    [HotPath]
    private Vec2 RunnerIntent(int index, in EnemyDef def, Vec2 chase)
    {
        // A new wander angle every TurnIntervalTicks from the EnemyAi stream; between draws the
        // angle is reused.
        if (--_enemies.Timer[index] <= 0)
        {
            ref var rng = ref _rng.Stream(RngStream.EnemyAi);
            _enemies.Wander[index] = rng.NextFloat(-def.Tuning.TurnRadians, def.Tuning.TurnRadians);
            _enemies.Timer[index] = def.Tuning.TurnIntervalTicks;
        }
        return chase.Rotated(_enemies.Wander[index]) * _enemies.Speed[index];
    }

    [HotPath]
    private Vec2 LobberIntent(int index, in EnemyDef def, Vec2 chase, float distanceSquared)
    {
        var standoff = def.Tuning.StandoffRange;
        if (_enemies.State[index] == EnemyState.Chase)
        {
            if (distanceSquared > standoff * standoff)
            {
                return chase * _enemies.Speed[index];
            }

            _enemies.State[index] = EnemyState.Standoff;
            // The first shell comes one full interval after the body stops.
            _enemies.Timer[index] = def.Tuning.AttackIntervalTicks;
            return Vec2.Zero;
        }

        var retreat = standoff * 1.25f; // hysteresis against flickering at the boundary
        // A standoff of 200 returns to the chase only beyond 250.
        if (distanceSquared > retreat * retreat)
        {
            _enemies.State[index] = EnemyState.Chase;
            return chase * _enemies.Speed[index];
        }

        if (--_enemies.Timer[index] <= 0)
        {
            _enemies.Timer[index] = def.Tuning.AttackIntervalTicks;
            FireShell(index, def);
        }
        return Vec2.Zero;
    }

    [HotPath]
    private Vec2 ChargerIntent(int index, in EnemyDef def, Vec2 chase, float distanceSquared)
    {
        switch (_enemies.State[index])
        {
            case EnemyState.Windup:
                // The body is rooted while it winds up; hits taken now still land.
                if (--_enemies.Timer[index] <= 0)
                {
                    _enemies.State[index] = EnemyState.Dash;
                    _enemies.Timer[index] = def.Tuning.DashTicks;
                }
                return Vec2.Zero;
            case EnemyState.Dash:
                if (--_enemies.Timer[index] <= 0)
                {
                    _enemies.State[index] = EnemyState.Recover;
                    _enemies.Timer[index] = def.Tuning.RecoverTicks;
                }
                // The dash keeps the heading locked at the trigger and ignores where the player
                // has moved since.
                return _enemies.Heading[index] * def.Tuning.DashSpeed;
            case EnemyState.Recover:
                // No instant re-dash.
                if (--_enemies.Timer[index] <= 0)
                {
                    _enemies.State[index] = EnemyState.Chase;
                }
                return Vec2.Zero;
            default:
                if (distanceSquared <= def.Tuning.TriggerRange * def.Tuning.TriggerRange)
                {
                    _enemies.State[index] = EnemyState.Windup;
                    _enemies.Timer[index] = def.Tuning.WindupTicks;
                    _enemies.Heading[index] = chase; // toward the player at the moment of trigger
                    return Vec2.Zero;
                }
                return chase * _enemies.Speed[index];
        }
    }

    /// <summary>
    /// Deterministic body separation: each live neighbour within the combined radius pushes away
    /// along the line between them, fading to zero at the combined radius.
    /// </summary>
    [HotPath]
    private Vec2 Separation(int index, Vec2 position, float range)
    {
        var push = Vec2.Zero;
        var neighbours = _enemyHash.Query(_enemies.Position, position, range, _neighbours);
        for (var j = 0; j < neighbours; j++)
        {
            var other = _neighbours[j];
            if (other == index || _enemies.Health[other] <= 0f)
            {
                continue;
            }
            var combined = _enemies.Radius[index] + _enemies.Radius[other];
            var away = position - _enemies.Position[other];
            var distanceSquared = away.LengthSquared;
            // Bodies on the same point are skipped to avoid dividing by zero.
            if (distanceSquared > combined * combined || distanceSquared <= 1.0E-6f)
            {
                continue;
            }
            var distance = MathF.Sqrt(distanceSquared);
            // A linear falloff: a combined radius of 20 at distance 5 pushes with weight 0.75.
            push += (away / distance) * (1f - (distance / combined));
        }
        return push;
    }

    [HotPath]
    private Vec2 OrbiterIntent(int index, in EnemyDef def, Vec2 chase, float distanceSquared)
    {
        // Outside the ring it closes in; on the ring it circles, with a radial pull back to the ring.
        var orbit = def.Tuning.OrbitRadius;
        if (_enemies.State[index] == EnemyState.Chase)
        {
            if (distanceSquared > orbit * orbit)
            {
                return chase * _enemies.Speed[index];
            }

            // Once on the ring it never returns to Chase; a positive pull below draws it back
            // toward the ring.
            _enemies.State[index] = EnemyState.Orbit;
            _enemies.Timer[index] = def.Tuning.AttackIntervalTicks;
        }

        // The timer starts at the interval on entering the ring, so the first bolt comes one
        // interval later.
        if (--_enemies.Timer[index] <= 0)
        {
            _enemies.Timer[index] = def.Tuning.AttackIntervalTicks;
            FireBolt(index, def);
        }

        // A quarter turn either way, by the parity of the body's id.
        var tangent = (_enemies.Id[index] & 1) == 0 ? chase.Rotated(1.5708f) : chase.Rotated(-1.5708f);
        var pull = (MathF.Sqrt(distanceSquared) - orbit) / MathF.Max(orbit, 1f);
        var inward = chase * Math.Clamp(pull * def.Tuning.OrbitBias, -1f, 1f);
        return (tangent + inward).Normalized(tangent) * _enemies.Speed[index];
    }

    /// <summary>
    /// A heading that turns toward the player only up to the shielder's turn rate; the body walks
    /// straight at the player.
    /// </summary>
    [HotPath]
    private Vec2 ShielderIntent(int index, in EnemyDef def, Vec2 chase)
    {
        var facing = _enemies.Heading[index];
        var limit = def.Tuning.ShieldTurnRadians;

        // Signed turn from facing to chase, clamped to the turn rate.
        var cross = (facing.X * chase.Y) - (facing.Y * chase.X);
        var dot = (facing.X * chase.X) + (facing.Y * chase.Y);
        // The signed angle from facing to chase, as atan2 of the cross and dot products.
        var turn = DeterministicMath.Atan2(cross, dot);

        // Turns at most ShieldTurnRadians per tick, while the body still walks straight at the
        // player.
        _enemies.Heading[index] = facing.Rotated(Math.Clamp(turn, -limit, limit)).Normalized(chase);
        return chase * _enemies.Speed[index];
    }

    /// <summary>An orbiter's bolt: a direct shot flying toward where the player stood.</summary>
    private void FireBolt(int index, in EnemyDef def)
    {
        var from = _enemies.Position[index];
        var direction = (_playerPosition - from).Normalized(Vec2.Right);

        // A bolt lives for one attack interval.
        if (!_shells.AddDirect(from, direction * def.Tuning.ShellSpeed, _enemies.Type[index], def.Tuning.ShellDamage, def.Tuning.AttackIntervalTicks))
        {
            return; // the pool is full; the attack is skipped
        }
        Emit(SimEventKind.ShellFired, from, direction, def.Tuning.ShellDamage);
    }

    /// <summary>A lobber's shell: the mark is exactly where the shell will burst.</summary>
    private void FireShell(int index, in EnemyDef def)
    {
        var from = _enemies.Position[index];
        // Aimed at the player's position at the moment of firing.
        if (!_shells.Add(from, _playerPosition, _enemies.Type[index], def.Tuning.ShellSpeed, def.Tuning.ShellDamage, def.Tuning.ShellBlastRadius))
        {
            return;
        }
        Emit(SimEventKind.ShellFired, from, (_playerPosition - from).Normalized(), def.Tuning.ShellDamage);
    }

    /// <summary>
    /// Shells in flight count down on the fixed timestep and resolve when their clocks reach zero;
    /// bolts fly straight and end on the player, cover, their range, or the arena edge.
    /// </summary>
    [HotPath]
    private void UpdateShells()
    {
        var boltRange = _config.PlayerRadius + BoltRadius;
        for (var k = _shells.Count - 1; k >= 0; k--)
        {
            var from = _shells.Position[k];
            _shells.Position[k] = from + (_shells.Velocity[k] * GameTime.SecondsPerTick);

            if (_shells.Direct[k])
            {
                // Contact is tested even during invulnerability, so a bolt that reaches a dodging
                // player is spent without hurting them.
                var hurt = _shells.Position[k].DistanceSquaredTo(_playerPosition) <= boltRange * boltRange;
                if (hurt && !IsInvulnerable)
                {
                    HurtPlayer(_shells.Damage[k], _shells.OwnerType[k], DamageKind.Bolt);
                }

                var cover = -1;
                if (!hurt)
                {
                    // Cover is tested only when the bolt missed the player.
                    cover = _cover.Hit(from, _shells.Position[k], BoltRadius, out var stop);
                    if (cover >= 0)
                    {
                        Emit(SimEventKind.ShotBlocked, stop, _shells.Velocity[k].Normalized(), 0f);
                    }
                }

                // Because of the short-circuit, the lifetime counts down only on ticks the bolt
                // survived the earlier checks.
                if (hurt || cover >= 0 || --_shells.TicksLeft[k] <= 0 || !IsInsideArena(_shells.Position[k]))
                {
                    _shells.RemoveAt(k);
                }
                continue;
            }

            if (--_shells.TicksLeft[k] > 0)
            {
                continue;
            }

            var target = _shells.Target[k];
            var radius = _shells.BlastRadius[k];
            Emit(SimEventKind.ShellLanded, target, Vec2.Zero, radius);
            if (_shells.FromPlayer[k])
            {
                BurstOnEnemies(target, radius, _shells.Damage[k]);
            }
            else if (!IsInvulnerable && target.DistanceSquaredTo(_playerPosition) <= radius * radius)
            {
                HurtPlayer(_shells.Damage[k], _shells.OwnerType[k], DamageKind.Blast);
            }
            _shells.RemoveAt(k);
        }
    }

    // ---- Bosses ----

    /// <summary>The move a boss is running.</summary>
    private enum BossAction
    {
        None,
        Slam,
        Sweep,
        Fissure,
        Lunge,
        Crouch,
        Strike,
        Cut,
        Plant,
    }

    /// <summary>
    /// One act's boss fight: where the boss is, what it is winding up, and the clock of every move
    /// it runs. A new act starts a new fight.
    /// </summary>
    private struct BossFight
    {
        /// <summary>
        /// False until the body is placed; the boss phase retries until then.
        /// </summary>
        public bool Spawned;
        public int Index; // the body's slot, or -1 once it is dead

        /// <summary>Which boss def this act drew, into the content's boss set.</summary>
        public int Def;
        public float MaxHealth;

        // What the boss is winding up now, and where it counts down.
        public BossAction Action;
        public int ActionLeft;
        public int ActionTicks;
        public Vec2 Locked;

        // One clock per move. A boss chooses among what is ready.
        public int SlamLeft;
        public int SweepLeft;
        public int LungeLeft;
        public bool PhaseTwo;
        public int FissureLeft;
        public float CrackDamage;
        public float CrackRadius;
        public int CrackTicks;
        public int DashLeft;
        public int CutLeft;
        public int PlantLeft;
        public int Repeats;
        public int OrbitSign;
        public bool ActionHit;
    }
}

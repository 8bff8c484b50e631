using DeadGround.Content;
using DeadGround.Core;

namespace DeadGround.Director;

/// <summary>
/// Spends the act's point budget in waves: a lull, then a wave released in bursts, then a hold until
/// the wave is cleared; after the act's waves, the boss. It keeps the act's clock.
/// </summary>
public sealed class WaveDirector
{
    private readonly DirectorDef _def;
    private readonly EnemyCatalogue _enemies;
    private readonly float[] _weights;
    private readonly int _releaseTicks;
    private readonly int _intervalTicks;
    private readonly int _timeoutTicks;
    private readonly int _suppressionTicks;

    private int _waves; // this act's
    private int _wavesThisAct;
    private int _phaseEnds; // the tick the lull or the release ends on
    private int _waveStart;
    private float _waveCost; // what the wave may spend
    private float _waveSpent;
    private int _waveSpawned;
    private float _liveCost; // what the bodies on the floor cost
    private int _quietUntil; // no bursts before this tick: the player was just hurt

    public WaveDirector(DirectorDef def, EnemyCatalogue enemies, int waves)
    {
        _def = def;
        _enemies = enemies;
        _weights = new float[enemies.Count];
        _releaseTicks = Math.Max(1, Ticks.FromSeconds(def.ReleaseSeconds).Value);
        _intervalTicks = Math.Max(1, Ticks.FromSeconds(def.SpawnIntervalSeconds).Value);
        _timeoutTicks = Ticks.FromSeconds(def.WaveTimeoutSeconds).Value;
        _suppressionTicks = Ticks.FromSeconds(def.SuppressionSeconds).Value;
        BeginAct(waves);
    }

    public WavePhase Phase { get; private set; }

    /// <summary>Ticks into the act.</summary>
    public int Clock { get; private set; }

    /// <summary>Waves cleared over the whole run.</summary>
    public int WavesCleared { get; private set; }

    /// <summary>Points spent this act.</summary>
    public float SpentBudget { get; private set; }

    /// <summary>A new act: its clock from zero, its budget unspent, and a lull first.</summary>
    public void BeginAct(int waves)
    {
        _waves = waves;
        _wavesThisAct = 0;
        Clock = 0;
        SpentBudget = 0f;
        _liveCost = 0f; // the last act's bodies went with its arena
        _quietUntil = 0;
        BeginLull();
    }

    /// <summary>One tick of the act's clock and of the phases.</summary>
    [HotPath]
    public void Advance()
    {
        Clock++;
        switch (Phase)
        {
            case WavePhase.Lull:
                var unspent = _def.BudgetAtTick(Clock) - SpentBudget;
                if (Clock >= _phaseEnds && unspent >= _def.MinimumWaveCost)
                {
                    Phase = WavePhase.Release;
                    _waveStart = Clock;
                    _phaseEnds = Clock + _releaseTicks;
                    _waveCost = MathF.Max(_def.MinimumWaveCost, _def.WaveFraction * unspent);
                    _waveSpent = 0f;
                    _waveSpawned = 0;
                }
                break;
            case WavePhase.Release:
                if (Clock >= _phaseEnds)
                {
                    Phase = WavePhase.Hold;
                }
                break;
            case WavePhase.Hold:
                if (_liveCost <= _def.ClearedFraction * _waveSpent || Clock - _waveStart >= _timeoutTicks)
                {
                    WavesCleared++;
                    _wavesThisAct++;
                    if (_wavesThisAct >= _waves)
                    {
                        Phase = WavePhase.Boss;
                    }
                    else
                    {
                        BeginLull();
                    }
                }
                break;
        }
    }

    /// <summary>
    /// How many bodies to bring this tick: on a burst tick of the release, the wave's remaining
    /// bodies over the bursts left, at least one, within the floor's cap.
    /// </summary>
    [HotPath]
    public int WaveSize(int alive)
    {
        var intoWave = Clock - _waveStart;
        if (Phase != WavePhase.Release || Clock < _quietUntil || intoWave % _intervalTicks != 0)
        {
            return 0;
        }

        var remaining = _def.MaxSpawnsPerWave - _waveSpawned;
        if (remaining <= 0)
        {
            return 0;
        }
        var burstsLeft = Math.Max(1, (_releaseTicks - intoWave + _intervalTicks - 1) / _intervalTicks);
        var size = Math.Max(1, (remaining + burstsLeft - 1) / burstsLeft);
        return Math.Max(0, Math.Min(size, _def.MaxEnemies - alive));
    }

    /// <summary>Whether one more body may come: the floor has room and the wave has cost and count left.</summary>
    [HotPath]
    public bool HasRoom(int alive) =>
        alive < _def.MaxEnemies && _waveSpent < _waveCost && _waveSpawned < _def.MaxSpawnsPerWave;

    /// <summary>Draws a kind among those whose first minute has come, by weight now.</summary>
    [HotPath]
    public int PickArchetype(ref Pcg32 rng)
    {
        var minutes = Ticks.MinutesAt(Clock);
        var total = 0f;
        for (var k = 0; k < _weights.Length; k++)
        {
            var def = _enemies[k];
            _weights[k] = def.Archetype == EnemyArchetype.Boss || minutes < def.FirstMinute
                ? 0f
                : MathF.Max(0f, def.Weight + (def.WeightPerMinute * minutes));
            total += _weights[k];
        }

        return Math.Max(0, rng.NextWeighted(_weights, total)); // with no kind come yet, the first
    }

    /// <summary>A body came onto the floor; it costs its kind's spawn cost × <paramref name="scale"/>.</summary>
    [HotPath]
    public void NoteSpawned(int type, float scale)
    {
        var cost = _enemies[type].SpawnCost * scale;
        SpentBudget += cost;
        _liveCost += cost;
        _waveSpent += cost;
        _waveSpawned++;
    }

    [HotPath]
    public void NoteRemoved(int type, float scale) =>
        _liveCost = MathF.Max(0f, _liveCost - (_enemies[type].SpawnCost * scale));

    /// <summary>The player was hurt: the bursts hold off for a moment.</summary>
    [HotPath]
    public void NotePlayerHurt() => _quietUntil = Clock + _suppressionTicks;

    private void BeginLull()
    {
        Phase = WavePhase.Lull;
        var seconds = MathF.Max(_def.MinimumLullSeconds,
            _def.LullSeconds + (_def.LullSecondsPerMinute * Ticks.MinutesAt(Clock)));
        _phaseEnds = Clock + Ticks.FromSeconds(seconds).Value;
    }
}

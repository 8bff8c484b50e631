namespace DeadGround.Run;

public enum SimStatus
{
    Running,

    /// <summary>A level-up's cards are on offer; the run waits for one.</summary>
    AwaitingUpgrade,

    /// <summary>A boss's legendary cards are on offer; the next act waits for one.</summary>
    AwaitingBossReward,
    PlayerDead,
    PlayerWon,
}

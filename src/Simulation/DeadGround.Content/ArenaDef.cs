using DeadGround.Core;

namespace DeadGround.Content;

/// <summary>An arena; <paramref name="Enclosure"/> is carried for the shell, the sim does not read it.</summary>
public sealed record ArenaDef(string Id, string Name, Vec2 Size, IReadOnlyList<CoverDef> Cover, int Enclosure)
{
    /// <summary>Where every act starts the player.</summary>
    public Vec2 Centre => Size * 0.5f;
}

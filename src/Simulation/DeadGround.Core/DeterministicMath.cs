namespace DeadGround.Core;

/// <summary>
/// Maths that must give the same bits on every machine, so it is written in plain float arithmetic
/// rather than left to the platform's library.
/// </summary>
public static class DeterministicMath
{
    private const float HalfPi = MathF.PI * 0.5f;

    /// <summary>The angle of (x, y) in radians, in [-π, π]; within about 1e-5 of the true value.</summary>
    public static float Atan2(float y, float x)
    {
        var absoluteX = MathF.Abs(x);
        var absoluteY = MathF.Abs(y);
        if (absoluteX == 0f && absoluteY == 0f)
        {
            return 0f;
        }

        // Reduce to an angle in [0, π/4] and unfold by octant.
        var steep = absoluteY > absoluteX;
        var angle = AtanUnit(steep ? absoluteX / absoluteY : absoluteY / absoluteX);
        if (steep)
        {
            angle = HalfPi - angle;
        }
        if (x < 0f)
        {
            angle = MathF.PI - angle;
        }
        return y < 0f ? -angle : angle;
    }

    /// <summary>atan(z) for z in [0, 1], an odd minimax polynomial.</summary>
    private static float AtanUnit(float z)
    {
        var s = z * z;
        return z * (0.99997726f + (s * (-0.33262347f + (s * (0.19354346f + (s * (-0.11643287f
            + (s * (0.05265332f + (s * -0.01172120f))))))))));
    }
}

namespace MarkdownReader;

/// <summary>
/// Pure timing and geometry behind <see cref="Animation"/>.
/// </summary>
internal static class AnimationMath
{
    /// <summary>12 frames of 15ms: 180ms in all.</summary>
    public const int Steps = 12;
    public const int DurationMs = 180;
    public const int FrameMs = 15;

    public static double EaseInOut(double t)
    {
        t = Math.Clamp(t, 0, 1);
        // Cubic ease-in-out: t=0.25 gives 0.0625, t=0.5 gives 0.5, and t=0.75 gives 0.9375.
        return t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;
    }

    /// <summary>
    /// The per-frame values over one change along the ease-in-out curve;
    /// the last frame is exactly to.
    /// </summary>
    public static int[] Frames(int from, int to, int steps = Steps)
    {
        // A step count below 1 becomes a single frame holding `to`.
        steps = Math.Max(1, steps);
        var frames = new int[steps];
        for (var i = 1; i <= steps; i++)
            frames[i - 1] = i == steps ? to : from + (int)Math.Round((to - from) * EaseInOut(i / (double)steps));
        return frames;
    }

    /// <summary>
    /// True when growing leftward by width would keep the left edge on the work area.
    /// </summary>
    public static bool CanGrowLeft(int windowLeft, int workAreaLeft, int width) =>
        windowLeft - width >= workAreaLeft;

    /// <summary>
    /// The share of grown matching how far current has come down from from;
    /// all of grown when from is not positive.
    /// </summary>
    public static int ShrinkOffset(int from, int current, int grown) =>
        from > 0 ? (int)Math.Round(grown * (double)(from - current) / from) : grown;
}

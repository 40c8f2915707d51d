using System.Globalization;

namespace MarkdownReader;

/// <summary>What the trial has to say for itself right now.</summary>
internal readonly record struct TrialStatus(TrialPhase Phase, int DaysLeft)
{
    /// <summary>No copy has been used yet.</summary>
    public static readonly TrialStatus NotStarted = new(TrialPhase.NotStarted, 0);

    /// <summary>Lapsed, or the clock moved backwards past the start.</summary>
    public static readonly TrialStatus Expired = new(TrialPhase.Expired, 0);

    /// <summary>
    /// The days left, as a short caption.
    /// </summary>
    public string Label => DaysLeft == 1 ? "Trial · 1 day left" : $"Trial · {DaysLeft} days left";
}

/// <summary>
/// The trial clock, kept free of WinForms so it can be tested.
/// </summary>
/// <remarks>
/// Times out fourteen days after first use.
/// </remarks>
internal static class TrialClock
{
    /// <summary>Length of the trial, in days.</summary>
    public const int Days = 14;

    /// <summary>Where the trial stands at <paramref name="now"/>, given when it began.</summary>
    public static TrialStatus Status(DateTimeOffset? start, DateTimeOffset now)
    {
        // Null means the trial has never started.
        if (start is not { } began) return TrialStatus.NotStarted;

        // The clock went backwards past where it began — don't quietly grant
        // another fortnight.
        if (now < began) return TrialStatus.Expired;

        // E.g. a start at noon on day 0 and now at 18:00 on day 13 leave 0.75 days.
        var remaining = began.AddDays(Days) - now;
        if (remaining <= TimeSpan.Zero) return TrialStatus.Expired;

        // Rounded up, so those 0.75 days show as 1 day left. Active never reports 0, since the
        // zero case is Expired above.
        return new(TrialPhase.Active, (int)Math.Ceiling(remaining.TotalDays));
    }

    /// <summary>Round-trip, invariant — a settings file is not a user-facing string.</summary>
    public static string Format(DateTimeOffset start) =>
        start.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);

    /// <summary>
    /// RoundtripKind keeps the offset written by Format. Null or unparseable text gives null.
    /// </summary>
    public static DateTimeOffset? Parse(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                                DateTimeStyles.RoundtripKind, out var when) ? when : null;
}

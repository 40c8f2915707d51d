using System.Security.Cryptography;

namespace MarkdownReader;

internal static partial class Edition
{
    public const string ProName = "Markdown Pro";
    public const string LearnMoreUrl = "https://www.elvanor.com/markdown-pro";
    public const string PriceText = "$29 one-time · Mac, Windows and Linux · up to 5 devices";

    /// <summary>
    /// Days a checked license stays valid before another check is needed.
    /// </summary>
    public const int GraceDays = 30;

    /// <summary>
    /// The verifier this build uses.
    /// </summary>
    public static readonly ILicenseVerifier Verifier = LemonSqueezy.CreateVerifier();

    /// <summary>
    /// Recheck throttling: a successful check holds for 24 hours, and after any attempt, including
    /// a failed one, the next waits at least an hour. A forced check ignores both.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(24);
    private static readonly TimeSpan RetryInterval = TimeSpan.FromHours(1);
    /// <summary>
    /// Kept in memory only, so each new session may check straight away.
    /// </summary>
    private static DateTimeOffset? _lastAttempt;

    /// <summary>A check is already in flight.</summary>
    private static bool _checking;

    /// <summary>
    /// Developer builds unlock Pro without a license.
    /// </summary>
    public static bool DeveloperBuild => false;

    /// <summary>A license is stored and was checked within GraceDays.</summary>
    public static bool IsLicensed => License is { } l && DateTimeOffset.UtcNow - l.CheckedAt < TimeSpan.FromDays(GraceDays);

    /// <summary>
    /// A key is stored but its last check is older than GraceDays. Kept
    /// distinct from IsLicensed so the app can tell somebody that what they
    /// had needs checking again.
    /// </summary>
    public static bool NeedsCheck => License is not null && !IsLicensed;

    /// <summary>
    /// Pro comes from any of three sources, and the trial counts only while its phase is Active.
    /// </summary>
    public static bool IsPro => DeveloperBuild || IsLicensed || Trial.Phase == TrialPhase.Active;

    /// <summary>
    /// A licensed user is never reported as in trial, even when an unexpired trial start is on
    /// record.
    /// </summary>
    public static bool InTrial => !DeveloperBuild && !IsLicensed && Trial.Phase == TrialPhase.Active;

    /// <summary>
    /// True when Pro is unavailable because the trial has ended, rather than
    /// because nobody has started one.
    /// </summary>
    public static bool TrialEnded => !IsPro && Trial.Phase == TrialPhase.Expired;

    /// <summary>
    /// True while there is a trial that has not been started. Not the same as
    /// "not Pro": a licensed user, or developer build, is not in a trial at
    /// all, so nothing should offer them one.
    /// </summary>
    public static bool CanStartTrial => !IsPro && Trial.Phase == TrialPhase.NotStarted;

    /// <summary>
    /// Static initialisers run in textual order, so Store must stay above License and TrialRecords
    /// above Trial, or their initialisers would read null.
    /// </summary>
    private static readonly LicenseStore Store = new(
        Path.Combine(AppSettings.AppDataFolder, "license.dat"), new KeyFileProtector(Path.Combine(Xdg.DataFolder, "license.key")));

    public static event Action? Changed;

    public static StoredLicense? License { get; private set; } = Store.Load();

    /// <summary>
    /// Where the trial start date lives: a private file in the config folder and another in the
    /// data folder, independently.
    /// </summary>
    private static readonly TrialStore TrialRecords = new([
        new TrialFile(Path.Combine(Xdg.ConfigFolder, "trial")),
        new TrialFile(Path.Combine(Xdg.DataFolder, "trial"))
    ]);

    /// <summary>
    /// The trial status computed when Edition was first touched; the developer
    /// build never reads one. Updated by StartTrial and RefreshTrial.
    /// </summary>
    public static TrialStatus Trial { get; private set; } = DeveloperBuild ? TrialStatus.NotStarted : ReadTrial();

    public static string DisplayName => IsPro ? ProName : "Markdown Reader";

    public static string Name => IsPro ? "pro" : "free";

    public static async Task<LicenseResult> ActivateAsync(string key, CancellationToken cancellationToken)
    {
        key = LicenseKey.Normalize(key);
        // A key that is empty after normalising is refused without contacting the verifier.
        if (key.Length == 0) return new LicenseResult.Invalid("Enter your license key.");

        var result = await Verifier.ActivateAsync(key, InstanceName, cancellationToken);
        if (result is LicenseResult.Valid valid)
            Save(new StoredLicense(key, valid.InstanceId, valid.Licensee, DateTimeOffset.UtcNow));
        return result;
    }

    public static async Task<LicenseResult?> RecheckAsync(bool force = false)
    {
        // Null means no check was made: developer build, a check already running, or nothing
        // stored.
        if (DeveloperBuild || _checking || License is not { } current) return null;

        var now = DateTimeOffset.UtcNow;
        // Without force, skip when the last successful check is under 24 hours old, or when an
        // attempt was made within the last hour. A CheckedAt later than now, as after the clock is
        // set back, counts as due. Example: checked 30 hours ago with the last attempt 20 minutes
        // ago is skipped.
        if (!force &&
            (now - current.CheckedAt < CheckInterval && current.CheckedAt <= now ||
             _lastAttempt is { } last && now - last < RetryInterval)) return null;

        _checking = true;
        // Stamped before awaiting, so an attempt that fails or throws still holds off the next one
        // for RetryInterval.
        _lastAttempt = now;
        LicenseResult result;
        try
        {
            result = await Verifier.ValidateAsync(current.Key, current.InstanceId, CancellationToken.None);
        }
        finally
        {
            // Cleared in finally, so an exception from the verifier cannot leave checks blocked
            // for the rest of the session.
            _checking = false;
        }

        // The licence may have changed whilst the check was in flight.
        if (License is not { } stored || stored.Key != current.Key || stored.InstanceId != current.InstanceId)
            return null;

        // Any result other than Valid or Invalid leaves the stored licence as it was. It then
        // stays licensed until GraceDays pass.
        switch (result)
        {
            case LicenseResult.Valid valid:
                // Never take a licensee name away on a valid but blank one.
                var renewed = current with
                {
                    CheckedAt = DateTimeOffset.UtcNow,
                    Licensee = valid.Licensee.Length > 0 ? valid.Licensee : current.Licensee,
                };
                try
                {
                    Save(renewed);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
                {
                    // Nowhere to write the record right now; keep the renewal
                    // in memory for this session.
                    Set(renewed);
                }
                break;

            case LicenseResult.Invalid:
                // The service has refused the stored activation: discard it.
                try
                {
                    Clear();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
                {
                    Set(null);
                }
                break;
        }
        return result;
    }

    public static async Task<LicenseResult> DeactivateAsync()
    {
        // Nothing stored counts as a successful deactivation.
        if (License is not { } current) return new LicenseResult.Valid("", "");

        var result = await Verifier.DeactivateAsync(current.Key, current.InstanceId, CancellationToken.None);
        // Unavailable keeps the stored licence so deactivation can be tried again. Any other
        // answer, including a refusal, removes it locally.
        if (result is LicenseResult.Unavailable) return result;

        Clear();
        return result;
    }

    private static void Save(StoredLicense license)
    {
        // The file is written before the in-memory update, so a failed write throws with License
        // and listeners unchanged. RecheckAsync relies on this when it falls back to Set.
        Store.Save(license);
        Set(license);
    }

    private static void Clear()
    {
        Store.Delete();
        Set(null);
    }

    private static void Set(StoredLicense? license)
    {
        License = license;
        Changed?.Invoke();
    }

    /// <summary>
    /// Starts the trial: stamps today's date (recorded in both places; see
    /// TrialStore) and makes Pro available. A no-op unless a trial can start.
    /// </summary>
    public static void StartTrial()
    {
        if (!CanStartTrial) return;
        var now = DateTimeOffset.UtcNow;
        Trial = TrialClock.Status(TrialRecords.Start(now), now);
        Changed?.Invoke();
    }

    /// <summary>
    /// Recomputes the trial status against the clock. True if the status
    /// changed as a result.
    /// </summary>
    public static bool RefreshTrial()
    {
        if (DeveloperBuild) return false;
        var status = ReadTrial();
        // Does not raise Changed; the caller decides from the returned value whether windows need
        // updating. Trial is read only once at startup, so this is how an expiry during a session
        // becomes visible.
        if (status == Trial) return false;

        Trial = status;
        return true;
    }

    private static TrialStatus ReadTrial() => TrialClock.Status(TrialRecords.Load(), DateTimeOffset.UtcNow);

    /// <summary>Raised after license state changes so every open window can recount.</summary>
    public static void NotifyChanged() => Changed?.Invoke();

    /// <summary>
    /// Identifies this activation to the verifier, for example "desktop-01 (Linux)".
    /// </summary>
    private static string InstanceName => $"{Environment.MachineName} (Linux)";
}

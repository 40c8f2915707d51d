namespace MarkdownReader;

/// <summary>Encrypts and decrypts data stored on this computer.</summary>
internal interface IDataProtector
{
    byte[] Protect(byte[] data);

    byte[] Unprotect(byte[] data);
}

/// <summary>Talks to the licence service to activate, validate and deactivate a key.</summary>
internal interface ILicenseVerifier
{
    Task<LicenseResult> ActivateAsync(string key, string instanceName, CancellationToken cancellationToken);

    Task<LicenseResult> ValidateAsync(string key, string instanceId, CancellationToken cancellationToken);

    Task<LicenseResult> DeactivateAsync(string key, string instanceId, CancellationToken cancellationToken);
}

/// <summary>Where the start of the trial is remembered.</summary>
internal interface ITrialRecord
{
    /// <summary>
    /// null means no trial start has been stored yet.
    /// </summary>
    DateTimeOffset? Read();

    void Write(DateTimeOffset start);
}

/// <summary>
/// Explicit values keep each member's number fixed if members are added or reordered.
/// </summary>
internal enum TrialPhase
{
    NotStarted = 0,
    Active = 1,
    Expired = 2,
}

/// <summary>What the licence service said about a key.</summary>
internal abstract record LicenseResult
{
    /// <summary>The key is good; InstanceId names this activation.</summary>
    public sealed record Valid(string InstanceId, string Licensee) : LicenseResult;

    /// <summary>The service refused the key, for the reason given.</summary>
    public sealed record Invalid(string Reason) : LicenseResult;

    /// <summary>No answer could be had, so nothing is known about the key.</summary>
    public sealed record Unavailable(string Reason) : LicenseResult;
}

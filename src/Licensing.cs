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

/// <summary>A key that the licence service accepted, and when it last said so.</summary>
internal sealed record StoredLicense(string Key, string InstanceId, string Licensee, DateTimeOffset CheckedAt);

/// <summary>The activated licence, kept in one file through a protector.</summary>
internal sealed class LicenseStore(string path, IDataProtector protector)
{
    /// <summary>The stored licence; null when there is none or it cannot be read.</summary>
    public StoredLicense? Load()
    {
        try
        {
            if (!File.Exists(path)) return null;
            return System.Text.Json.JsonSerializer.Deserialize<StoredLicense>(protector.Unprotect(File.ReadAllBytes(path)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or ArgumentException)
        {
            return null;
        }
    }

    public void Save(StoredLicense license) =>
        Xdg.WritePrivateFile(path, protector.Protect(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(license)));

    public void Delete() => File.Delete(path);
}

/// <summary>
/// The trial start, kept in several records at once. The earliest start any record holds counts,
/// and a start is written to every record, so removing one record does not restart the trial.
/// </summary>
internal sealed class TrialStore(ITrialRecord[] records)
{
    public DateTimeOffset? Load() => records.Select(r => r.Read()).Where(s => s != null).Min();

    /// <summary>Records the start in every place (an earlier start already recorded stays) and returns it.</summary>
    public DateTimeOffset Start(DateTimeOffset now)
    {
        var start = Load() ?? now;
        foreach (var record in records)
        {
            // A place that cannot be written is skipped; the others still hold the start.
            try { record.Write(start); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return start;
    }
}

/// <summary>How a licence key is read from the user and shown back.</summary>
internal static class LicenseKey
{
    /// <summary>The key without the spaces and line breaks that pasting brings along.</summary>
    public static string Normalize(string key) => new(key.Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>The key with all but its last four characters hidden; dashes stay.</summary>
    public static string Mask(string key) =>
        new(key.Select((c, i) => c == '-' || i >= key.Length - 4 ? c : '•').ToArray());
}

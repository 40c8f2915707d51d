/*
 * Tests the trial clock, license activation against a local HTTP service and the encrypted license
 * store. All tests in the assembly run one at a time, because they share process-wide state such
 * as environment variables, the trial records and the static Edition. The trial test walks one
 * sequence of record changes, and each step depends on the one before it.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MarkdownReader.Tests;

public class LicensingTests
{
    /// <summary>
    /// The trial start is recorded twice, once under the config folder and once under the data
    /// folder, so removing one record does not reset the trial.
    /// </summary>
    static readonly string[] TrialPaths = [Path.Combine(Xdg.ConfigFolder, "trial"), Path.Combine(Xdg.DataFolder, "trial")];

    /// <summary>
    /// Writes a trial record with a chosen start, so the test can move the start into the past.
    /// </summary>
    static void WriteTrialStart(string path, DateTimeOffset start) => new TrialFile(path).Write(start);

    [Fact]
    public void TrialStartsOnceRunsFourteenDaysAndSurvivesARemovedRecord()
    {
        Xdg.PrepareFolders();
        foreach (var p in TrialPaths) File.Delete(p);
        // With both records gone, refreshing sets the phase back to NotStarted.
        Edition.RefreshTrial();
        Assert.Equal(TrialPhase.NotStarted, Edition.Trial.Phase);
        Assert.True(Edition.CanStartTrial);
        Assert.False(Edition.IsPro);

        Edition.StartTrial();
        Assert.Equal(new TrialStatus(TrialPhase.Active, 14), Edition.Trial);
        Assert.True(Edition.IsPro && Edition.InTrial);
        // Starting the trial writes both records.
        Assert.All(TrialPaths, p => Assert.True(File.Exists(p)));

        // One record removed: the other still holds the start, and no new trial can begin.
        File.Delete(TrialPaths[0]);
        // The remaining record keeps the trial running, and RefreshTrial reports false for this
        // change.
        Assert.False(Edition.RefreshTrial());
        Assert.False(Edition.CanStartTrial);

        // The earliest start on record counts.
        WriteTrialStart(TrialPaths[0], DateTimeOffset.UtcNow.AddDays(-3));
        Assert.True(Edition.RefreshTrial());
        // The earlier start wins: 14 − 3 = 11 days remain.
        Assert.Equal(new TrialStatus(TrialPhase.Active, 11), Edition.Trial);

        // A start 15 days back is past the 14-day length, so the trial has ended, and the
        // StartTrial call below leaves it Expired instead of restarting it.
        WriteTrialStart(TrialPaths[1], DateTimeOffset.UtcNow.AddDays(-15));
        Assert.True(Edition.RefreshTrial());
        Assert.True(Edition.TrialEnded);
        Assert.False(Edition.IsPro || Edition.CanStartTrial);
        Edition.StartTrial();
        Assert.Equal(TrialStatus.Expired, Edition.Trial);

        // Removes both records so later tests begin with no trial on record.
        foreach (var p in TrialPaths) File.Delete(p);
        Edition.RefreshTrial();
    }

    [Fact]
    public async Task ActivationIsRefusedByTheServiceAndUnavailableWhenNothingAnswers()
    {
        // A free loopback port keeps the local license service from clashing with anything else on
        // the machine.
        var prefix = $"http://127.0.0.1:{TestHome.FreePort()}/v1/licenses/";
        using (Stubs.LicenseServer.Start(prefix))
        {
            Environment.SetEnvironmentVariable("MDR_LICENSE_API", prefix);
            // The padded key still reaches the service, which refuses it; a refusal leaves no
            // license stored.
            var refused = Assert.IsType<LicenseResult.Invalid>(await Edition.ActivateAsync(" 38b1460a-5104-4067-a91d-77b872934d51 \n", CancellationToken.None));
            Assert.Equal("This license key was not found.", refused.Reason);
            Assert.Null(Edition.License);
            Assert.False(Edition.IsLicensed);
        }

        // Nothing listens on a second free port, so activation reports Unavailable instead of
        // Invalid.
        Environment.SetEnvironmentVariable("MDR_LICENSE_API", $"http://127.0.0.1:{TestHome.FreePort()}/");
        Assert.IsType<LicenseResult.Unavailable>(await Edition.ActivateAsync("38b1460a-5104-4067-a91d-77b872934d51", CancellationToken.None));
        // An empty key is refused before any request: nothing answers here, yet the answer is Invalid.
        Assert.Equal(new LicenseResult.Invalid("Enter your license key."), await Edition.ActivateAsync(" \t ", CancellationToken.None));
        Assert.Null(Edition.License);
        // With no stored license, a forced recheck returns null.
        Assert.Null(await Edition.RecheckAsync(force: true));
        // Mask keeps the last group and the dashes and replaces every other character with a
        // bullet: "ABCDEFGH-WXYZ-1234" becomes "••••••••-••••-1234".
        Assert.Equal("••••••••-••••-1234", LicenseKey.Mask("ABCDEFGH-WXYZ-1234"));
    }

    [Fact]
    public void LicenseStoreKeepsALicenceThroughItsProtectorAndReadsDamageAsNone()
    {
        var folder = TestHome.NewFolder();
        var path = Path.Combine(folder, "license.dat");
        var keyPath = Path.Combine(folder, "keys", "license.key");
        var license = new StoredLicense("KEY-1234", "inst-1", "Ann", new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero));
        new LicenseStore(path, new Edition.KeyFileProtector(keyPath)).Save(license);
        // The key must not appear in the saved file as plain text.
        Assert.DoesNotContain("KEY-1234", File.ReadAllText(path));

        var reloaded = new LicenseStore(path, new Edition.KeyFileProtector(keyPath));
        Assert.Equal(license, reloaded.Load());
        // A store using a different key file cannot read the license and gets null instead of an
        // exception.
        Assert.Null(new LicenseStore(path, new Edition.KeyFileProtector(Path.Combine(folder, "other.key"))).Load());

        var bytes = File.ReadAllBytes(path);
        // Flipping one bit of the last byte stands for damage; loading then returns null.
        bytes[^1] ^= 1;
        File.WriteAllBytes(path, bytes);
        Assert.Null(reloaded.Load());
        // A two-byte file is too short to be a stored license and also loads as null.
        File.WriteAllBytes(path, [1, 2]);
        Assert.Null(reloaded.Load());
        reloaded.Delete();
        Assert.Null(reloaded.Load());
    }
}

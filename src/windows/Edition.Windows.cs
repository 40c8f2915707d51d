using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace MarkdownReader;

// The Windows edition's storage for Edition: DPAPI and the registry. Not built on Linux.
internal static partial class Edition
{
    /// <summary>
    /// The license file is protected with DPAPI for the current user.
    /// </summary>
    private sealed class DpapiProtector : IDataProtector
    {
        /// <summary>
        /// CurrentUser scope means only the same Windows account can unprotect the blob. The
        /// entropy differs from the trial file's, so a licence blob cannot be unprotected as a
        /// trial blob or the reverse.
        /// </summary>
        private static readonly byte[] Entropy = "com.eldenor.MarkdownReader.license"u8.ToArray();

        public byte[] Protect(byte[] data) =>
            ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);

        public byte[] Unprotect(byte[] data) =>
            ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser);
    }

    /// <summary>
    /// The trial-start date as a DPAPI blob in the application data folder.
    /// Carries only a date, and is keyed to the user so a file that cannot be
    /// read reads as absent.
    /// </summary>
    private sealed class DpapiTrialFile(string path) : ITrialRecord
    {
        private readonly string _path = path;
        private static readonly byte[] Entropy = "com.eldenor.MarkdownReader.trial"u8.ToArray();

        public DateTimeOffset? Read()
        {
            try
            {
                if (!File.Exists(_path)) return null;
                var bytes = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
                return TrialClock.Parse(Encoding.UTF8.GetString(bytes));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
                // A missing file, an unreadable one, or one protected by another account all read
                // as no record.
                return null;
            }
        }

        public void Write(DateTimeOffset start)
        {
            // Unlike Read, Write lets I/O and DPAPI exceptions propagate.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            var bytes = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(TrialClock.Format(start)), Entropy, DataProtectionScope.CurrentUser);

            // Write then move, so an interruption cannot leave a half-written
            // file in the place the trial looks for one.
            var temporary = _path + ".tmp";
            // The temporary file sits beside the target, so the move stays on one volume and
            // replaces the old file by rename.
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, _path, overwrite: true);
        }
    }

    /// <summary>
    /// The trial-start date in the registry, deliberately outside
    /// AppDataFolder so that deleting that folder does not empty it.
    /// </summary>
    private sealed class RegistryTrialValue : ITrialRecord
    {
        private const string KeyPath = @"Software\ElvaNor\Markdown Reader";
        private const string ValueName = "TrialStart";

        public DateTimeOffset? Read()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
                // A missing key gives null here, and a value of any type other than string is
                // treated as absent.
                return TrialClock.Parse(key?.GetValue(ValueName) as string);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
                return null;
            }
        }

        public void Write(DateTimeOffset start)
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key.SetValue(ValueName, TrialClock.Format(start), RegistryValueKind.String);
        }
    }
}

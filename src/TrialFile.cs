namespace MarkdownReader;

/// <summary>
/// The evaluation record: when the trial started, kept in a private file.
/// Internal, not security: nothing here is communicated or checked.
/// </summary>
sealed class TrialFile : ITrialRecord
{
    readonly string _path;

    public TrialFile(string path)
    {
        _path = path;
    }

    public DateTimeOffset? Read()
    {
        try
        {
            // Trim removes the newline Write appends. A missing or unreadable file reads as no
            // trial start.
            return File.Exists(_path) ? TrialClock.Parse(File.ReadAllText(_path).Trim()) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Write(DateTimeOffset start)
    {
        // Written with a trailing newline, which Read trims off.
        Xdg.WritePrivateFile(_path, System.Text.Encoding.UTF8.GetBytes(TrialClock.Format(start) + "\n"));
    }
}

namespace MarkdownReader;

/// <summary>What the Linux update check knows about the latest release: its version, its notes and one download per package format this app ships in. A link is <c>null</c> when the release has no package of that kind.</summary>
internal sealed record LinuxUpdateInfo(
    Version Version,
    string VersionText,
    string Notes,
    Uri? DebAmd64,
    Uri? DebArm64,
    Uri? ArchX86_64,
    string? AurPackage);

namespace MarkdownReader;

/// <summary>
/// Document templates: the built-in starting documents, plus .md files the user keeps on disc.
/// </summary>
internal static class Templates
{
    /// <summary>
    /// Each body marks the current date as {{date}} for Fill to replace. Raw string literals take
    /// their line breaks from this source file, which is one more reason Fill normalises them.
    /// </summary>
    public static readonly (string Name, string Content)[] BuiltIn = new[]
    {
        ("Meeting Notes", """
# Meeting Notes

**Date:** {{date}}
**Attendees:** Name, Name, Name
**Facilitator:** Name

## Agenda

1. Topic
2. Topic
3. Topic

## Discussion

### Topic

- Key point
- Key point

## Decisions

- Decision

## Action Items

| Action | Owner | Due |
| ------ | ----- | --- |
|        |       |     |

## Next Meeting

**Date:**
"""),

        ("Project Report", """
# Project Report

**Project:** Project name
**Date:** {{date}}
**Prepared by:** Name
**Status:** On track

## Summary

A short overview of where the project stands.

## Progress

- Completed this period
- In progress

## Milestones

| Milestone | Target date | Status |
| --------- | ----------- | ------ |
|           |             |        |

## Risks and Issues

| Risk or issue | Impact | Mitigation |
| ------------- | ------ | ---------- |
|               |        |            |

## Next Steps

- Next step
"""),

        ("Incident Summary", """
# Incident Summary

**Date:** {{date}}
**Severity:** Medium
**Status:** Resolved
**Author:** Name

## Summary

What happened, in two or three sentences.

## Impact

Who and what was affected, and for how long.

## Timeline

| Time | Event |
| ---- | ----- |
|      |       |

## Root Cause

Why it happened.

## Resolution

How it was fixed.

## Follow-up Actions

- [ ] Action — owner
- [ ] Action — owner
"""),

        ("Checklist", """
# Checklist

**Date:** {{date}}
**Owner:** Name

## Before

- [ ] Item
- [ ] Item

## During

- [ ] Item
- [ ] Item

## After

- [ ] Item
- [ ] Item

## Notes

"""),

        ("Proposal", """
# Proposal

**Prepared for:** Client name
**Prepared by:** Name
**Date:** {{date}}

## Overview

The need, and what this proposal offers in response.

## Objectives

- Objective
- Objective

## Scope of Work

### Included

- Deliverable

### Not included

- Item

## Timeline

| Phase | Duration | Outcome |
| ----- | -------- | ------- |
|       |          |         |

## Investment

| Item | Cost |
| ---- | ---- |
|      |      |

## Next Steps

1. Review this proposal
2. Confirm scope and timeline
3. Sign and schedule a kickoff
"""),
    };

    /// <summary>Where user templates live — the same folder as settings.</summary>
    public static string Folder => Path.Combine(AppSettings.AppDataFolder, "Templates");

    /// <summary>
    /// The .md files in <see cref="Folder"/>, as display name to path — or an empty list if
    /// there is no folder yet, or the folder can't be read.
    /// </summary>
    public static List<(string Name, string Path)> UserTemplates()
    {
        // EnumerateFiles is lazy, so a read error can surface during ToList rather than at the
        // call. The whole query sits inside the try so that case is caught too.
        try
        {
            // A missing folder is not created here. It simply yields no user templates.
            if (!Directory.Exists(Folder)) return new();
            // Display names drop the extension, e.g. "Weekly.md" lists as "Weekly". The list is
            // sorted ignoring case, in the current culture.
            return Directory.EnumerateFiles(Folder, "*.md")
                .Where(path => !Path.GetFileName(path).StartsWith('.')) // skip editor lock/autosave files
                .Select(path => (Name: Path.GetFileNameWithoutExtension(path), Path: path))
                .OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(); // listing a folder shouldn't be able to crash start-up
        }
    }

    /// <summary>Puts today's date into a template. Shared by built-ins and user files.</summary>
    /// <remarks>
    /// Line endings are normalised to CRLF, because a user file may have been saved with LF.
    /// </remarks>
    public static string Fill(string text) =>
        text.Replace("{{date}}", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))
            .Replace("\r\n", "\n")
            .Replace("\n", "\r\n");
}

namespace MonitorSwitcher.App.Services;

/// <summary>One formatted line of release notes: its kind and its text runs.</summary>
public sealed record NotesLine(NotesLineKind Kind, IReadOnlyList<NotesSpan> Spans);

/// <summary>A run of release-notes text, shown bold and/or as code.</summary>
public sealed record NotesSpan(string Text, bool Bold, bool Code);

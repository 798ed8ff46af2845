/*
 * Checks UpdateVersion parsing and ordering and the Markdown handling of ReleaseNotesFormatter,
 * all without a network or files.
 */
using MonitorSwitcher.App.Services;
using MonitorSwitcher.Core.Updates;

namespace MonitorSwitcher.Tests.Updates;

public sealed class UpdateRuleTests
{
    /// <summary>
    /// Parsing trims spaces, drops a leading v or V, pads missing minor and patch parts with zero,
    /// keeps a prerelease tag and drops build metadata after +.
    /// </summary>
    [Theory]
    [InlineData("v1.2.3", "1.2.3")]
    [InlineData("1.2", "1.2.0")]
    [InlineData("2", "2.0.0")]
    [InlineData("1.2.3-beta.1", "1.2.3-beta.1")]
    [InlineData("1.2.3+abc123", "1.2.3")]
    [InlineData(" V1.0-rc+7 ", "1.0.0-rc")]
    public void VersionParses(string text, string expected)
    {
        Assert.True(UpdateVersion.TryParse(text, out var version));
        Assert.Equal(expected, version.ToString());
    }

    /// <summary>
    /// Non-numbers, four parts, empty parts, and a dangling or leading dash are all refused.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("dev")]
    [InlineData("1.2.3.4")]
    [InlineData("1..2")]
    [InlineData("1.2-")]
    [InlineData("-1.2")]
    public void VersionRefuses(string? text) => Assert.False(UpdateVersion.TryParse(text, out _));

    /// <summary>
    /// Numbers compare as numbers (10 above 9), and a release outranks its prereleases. Numeric
    /// prerelease parts compare numerically (rc.10 above rc.2) and text parts alphabetically (rc
    /// above beta). A longer tag outranks its own prefix (rc.1 above rc).
    /// </summary>
    [Theory]
    [InlineData("1.10.0", "1.9.9")]
    [InlineData("1.2.1", "v1.2")]
    [InlineData("1.2.0", "1.2.0-rc.1")]
    [InlineData("1.2.0-rc.10", "1.2.0-rc.2")]
    [InlineData("1.2.0-rc", "1.2.0-beta")]
    [InlineData("1.2.0-rc.1", "1.2.0-rc")]
    public void VersionOrders(string newer, string older)
    {
        UpdateVersion.TryParse(newer, out var a);
        UpdateVersion.TryParse(older, out var b);
        Assert.True(a > b);
        Assert.True(b < a);
        Assert.False(b > a);
    }

    [Fact]
    public void BuildSuffixDoesNotOrder()
    {
        UpdateVersion.TryParse("1.2.0+one", out var a);
        UpdateVersion.TryParse("v1.2", out var b);
        Assert.Equal(a, b);
        Assert.False(a > b);
    }

    [Fact]
    public void NotesMarkers()
    {
        // The input mixes CRLF, a blank line, a heading, both bullet markers, bold, code, a link
        // and HTML entities; the blank line gives no line, and the link keeps only its text.
        var notes = ReleaseNotesFormatter.Format("## What's new\r\n\n- **Fast** `apply` now\n* See [the docs](https://x.example/a) &lt;here&gt;\nPlain #1");

        Assert.False(notes.Truncated);
        Assert.Equal(
            [NotesLineKind.Heading, NotesLineKind.Bullet, NotesLineKind.Bullet, NotesLineKind.Paragraph],
            notes.Lines.Select(l => l.Kind));
        Assert.Equal("What's new", Assert.Single(notes.Lines[0].Spans).Text);
        Assert.Equal(
            [new NotesSpan("Fast", true, false), new NotesSpan(" ", false, false), new NotesSpan("apply", false, true), new NotesSpan(" now", false, false)],
            notes.Lines[1].Spans);
        Assert.Equal("See the docs <here>", Assert.Single(notes.Lines[2].Spans).Text);
    }

    [Fact]
    public void NotesPlaceholderAndTruncation()
    {
        // Headings without text count as empty, so the placeholder is the only line.
        Assert.Equal("No release notes.", ReleaseNotesFormatter.Format("#\n ## \n").Lines.Single().Spans.Single().Text);

        // Text past 8 KiB is cut: the 8192 a's survive as one span, and the heading after them is
        // dropped.
        var notes = ReleaseNotesFormatter.Format(new string('a', 8 * 1024) + "\n# cut off");

        Assert.True(notes.Truncated);
        Assert.Equal(8 * 1024, notes.Lines.Single().Spans.Single().Text.Length);
    }
}

/*
 * Names the three kinds a line of notes text can be classified as.
 */
namespace MonitorSwitcher.App.Services
{
    public enum NotesLineKind
    {
        Heading,
        Bullet,
        Paragraph
    }
}

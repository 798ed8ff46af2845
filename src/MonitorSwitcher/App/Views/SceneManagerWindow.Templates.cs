/*
 * Builds in code the controls for the scene manager's item templates. A scene entry is a
 * three-column grid: the icon and hotkey badge take their natural width, and the text column takes
 * what is left. Segment chips go in a horizontal panel, each chip is a label with a pill, and each
 * monitor gets a SceneMonitorCard. Every call returns a new control tree. The [!Property] = new
 * Binding(...) initializers attach bindings instead of values, naming Name, IsActive, Summary,
 * HasHotkey and Hotkey on an entry and WindowText, Label and IsCurrent on a segment.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace MonitorSwitcher.App.Views;

/// <summary>
/// The item templates <see cref="InitializeLayout"/> hands to its lists. Bindings resolve against
/// the item: a SceneEntryViewModel, a SceneSegmentViewModel or a SceneMonitorViewModel.
/// </summary>
public sealed partial class SceneManagerWindow
{
    /// <summary>One scene in the list: icon, name with the active pill, summary, hotkey badge.</summary>
    private static Control BuildSceneEntryTemplate() => new Grid
    {
        ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
        ColumnSpacing = 10,
        Children =
        {
            new Path { [Grid.ColumnProperty] = 0, Classes = { "icon", "scene" } },
            new StackPanel
            {
                [Grid.ColumnProperty] = 1,
                Spacing = 1,
                Children =
                {
                    new StackPanel
                    {
                        // Horizontal, so the ACTIVE pill sits right after the name instead of
                        // below it.
                        Orientation = Orientation.Horizontal,
                        Spacing = 7,
                        Children =
                        {
                            new TextBlock
                            {
                                // The look comes from the entry-name style class; a name too long
                                // for its space ends in an ellipsis instead of wrapping.
                                Classes = { "entry-name" },
                                TextTrimming = TextTrimming.CharacterEllipsis,
                                [!TextBlock.TextProperty] = new Binding("Name")
                            },
                            new Border
                            {
                                Classes = { "active-pill" },
                                [!Visual.IsVisibleProperty] = new Binding("IsActive"),
                                Child = new TextBlock { Text = "ACTIVE" }
                            }
                        }
                    },
                    new TextBlock
                    {
                        Classes = { "entry-summary" },
                        TextTrimming = TextTrimming.CharacterEllipsis,
                        [!TextBlock.TextProperty] = new Binding("Summary")
                    }
                }
            },
            new Border
            {
                [Grid.ColumnProperty] = 2,
                Classes = { "hotkey-badge" },
                [!Visual.IsVisibleProperty] = new Binding("HasHotkey"),
                Child = new TextBlock { [!TextBlock.TextProperty] = new Binding("Hotkey") }
            }
        }
    };

    /// <summary>The segment chips sit in one row.</summary>
    private static Panel? BuildSegmentsPanel() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 8
    };

    /// <summary>One segment chip: its label, with a NOW pill while it is the segment in force.</summary>
    private static Control BuildSegmentTemplate() => new StackPanel
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        [!ToolTip.TipProperty] = new Binding("WindowText"),
        Children =
        {
            new TextBlock
            {
                // Centred vertically so the label lines up with the NOW pill next to it.
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding("Label")
            },
            new Border
            {
                Classes = { "active-pill" },
                [!Visual.IsVisibleProperty] = new Binding("IsCurrent"),
                Child = new TextBlock { Text = "NOW" }
            }
        }
    };

    /// <summary>One monitor's card (SceneMonitorCard.axaml).</summary>
    private static Control BuildSceneMonitorTemplate() => new SceneMonitorCard();
}

/*
 * Builds the whole visual tree of the scene manager window in code. Every value that changes comes
 * from a binding resolved against the window's DataContext and is never set directly.
 * InitializeLayout sizes the window, then places a fixed-width scene list beside a second column.
 * In that column the detail pane, a loading message and an empty-state message share one grid
 * cell, and their visibility bindings decide which one is seen. The pane builders use
 * SceneControlRow and IconLabel for repeated pieces and hand item rendering to template builders
 * that take no item argument. No fields are declared here, so any state lives in the bound view
 * model.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Platform;
using MonitorSwitcher.App.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace MonitorSwitcher.App.Views;

/// <summary>
/// Scene authoring. While the manager is open, edits are previewed on the
/// connected monitors, and Cancel restores the pre-edit values.
/// </summary>
public sealed partial class SceneManagerWindow : Window
{
    /// <summary>
    /// Assigning Content replaces the window's tree as a whole, so a second call would discard the
    /// existing controls and their bindings. The first column is fixed at 296 pixels, so the detail
    /// column is 930 - 296 = 634 pixels wide at the default size and never narrower than 890 - 296
    /// = 594 at the minimum width.
    /// </summary>
    private void InitializeLayout()
    {
        // The "shell" style class only lets window-level styles keyed on that class apply. Nothing
        // else in this code reads it.
        Classes.Add("shell");
        Title = "Scenes — Monitor Switcher";
        Width = 930;
        Height = 660;
        MinWidth = 890;
        MinHeight = 580;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The avares URI reads MainIcon.ico from the MonitorSwitcherGUI assembly's resources while
        // the window is being built. The assembly name and asset path must therefore match where
        // the icon is embedded.
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://MonitorSwitcherGUI/Assets/MainIcon.ico")));

        // Three children share column 1: the detail pane, the loading panel and the empty-state
        // panel. A Grid draws later children above earlier ones. If IsLoading and HasSelection
        // were both true, the loading message would be drawn over the detail pane. The view
        // model's flags are what keep only one of them visible.
        Content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("296,*"),
            Children =
            {
                BuildScenePane(),
                BuildDetailPane(),
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Classes = { "empty-state" },
                    [!Visual.IsVisibleProperty] = new Binding("IsLoading"),
                    Children =
                    {
                        new TextBlock { Classes = { "title" }, Text = "Reading your monitors" },
                        new TextBlock
                        {
                            Classes = { "caption" },
                            Text = "Fetching each monitor's DDC/CI capabilities — this takes a moment."
                        }
                    }
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Classes = { "empty-state" },
                    [!Visual.IsVisibleProperty] = new Binding("ShowEmptyState"),
                    Children =
                    {
                        new TextBlock { Classes = { "title" }, Text = "No scenes yet" },
                        new TextBlock
                        {
                            Classes = { "caption" },
                            Text = "Set your monitors' brightness, contrast and presets the way you like, then save them as a scene."
                        }
                    }
                }
            }
        };
    }

    /// <summary>
    /// The header docks top and the New-scene button docks bottom before the ScrollViewer is added.
    /// As the last child, the ScrollViewer fills the remaining height, so adding a child after it
    /// would take over that fill role. The "!IsLoading" path negates the bound flag, which disables
    /// the button while monitors are being read. The list's SelectedItem binding to Selected works
    /// in both directions, so a click updates the view model and the view model can also change the
    /// highlighted entry. The template lambda ignores its arguments, so each entry control gets its
    /// scene through the DataContext the ListBox assigns to its item container.
    /// </summary>
    private Control BuildScenePane() => new DockPanel
    {
        [Grid.ColumnProperty] = 0,
        Classes = { "pane" },
        Children =
        {
            new StackPanel
            {
                // DockPanel lays out its children in the order written, so this header claims the
                // top strip before the list is measured.
                [DockPanel.DockProperty] = Dock.Top,
                Classes = { "pane-header" },
                Children =
                {
                    new TextBlock { Classes = { "title" }, Text = "Scenes" },
                    new TextBlock
                    {
                        Classes = { "caption" },
                        [!TextBlock.TextProperty] = new Binding("Summary")
                    }
                }
            },
            new Button
            {
                [DockPanel.DockProperty] = Dock.Bottom,
                Classes = { "add-row" },
                [!Button.CommandProperty] = new Binding("NewSceneCommand"),
                [!InputElement.IsEnabledProperty] = new Binding("!IsLoading"),
                Content = IconLabel("add", "New scene from current settings", "body")
            },
            new ScrollViewer
            {
                Content = new ListBox
                {
                    [!ItemsControl.ItemsSourceProperty] = new Binding("Scenes"),
                    [!ListBox.SelectedItemProperty] = new Binding("Selected"),
                    Classes = { "profiles" },
                    Margin = new Thickness(0, 0, 0, 8),
                    ItemTemplate = new FuncDataTemplate<SceneEntryViewModel>((_, _) => BuildSceneEntryTemplate())
                }
            }
        }
    };

    /// <summary>
    /// The pane is hidden while HasSelection is false, so its Selected.* bindings only show data
    /// while a scene is chosen. The four Top-docked children stack downward in the order written,
    /// and the action grid docks at the bottom. The final ScrollViewer fills the space between them
    /// and must stay last. The master card and the per-monitor ItemsControl share that one
    /// ScrollViewer, so a long monitor list scrolls together with the All-monitors block.
    /// </summary>
    private Control BuildDetailPane() => new DockPanel
    {
        [Grid.ColumnProperty] = 1,
        Classes = { "detail" },
        [!Visual.IsVisibleProperty] = new Binding("HasSelection"),
        Children =
        {
            new StackPanel
            {
                // The badge sits to the right of the name and summary and is top-aligned, so it
                // lines up with the name line instead of centring against both lines. Its
                // FallbackValue of false keeps it hidden when Selected is null.
                [DockPanel.DockProperty] = Dock.Top,
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 1,
                        Children =
                        {
                            new TextBlock
                            {
                                // When Selected is null the path cannot resolve. The fallback
                                // shows empty text instead of a binding error value.
                                Classes = { "title" },
                                [!TextBlock.TextProperty] = new Binding("Selected.Name") { FallbackValue = "" }
                            },
                            new TextBlock
                            {
                                Classes = { "caption" },
                                [!TextBlock.TextProperty] = new Binding("Selected.Summary")
                            }
                        }
                    },
                    new Border
                    {
                        Classes = { "hotkey-badge", "accent" },
                        VerticalAlignment = VerticalAlignment.Top,
                        [!Visual.IsVisibleProperty] = new Binding("Selected.HasHotkey") { FallbackValue = false },
                        Child = new TextBlock
                        {
                            [!TextBlock.TextProperty] = new Binding("Selected.Hotkey") { FallbackValue = "" }
                        }
                    }
                }
            },
            new StackPanel
            {
                [DockPanel.DockProperty] = Dock.Top,
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(0, 14, 0, 0),
                Children =
                {
                    new ListBox
                    {
                        // BuildSegmentsPanel is passed as a FuncTemplate, so it runs whenever the
                        // ListBox needs an items panel and must return a new panel each time. As
                        // with the scene list, SelectedSegment binds in both directions. Each
                        // segment control receives its segment only through its DataContext,
                        // because the template lambda ignores the item argument.
                        Classes = { "segments" },
                        [!ItemsControl.ItemsSourceProperty] = new Binding("Segments"),
                        [!ListBox.SelectedItemProperty] = new Binding("SelectedSegment"),
                        ItemsPanel = new FuncTemplate<Panel?>(BuildSegmentsPanel),
                        ItemTemplate = new FuncDataTemplate<SceneSegmentViewModel>((_, _) => BuildSegmentTemplate())
                    },
                    new Button
                    {
                        Classes = { "segment-add" },
                        Content = "+ Add segment",
                        [!Button.CommandProperty] = new Binding("AddSegmentCommand")
                    }
                }
            },
            new StackPanel
            {
                [DockPanel.DockProperty] = Dock.Top,
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Margin = new Thickness(2, 7, 0, 0),
                [!Visual.IsVisibleProperty] = new Binding("HasVariantSegments"),
                Children =
                {
                    new TextBlock
                    {
                        // This caption shows whenever any variant segment exists, even while the
                        // selected segment is not a variant. Only Edit and Remove follow
                        // SelectedSegmentIsVariant, so selecting a non-variant segment hides those
                        // two links but leaves the caption. It is centred vertically to line up
                        // with the link buttons.
                        Classes = { "caption" },
                        VerticalAlignment = VerticalAlignment.Center,
                        [!TextBlock.TextProperty] = new Binding("SelectedSegmentWindowText")
                    },
                    new Button
                    {
                        Classes = { "seg-link" },
                        Content = "Edit…",
                        [!Button.CommandProperty] = new Binding("EditSegmentCommand"),
                        [!Visual.IsVisibleProperty] = new Binding("SelectedSegmentIsVariant")
                    },
                    new Button
                    {
                        Classes = { "seg-link" },
                        Content = "Remove segment",
                        [!Button.CommandProperty] = new Binding("RemoveSegmentCommand"),
                        [!Visual.IsVisibleProperty] = new Binding("SelectedSegmentIsVariant")
                    }
                }
            },
            new Border
            {
                [DockPanel.DockProperty] = Dock.Top,
                Classes = { "setting-row", "scene-preview" },
                [!Visual.IsVisibleProperty] = new Binding("IsDirty"),
                Child = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                    ColumnSpacing = 8,
                    Children =
                    {
                        new TextBlock
                        {
                            // The star column gives the message all the width left after the two
                            // Auto-sized buttons. A narrow pane therefore squeezes the text and
                            // never the Cancel or Save buttons. The whole bar is shown only while
                            // IsDirty is true.
                            [Grid.ColumnProperty] = 0,
                            Classes = { "caption" },
                            VerticalAlignment = VerticalAlignment.Center,
                            Text = "Previewing on your monitors — Cancel restores the values from before editing."
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 1,
                            Content = "Cancel",
                            [!Button.CommandProperty] = new Binding("CancelEditsCommand")
                        },
                        new Button
                        {
                            [Grid.ColumnProperty] = 2,
                            Classes = { "accent" },
                            Content = "Save scene",
                            [!Button.CommandProperty] = new Binding("SaveCommand")
                        }
                    }
                }
            },
            new Grid
            {
                [DockPanel.DockProperty] = Dock.Bottom,
                Classes = { "detail-actions" },
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        // The left group sits in column 0. The empty star column in the middle
                        // acts as a spacer that pushes the shortcut and apply buttons to the far
                        // right edge at any pane width.
                        [Grid.ColumnProperty] = 0,
                        Classes = { "action-group" },
                        Children =
                        {
                            new Button
                            {
                                // The "danger" class only changes styling. The button does nothing
                                // beyond invoking DeleteSelectedCommand, so any check before
                                // deleting has to happen in that command.
                                Classes = { "danger" },
                                [!Button.CommandProperty] = new Binding("DeleteSelectedCommand"),
                                Content = IconLabel("delete", "Delete")
                            },
                            new Button
                            {
                                [!Button.CommandProperty] = new Binding("DuplicateSelectedCommand"),
                                Content = IconLabel("copy", "Duplicate")
                            },
                            new Button
                            {
                                [!Button.CommandProperty] = new Binding("RenameSelectedCommand"),
                                Content = IconLabel("edit", "Rename")
                            }
                        }
                    },
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 2,
                        Classes = { "action-group" },
                        Children =
                        {
                            new Button
                            {
                                // Changing the shortcut updates the hotkey badge through
                                // Selected.HasHotkey and Selected.Hotkey.
                                [!Button.CommandProperty] = new Binding("ChangeShortcutCommand"),
                                Content = IconLabel("keyboard", "Change shortcut")
                            },
                            new Button
                            {
                                Classes = { "accent" },
                                Content = "Apply scene",
                                [!Button.CommandProperty] = new Binding("ApplySelectedCommand")
                            }
                        }
                    }
                }
            },
            new ScrollViewer
            {
                Margin = new Thickness(0, 14, 0, 14),
                Content = new StackPanel
                {
                    Margin = new Thickness(0, 0, 4, 0),
                    Children =
                    {
                        new Border
                        {
                            // The "All monitors" block writes one value to every monitor. It shows
                            // only when ShowMasterCard is true, and the per-monitor rows follow
                            // below it.
                            Classes = { "setting-row", "scene-monitor" },
                            [!Visual.IsVisibleProperty] = new Binding("ShowMasterCard"),
                            Child = new Grid
                            {
                                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                                ColumnSpacing = 11,
                                Children =
                                {
                                    new Border
                                    {
                                        // The stripe sits in an Auto column and has no size or
                                        // content of its own, so its width comes entirely from
                                        // styles that match "master-stripe".
                                        [Grid.ColumnProperty] = 0,
                                        Classes = { "master-stripe" }
                                    },
                                    new StackPanel
                                    {
                                        [Grid.ColumnProperty] = 1,
                                        Spacing = 4,
                                        Children =
                                        {
                                            new Grid
                                            {
                                                // The icon and the right-hand caption take their
                                                // natural widths at the two ends. The "All monitors"
                                                // title takes the star column between them.
                                                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                                                ColumnSpacing = 9,
                                                Children =
                                                {
                                                    new Path
                                                    {
                                                        // This Path sets no Data, like the one in IconLabel.
                                                        // Its geometry must come from a style that matches
                                                        // both the "icon" and "scene" classes.
                                                        [Grid.ColumnProperty] = 0,
                                                        Classes = { "icon", "scene" }
                                                    },
                                                    new TextBlock
                                                    {
                                                        [Grid.ColumnProperty] = 1,
                                                        Classes = { "setting-title" },
                                                        VerticalAlignment = VerticalAlignment.Center,
                                                        Text = "All monitors"
                                                    },
                                                    new TextBlock
                                                    {
                                                        [Grid.ColumnProperty] = 2,
                                                        Classes = { "caption" },
                                                        VerticalAlignment = VerticalAlignment.Center,
                                                        Text = "Sets every monitor to the same value"
                                                    }
                                                }
                                            },
                                            SceneControlRow("Brightness", "MasterBrightnessMaximum", "MasterBrightness", "MasterBrightnessLabel"),
                                            SceneControlRow("Contrast", "MasterContrastMaximum", "MasterContrast", "MasterContrastLabel")
                                        }
                                    }
                                }
                            }
                        },
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Monitors"),
                            ItemTemplate = new FuncDataTemplate<SceneMonitorViewModel>((_, _) => BuildSceneMonitorTemplate())
                        }
                    }
                }
            }
        }
    };

    /// <summary>
    /// Builds one label, slider and value row from binding paths resolved against the current
    /// DataContext. For example, "MasterBrightnessMaximum", "MasterBrightness" and "MasterBrightnessLabel"
    /// bind the All-monitors brightness row. The value column is 40 pixels wide, so the value text
    /// needs to stay short.
    /// </summary>
    private static Grid SceneControlRow(string label, string maximumPath, string valuePath, string textPath) => new Grid
    {
        Classes = { "scene-control-row" },
        ColumnDefinitions = new ColumnDefinitions("110,*,40"),
        ColumnSpacing = 12,
        Children =
        {
            new TextBlock
            {
                // The label column is 110 pixels, the value column is 40 and there are two
                // 12-pixel gaps, so the slider gets the row width minus 174. A 500-pixel row, for
                // example, leaves 326 pixels for the slider. Minimum stays fixed at 0 while
                // Maximum is bound, so each row's range runs from 0 to whatever maximumPath
                // yields. The Value binding runs in both directions by default, so dragging the
                // slider writes back to the property named by valuePath.
                [Grid.ColumnProperty] = 0,
                Classes = { "body" },
                VerticalAlignment = VerticalAlignment.Center,
                Text = label
            },
            new Slider
            {
                [Grid.ColumnProperty] = 1,
                Classes = { "scene" },
                Minimum = 0,
                [!Slider.MaximumProperty] = new Binding(maximumPath),
                [!Slider.ValueProperty] = new Binding(valuePath)
            },
            new TextBlock
            {
                [Grid.ColumnProperty] = 2,
                Classes = { "scene-value" },
                [!TextBlock.TextProperty] = new Binding(textPath)
            }
        }
    };

    /// <summary>
    /// Returns a new panel on every call. A control can have only one parent, so each button needs
    /// its own instance. When textClass is null the label gets no extra class. The New-scene button
    /// passes "body", and the detail-pane buttons pass nothing.
    /// </summary>
    private static StackPanel IconLabel(string icon, string text, string? textClass = null)
    {
        var label = new TextBlock { Text = text };
        if (textClass != null)
            label.Classes.Add(textClass);

        // The icon comes first, so it sits before the text. The Path gets "icon" plus the given
        // name, for example "delete" or "copy", and sets no Data. If no style matches that pair,
        // the icon draws nothing and only the text shows.
        return new StackPanel
        {
            Classes = { "icon-label" },
            Children =
            {
                new Path { Classes = { "icon", icon } },
                label
            }
        };
    }
}

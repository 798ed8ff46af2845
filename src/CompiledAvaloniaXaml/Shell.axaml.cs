/*
 * Builds the shell's look in code by filling an Avalonia Styles collection with dozens of styles,
 * each made from a selector and a list of property setters. Three helpers build the selectors: one
 * joins a control type with classes, and two place it under a parent as a descendant or as a
 * direct child. AddStyle wraps each selector and its setters into a Style and appends it. Values
 * backed by resources are fetched through the service provider passed in, either once at build
 * time or as live references. When two matching styles set the same property, the later one wins,
 * so the order of the AddStyle calls decides the result.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public partial class CompiledXaml
    {
        /// <summary>
        /// Base URI for every FontFamily built from MonospaceFonts, so a font name given as a
        /// relative resource path resolves against this theme's location.
        /// </summary>
        private static readonly Uri ShellBaseUri = new Uri("avares://MonitorSwitcherGUI/Themes/Shell.axaml");
        /// <summary>
        /// A comma-separated list of families: the text engine uses the first one it can find and
        /// falls back through the rest in order, ending at the generic monospace family.
        /// </summary>
        private const string MonospaceFonts = "Consolas, Cascadia Mono, monospace";

        /// <summary>
        /// Needs a service provider that can resolve the App.* and SystemAccentColorLight2 resource
        /// keys. Every style is appended after whatever styles already holds, and nothing already
        /// there is removed, so calling this twice adds every style twice.
        /// </summary>
        public static void PopulateShellStyles(IServiceProvider serviceProvider, Styles styles)
        {
            // Resolves the key once, while the styles are being built, and the setter keeps that
            // value. A later change to the resource does not reach controls styled here. It is
            // used only for font sizes and corner radii.
            object? Static(string key) => new StaticResourceExtension(key).ProvideValue(serviceProvider);
            // Unlike Static, this keeps a reference to the key rather than a fixed value, so
            // setters that use it follow resource changes such as a theme switch. Every brush that
            // comes from a resource goes through it.
            object? Dynamic(string key) => new DynamicResourceExtension(key).ProvideValue(serviceProvider);

            // The transparent background lets the system backdrop show through. The hint is a
            // preference list, tried from Mica down to plain Blur, and the window takes the first
            // level the platform supports.
            AddStyle(styles, Classed<Window>("shell"),
                new Setter(TemplatedControl.BackgroundProperty, TransparentBrush()),
                new Setter(TopLevel.TransparencyLevelHintProperty, new[]
                {
                    WindowTransparencyLevel.Mica,
                    WindowTransparencyLevel.AcrylicBlur,
                    WindowTransparencyLevel.Blur
                }));

            // Wrapping lets a long title break onto more lines instead of running past the
            // available width.
            AddStyle(styles, Classed<TextBlock>("title"),
                new Setter(TextBlock.FontSizeProperty, Static("App.TitleFontSize")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));

            AddStyle(styles, Classed<TextBlock>("caption"),
                new Setter(TextBlock.FontSizeProperty, Static("App.CaptionFontSize")),
                new Setter(TextBlock.ForegroundProperty, Dynamic("App.MutedTextBrush")),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));

            AddStyle(styles, Classed<TextBlock>("body"),
                new Setter(TextBlock.FontSizeProperty, Static("App.BodyFontSize")));

            // Thickness takes left, top, right, bottom: the pane gets 12 on its left and bottom
            // and nothing on top or right.
            AddStyle(styles, Classed<DockPanel>("pane"),
                new Setter(Layoutable.MarginProperty, new Thickness(12, 0, 0, 12)));

            AddStyle(styles, Classed<StackPanel>("pane-header"),
                new Setter(Layoutable.MarginProperty, new Thickness(6, 6, 6, 10)),
                new Setter(StackPanel.SpacingProperty, 1d));

            AddStyle(styles, Classed<DockPanel>("detail"),
                new Setter(Layoutable.MarginProperty, new Thickness(22, 18, 22, 18)));

            // A single-value Thickness puts 22 on all four sides, and vertical centring keeps the
            // block in the middle of its area's height.
            AddStyle(styles, Classed<StackPanel>("empty-state"),
                new Setter(Layoutable.MarginProperty, new Thickness(22)),
                new Setter(StackPanel.SpacingProperty, 6d),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

            // Removes the list's own background, border and padding so only the items' rounded
            // backgrounds show.
            AddStyle(styles, Classed<ListBox>("profiles"),
                new Setter(TemplatedControl.BackgroundProperty, TransparentBrush()),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));

            // Matches items at any depth under a ListBox with the profiles class, and nowhere
            // else. A margin of 1 above and below each item leaves a gap of 2 between neighbouring
            // rows.
            AddStyle(styles, Descendant<ListBoxItem>(Classed<ListBox>("profiles")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 9, 10, 9)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 1, 0, 1)),
                new Setter(TemplatedControl.CornerRadiusProperty, Static("App.CardCornerRadius")));

            AddStyle(styles, Classed<TextBlock>("entry-name"),
                new Setter(TextBlock.FontSizeProperty, Static("App.BodyFontSize")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

            AddStyle(styles, Classed<TextBlock>("entry-summary"),
                new Setter(TextBlock.FontSizeProperty, Static("App.CaptionFontSize")),
                new Setter(TextBlock.ForegroundProperty, Dynamic("App.MutedTextBrush")));

            // A radius of 999 is larger than half of any realistic pill height, so the ends render
            // fully rounded whatever the badge height.
            AddStyle(styles, Classed<Border>("active-pill"),
                new Setter(Border.BackgroundProperty, Dynamic("App.RowSelectedBrush")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(999)),
                new Setter(Decorator.PaddingProperty, new Thickness(7, 1, 7, 1)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

            // Child matches only TextBlocks directly under the pill, so text nested inside another
            // panel within the pill keeps its own size and weight.
            AddStyle(styles, Child<TextBlock>(Classed<Border>("active-pill")),
                new Setter(TextBlock.FontSizeProperty, 10d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold));

            AddStyle(styles, Classed<Border>("hotkey-badge"),
                new Setter(Border.BorderBrushProperty, Dynamic("App.PopupBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(Decorator.PaddingProperty, new Thickness(7, 2, 7, 2)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

            // Uses the same monospace family as screen-label and scene-value, so the badge text
            // has even character widths.
            AddStyle(styles, Child<TextBlock>(Classed<Border>("hotkey-badge")),
                new Setter(TextBlock.FontSizeProperty, Static("App.CaptionFontSize")),
                new Setter(TextBlock.FontFamilyProperty, new FontFamily(ShellBaseUri, MonospaceFonts)),
                new Setter(TextBlock.ForegroundProperty, Dynamic("App.MutedTextBrush")));

            // Comes after the plain badge-text style and overrides only the foreground. A badge
            // with both hotkey-badge and accent keeps the caption size and monospace font but
            // takes the accent brush.
            AddStyle(styles, Child<TextBlock>(Classed<Border>("hotkey-badge", "accent")),
                new Setter(TextBlock.ForegroundProperty, Dynamic("SystemAccentColorLight2")));

            // Stretch combined with left content alignment makes the button fill its row while its
            // label stays at the left edge. The top margin of 8 separates it from whatever sits
            // above.
            AddStyle(styles, Classed<Button>("add-row"),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(TemplatedControl.BackgroundProperty, TransparentBrush()),
                new Setter(TemplatedControl.BorderBrushProperty, Dynamic("App.SeparatorBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, Static("App.CardCornerRadius")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(11, 10, 11, 10)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 8, 0, 0)));

            // A minimum height of 150 keeps the box from collapsing when it has little or no
            // content. The editor variant further down raises this to 260.
            AddStyle(styles, Classed<Border>("preview"),
                new Setter(Border.BackgroundProperty, Dynamic("App.RowHoverBrush")),
                new Setter(Border.BorderBrushProperty, Dynamic("App.SeparatorBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, Static("App.CardCornerRadius")),
                new Setter(Decorator.PaddingProperty, new Thickness(14)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 16, 0, 16)),
                new Setter(Layoutable.MinHeightProperty, 150d));

            // Base look for every screen rectangle. The primary, selected and inactive variants
            // later in the list change the border or opacity on top of it.
            AddStyle(styles, Classed<Border>("screen"),
                new Setter(Border.BackgroundProperty, Dynamic("App.RowSelectedBrush")),
                new Setter(Border.BorderBrushProperty, Dynamic("App.PopupBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(3)));

            // Overrides the base screen border when primary is also set. For example,
            // Border.screen.primary gets the accent brush at thickness 1.4 instead of the popup
            // brush at 1.
            AddStyle(styles, Classed<Border>("screen", "primary"),
                new Setter(Border.BorderBrushProperty, Dynamic("SystemAccentColorLight2")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1.4)));

            // The size is a fixed 11 rather than a font-size resource, so this label does not
            // follow App.CaptionFontSize.
            AddStyle(styles, Classed<TextBlock>("screen-label"),
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.FontFamilyProperty, new FontFamily(ShellBaseUri, MonospaceFonts)),
                new Setter(TextBlock.ForegroundProperty, Dynamic("App.MutedTextBrush")));

            // Matches screen-label text at any depth inside a primary screen rectangle and
            // replaces the muted foreground set just above.
            AddStyle(styles, Descendant<TextBlock>(Classed<Border>("screen", "primary"), "screen-label"),
                new Setter(TextBlock.ForegroundProperty, Dynamic("SystemAccentColorLight2")));

            // Any part of the grid not covered by a fact cell shows this separator brush, while
            // the cells paint their own background.
            AddStyle(styles, Classed<Grid>("facts"),
                new Setter(Panel.BackgroundProperty, Dynamic("App.SeparatorBrush")));

            AddStyle(styles, Classed<Border>("fact"),
                new Setter(Border.BackgroundProperty, Dynamic("App.RowHoverBrush")),
                new Setter(Decorator.PaddingProperty, new Thickness(12, 9, 12, 9)));

            AddStyle(styles, Classed<TextBlock>("fact-label"),
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(TextBlock.ForegroundProperty, Dynamic("App.MutedTextBrush")));

            // A top margin of 2 sets the value just below whatever precedes it.
            AddStyle(styles, Classed<TextBlock>("fact-value"),
                new Setter(TextBlock.FontSizeProperty, Static("App.BodyFontSize")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 2, 0, 0)));

            // Card look shared by all settings rows. Each multi-class variant below overrides only
            // the margin, the padding or the opacity and inherits the rest.
            AddStyle(styles, Classed<Border>("setting-row"),
                new Setter(Border.BackgroundProperty, Dynamic("App.RowHoverBrush")),
                new Setter(Border.BorderBrushProperty, Dynamic("App.SeparatorBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, Static("App.CardCornerRadius")),
                new Setter(Decorator.PaddingProperty, new Thickness(14, 11, 14, 11)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 16)));

            // A compact row ends up with a bottom gap of 8 instead of 16; every other setter still
            // comes from the base row.
            AddStyle(styles, Classed<Border>("setting-row", "compact"),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 8)));

            // Letter spacing of 0.8 widens the gaps between characters at the small size of 10.
            AddStyle(styles, Classed<TextBlock>("group-label"),
                new Setter(TextBlock.FontSizeProperty, 10d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.LetterSpacingProperty, 0.8),
                new Setter(TextBlock.ForegroundProperty, Dynamic("App.MutedTextBrush")),
                new Setter(Layoutable.MarginProperty, new Thickness(2, 0, 0, 6)));

            AddStyle(styles, Classed<Border>("auto-pill"),
                new Setter(Border.BorderBrushProperty, Dynamic("App.PopupBorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(999)),
                new Setter(Decorator.PaddingProperty, new Thickness(6, 1, 6, 1)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

            // As with the active pill, this affects only TextBlocks that are direct children.
            AddStyle(styles, Child<TextBlock>(Classed<Border>("auto-pill")),
                new Setter(TextBlock.FontSizeProperty, 9d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, Dynamic("App.MutedTextBrush")));

            // Column spacing puts 8 between adjacent columns without needing margins on the
            // children.
            AddStyle(styles, Classed<Grid>("detail-actions"),
                new Setter(Grid.ColumnSpacingProperty, 8d));

            AddStyle(styles, Classed<StackPanel>("action-group"),
                new Setter(StackPanel.OrientationProperty, Orientation.Horizontal),
                new Setter(StackPanel.SpacingProperty, 8d));

            // Replaces the spacing of 8 from action-group when spaced is also present. The
            // horizontal orientation still comes from the base style.
            AddStyle(styles, Classed<StackPanel>("action-group", "spaced"),
                new Setter(StackPanel.SpacingProperty, 16d));

            // Only grids that carry both classes get the top margin. Their column spacing of 8
            // still comes from the detail-actions style.
            AddStyle(styles, Classed<Grid>("detail-actions", "editor-footer"),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 16, 0, 0)));

            // The minimum sizes give the footer buttons a common floor. A longer label still grows
            // a button past 96.
            AddStyle(styles, Descendant<Button>(Classed<Grid>("detail-actions", "editor-footer")),
                new Setter(Layoutable.MinWidthProperty, 96d),
                new Setter(Layoutable.MinHeightProperty, 34d),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));

            // Only the foreground changes; the background and border come from the button's normal
            // theme.
            AddStyle(styles, Classed<Button>("danger"),
                new Setter(TemplatedControl.ForegroundProperty, Dynamic("App.DangerBrush")));

            // Needs both preview and editor. Placed after the base preview style, it replaces the
            // minimum height of 150 with 260 and the bottom margin of 16 with 12.
            AddStyle(styles, Classed<Border>("preview", "editor"),
                new Setter(Layoutable.MinHeightProperty, 260d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 16, 0, 12)));

            // Comes after the primary variant, so a rectangle that is both primary and selected
            // gets the 2.2 border from here. The brush is the same accent in both styles.
            AddStyle(styles, Classed<Border>("screen", "selected"),
                new Setter(Border.BorderBrushProperty, Dynamic("SystemAccentColorLight2")),
                new Setter(Border.BorderThicknessProperty, new Thickness(2.2)));

            // Opacity multiplies down the tree, so 0.55 dims the whole rectangle, its labels
            // included.
            AddStyle(styles, Classed<Border>("screen", "inactive"),
                new Setter(Visual.OpacityProperty, 0.55));

            AddStyle(styles, Classed<TextBlock>("screen-number"),
                new Setter(TextBlock.FontSizeProperty, 22d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, Dynamic("App.MutedTextBrush")));

            // This and the next style set the same accent brush. A screen that is selected,
            // primary or both shows its number in accent, and the order of the two styles makes no
            // difference.
            AddStyle(styles, Descendant<TextBlock>(Classed<Border>("screen", "selected"), "screen-number"),
                new Setter(TextBlock.ForegroundProperty, Dynamic("SystemAccentColorLight2")));

            AddStyle(styles, Descendant<TextBlock>(Classed<Border>("screen", "primary"), "screen-number"),
                new Setter(TextBlock.ForegroundProperty, Dynamic("SystemAccentColorLight2")));

            AddStyle(styles, Classed<TextBlock>("setting-title"),
                new Setter(TextBlock.FontSizeProperty, Static("App.BodyFontSize")),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold));

            // Spacing of 12 separates the stacked blocks, and the right margin of 4 keeps them off
            // the container's right edge.
            AddStyle(styles, Classed<StackPanel>("editor-settings"),
                new Setter(StackPanel.SpacingProperty, 12d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 16, 4, 12)));

            // A zero margin removes the base row's bottom gap of 16.
            AddStyle(styles, Classed<Border>("setting-row", "shelf"),
                new Setter(Layoutable.MarginProperty, new Thickness(0)));

            // Moves the base row's gap of 16 from below the row to above it and cuts the vertical
            // padding from 11 to 9.
            AddStyle(styles, Classed<Border>("setting-row", "offline-note"),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 16, 0, 0)),
                new Setter(Decorator.PaddingProperty, new Thickness(14, 9, 14, 9)));

            AddStyle(styles, Classed<Border>("setting-row", "hdr"),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 4, 0, 0)));

            AddStyle(styles, Classed<Button>("shelf-item"),
                new Setter(TemplatedControl.BackgroundProperty, TransparentBrush()),
                new Setter(TemplatedControl.BorderBrushProperty, Dynamic("App.SeparatorBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, Static("App.CardCornerRadius")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 8, 10, 8)));

            AddStyle(styles, Classed<Border>("setting-row", "scene-preview"),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 14, 0, 12)),
                new Setter(Decorator.PaddingProperty, new Thickness(14, 9, 14, 9)));

            // The same card with a bottom margin of 8 and vertical padding of 10. Adding the
            // offline class dims it further down.
            AddStyle(styles, Classed<Border>("setting-row", "scene-monitor"),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 8)),
                new Setter(Decorator.PaddingProperty, new Thickness(14, 10, 14, 10)));

            // Matches only when all three classes are present. Opacity of 0.55 dims the row and
            // everything in it, the same as an inactive screen.
            AddStyle(styles, Classed<Border>("setting-row", "scene-monitor", "offline"),
                new Setter(Visual.OpacityProperty, 0.55));

            AddStyle(styles, Classed<Grid>("scene-control-row"),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 3, 0, 3)));

            // Removes the list's own background, border and padding, as for the profiles list.
            AddStyle(styles, Classed<ListBox>("segments"),
                new Setter(TemplatedControl.BackgroundProperty, TransparentBrush()),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)));

            // A minimum height of 0 overrides any minimum the theme gives list items, so the
            // vertical padding of 4 and the content alone set a segment's height.
            AddStyle(styles, Descendant<ListBoxItem>(Classed<ListBox>("segments")),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 4, 12, 4)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.BorderBrushProperty, Dynamic("App.PopupBorderBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));

            // Matches every TextBlock nested at any depth in a segments list, so item content
            // shares the 12.5 size.
            AddStyle(styles, Descendant<TextBlock>(Classed<ListBox>("segments")),
                new Setter(TextBlock.FontSizeProperty, 12.5));

            // Repeats the segment items' radius, padding, minimum height and 12.5 text size, so
            // this button matches their size.
            AddStyle(styles, Classed<Button>("segment-add"),
                new Setter(TemplatedControl.BackgroundProperty, TransparentBrush()),
                new Setter(TemplatedControl.BorderBrushProperty, Dynamic("App.SeparatorBrush")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(999)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 4, 12, 4)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.FontSizeProperty, 12.5),
                new Setter(TemplatedControl.ForegroundProperty, Dynamic("App.MutedTextBrush")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

            // With no background, no border, no minimum height and a side padding of 2, the button
            // shows little more than its accent-coloured text.
            AddStyle(styles, Classed<Button>("seg-link"),
                new Setter(TemplatedControl.BackgroundProperty, TransparentBrush()),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(2, 0, 2, 0)),
                new Setter(Layoutable.MinHeightProperty, 0d),
                new Setter(TemplatedControl.FontSizeProperty, 11d),
                new Setter(TemplatedControl.ForegroundProperty, Dynamic("SystemAccentColorLight2")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));

            // A fixed width of 3 makes a thin bar; its height comes from the layout slot it is
            // placed in.
            AddStyle(styles, Classed<Border>("master-stripe"),
                new Setter(Layoutable.WidthProperty, 3d),
                new Setter(Border.BackgroundProperty, Dynamic("SystemAccentColorLight2")),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(2)));

            // A tick every 1 with snapping forces whole-number values, so a drag that lands on 3.4
            // settles at 3. The negative margins of 6 above and below take 12 off the slider's
            // layout height.
            AddStyle(styles, Classed<Slider>("scene"),
                new Setter(Slider.TickFrequencyProperty, 1d),
                new Setter(Slider.IsSnapToTickEnabledProperty, true),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.MarginProperty, new Thickness(0, -6, 0, -6)));

            // Right alignment makes values of different lengths end at the same edge.
            AddStyle(styles, Classed<TextBlock>("scene-value"),
                new Setter(TextBlock.FontSizeProperty, Static("App.CaptionFontSize")),
                new Setter(TextBlock.FontFamilyProperty, new FontFamily(ShellBaseUri, MonospaceFonts)),
                new Setter(TextBlock.ForegroundProperty, Dynamic("App.MutedTextBrush")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));

            // Uses fixed ARGB brushes rather than resources, so the badge looks the same under
            // every theme.
            AddStyle(styles, Classed<Border>("identify-badge"),
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xE6202020u)),
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(0x33FFFFFFu)),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                new Setter(Decorator.PaddingProperty, new Thickness(28, 12, 28, 12)));

            // The foreground is a fixed opaque brush, so the numeral is also unaffected by theme
            // resources.
            AddStyle(styles, Classed<TextBlock>("identify-number"),
                new Setter(TextBlock.FontSizeProperty, 46d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFFu)));
        }

        /// <summary>
        /// Builds a new immutable brush on each call. Its alpha byte, the top byte of the ARGB
        /// value, is zero, so it paints nothing. Unlike a null background, it still lets the
        /// control receive pointer hits.
        /// </summary>
        private static IBrush TransparentBrush() => new ImmutableSolidColorBrush(0x00FFFFFFu);

        /// <summary>
        /// Starts from an exact-type match and chains each class onto it, so every listed class
        /// must be present. For example, Classed&lt;Border&gt;("screen", "primary") matches
        /// Border.screen.primary. With no classes it matches every T but no subclasses of T.
        /// </summary>
        private static Selector Classed<T>(params string[] classes)
        {
            // A null previous selector makes the type test the start of the chain.
            Selector selector = Selectors.OfType(null, typeof(T));
            foreach (string name in classes)
            {
                selector = Selectors.Class(selector, name);
            }
            return selector;
        }

        /// <summary>
        /// Chains the parent, a descendant step, the type, and then the classes. For example,
        /// Descendant&lt;TextBlock&gt;(Border.screen.primary, "screen-label") becomes
        /// "Border.screen.primary TextBlock.screen-label" and matches at any nesting depth.
        /// </summary>
        private static Selector Descendant<T>(Selector parent, params string[] classes)
        {
            Selector selector = Selectors.OfType(Selectors.Descendant(parent), typeof(T));
            foreach (string name in classes)
            {
                selector = Selectors.Class(selector, name);
            }
            return selector;
        }

        /// <summary>
        /// Works like Descendant but uses the child step, so only direct children of the parent
        /// match. It takes no classes.
        /// </summary>
        private static Selector Child<T>(Selector parent)
        {
            return Selectors.OfType(Selectors.Child(parent), typeof(T));
        }

        /// <summary>
        /// Setters are added in the order given, and the finished style goes to the end of the
        /// collection, so it takes precedence over earlier styles that set the same properties.
        /// </summary>
        private static void AddStyle(Styles styles, Selector selector, params Setter[] setters)
        {
            Style style = new Style { Selector = selector };
            foreach (Setter setter in setters)
            {
                style.Add(setter);
            }
            styles.Add(style);
        }
    }
}

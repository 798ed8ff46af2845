/*
 * Builds a set of Avalonia styles in code and appends them to a caller's Styles collection. They
 * cover dialog layout, a notes pane, a key-capture box and keycap labels. Load makes each Style
 * from a class-based selector, adds its setters, and appends it in a fixed order; when two
 * matching styles set the same property, the one added later takes effect. Brushes use
 * DynamicSetter, so a theme change reaches them. Sizes and radii use StaticResource, which reads
 * the value once during Load, so those resources must already exist in the collection or the
 * application before Load is called.
 */
#pragma warning disable 105

namespace CompiledAvaloniaXaml
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Documents;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Media;
    using Avalonia.Styling;

    public partial class DialogStyles
    {
        /// <summary>
        /// Comma-separated family list shared by the inline code runs and keycap labels; the first
        /// name that is available on the system is used.
        /// </summary>
        private const string MonospaceFonts = "Consolas, Cascadia Mono, monospace";

        /// <summary>
        /// Each call appends a new full set of styles. Calling it twice on the same collection
        /// therefore adds every style again. serviceProvider is not read here.
        /// </summary>
        public static void Load(IServiceProvider serviceProvider, Styles styles)
        {
            var dialogBody = new Style(x => x.OfType<StackPanel>().Class("dialog-body"));
            dialogBody.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(24, 20, 24, 20)));
            dialogBody.Setters.Add(new Setter(StackPanel.SpacingProperty, 10d));
            styles.Add(dialogBody);

            var dialogTitle = new Style(x => x.OfType<TextBlock>().Class("dialog-title"));
            dialogTitle.Setters.Add(new Setter(TextBlock.FontSizeProperty, 19d));
            dialogTitle.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold));
            dialogTitle.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            styles.Add(dialogTitle);

            var dialogText = new Style(x => x.OfType<TextBlock>().Class("dialog-text"));
            // The font size is copied at this moment. A later change to App.BodyFontSize is not
            // seen, and if neither lookup finds the key, the setter value is null.
            dialogText.Setters.Add(new Setter(TextBlock.FontSizeProperty, StaticResource(styles, "App.BodyFontSize")));
            // The brush key is resolved against the styled control's resources and follows later
            // changes, unlike the font size captured just above.
            dialogText.Setters.Add(DynamicSetter(TextBlock.ForegroundProperty, "App.MutedTextBrush"));
            dialogText.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            styles.Add(dialogText);

            var dialogHint = new Style(x => x.OfType<TextBlock>().Class("dialog-hint"));
            dialogHint.Setters.Add(new Setter(TextBlock.FontSizeProperty, StaticResource(styles, "App.CaptionFontSize")));
            dialogHint.Setters.Add(DynamicSetter(TextBlock.ForegroundProperty, "App.MutedTextBrush"));
            dialogHint.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            styles.Add(dialogHint);

            var dialogFooter = new Style(x => x.OfType<Border>().Class("dialog-footer"));
            dialogFooter.Setters.Add(DynamicSetter(Border.BackgroundProperty, "App.RowHoverBrush"));
            dialogFooter.Setters.Add(DynamicSetter(Border.BorderBrushProperty, "App.SeparatorBrush"));
            // Only the top edge is drawn (0,1,0,0), giving a single line between the dialog body
            // and the footer.
            dialogFooter.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)));
            dialogFooter.Setters.Add(new Setter(Decorator.PaddingProperty, new Thickness(24, 18, 24, 18)));
            styles.Add(dialogFooter);

            // Descendant matches a StackPanel at any depth inside the footer, not only a direct
            // child, so nested panels also become horizontal with 8-pixel spacing.
            var footerPanel = new Style(x => x.OfType<Border>().Class("dialog-footer").Descendant().OfType<StackPanel>());
            footerPanel.Setters.Add(new Setter(StackPanel.OrientationProperty, Orientation.Horizontal));
            footerPanel.Setters.Add(new Setter(StackPanel.SpacingProperty, 8d));
            styles.Add(footerPanel);

            var footerButton = new Style(x => x.OfType<Border>().Class("dialog-footer").Descendant().OfType<Button>());
            // Each button stretches to the width its panel gives it, while its content stays
            // centred.
            footerButton.Setters.Add(new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            footerButton.Setters.Add(new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            footerButton.Setters.Add(new Setter(Layoutable.MinHeightProperty, 32d));
            styles.Add(footerButton);

            var dialogStrong = new Style(x => x.OfType<TextBlock>().Class("dialog-strong"));
            dialogStrong.Setters.Add(new Setter(TextBlock.FontSizeProperty, StaticResource(styles, "App.BodyFontSize")));
            dialogStrong.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold));
            styles.Add(dialogStrong);

            var notesPane = new Style(x => x.OfType<Border>().Class("notes-pane"));
            notesPane.Setters.Add(DynamicSetter(Border.BackgroundProperty, "App.RowHoverBrush"));
            notesPane.Setters.Add(DynamicSetter(Border.BorderBrushProperty, "App.SeparatorBrush"));
            notesPane.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
            notesPane.Setters.Add(new Setter(Border.CornerRadiusProperty, StaticResource(styles, "App.CardCornerRadius")));
            notesPane.Setters.Add(new Setter(Decorator.PaddingProperty, new Thickness(14, 10, 14, 10)));
            styles.Add(notesPane);

            // Applies to every TextBlock inside the pane. The class-qualified styles that follow
            // add to it or override it for tagged blocks.
            var notesText = new Style(x => x.OfType<Border>().Class("notes-pane").Descendant().OfType<TextBlock>());
            notesText.Setters.Add(new Setter(TextBlock.FontSizeProperty, 13d));
            notesText.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
            styles.Add(notesText);

            // The heading margin puts 7 pixels above a heading and 1 below it, separating it from
            // the text before it.
            var notesHeading = new Style(x => x.OfType<Border>().Class("notes-pane").Descendant().OfType<TextBlock>().Class("notes-heading"));
            notesHeading.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold));
            notesHeading.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 7, 0, 1)));
            styles.Add(notesHeading);

            // This style comes after the heading style, so a TextBlock tagged both notes-heading
            // and notes-first gets the zero margin, dropping the 7-pixel top gap.
            var notesFirst = new Style(x => x.OfType<Border>().Class("notes-pane").Descendant().OfType<TextBlock>().Class("notes-first"));
            notesFirst.Setters.Add(new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 0)));
            styles.Add(notesFirst);

            var notesBody = new Style(x => x.OfType<Border>().Class("notes-pane").Descendant().OfType<TextBlock>().Class("notes-body"));
            notesBody.Setters.Add(DynamicSetter(TextBlock.ForegroundProperty, "App.MutedTextBrush"));
            styles.Add(notesBody);

            // This targets Run inlines rather than TextBlocks, so single words inside a paragraph
            // can be bolded.
            var notesBold = new Style(x => x.OfType<Border>().Class("notes-pane").Descendant().OfType<Run>().Class("notes-bold"));
            notesBold.Setters.Add(new Setter(TextElement.FontWeightProperty, FontWeight.SemiBold));
            styles.Add(notesBold);

            var notesCode = new Style(x => x.OfType<Border>().Class("notes-pane").Descendant().OfType<Run>().Class("notes-code"));
            // The code size (12) is one point below the pane's 13, so inline code does not look
            // larger than the text around it.
            notesCode.Setters.Add(new Setter(TextElement.FontFamilyProperty, new FontFamily(MonospaceFonts)));
            notesCode.Setters.Add(new Setter(TextElement.FontSizeProperty, 12d));
            styles.Add(notesCode);

            var captureArea = new Style(x => x.OfType<Border>().Class("capture-area"));
            captureArea.Setters.Add(new Setter(Layoutable.HeightProperty, 66d));
            captureArea.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(6, 6, 6, 6)));
            captureArea.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 1)));
            // The accent brush is the default border colour. The "empty" style below replaces it.
            captureArea.Setters.Add(DynamicSetter(Border.BorderBrushProperty, "SystemAccentColorLight2"));
            captureArea.Setters.Add(DynamicSetter(Border.BackgroundProperty, "App.RowHoverBrush"));
            styles.Add(captureArea);

            // Matches only when the border has both capture-area and empty. Because it is added
            // after captureArea, the separator brush wins over the accent brush until the empty
            // class is removed.
            var captureAreaEmpty = new Style(x => x.OfType<Border>().Class("capture-area").Class("empty"));
            captureAreaEmpty.Setters.Add(DynamicSetter(Border.BorderBrushProperty, "App.SeparatorBrush"));
            styles.Add(captureAreaEmpty);

            var keycap = new Style(x => x.OfType<Border>().Class("keycap"));
            keycap.Setters.Add(DynamicSetter(Border.BackgroundProperty, "App.RowSelectedBrush"));
            keycap.Setters.Add(DynamicSetter(Border.BorderBrushProperty, "App.PopupBorderBrush"));
            // The bottom edge is 2 pixels and the other edges are 1.
            keycap.Setters.Add(new Setter(Border.BorderThicknessProperty, new Thickness(1, 1, 1, 2)));
            keycap.Setters.Add(new Setter(Border.CornerRadiusProperty, new CornerRadius(5, 5, 5, 5)));
            keycap.Setters.Add(new Setter(Decorator.PaddingProperty, new Thickness(11, 5, 11, 5)));
            keycap.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            styles.Add(keycap);

            // Child matches only a TextBlock that is the border's direct child, unlike the
            // Descendant selectors used for the notes pane.
            var keycapText = new Style(x => x.OfType<Border>().Class("keycap").Child().OfType<TextBlock>());
            keycapText.Setters.Add(new Setter(TextBlock.FontFamilyProperty, new FontFamily(MonospaceFonts)));
            keycapText.Setters.Add(new Setter(TextBlock.FontSizeProperty, 13d));
            keycapText.Setters.Add(new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold));
            styles.Add(keycapText);

            var keycapPlus = new Style(x => x.OfType<TextBlock>().Class("keycap-plus"));
            keycapPlus.Setters.Add(DynamicSetter(TextBlock.ForegroundProperty, "App.MutedTextBrush"));
            keycapPlus.Setters.Add(new Setter(TextBlock.FontSizeProperty, 12d));
            keycapPlus.Setters.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            styles.Add(keycapPlus);
        }

        /// <summary>
        /// Wraps the key in a DynamicResourceExtension, so the setter resolves the resource when
        /// the style is applied and again when it changes.
        /// </summary>
        private static Setter DynamicSetter(AvaloniaProperty property, string resourceKey)
        {
            return new Setter(property, new DynamicResourceExtension(resourceKey));
        }

        /// <summary>
        /// Looks in the given collection first and, failing that, in the current application; the
        /// first hit is returned. It returns null when neither source has the key.
        /// </summary>
        private static object? StaticResource(Styles styles, string resourceKey)
        {
            if (styles.TryGetResource(resourceKey, null, out var value))
            {
                return value;
            }

            // If there is no current application, the null-conditional call is skipped and value
            // keeps whatever the failed first lookup left in it.
            Application.Current?.TryGetResource(resourceKey, null, out value);
            return value;
        }
    }
}
#pragma warning restore 105

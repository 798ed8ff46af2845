/*
 * Fills a Styles collection with vector icon resources and the styles that use them, driving a
 * XAML runtime context whose parent stack shows markup extensions where they are being evaluated.
 * awy first registers fourteen icon entries in the collection's resource dictionary as deferred
 * builders, then adds a shared stroke style for icon paths, one style per icon class that pulls
 * geometry from those resources, accent and danger overrides, and a horizontal layout for
 * icon-label panels. Each helper pushes its own style or setter before evaluating a resource and
 * pops it afterwards, so the stack stays balanced.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Styling;
using Path = Avalonia.Controls.Shapes.Path;

namespace CompiledAvaloniaXaml
{
    public partial class cr
    {
        public static unsafe void awy(IServiceProvider c, Styles d)
        {
            // The context is the service provider for every markup extension below; d becomes its
            // root and the bottom of its parent stack.
            var context = new XamlIlContext.Context<Styles>(c, new object[] { cu.Singleton }, "avares://MonitorSwitcherGUI/Themes/Icons.axaml");
            context.RootObject = d;
            context.IntermediateRoot = d;
            context.PushParent(d);

            if (d.Resources is ResourceDictionary resourceDictionary)
            {
                // Room is reserved for exactly the fourteen deferred icon entries added next.
                resourceDictionary.EnsureCapacity(resourceDictionary.Count + 14);
            }
            // Entries go in before any style reads them, so the static lookups in AddIconStyle can
            // find them in d's resources, which sit on the parent stack.
            AddDeferredIcon(d, "App.Icon.Monitor", &XamlClosure_1.Build_1, context);
            AddDeferredIcon(d, "App.Icon.Add", &XamlClosure_1.Build_2, context);
            AddDeferredIcon(d, "App.Icon.List", &XamlClosure_1.Build_3, context);
            AddDeferredIcon(d, "App.Icon.Power", &XamlClosure_1.Build_4, context);
            AddDeferredIcon(d, "App.Icon.Exit", &XamlClosure_1.Build_5, context);
            AddDeferredIcon(d, "App.Icon.Delete", &XamlClosure_1.Build_6, context);
            AddDeferredIcon(d, "App.Icon.Export", &XamlClosure_1.Build_7, context);
            AddDeferredIcon(d, "App.Icon.Import", &XamlClosure_1.Build_8, context);
            AddDeferredIcon(d, "App.Icon.Copy", &XamlClosure_1.Build_9, context);
            AddDeferredIcon(d, "App.Icon.Edit", &XamlClosure_1.Build_10, context);
            AddDeferredIcon(d, "App.Icon.Keyboard", &XamlClosure_1.Build_11, context);
            AddDeferredIcon(d, "App.Icon.Swap", &XamlClosure_1.Build_12, context);
            AddDeferredIcon(d, "App.Icon.Scene", &XamlClosure_1.Build_13, context);
            AddDeferredIcon(d, "App.Icon.Update", &XamlClosure_1.Build_14, context);

            var iconStyle = new Style();
            context.PushParent(iconStyle);
            // Selects Path elements carrying the "icon" class; the setters give each icon a fixed
            // 16 by 16 box with Stretch.None, so geometry is drawn at its own coordinates and not
            // scaled.
            iconStyle.Selector = Selectors.Class(Selectors.OfType((Selector?)null, typeof(Path)), "icon");
            iconStyle.Add(new Setter(Layoutable.WidthProperty, 16d));
            iconStyle.Add(new Setter(Layoutable.HeightProperty, 16d));
            iconStyle.Add(new Setter(Shape.StretchProperty, Stretch.None));
            // A dynamic lookup, so the stroke follows later changes to App.MutedTextBrush.
            iconStyle.Add(CreateDynamicResourceSetter(context, Shape.StrokeProperty, "App.MutedTextBrush"));
            iconStyle.Add(new Setter(Shape.StrokeThicknessProperty, 1.25));
            iconStyle.Add(new Setter(Shape.StrokeLineCapProperty, PenLineCap.Round));
            iconStyle.Add(new Setter(Shape.StrokeJoinProperty, PenLineJoin.Round));
            iconStyle.Add(new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            context.PopParent();
            d.Add(iconStyle);

            // Each call adds a style for Path.icon plus one more class, for example
            // Path.icon.monitor, whose Data comes from the matching App.Icon entry.
            AddIconStyle(context, d, "monitor", "App.Icon.Monitor");
            AddIconStyle(context, d, "add", "App.Icon.Add");
            AddIconStyle(context, d, "list", "App.Icon.List");
            AddIconStyle(context, d, "power", "App.Icon.Power");
            AddIconStyle(context, d, "exit", "App.Icon.Exit");
            AddIconStyle(context, d, "delete", "App.Icon.Delete");
            AddIconStyle(context, d, "export", "App.Icon.Export");
            AddIconStyle(context, d, "import", "App.Icon.Import");
            AddIconStyle(context, d, "copy", "App.Icon.Copy");
            AddIconStyle(context, d, "keyboard", "App.Icon.Keyboard");
            AddIconStyle(context, d, "edit", "App.Icon.Edit");
            AddIconStyle(context, d, "swap", "App.Icon.Swap");
            AddIconStyle(context, d, "scene", "App.Icon.Scene");
            AddIconStyle(context, d, "update", "App.Icon.Update");

            // Matches Buttons carrying both popup-row and update classes; it is reused as the
            // ancestor in the next two selectors.
            var updateRow = Selectors.Class(Selectors.Class(Selectors.OfType((Selector?)null, typeof(Button)), "popup-row"), "update");

            var updateIconStyle = new Style();
            context.PushParent(updateIconStyle);
            // Descendant selector, Button.popup-row.update Path.icon; added after the base icon
            // style, so its Stroke takes precedence over the muted brush for these icons.
            updateIconStyle.Selector = Selectors.Class(Selectors.OfType(Selectors.Descendant(updateRow), typeof(Path)), "icon");
            updateIconStyle.Add(CreateDynamicResourceSetter(context, Shape.StrokeProperty, "SystemAccentColorLight2"));
            context.PopParent();
            d.Add(updateIconStyle);

            var updateLabelStyle = new Style();
            context.PushParent(updateLabelStyle);
            updateLabelStyle.Selector = Selectors.Class(Selectors.OfType(Selectors.Descendant(updateRow), typeof(TextBlock)), "action-label");
            updateLabelStyle.Add(CreateDynamicResourceSetter(context, TextBlock.ForegroundProperty, "SystemAccentColorLight2"));
            updateLabelStyle.Add(new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold));
            context.PopParent();
            d.Add(updateLabelStyle);

            var dangerIconStyle = new Style();
            context.PushParent(dangerIconStyle);
            // Same pattern for icons inside Button.danger, giving them App.DangerBrush.
            dangerIconStyle.Selector = Selectors.Class(Selectors.OfType(Selectors.Descendant(Selectors.Class(Selectors.OfType((Selector?)null, typeof(Button)), "danger")), typeof(Path)), "icon");
            dangerIconStyle.Add(CreateDynamicResourceSetter(context, Shape.StrokeProperty, "App.DangerBrush"));
            context.PopParent();
            d.Add(dangerIconStyle);

            // Holds no markup extension, so nothing is pushed onto the context while it is built.
            var iconLabelStyle = new Style
            {
                Selector = Selectors.Class(Selectors.OfType((Selector?)null, typeof(StackPanel)), "icon-label")
            };
            iconLabelStyle.Add(new Setter(StackPanel.OrientationProperty, Orientation.Horizontal));
            iconLabelStyle.Add(new Setter(StackPanel.SpacingProperty, 8d));
            d.Add(iconLabelStyle);

            // Pops d, pushed at the start, leaving the parent stack empty.
            context.PopParent();
            if ((object)d is StyledElement styledElement)
            {
                NameScope.SetNameScope(styledElement, context.AvaloniaNameScope);
            }
            // Completes the context's name scope once every element has been added.
            context.AvaloniaNameScope.Complete();
        }

        /// <summary>
        /// Requires styles.Resources to be a ResourceDictionary, since the cast fails otherwise.
        /// The builder is stored and not run here; it runs when the key is first looked up, with
        /// context as its service provider.
        /// </summary>
        private static unsafe void AddDeferredIcon(Styles styles, string key, delegate*<IServiceProvider, object> build, IServiceProvider context)
        {
            ((ResourceDictionary)styles.Resources).AddDeferred(key, XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<object>((nint)build, context));
        }

        /// <summary>
        /// Because the lookup is static, Data is resolved once, while the style is built, from the
        /// entry under resourceKey.
        /// </summary>
        private static void AddIconStyle(XamlIlContext.Context<Styles> context, Styles styles, string iconClass, string resourceKey)
        {
            var style = new Style();
            context.PushParent(style);
            style.Selector = Selectors.Class(Selectors.Class(Selectors.OfType((Selector?)null, typeof(Path)), "icon"), iconClass);
            style.Add(CreateStaticResourceSetter(context, Path.DataProperty, resourceKey));
            context.PopParent();
            styles.Add(style);
        }

        /// <summary>
        /// Pushing the setter lets the extension see it as its nearest parent.
        /// ProvideTargetProperty is set only for the duration of ProvideValue and then cleared, so
        /// no later extension sees a stale target.
        /// </summary>
        private static Setter CreateStaticResourceSetter(XamlIlContext.Context<Styles> context, AvaloniaProperty property, string key)
        {
            var setter = new Setter();
            context.PushParent(setter);
            setter.Property = property;
            var extension = new StaticResourceExtension(key);
            context.ProvideTargetProperty = XamlIlHelpers.aha();
            object value = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            setter.Value = value;
            context.PopParent();
            return setter;
        }

        /// <summary>
        /// Built like the static setter, but the value comes from a DynamicResourceExtension, so
        /// the setter follows the resource by key instead of holding one fixed object.
        /// </summary>
        private static Setter CreateDynamicResourceSetter(XamlIlContext.Context<Styles> context, AvaloniaProperty property, string key)
        {
            var setter = new Setter();
            context.PushParent(setter);
            setter.Property = property;
            var extension = new DynamicResourceExtension(key);
            context.ProvideTargetProperty = XamlIlHelpers.aha();
            object value = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            setter.Value = value;
            context.PopParent();
            return setter;
        }
    }
}

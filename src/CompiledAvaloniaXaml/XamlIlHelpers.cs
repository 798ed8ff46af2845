/*
 * Supplies the runtime pieces for building theme resources. Context<TTarget> is the
 * IServiceProvider passed to builder code: it answers name-scope, root-object, parent-stack, URI
 * and target queries itself, then asks its static providers, then its parent services. Callers
 * push a parent before filling a nested object and pop it after, so the top of the stack is the
 * object being built. Every Build method ignores the provider it is given and returns a new
 * object: an empty StreamGeometry, or an immutable solid brush made from an ARGB value.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml
{
    /// <summary>The loading context the compiled theme files build their styles through.</summary>
    public class XamlIlContext
    {
        /// <summary>
        /// The context implements all five service interfaces itself, so a GetService call for any
        /// of them returns this same object.
        /// </summary>
        public class Context<TTarget> : IServiceProvider, IAvaloniaXamlIlParentStackProvider, IRootObjectProvider,
            IUriContext, IProvideValueTarget
        {
            /// <summary>
            /// Asked last in GetService, and also the source of the outer parent chain that Parents
            /// appends.
            /// </summary>
            private readonly IServiceProvider? parentServices;
            /// <summary>
            /// Searched in array order: the first entry that is an instance of the requested type
            /// is returned.
            /// </summary>
            private readonly object[] staticProviders;
            /// <summary>
            /// The stack of objects being filled, with the top at the end; every PushParent needs a
            /// matching PopParent.
            /// </summary>
            private readonly List<object> parents = new();

            public Context(IServiceProvider? parentServices, object[] staticProviders, string baseUri)
            {
                this.parentServices = parentServices;
                this.staticProviders = staticProviders;
                // new Uri(string) accepts only an absolute URI, so a relative or malformed baseUri
                // throws UriFormatException when the context is created.
                BaseUri = new Uri(baseUri);
            }

            public TTarget? RootObject { get; set; }

            public object? IntermediateRoot { get; set; }

            public object? ProvideTargetProperty { get; set; }

            public INameScope AvaloniaNameScope { get; } = new NameScope();

            public Uri BaseUri { get; set; }

            public void PushParent(object parent) => parents.Add(parent);

            /// <summary>
            /// On an empty stack this is RemoveAt(-1), which throws ArgumentOutOfRangeException.
            /// </summary>
            public void PopParent() => parents.RemoveAt(parents.Count - 1);

            /// <summary>Innermost parent first, then the parents of the context this one was opened from.</summary>
            public IEnumerable<object> Parents =>
                Enumerable.Reverse(parents).Concat(
                    parentServices?.GetService(typeof(IAvaloniaXamlIlParentStackProvider)) is IAvaloniaXamlIlParentStackProvider outer
                        ? outer.Parents
                        : Enumerable.Empty<object>());

            /// <summary>
            /// The ! only quiets nullability analysis; before RootObject is set, this still returns
            /// null.
            /// </summary>
            object IRootObjectProvider.RootObject => RootObject!;

            /// <summary>
            /// With no intermediate root set, this falls back to the root object.
            /// </summary>
            object IRootObjectProvider.IntermediateRootObject => IntermediateRoot ?? RootObject!;

            /// <summary>
            /// parents[^1] is the parent pushed most recently; with nothing pushed, the index is -1
            /// and the list throws ArgumentOutOfRangeException.
            /// </summary>
            object IProvideValueTarget.TargetObject => parents[^1];

            object IProvideValueTarget.TargetProperty => ProvideTargetProperty!;

            public object? GetService(Type serviceType)
            {
                // Checked first because the context does not implement INameScope, so the
                // IsInstanceOfType test below would not match it.
                if (serviceType == typeof(INameScope))
                    return AvaloniaNameScope;
                // Matches every interface the context implements, and also typeof(object): a
                // request for IUriContext, for example, returns the context.
                if (serviceType.IsInstanceOfType(this))
                    return this;
                // A null result here means that neither a static provider nor the parent chain has
                // the service, or that there is no parent.
                return staticProviders.FirstOrDefault(serviceType.IsInstanceOfType) ?? parentServices?.GetService(serviceType);
            }
        }
    }

    /// <summary>
    /// The method returns the PropertyInfo for Setter.Value, typed as object.
    /// </summary>
    public static class XamlIlHelpers
    {
        /// <summary>The property a resource setter's value goes to: <see cref="Setter.Value"/>.</summary>
        public static object aha() => typeof(Setter).GetProperty(nameof(Setter.Value))!;
    }

    /// <summary>The XML namespace information the theme files were compiled with (none is needed).</summary>
    public sealed class cu : IAvaloniaXamlIlXmlNamespaceInfoProvider
    {
        /// <summary>
        /// The class holds nothing but an empty map, so one shared instance can serve every caller.
        /// </summary>
        public static readonly cu Singleton = new();

        /// <summary>
        /// The map is empty, so looking up any namespace prefix finds nothing.
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces { get; } =
            new Dictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>>();
    }

    /// <summary>The icon geometries. The path data is missing art: each is a blank placeholder.</summary>
    public static class XamlClosure_1
    {
        /// <summary>
        /// Each call creates a new StreamGeometry, so callers never share one; the sp parameter
        /// goes unused here and in every builder below.
        /// </summary>
        public static object Build_1(IServiceProvider sp) => new StreamGeometry();
        public static object Build_2(IServiceProvider sp) => new StreamGeometry();
        public static object Build_3(IServiceProvider sp) => new StreamGeometry();
        public static object Build_4(IServiceProvider sp) => new StreamGeometry();
        public static object Build_5(IServiceProvider sp) => new StreamGeometry();
        public static object Build_6(IServiceProvider sp) => new StreamGeometry();
        public static object Build_7(IServiceProvider sp) => new StreamGeometry();
        public static object Build_8(IServiceProvider sp) => new StreamGeometry();
        public static object Build_9(IServiceProvider sp) => new StreamGeometry();
        public static object Build_10(IServiceProvider sp) => new StreamGeometry();
        public static object Build_11(IServiceProvider sp) => new StreamGeometry();
        public static object Build_12(IServiceProvider sp) => new StreamGeometry();
        public static object Build_13(IServiceProvider sp) => new StreamGeometry();
        public static object Build_14(IServiceProvider sp) => new StreamGeometry();
    }

    /// <summary>
    /// The token brushes, in the order PopulateTokens registers them: popup surface, popup border,
    /// row hover, row selected, separator, muted text, danger; for the default, light and dark theme.
    /// </summary>
    public static class XamlClosure_2
    {
        /// <summary>
        /// Color.FromUInt32 reads the value as 0xAARRGGBB, with alpha in the top byte, and each
        /// call makes a new brush.
        /// </summary>
        private static object Brush(uint argb) => new ImmutableSolidColorBrush(Color.FromUInt32(argb));

        /// <summary>
        /// Builders 1 to 7, 8 to 14 and 15 to 21 are three groups of seven in the token order given
        /// above.
        /// </summary>
        public static object Build_1(IServiceProvider sp) => Brush(0xF2F9F9F9);
        public static object Build_2(IServiceProvider sp) => Brush(0x1F000000);
        public static object Build_3(IServiceProvider sp) => Brush(0x0F000000);
        public static object Build_4(IServiceProvider sp) => Brush(0x1A0067C0);
        public static object Build_5(IServiceProvider sp) => Brush(0x14000000);
        public static object Build_6(IServiceProvider sp) => Brush(0xFF5F5F5F);
        public static object Build_7(IServiceProvider sp) => Brush(0xFFC42B1C);
        /// <summary>
        /// This group passes the same seven values as Build_1 to Build_7, yet each call still
        /// returns its own brush instance.
        /// </summary>
        public static object Build_8(IServiceProvider sp) => Brush(0xF2F9F9F9);
        public static object Build_9(IServiceProvider sp) => Brush(0x1F000000);
        public static object Build_10(IServiceProvider sp) => Brush(0x0F000000);
        public static object Build_11(IServiceProvider sp) => Brush(0x1A0067C0);
        public static object Build_12(IServiceProvider sp) => Brush(0x14000000);
        public static object Build_13(IServiceProvider sp) => Brush(0xFF5F5F5F);
        public static object Build_14(IServiceProvider sp) => Brush(0xFFC42B1C);
        /// <summary>
        /// The third group starts here; all seven of its values differ from the first two groups.
        /// </summary>
        public static object Build_15(IServiceProvider sp) => Brush(0xF22C2C2C);
        public static object Build_16(IServiceProvider sp) => Brush(0x33FFFFFF);
        public static object Build_17(IServiceProvider sp) => Brush(0x0FFFFFFF);
        public static object Build_18(IServiceProvider sp) => Brush(0x2499EBFF);
        public static object Build_19(IServiceProvider sp) => Brush(0x1AFFFFFF);
        public static object Build_20(IServiceProvider sp) => Brush(0xFFA8A8A8);
        public static object Build_21(IServiceProvider sp) => Brush(0xFFFF99A4);
    }
}

/*
 * Supplies compiled-XAML runtime pieces for an Avalonia app. Three providers map XML namespace
 * keys to lists of CLR namespace and assembly pairs. Other factories parse path strings into
 * StreamGeometry objects, build a ControlTheme for the ImageViewer control, and build
 * SolidColorBrush objects whose color comes from a static resource lookup. Each provider sets its
 * Instance in its static constructor, builds its dictionary on the first read of XmlNamespaces and
 * returns that cached dictionary afterwards. The theme and brush factories turn their
 * IServiceProvider into a Lifetime.ResourceScope, hand each new object to that scope as it is
 * created, and call lwa as each object is finished.
 */
namespace CompiledAvaloniaXaml
{
    using global::System;
    using global::System.Collections.Generic;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Primitives;
    using global::Avalonia.Input;
    using global::Avalonia.Media;
    using global::Avalonia.Media.Immutable;
    using global::Avalonia.Markup.Xaml.MarkupExtensions;
    using global::Avalonia.Markup.Xaml.Templates;
    using global::Avalonia.Markup.Xaml.XamlIl.Runtime;
    using global::Avalonia.Styling;
    using global::Bindings;
    using global::EditHistoryStrings;

    public partial class CompiledBrushes
    {
        internal partial class CoreNamespaceProvider : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            /// <summary>
            /// Builds a new dictionary on every call, so the XmlNamespaces getter calls it only
            /// while mgw is null. The capacity of 2 matches the two keys added below.
            /// Dictionary.Add throws ArgumentException on a repeated key, so the two key strings
            /// must differ.
            /// </summary>
            private static IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> BuildNamespaces()
            {
                var namespaces = new Dictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>>(2);
                // One CLR namespace string can appear with several assembly strings: qmj pairs
                // with qmg, qmv, qmj and qng. Each entry is therefore a namespace-assembly pair
                // rather than a unique namespace, and the array keeps the entries in the order
                // written.
                namespaces.Add(TextTable.GetEntry288(), new AvaloniaXamlIlXmlNamespaceInfo[]
                {
                    CreateNamespaceInfo(TextTable.qmf(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmh(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmi(), TextTable.qmg()),
                    CreateNamespaceInfo(TextTable.qmj(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmk(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qml(), TextTable.qmg()),
                    CreateNamespaceInfo(TextTable.qmm(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmn(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmo(), TextTable.qmg()),
                    CreateNamespaceInfo(TextTable.qmp(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmq(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmr(), TextTable.qmg()),
                    CreateNamespaceInfo(TextTable.qms(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmt(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmu(), TextTable.qmg()),
                    CreateNamespaceInfo(TextTable.qmj(), TextTable.qmv()), CreateNamespaceInfo(TextTable.qmw(), TextTable.qmv()), CreateNamespaceInfo(TextTable.qmx(), TextTable.qmv()),
                    CreateNamespaceInfo(TextTable.qmf(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qmy(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qmj(), TextTable.qmj()),
                    CreateNamespaceInfo(TextTable.qmz(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qna(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qmx(), TextTable.qmj()),
                    CreateNamespaceInfo(TextTable.qnb(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qnc(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qnd(), TextTable.qmj()),
                    CreateNamespaceInfo(TextTable.qne(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qnf(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qmj(), TextTable.qng()),
                    CreateNamespaceInfo(TextTable.qmx(), TextTable.qng()), CreateNamespaceInfo(TextTable.qnh(), TextTable.qnh()), CreateNamespaceInfo(TextTable.qmk(), TextTable.qni()),
                    CreateNamespaceInfo(TextTable.qnj(), TextTable.qni()), CreateNamespaceInfo(TextTable.qnk(), TextTable.qnl()), CreateNamespaceInfo(TextTable.qnm(), TextTable.qnl()),
                    CreateNamespaceInfo(TextTable.qnn(), TextTable.qnl()), CreateNamespaceInfo(TextTable.qno(), TextTable.qno()), CreateNamespaceInfo(TextTable.qnp(), TextTable.qnq()),
                    CreateNamespaceInfo(TextTable.qnp(), TextTable.qnr()), CreateNamespaceInfo(TextTable.qns(), TextTable.qnr()), CreateNamespaceInfo(TextTable.qnt(), TextTable.qnu()),
                    CreateNamespaceInfo(TextTable.qnv(), TextTable.qnu()), CreateNamespaceInfo(TextTable.qnw(), TextTable.qnu()), CreateNamespaceInfo(TextTable.qnx(), TextTable.qnu()),
                    CreateNamespaceInfo(TextTable.qny(), TextTable.qnz()), CreateNamespaceInfo(TextTable.qoa(), TextTable.qob()), CreateNamespaceInfo(TextTable.qoc(), TextTable.qod()),
                    CreateNamespaceInfo(TextTable.qoe(), TextTable.qof()), CreateNamespaceInfo(TextTable.qog(), TextTable.qoh())
                });
                // This key maps to an empty array rather than to null, so a lookup for it finds an
                // entry that lists no namespaces.
                namespaces.Add(TextTable.qem(), new AvaloniaXamlIlXmlNamespaceInfo[0]);
                return namespaces;
            }

            public virtual IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces
            {
                get
                {
                    // The first read builds the dictionary and stores it in mgw. Every later read
                    // returns that same object without rebuilding it.
                    if (mgw == null)
                    {
                        mgw = BuildNamespaces();
                    }
                    return mgw;
                }
            }

            public CoreNamespaceProvider()
            {
            }

            static CoreNamespaceProvider()
            {
                // Instance is assigned once, when the type is first used and before any member
                // runs. The public constructor still allows other instances, and each of those
                // builds and caches its own dictionary.
                Instance = new CoreNamespaceProvider();
            }
        }

        private partial class GeometryResources
        {
            /// <summary>
            /// The result of mha is discarded, and the geometry comes only from parsing the
            /// path-markup string. Every call returns a new StreamGeometry, and a malformed string
            /// makes Parse throw.
            /// </summary>
            public static object CreateGeometry1(IServiceProvider serviceProvider)
            {
                mha(serviceProvider);
                return StreamGeometry.Parse(TextTable.qqt());
            }

            /// <summary>
            /// CreateGeometry2 through CreateGeometry6 follow the same two steps as CreateGeometry1
            /// and differ only in the TextTable string they parse.
            /// </summary>
            public static object CreateGeometry2(IServiceProvider serviceProvider)
            {
                mha(serviceProvider);
                return StreamGeometry.Parse(TextTable.qqu());
            }

            public static object CreateGeometry3(IServiceProvider serviceProvider)
            {
                mha(serviceProvider);
                return StreamGeometry.Parse(TextTable.qqv());
            }

            public static object CreateGeometry4(IServiceProvider serviceProvider)
            {
                mha(serviceProvider);
                return StreamGeometry.Parse(TextTable.qqw());
            }

            public static object CreateGeometry5(IServiceProvider serviceProvider)
            {
                mha(serviceProvider);
                return StreamGeometry.Parse(TextTable.qqx());
            }

            public static object CreateGeometry6(IServiceProvider serviceProvider)
            {
                mha(serviceProvider);
                return StreamGeometry.Parse(TextTable.qqy());
            }
        }

        /// <summary>
        /// Produces the same first two keys and lists as CoreNamespaceProvider, plus a third key.
        /// Unlike CoreNamespaceProvider, this class declares its own cache field,
        /// CreateNamespaceInfo and Instance in this file.
        /// </summary>
        internal class ExtendedNamespaceProvider : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            /// <summary>
            /// Stays null until the first read of XmlNamespaces, then holds this instance's built
            /// dictionary.
            /// </summary>
            private IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> namespaces;
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Instance;

            /// <summary>
            /// Pairs one CLR namespace string with one assembly name string in a new info object,
            /// without checking either value.
            /// </summary>
            private static AvaloniaXamlIlXmlNamespaceInfo CreateNamespaceInfo(string clrNamespace, string clrAssemblyName)
            {
                return new AvaloniaXamlIlXmlNamespaceInfo() { ClrNamespace = clrNamespace, ClrAssemblyName = clrAssemblyName };
            }

            private static IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> BuildNamespaces()
            {
                // The capacity of 3 matches the three keys added: the shared list, the empty list
                // and the qqs key.
                var namespaces = new Dictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>>(3);
                namespaces.Add(TextTable.GetEntry288(), new AvaloniaXamlIlXmlNamespaceInfo[]
                {
                    CreateNamespaceInfo(TextTable.qmf(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmh(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmi(), TextTable.qmg()),
                    CreateNamespaceInfo(TextTable.qmj(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmk(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qml(), TextTable.qmg()),
                    CreateNamespaceInfo(TextTable.qmm(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmn(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmo(), TextTable.qmg()),
                    CreateNamespaceInfo(TextTable.qmp(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmq(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmr(), TextTable.qmg()),
                    CreateNamespaceInfo(TextTable.qms(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmt(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmu(), TextTable.qmg()),
                    CreateNamespaceInfo(TextTable.qmj(), TextTable.qmv()), CreateNamespaceInfo(TextTable.qmw(), TextTable.qmv()), CreateNamespaceInfo(TextTable.qmx(), TextTable.qmv()),
                    CreateNamespaceInfo(TextTable.qmf(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qmy(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qmj(), TextTable.qmj()),
                    CreateNamespaceInfo(TextTable.qmz(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qna(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qmx(), TextTable.qmj()),
                    CreateNamespaceInfo(TextTable.qnb(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qnc(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qnd(), TextTable.qmj()),
                    CreateNamespaceInfo(TextTable.qne(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qnf(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qmj(), TextTable.qng()),
                    CreateNamespaceInfo(TextTable.qmx(), TextTable.qng()), CreateNamespaceInfo(TextTable.qnh(), TextTable.qnh()), CreateNamespaceInfo(TextTable.qmk(), TextTable.qni()),
                    CreateNamespaceInfo(TextTable.qnj(), TextTable.qni()), CreateNamespaceInfo(TextTable.qnk(), TextTable.qnl()), CreateNamespaceInfo(TextTable.qnm(), TextTable.qnl()),
                    CreateNamespaceInfo(TextTable.qnn(), TextTable.qnl()), CreateNamespaceInfo(TextTable.qno(), TextTable.qno()), CreateNamespaceInfo(TextTable.qnp(), TextTable.qnq()),
                    CreateNamespaceInfo(TextTable.qnp(), TextTable.qnr()), CreateNamespaceInfo(TextTable.qns(), TextTable.qnr()), CreateNamespaceInfo(TextTable.qnt(), TextTable.qnu()),
                    CreateNamespaceInfo(TextTable.qnv(), TextTable.qnu()), CreateNamespaceInfo(TextTable.qnw(), TextTable.qnu()), CreateNamespaceInfo(TextTable.qnx(), TextTable.qnu()),
                    CreateNamespaceInfo(TextTable.qny(), TextTable.qnz()), CreateNamespaceInfo(TextTable.qoa(), TextTable.qob()), CreateNamespaceInfo(TextTable.qoc(), TextTable.qod()),
                    CreateNamespaceInfo(TextTable.qoe(), TextTable.qof()), CreateNamespaceInfo(TextTable.qog(), TextTable.qoh())
                });
                // Like the providers above, this maps the qem key to an empty array rather than to
                // null.
                namespaces.Add(TextTable.qem(), new AvaloniaXamlIlXmlNamespaceInfo[0]);
                // The extra key maps to a single namespace-assembly pair. This entry is the only
                // difference from the dictionaries built by CoreNamespaceProvider and
                // BaseNamespaceProvider.
                namespaces.Add(TextTable.qqs(), new AvaloniaXamlIlXmlNamespaceInfo[] { CreateNamespaceInfo(TextTable.qpq(), TextTable.qoj()) });
                return namespaces;
            }

            public virtual IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces
            {
                get
                {
                    // The dictionary is built on the first read only; later reads return the
                    // stored object.
                    if (namespaces == null)
                    {
                        namespaces = BuildNamespaces();
                    }
                    return namespaces;
                }
            }

            public ExtendedNamespaceProvider()
            {
            }

            static ExtendedNamespaceProvider()
            {
                // Instance is assigned once, when the type is first used.
                Instance = new ExtendedNamespaceProvider();
            }
        }

        private partial class ImageViewerThemeResources
        {
            /// <summary>
            /// Builds a new ControlTheme for the ImageViewer control on every call, with a
            /// background setter, a template setter and a nested class style. The method is unsafe
            /// only because it takes the address of mhl as a function pointer.
            /// </summary>
            public static unsafe object CreateImageViewerTheme(IServiceProvider serviceProvider)
            {
                Lifetime.ResourceScope<ResourceDictionary> scope = mhk(serviceProvider);
                var theme = new ControlTheme();
                // The theme, the template setter and the template each go to the scope right after
                // construction, before their properties are set. The three lwa calls below follow
                // in reverse order as each of those objects is finished, so a new nested object
                // should keep that pairing.
                scope.__nabfbd10daf8965c8860b3582(theme);
                theme.TargetType = typeof(global::Peltebex.ProofMate.Features.ImageViewer.Controls.ImageViewer);
                // The color is a packed 32-bit ARGB value passed directly to
                // ImmutableSolidColorBrush.
                theme.Add(new Setter() { Property = TemplatedControl.BackgroundProperty, Value = new ImmutableSolidColorBrush(4292072403u) });

                var templateSetter = new Setter();
                scope.__nabfbd10daf8965c8860b3582(templateSetter);
                templateSetter.Property = TemplatedControl.TemplateProperty;
                var template = new ControlTemplate();
                scope.__nabfbd10daf8965c8860b3582(template);
                template.TargetType = typeof(global::Peltebex.ProofMate.Features.ImageViewer.Controls.ImageViewer);
                // The control tree is not built here. DeferredTransformationFactoryV3 wraps mhl
                // together with the scope, so the content is created later, each time the template
                // is applied.
                template.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)&mhl, scope);
                // This lwa finishes the template before it becomes the setter's value. The next
                // lwa finishes the setter before it is added to the theme.
                scope.lwa();
                templateSetter.Value = template;
                scope.lwa();
                theme.Add(templateSetter);

                // Selectors.Nesting(null) refers to the themed control itself. This style
                // therefore applies to an ImageViewer that carries the class named by
                // TextTable.oah, and gives it the hand cursor.
                var imageContainerStyle = new Style() { Selector = Selectors.Class(Selectors.Nesting(null), TextTable.oah()) };
                imageContainerStyle.Add(new Setter() { Property = InputElement.CursorProperty, Value = new Cursor(StandardCursorType.Hand) });
                theme.Add(imageContainerStyle);
                // This final lwa pairs with the theme's own hand-off to the scope and runs only
                // after every setter and style has been added.
                scope.lwa();
                return theme;
            }
        }

        /// <summary>
        /// Builds the same two keys and lists as CoreNamespaceProvider and keeps its cache in the
        /// namespaces field.
        /// </summary>
        internal class BaseNamespaceProvider : IAvaloniaXamlIlXmlNamespaceInfoProvider
        {
            private IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> namespaces;
            public static IAvaloniaXamlIlXmlNamespaceInfoProvider Instance;

            private static AvaloniaXamlIlXmlNamespaceInfo CreateNamespaceInfo(string clrNamespace, string clrAssemblyName)
            {
                return new AvaloniaXamlIlXmlNamespaceInfo() { ClrNamespace = clrNamespace, ClrAssemblyName = clrAssemblyName };
            }

            /// <summary>
            /// The capacity of 2 matches the two keys added. A repeated key string would make Add
            /// throw.
            /// </summary>
            private static IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> BuildNamespaces()
            {
                var namespaces = new Dictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>>(2);
                namespaces.Add(TextTable.GetEntry288(), new AvaloniaXamlIlXmlNamespaceInfo[]
                {
                    CreateNamespaceInfo(TextTable.qmf(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmh(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmi(), TextTable.qmg()),
                    CreateNamespaceInfo(TextTable.qmj(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmk(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qml(), TextTable.qmg()),
                    CreateNamespaceInfo(TextTable.qmm(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmn(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmo(), TextTable.qmg()),
                    CreateNamespaceInfo(TextTable.qmp(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmq(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmr(), TextTable.qmg()),
                    CreateNamespaceInfo(TextTable.qms(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmt(), TextTable.qmg()), CreateNamespaceInfo(TextTable.qmu(), TextTable.qmg()),
                    CreateNamespaceInfo(TextTable.qmj(), TextTable.qmv()), CreateNamespaceInfo(TextTable.qmw(), TextTable.qmv()), CreateNamespaceInfo(TextTable.qmx(), TextTable.qmv()),
                    CreateNamespaceInfo(TextTable.qmf(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qmy(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qmj(), TextTable.qmj()),
                    CreateNamespaceInfo(TextTable.qmz(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qna(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qmx(), TextTable.qmj()),
                    CreateNamespaceInfo(TextTable.qnb(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qnc(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qnd(), TextTable.qmj()),
                    CreateNamespaceInfo(TextTable.qne(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qnf(), TextTable.qmj()), CreateNamespaceInfo(TextTable.qmj(), TextTable.qng()),
                    CreateNamespaceInfo(TextTable.qmx(), TextTable.qng()), CreateNamespaceInfo(TextTable.qnh(), TextTable.qnh()), CreateNamespaceInfo(TextTable.qmk(), TextTable.qni()),
                    CreateNamespaceInfo(TextTable.qnj(), TextTable.qni()), CreateNamespaceInfo(TextTable.qnk(), TextTable.qnl()), CreateNamespaceInfo(TextTable.qnm(), TextTable.qnl()),
                    CreateNamespaceInfo(TextTable.qnn(), TextTable.qnl()), CreateNamespaceInfo(TextTable.qno(), TextTable.qno()), CreateNamespaceInfo(TextTable.qnp(), TextTable.qnq()),
                    CreateNamespaceInfo(TextTable.qnp(), TextTable.qnr()), CreateNamespaceInfo(TextTable.qns(), TextTable.qnr()), CreateNamespaceInfo(TextTable.qnt(), TextTable.qnu()),
                    CreateNamespaceInfo(TextTable.qnv(), TextTable.qnu()), CreateNamespaceInfo(TextTable.qnw(), TextTable.qnu()), CreateNamespaceInfo(TextTable.qnx(), TextTable.qnu()),
                    CreateNamespaceInfo(TextTable.qny(), TextTable.qnz()), CreateNamespaceInfo(TextTable.qoa(), TextTable.qob()), CreateNamespaceInfo(TextTable.qoc(), TextTable.qod()),
                    CreateNamespaceInfo(TextTable.qoe(), TextTable.qof()), CreateNamespaceInfo(TextTable.qog(), TextTable.qoh())
                });
                // This key maps to an empty array rather than to null.
                namespaces.Add(TextTable.qem(), new AvaloniaXamlIlXmlNamespaceInfo[0]);
                return namespaces;
            }

            public virtual IReadOnlyDictionary<string, IReadOnlyList<AvaloniaXamlIlXmlNamespaceInfo>> XmlNamespaces
            {
                get
                {
                    // The dictionary is built on the first read only; later reads return the same
                    // object.
                    if (namespaces == null)
                    {
                        namespaces = BuildNamespaces();
                    }
                    return namespaces;
                }
            }

            public BaseNamespaceProvider()
            {
            }

            static BaseNamespaceProvider()
            {
                // Instance is assigned once, when the type is first used.
                Instance = new BaseNamespaceProvider();
            }
        }

        private partial class BrushFactory
        {
            /// <summary>
            /// The CreateStaticBrush methods differ only in the resource key they pass to
            /// CreateBrush, and every call returns a new SolidColorBrush.
            /// </summary>
            public static object CreateStaticBrush1(IServiceProvider serviceProvider) => CreateBrush(serviceProvider, TextTable.pav());

            public static object CreateStaticBrush2(IServiceProvider serviceProvider) => CreateBrush(serviceProvider, TextTable.paw());

            public static object CreateStaticBrush3(IServiceProvider serviceProvider) => CreateBrush(serviceProvider, TextTable.pax());

            public static object CreateStaticBrush4(IServiceProvider serviceProvider) => CreateBrush(serviceProvider, TextTable.pay());

            public static object CreateStaticBrush5(IServiceProvider serviceProvider) => CreateBrush(serviceProvider, TextTable.paz());

            public static object CreateStaticBrush6(IServiceProvider serviceProvider) => CreateBrush(serviceProvider, TextTable.pba());

            public static object CreateStaticBrush7(IServiceProvider serviceProvider) => CreateBrush(serviceProvider, TextTable.pbb());

            public static object CreateStaticBrush8(IServiceProvider serviceProvider) => CreateBrush(serviceProvider, TextTable.ojf());

            public static object CreateStaticBrush9(IServiceProvider serviceProvider) => CreateBrush(serviceProvider, TextTable.pbc());

            public static object CreateStaticBrush10(IServiceProvider serviceProvider) => CreateBrush(serviceProvider, TextTable.pbd());

            /// <summary>
            /// Looks up colorResourceKey as a static resource through the scope rather than the raw
            /// provider, then applies the result to a new brush. For example, CreateStaticBrush3
            /// passes TextTable.pax(), which becomes the key of the StaticResourceExtension below.
            /// </summary>
            private static object CreateBrush(IServiceProvider serviceProvider, string colorResourceKey)
            {
                Lifetime.ResourceScope<ResourceDictionary> scope = mhq(serviceProvider);
                var brush = new SolidColorBrush();
                // The brush goes to the scope before its color is resolved, matching the order
                // used for the theme objects.
                scope.__nabfbd10daf8965c8860b3582(brush);
                var colorResource = new StaticResourceExtension(colorResourceKey);
                // lvx holds ColorProperty only around the ProvideValue call and is cleared right
                // after, so it does not stay set for later work on the same scope.
                scope.lvx = SolidColorBrush.ColorProperty;
                object color = colorResource.ProvideValue(scope);
                scope.lvx = null;
                // ProvideValue returns object, so the value is not assigned to Color here. It is
                // passed with the brush to BrushBinder.lvn instead.
                BrushBinder.lvn(brush, color);
                // Finishes the brush's hand-off to the scope once its color has been applied,
                // before the brush is returned.
                scope.lwa();
                return brush;
            }
        }
    }
}

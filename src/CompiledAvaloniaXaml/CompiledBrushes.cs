/*
 * Builds Avalonia styling objects in code: a Border control theme whose setters take padding,
 * brushes, corner radius, thickness and margin from dynamic resources, a set of static resource
 * lookups, and a PathIcon control theme with a default size, a template, a glyph fill binding and
 * class-based size variants. Each factory takes the IServiceProvider it is given and hands it to
 * every markup extension's ProvideValue, so resources and bindings resolve in the caller's
 * context. All resource keys and class names come from TextTable calls rather than literals.
 */
#pragma warning disable CS1591, CS8618, CS8601, CS8603
namespace CompiledAvaloniaXaml
{
    using System;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Shapes;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
    using Avalonia.Markup.Xaml.Templates;
    using Avalonia.Markup.Xaml.XamlIl.Runtime;
    using Avalonia.Media.Immutable;
    using Avalonia.Styling;
    using EditHistoryStrings;

    public partial class CompiledBrushes
    {
        /// <summary>
        /// Holds the Border theme factory; the theme's target type must stay Border because every
        /// setter below uses Border or Decorator properties.
        /// </summary>
        private class BorderThemeFactory
        {
            public static object CreateBorderTheme(IServiceProvider serviceProvider)
            {
                ControlTheme theme = new ControlTheme();
                theme.TargetType = typeof(Border);

                // Dynamic resources keep tracking their key, so a later change to a resource's
                // value updates every Border using this theme.
                theme.Add(new Setter(Decorator.PaddingProperty, DynamicResource(TextTable.psg(), serviceProvider)));
                theme.Add(new Setter(Border.BorderBrushProperty, DynamicResource(TextTable.psl(), serviceProvider)));
                theme.Add(new Setter(Border.CornerRadiusProperty, DynamicResource(TextTable.psf(), serviceProvider)));
                theme.Add(new Setter(Border.BackgroundProperty, DynamicResource(TextTable.psk(), serviceProvider)));
                theme.Add(new Setter(Border.BorderThicknessProperty, DynamicResource(TextTable.psi(), serviceProvider)));
                theme.Add(new Setter(Layoutable.MarginProperty, DynamicResource(TextTable.psh(), serviceProvider)));

                Style shadowStyle = new Style();
                // Nesting(null) stands for the themed Border itself, so this matches a Border that
                // carries the class named by qqk.
                shadowStyle.Selector = Selectors.Class(Selectors.Nesting(null), TextTable.qqk());
                shadowStyle.Add(new Setter(Border.BoxShadowProperty, DynamicResource(TextTable.psj(), serviceProvider)));
                theme.Add(shadowStyle);

                Style combinedStyle = new Style();
                // Two chained Class selectors require the Border to have both classes at once; it
                // applies the same shadow resource as the single-class style above.
                combinedStyle.Selector = Selectors.Class(Selectors.Class(Selectors.Nesting(null), TextTable.qql()), TextTable.nrj());
                combinedStyle.Add(new Setter(Border.BoxShadowProperty, DynamicResource(TextTable.psj(), serviceProvider)));
                theme.Add(combinedStyle);

                return theme;
            }

            /// <summary>
            /// Wraps a DynamicResourceExtension so each setter above resolves its key against the
            /// same service provider.
            /// </summary>
            private static object DynamicResource(object key, IServiceProvider serviceProvider)
            {
                return new DynamicResourceExtension(key).ProvideValue(serviceProvider);
            }
        }

        /// <summary>
        /// Static resource lookups resolve their key once, when ProvideValue runs, and do not
        /// follow later changes to the resource.
        /// </summary>
        private class StaticResourceLookup
        {
            public static object ProvideResourceA(IServiceProvider serviceProvider)
            {
                return new StaticResourceExtension() { ResourceKey = TextTable.pne() }.ProvideValue(serviceProvider);
            }

            public static object ProvideResourceB(IServiceProvider serviceProvider)
            {
                return new StaticResourceExtension() { ResourceKey = TextTable.pnf() }.ProvideValue(serviceProvider);
            }

            public static object ProvideResourceC(IServiceProvider serviceProvider)
            {
                return new StaticResourceExtension() { ResourceKey = TextTable.pnc() }.ProvideValue(serviceProvider);
            }

            public static object ProvideResourceD(IServiceProvider serviceProvider)
            {
                return new StaticResourceExtension() { ResourceKey = TextTable.poq() }.ProvideValue(serviceProvider);
            }

            public static object ProvideResourceE(IServiceProvider serviceProvider)
            {
                return new StaticResourceExtension() { ResourceKey = TextTable.por() }.ProvideValue(serviceProvider);
            }

            public static object ProvideResourceF(IServiceProvider serviceProvider)
            {
                return new StaticResourceExtension() { ResourceKey = TextTable.nyk() }.ProvideValue(serviceProvider);
            }
        }

        private partial class ControlThemeFactory
        {
            public static unsafe object CreatePathIconTheme(IServiceProvider serviceProvider)
            {
                ControlTheme theme = new ControlTheme();
                theme.TargetType = typeof(PathIcon);

                // Default size is 16 by 16; the class styles further down replace both dimensions
                // together.
                theme.Add(new Setter(Layoutable.HeightProperty, 16d));
                theme.Add(new Setter(Layoutable.WidthProperty, 16d));
                theme.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(16777215u)));
                // The template content is not built here: a function pointer to mgf goes to the
                // deferred factory together with the service provider.
                theme.Add(new Setter(TemplatedControl.TemplateProperty, new ControlTemplate()
                {
                    TargetType = typeof(PathIcon),
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)(&mgf), serviceProvider)
                }));

                Style glyphStyle = new Style();
                // Matches a Path of the given name inside the template of a PathIcon carrying the
                // class named by qqm; other PathIcons keep whatever fill the template gives.
                glyphStyle.Selector = Selectors.Name(Selectors.OfType(Selectors.Template(Selectors.Class(Selectors.Nesting(null), TextTable.qqm())), typeof(Path)), TextTable.qqn());
                // The binding path starts at the templated parent and reads its BorderBrush, so in
                // this state the glyph's fill follows the icon's BorderBrush.
                CompiledBindingExtension fillBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder().TemplatedParent().Property((Avalonia.Data.Core.IPropertyInfo)TemplatedControl.BorderBrushProperty, new Func<WeakReference<object>, Avalonia.Data.Core.IPropertyInfo, Avalonia.Data.Core.Plugins.IPropertyAccessor>(PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)).Build());
                glyphStyle.Add(new Setter(Shape.FillProperty, fillBinding.ProvideValue(serviceProvider)));
                theme.Add(glyphStyle);

                // The size classes give 8, 12, 20 and 24 around the default 16, each setting
                // height and width to the same value so the icon stays square.
                Style smallestStyle = new Style() { Selector = Selectors.Class(Selectors.Nesting(null), TextTable.qqo()) };
                smallestStyle.Add(new Setter(Layoutable.HeightProperty, 8d));
                smallestStyle.Add(new Setter(Layoutable.WidthProperty, 8d));
                theme.Add(smallestStyle);

                Style smallStyle = new Style() { Selector = Selectors.Class(Selectors.Nesting(null), TextTable.qqp()) };
                smallStyle.Add(new Setter(Layoutable.HeightProperty, 12d));
                smallStyle.Add(new Setter(Layoutable.WidthProperty, 12d));
                theme.Add(smallStyle);

                Style largeStyle = new Style() { Selector = Selectors.Class(Selectors.Nesting(null), TextTable.qqq()) };
                largeStyle.Add(new Setter(Layoutable.HeightProperty, 20d));
                largeStyle.Add(new Setter(Layoutable.WidthProperty, 20d));
                theme.Add(largeStyle);

                Style largestStyle = new Style() { Selector = Selectors.Class(Selectors.Nesting(null), TextTable.qqr()) };
                largestStyle.Add(new Setter(Layoutable.HeightProperty, 24d));
                largestStyle.Add(new Setter(Layoutable.WidthProperty, 24d));
                theme.Add(largestStyle);

                return theme;
            }
        }
    }
}

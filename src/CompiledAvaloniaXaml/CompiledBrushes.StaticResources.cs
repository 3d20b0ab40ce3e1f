/*
 * Builds Avalonia styling objects from a service provider: three methods look up a static resource
 * by a key taken from EditHistoryStrings.TextTable, and one builds a ControlTheme for
 * WindowToastManager. Every method first passes its provider through msr and uses the resulting
 * ResourceScope as the provider for all later work. The theme method sets a zero margin and a
 * template, then adds a nested style that aligns a named ReversibleStackPanel inside that
 * template.
 */
namespace CompiledAvaloniaXaml
{
    using System;
    public partial class CompiledBrushes
    {
        partial class ThemeResourceProviders
        {
            public static object ProvideStaticResourceOne(global::System.IServiceProvider a)
            {
                // The scope from msr, not the raw provider a, is what
                // StaticResourceExtension.ProvideValue receives, so the key is resolved against
                // that scope. The next two methods repeat this pattern and differ only in the
                // TextTable key.
                Bindings.Lifetime.ResourceScope<global::Avalonia.Controls.ResourceDictionary> b = msr(a);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension {ResourceKey = (object)EditHistoryStrings.TextTable.pon()}.ProvideValue((global::System.IServiceProvider)b);
            }
            public static object ProvideStaticResourceTwo( global::System.IServiceProvider a)
            {
                Bindings.Lifetime.ResourceScope<global::Avalonia.Controls.ResourceDictionary> b =  msr(a);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension {ResourceKey = (object) EditHistoryStrings.TextTable.odg()}.ProvideValue((global::System.IServiceProvider)b);
            }
            public static object ProvideStaticResourceThree (global::System.IServiceProvider a)
            {
                Bindings.Lifetime.ResourceScope<global::Avalonia.Controls.ResourceDictionary> b =  msr(a);
                return new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension {ResourceKey = ((object)((object) EditHistoryStrings.TextTable.ojg()))}.ProvideValue((global::System.IServiceProvider)b);
            }
            /// <summary>
            /// The method is marked unsafe only because it takes the address of mty as a function
            /// pointer for the template content.
            /// </summary>
            public static unsafe object CreateWindowToastTheme(global::System.IServiceProvider a)
            {
                Bindings.Lifetime.ResourceScope<global::Avalonia.Controls.ResourceDictionary> b =  msr(a);
                global::Avalonia.Styling.ControlTheme c = new global::Avalonia.Styling.ControlTheme{TargetType = typeof(global::Peltebex.ProofMate.Controls.Toast.WindowToastManager )};
                // The names c and e refer to the same ControlTheme. Its first setter gives zero
                // margin on all four sides. The second setter's template hands mty and the scope b
                // to DeferredTransformationFactoryV3, so the template's controls are not built
                // here but later, from that pointer.
                global::Avalonia.Styling.ControlTheme e =  c;
                ((global::Avalonia.Styling.StyleBase) e).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.MarginProperty, Value = (object) new global::Avalonia.Thickness(0, 0, 0, 0)});
                ((global::Avalonia.Styling.StyleBase) e).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty, Value = (object) new global::Avalonia.Markup.Xaml.Templates.ControlTemplate{Content = (object)global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<global::System.IServiceProvider, object>)(&mty), (global::System.IServiceProvider)b)}});
                // The selector is built from the inside out: Nesting, then Template, then OfType
                // ReversibleStackPanel, then Name with the key from opv. It matches a
                // ReversibleStackPanel with that name inside the themed control's template.
                global::Avalonia.Styling.Style r = new global::Avalonia.Styling.Style {Selector = (global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Name ((global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.OfType((global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Template((global::Avalonia.Styling.Selector)global::Avalonia.Styling.Selectors.Nesting((global::Avalonia.Styling.Selector)null)), (System.Type)typeof( global::Avalonia.Controls.ReversibleStackPanel)), (string)EditHistoryStrings.TextTable.opv ())};
                // The alias s is the same object as r. It gets top vertical and centered
                // horizontal alignment before r is added to the theme as a nested style.
                global::Avalonia.Styling.Style s = r;
                ((global::Avalonia.Styling.StyleBase) s).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, Value = (object)global::Avalonia.Layout.VerticalAlignment.Top});
                ((global::Avalonia.Styling.StyleBase) s).Add((global::Avalonia.Styling.SetterBase)new global::Avalonia.Styling.Setter {Property = (global::Avalonia.AvaloniaProperty)global::Avalonia.Layout.Layoutable.HorizontalAlignmentProperty, Value = (object)global::Avalonia.Layout.HorizontalAlignment.Center});
                ((global::Avalonia.Styling.StyleBase) e).Add((global::Avalonia.Styling.IStyle)r);
                // The returned c is the same object as e, holding both setters followed by the
                // nested style.
                return c;
            }
        }
    }
}

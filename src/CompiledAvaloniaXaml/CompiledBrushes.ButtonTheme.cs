/*
 * Builds Avalonia control themes in code: a 32-pixel and a 24-pixel Button theme, an icon Button
 * theme layered on a statically resolved base theme, and a theme for OverlayDialogHost that sets
 * its mask brush. Each factory method takes an IServiceProvider, turns it into a root provider
 * through a helper, and passes that root to every resource extension it evaluates. Dynamic
 * resources become bindings that follow later resource changes, while static resources are looked
 * up once, when the factory runs. Nested styles select the themed control through a nesting
 * selector plus a style class, so their setters apply only while that class is on the control.
 * StaticResourceValues holds six single-key static lookups alongside the overlay theme factory.
 */
#pragma warning disable 1591

namespace CompiledAvaloniaXaml
{
    [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
    public partial class CompiledBrushes {
        private partial class ControlThemeFactory {
            /// <summary>
            /// Returns a fresh ControlTheme on every call, so each caller gets its own setter and
            /// style instances rather than a shared one.
            /// </summary>
            public static unsafe object CreateButtonTheme(global::System.IServiceProvider p) 
            {
                // The same root provider is passed to every ProvideValue call below, so all
                // resource lookups in this theme resolve against one context.
                var root = mge(p);
                return
                    new global::Avalonia.Styling.ControlTheme {
                        TargetType = typeof(global::Avalonia.Controls.Button), 
                        Setters = {
                            new global::Avalonia.Styling.Setter{
                                // A dynamic resource yields a binding rather than a fixed brush,
                                // so the foreground follows the resource if it is replaced later,
                                // for example when the theme variant changes.
                                Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, 
                                Value = 
                                    new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(global::EditHistoryStrings.TextTable.ptu()).ProvideValue(
                                    root
                                    )
                                },
                            new global::Avalonia.Styling.Setter{
                                // The colour is ARGB with alpha 0x00, so the base background is
                                // fully transparent; the nested class styles below supply a
                                // visible background only while their class is present.
                                Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, 
                                Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0x00FFFFFFu)
                                },
                            new global::Avalonia.Styling.Setter{
                                // CornerRadius takes top-left, top-right, bottom-right and
                                // bottom-left in that order; all four are 3 here.
                                Property = global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty, 
                                Value = new global::Avalonia.CornerRadius(3d, 3d, 3d, 3d)
                                },
                            new global::Avalonia.Styling.Setter{
                                // Padding 8 on every side inside a 32 by 32 box leaves 32 − 8 − 8
                                // = 16 pixels each way for content, if the template lays the
                                // content out inside the padding.
                                Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, 
                                Value = new global::Avalonia.Thickness(8d, 8d, 8d, 8d)
                                },
                            new global::Avalonia.Styling.Setter{
                                // Width and height are fixed, which gives the button a square
                                // footprint whatever its content measures.
                                Property = global::Avalonia.Layout.Layoutable.WidthProperty, 
                                Value = 32d
                                },
                            new global::Avalonia.Styling.Setter{
                                Property = global::Avalonia.Layout.Layoutable.HeightProperty, 
                                Value = 32d
                                },
                            new global::Avalonia.Styling.Setter{
                                // Every button with this theme shows the hand cursor on hover,
                                // with no class condition attached.
                                Property = global::Avalonia.Input.InputElement.CursorProperty, 
                                Value = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand)
                                },
                            new global::Avalonia.Styling.Setter{
                                // Stretch lets a parent panel stretch the button vertically,
                                // though the fixed Height above still limits the final size.
                                Property = global::Avalonia.Layout.Layoutable.VerticalAlignmentProperty, 
                                Value = global::Avalonia.Layout.VerticalAlignment.Stretch
                                },
                            new global::Avalonia.Styling.Setter{
                                // The template's visual tree is not built here; the factory below
                                // is handed a function pointer and the root provider, and the tree
                                // is built from them when the template is applied to a button.
                                Property = global::Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty, 
                                Value = 
                                    new global::Avalonia.Markup.Xaml.Templates.ControlTemplate{
                                        // TargetType ties the template to Button so template
                                        // bindings to Button properties resolve against the
                                        // templated control.
                                        TargetType = typeof(global::Avalonia.Controls.Button), 
                                        Content = 
                                            global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>(
                                                (nint)(delegate*<global::System.IServiceProvider, object>)&mgh, root)
                                        }
                                }
                            }
                        , 
                        Children = {
                            new global::Avalonia.Styling.Style
                            {
                                // Nesting(null) stands for the themed Button itself, so this
                                // selector matches the button only while the style class named by
                                // the looked-up string is set on it.
                                Selector = 
                                    global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), global::EditHistoryStrings.TextTable.nrj()),
                                Setters = {
                                    new global::Avalonia.Styling.Setter{
                                        // While the class applies, this nested setter overrides
                                        // the transparent base background with a dynamically
                                        // resolved brush.
                                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, 
                                        Value = 
                                            new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(global::EditHistoryStrings.TextTable.ptp()).ProvideValue(
                                            root
                                            )
                                        }
                                    }
                                }
                            , 
                            new global::Avalonia.Styling.Style
                            {
                                // Same shape as the previous nested style but with a different
                                // class and resource key; if both classes are active at once, the
                                // style that comes later in Children takes precedence for
                                // Background.
                                Selector = 
                                    global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), global::EditHistoryStrings.TextTable.nrl()),
                                Setters = {
                                    new global::Avalonia.Styling.Setter{
                                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, 
                                        Value = 
                                            new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(global::EditHistoryStrings.TextTable.ptq()).ProvideValue(
                                            root
                                            )
                                        }
                                    }
                                }
                            }
                        };
            }

            /// <summary>
            /// Smaller variant of the Button theme; it sets no Foreground, Background or
            /// VerticalAlignment, so those come from elsewhere, such as defaults or local values.
            /// </summary>
            public static unsafe object CreateSmallButtonTheme(global::System.IServiceProvider p) 
            {
                // Unlike the first theme, its state styles colour a Border inside the template
                // rather than the button's own Background.
                var root = mge(p);
                return
                    new global::Avalonia.Styling.ControlTheme {
                        TargetType = typeof(global::Avalonia.Controls.Button), 
                        Setters = {
                            new global::Avalonia.Styling.Setter{
                                Property = global::Avalonia.Controls.Primitives.TemplatedControl.CornerRadiusProperty, 
                                Value = new global::Avalonia.CornerRadius(3d, 3d, 3d, 3d)
                                },
                            new global::Avalonia.Styling.Setter{
                                // At 24 by 24 with padding 4 on every side, the content area is 24
                                // − 4 − 4 = 16 pixels each way, the same as the 32-pixel theme
                                // with padding 8.
                                Property = global::Avalonia.Layout.Layoutable.HeightProperty, 
                                Value = 24d
                                },
                            new global::Avalonia.Styling.Setter{
                                Property = global::Avalonia.Layout.Layoutable.WidthProperty, 
                                Value = 24d
                                },
                            new global::Avalonia.Styling.Setter{
                                Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty, 
                                Value = new global::Avalonia.Thickness(4d, 4d, 4d, 4d)
                                },
                            new global::Avalonia.Styling.Setter{
                                Property = global::Avalonia.Input.InputElement.CursorProperty, 
                                Value = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand)
                                },
                            new global::Avalonia.Styling.Setter{
                                // The template content comes from a different function pointer
                                // than the 32-pixel theme, so the two themes build separate
                                // template trees.
                                Property = global::Avalonia.Controls.Primitives.TemplatedControl.TemplateProperty, 
                                Value = 
                                    new global::Avalonia.Markup.Xaml.Templates.ControlTemplate{
                                        TargetType = typeof(global::Avalonia.Controls.Button), 
                                        Content = 
                                            global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>(
                                                (nint)(delegate*<global::System.IServiceProvider, object>)&mgj, root)
                                        }
                                }
                            }
                        , 
                        Children = {
                            new global::Avalonia.Styling.Style
                            {
                                // Template(...) crosses from the button into its template, and
                                // OfType(Border) then matches only Border elements there, and only
                                // while the button carries the class.
                                Selector = 
                                    global::Avalonia.Styling.Selectors.OfType(
                                        global::Avalonia.Styling.Selectors.Template(
                                            global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), global::EditHistoryStrings.TextTable.nrj())),
                                        typeof(global::Avalonia.Controls.Border)),
                                Setters = {
                                    new global::Avalonia.Styling.Setter{
                                        // The brush is set on the templated Border, so a Border in
                                        // the template with a local Background would not show this
                                        // value.
                                        Property = global::Avalonia.Controls.Border.BackgroundProperty, 
                                        Value = 
                                            new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(global::EditHistoryStrings.TextTable.pne()).ProvideValue(
                                            root
                                            )
                                        }
                                    }
                                }
                            , 
                            new global::Avalonia.Styling.Style
                            {
                                // Second state style, reusing the Border selector pattern with
                                // another class and resource key.
                                Selector = 
                                    global::Avalonia.Styling.Selectors.OfType(
                                        global::Avalonia.Styling.Selectors.Template(
                                            global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), global::EditHistoryStrings.TextTable.nrl())),
                                        typeof(global::Avalonia.Controls.Border)),
                                Setters = {
                                    new global::Avalonia.Styling.Setter{
                                        Property = global::Avalonia.Controls.Border.BackgroundProperty, 
                                        Value = 
                                            new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(global::EditHistoryStrings.TextTable.pnf()).ProvideValue(
                                            root
                                            )
                                        }
                                    }
                                }
                            }
                        };
            }

            /// <summary>
            /// Not marked unsafe because it takes no function pointer; its template and base
            /// setters all come from the theme it is based on.
            /// </summary>
            public static object CreateIconButtonTheme(global::System.IServiceProvider p) 
            {
                var root = mge(p);
                return
                    new global::Avalonia.Styling.ControlTheme {
                        // The base theme is looked up once by static resource when this method
                        // runs and cast to ControlTheme; a resource of another type makes the cast
                        // throw InvalidCastException.
                        BasedOn = 
                            (global::Avalonia.Styling.ControlTheme)new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(global::EditHistoryStrings.TextTable.pto()).ProvideValue(
                            root
                            ),
                        TargetType = typeof(global::Avalonia.Controls.Button), 
                        Children = {
                            new global::Avalonia.Styling.Style
                            {
                                // Child styles here only recolour template parts for two classes;
                                // size, padding, cursor and template are inherited from BasedOn.
                                Selector = 
                                    global::Avalonia.Styling.Selectors.OfType(
                                        global::Avalonia.Styling.Selectors.Template(
                                            global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), global::EditHistoryStrings.TextTable.nrj())),
                                        typeof(global::Avalonia.Controls.Border)),
                                Setters = {
                                    new global::Avalonia.Styling.Setter{
                                        // Border background while the first class is active comes
                                        // from its own dynamic resource, distinct from the keys
                                        // the other themes use.
                                        Property = global::Avalonia.Controls.Border.BackgroundProperty, 
                                        Value = 
                                            new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(global::EditHistoryStrings.TextTable.pts()).ProvideValue(
                                            root
                                            )
                                        }
                                    }
                                }
                            , 
                            new global::Avalonia.Styling.Style
                            {
                                // A second style for the same class targets PathIcon elements in
                                // the template, so the icon and its backing Border change
                                // together.
                                Selector = 
                                    global::Avalonia.Styling.Selectors.OfType(
                                        global::Avalonia.Styling.Selectors.Template(
                                            global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), global::EditHistoryStrings.TextTable.nrj())),
                                        typeof(global::Avalonia.Controls.PathIcon)),
                                Setters = {
                                    new global::Avalonia.Styling.Setter{
                                        // 0xFFFFFFFF is ARGB with full alpha, giving opaque white
                                        // icon content while the class applies.
                                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, 
                                        Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFFFFFFFu)
                                        }
                                    }
                                }
                            , 
                            new global::Avalonia.Styling.Style
                            {
                                // For the second class the Border gets another dynamically
                                // resolved background, with the same template-crossing selector as
                                // above.
                                Selector = 
                                    global::Avalonia.Styling.Selectors.OfType(
                                        global::Avalonia.Styling.Selectors.Template(
                                            global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), global::EditHistoryStrings.TextTable.nrl())),
                                        typeof(global::Avalonia.Controls.Border)),
                                Setters = {
                                    new global::Avalonia.Styling.Setter{
                                        Property = global::Avalonia.Controls.Border.BackgroundProperty, 
                                        Value = 
                                            new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(global::EditHistoryStrings.TextTable.ptt()).ProvideValue(
                                            root
                                            )
                                        }
                                    }
                                }
                            , 
                            new global::Avalonia.Styling.Style
                            {
                                // The icon stays opaque white under this class too, so both class
                                // states differ only in the Border brush.
                                Selector = 
                                    global::Avalonia.Styling.Selectors.OfType(
                                        global::Avalonia.Styling.Selectors.Template(
                                            global::Avalonia.Styling.Selectors.Class(global::Avalonia.Styling.Selectors.Nesting(null), global::EditHistoryStrings.TextTable.nrl())),
                                        typeof(global::Avalonia.Controls.PathIcon)),
                                Setters = {
                                    new global::Avalonia.Styling.Setter{
                                        Property = global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, 
                                        Value = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(0xFFFFFFFFu)
                                        }
                                    }
                                }
                            }
                        };
            }
        }

        /// <summary>
        /// Groups resource-resolving methods that share one way of building their root provider,
        /// which differs from the helper the control theme factory uses.
        /// </summary>
        private class StaticResourceValues {
            /// <summary>
            /// Builds a new StaticResourceExtension on each call, so the lookup happens at call
            /// time against the root provider instead of being cached.
            /// </summary>
            public static object ResolveFirstStaticResource(global::System.IServiceProvider p) 
            {
                var root = mgp(p);
                return
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension{
                        ResourceKey = global::EditHistoryStrings.TextTable.ptj()
                        }.
                        ProvideValue(
                        root
                        );
            }

            /// <summary>
            /// Same pattern as the first resolver; only the resource key differs.
            /// </summary>
            public static object ResolveSecondStaticResource(global::System.IServiceProvider p) 
            {
                var root = mgp(p);
                return
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension{
                        ResourceKey = global::EditHistoryStrings.TextTable.ptk()
                        }.
                        ProvideValue(
                        root
                        );
            }

            /// <summary>
            /// Same single-key static lookup, again differing only in the key passed.
            /// </summary>
            public static object ResolveThirdStaticResource(global::System.IServiceProvider p) 
            {
                var root = mgp(p);
                return
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension{
                        ResourceKey = global::EditHistoryStrings.TextTable.pth()
                        }.
                        ProvideValue(
                        root
                        );
            }

            /// <summary>
            /// Same single-key static lookup with its own key.
            /// </summary>
            public static object ResolveFourthStaticResource(global::System.IServiceProvider p) 
            {
                var root = mgp(p);
                return
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension{
                        ResourceKey = global::EditHistoryStrings.TextTable.ptg()
                        }.
                        ProvideValue(
                        root
                        );
            }

            /// <summary>
            /// Same single-key static lookup with its own key.
            /// </summary>
            public static object ResolveFifthStaticResource(global::System.IServiceProvider p) 
            {
                var root = mgp(p);
                return
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension{
                        ResourceKey = global::EditHistoryStrings.TextTable.ptl()
                        }.
                        ProvideValue(
                        root
                        );
            }

            /// <summary>
            /// Last of the six single-key lookups; every one resolves its value once and returns it
            /// as object, leaving any cast to the caller.
            /// </summary>
            public static object ResolveSixthStaticResource(global::System.IServiceProvider p) 
            {
                var root = mgp(p);
                return
                    new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension{
                        ResourceKey = global::EditHistoryStrings.TextTable.psc()
                        }.
                        ProvideValue(
                        root
                        );
            }

            /// <summary>
            /// Returns a new ControlTheme on each call whose only setter is the mask brush, so
            /// other OverlayDialogHost properties keep their defaults or local values.
            /// </summary>
            public static object CreateOverlayDialogHostTheme(global::System.IServiceProvider p) 
            {
                var root = mgp(p);
                return
                    new global::Avalonia.Styling.ControlTheme {
                        TargetType = typeof(global::Peltebex.ProofMate.Controls.OverlayShared.OverlayDialogHost), 
                        Setters = {
                            new global::Avalonia.Styling.Setter{
                                // The mask brush is a dynamic resource binding, so changing the
                                // resource later also updates the overlay mask on hosts that use
                                // this theme.
                                Property = 
                                    global::Peltebex.ProofMate.Controls.OverlayShared.OverlayDialogHost.OverlayMaskBrushProperty
                                , 
                                Value = 
                                    new global::Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(global::EditHistoryStrings.TextTable.ptf()).ProvideValue(
                                    root
                                    )
                                }
                            }
                        };
            }
        }
    }
}

#pragma warning restore 1591

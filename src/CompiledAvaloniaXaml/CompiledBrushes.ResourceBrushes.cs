#pragma warning disable 1591
namespace CompiledAvaloniaXaml
{
    public partial class CompiledBrushes
    {
        private partial class BrushFactory
        {
            /// <summary>
            /// The return type is object, but the value is always the SolidColorBrush made here,
            /// matching the public wrappers' signature. resourceKey is passed unchanged to
            /// StaticResourceExtension, so whatever that extension accepts as a key applies.
            /// </summary>
            private static object CreateBrushFromResource(global::System.IServiceProvider serviceProvider, object resourceKey)
            {
                // The scope from mhq is used for every later step. It receives the brush and is
                // also the service provider handed to ProvideValue, so all of them must act on
                // this same object.
                var scope = mhq(serviceProvider);
                // Color is not set here. The brush starts with the type's default and gets its
                // real colour only at the SetBrushValue call.
                var brush = new global::Avalonia.Media.SolidColorBrush();
                // The brush is given to the scope before the resource is resolved, so the scope
                // already holds it during ProvideValue.
                scope.__nabfbd10daf8965c8860b3582(brush);
                // Constructing the extension does no lookup; resolution happens only in
                // ProvideValue below.
                var resource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(resourceKey);
                // lvx is set to SolidColorBrush.ColorProperty just before resolution and cleared
                // just after, bracketing the single ProvideValue call.
                scope.lvx = global::Avalonia.Media.SolidColorBrush.ColorProperty;
                // ProvideValue receives the scope as its IServiceProvider, so the lookup sees the
                // brush and lvx state set up above. The result is typed object and is not
                // converted or checked here.
                var value = resource.ProvideValue(scope);
                // Clearing lvx right after resolution keeps the colour property from remaining on
                // the scope when lwa runs and afterward.
                scope.lvx = null;
                // The resolved value reaches the new brush through BrushBinder rather than a
                // direct Color assignment, so any conversion of the value is left to that method.
                global::Bindings.BrushBinder.SetBrushValue(brush, value);
                // lwa is called only after the brush has its value, as the last step on the scope
                // before the brush is returned.
                scope.lwa();
                return brush;
            }

            /// <summary>
            /// Each public wrapper differs only in the TextTable accessor used for the key. To add
            /// one, copy a wrapper and change that accessor, because the resolution steps all live
            /// in CreateBrushFromResource.
            /// </summary>
            public static object CreateStaticBrush012(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pdo());
            }

            public static object CreateStaticBrush022(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pdp());
            }

            public static object CreateStaticBrush032(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pdq());
            }

            public static object CreateStaticBrush042(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pdr());
            }

            public static object CreateStaticBrush052(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pds());
            }

            public static object CreateStaticBrush062(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pdt());
            }

            public static object CreateStaticBrush072(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pdu());
            }

            public static object CreateStaticBrush082(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pdv());
            }

            public static object CreateStaticBrush092(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pdw());
            }

            public static object CreateStaticBrush103(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pdx());
            }

            public static object CreateStaticBrush112(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pdy());
            }

            public static object CreateStaticBrush122(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pdz());
            }

            public static object CreateStaticBrush132(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pea());
            }

            public static object CreateStaticBrush142(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.peb());
            }

            public static object CreateStaticBrush152(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pec());
            }

            public static object CreateStaticBrush162(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.ped());
            }

            public static object CreateStaticBrush172(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pee());
            }

            public static object CreateStaticBrush182(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pef());
            }

            /// <summary>
            /// This wrapper and the two after it take keys from ojw, nrr and ojx, outside the pd/pe
            /// accessor run used by the rest; the path through the helper is the same.
            /// </summary>
            public static object CreateStaticBrush192(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.ojw());
            }

            public static object CreateStaticBrush202(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.nrr());
            }

            public static object CreateStaticBrush212(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.ojx());
            }

            public static object CreateStaticBrush222(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.peg());
            }

            public static object CreateStaticBrush232(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.peh());
            }

            public static object CreateStaticBrush242(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pei());
            }

            public static object CreateStaticBrush252(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pej());
            }

            public static object CreateStaticBrush262(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pek());
            }

            public static object CreateStaticBrush272(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pel());
            }

            public static object CreateStaticBrush282(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pem());
            }

            public static object CreateStaticBrush292(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pen());
            }

            public static object CreateStaticBrush302(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.peo());
            }

            public static object CreateStaticBrush312(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pep());
            }

            public static object CreateStaticBrush322(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.peq());
            }

            public static object CreateStaticBrush332(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.per());
            }

            /// <summary>
            /// This is the last of the 34 wrappers. Like the rest, it builds a new brush on every
            /// call, so a caller that needs one shared instance has to keep the returned object.
            /// </summary>
            public static object CreateStaticBrush342(global::System.IServiceProvider serviceProvider)
            {
                return CreateBrushFromResource(serviceProvider, global::EditHistoryStrings.TextTable.pes());
            }
        }
    }
}
#pragma warning restore 1591

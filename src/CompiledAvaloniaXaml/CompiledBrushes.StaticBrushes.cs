/*
 * Builds solid-color brushes on demand, each tied to one resource key. Every numbered public
 * factory takes a service provider, fetches one key from EditHistoryStrings.TextTable and hands
 * both to the shared private CreateStaticBrush. That method creates a fresh SolidColorBrush,
 * resolves the key as a static resource through the provider, and passes the brush and the
 * resolved value to BrushBinder.SetBrushValue before returning the brush. No state is kept between
 * calls, so the factories can run in any order and each call yields a new brush instance.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
// ReSharper disable PartialTypeWithSinglePart
// ReSharper disable RedundantNameQualifier
// ReSharper disable once CheckNamespace
namespace CompiledAvaloniaXaml
{
    public partial class CompiledBrushes
    {
        private partial class BrushFactory
        {
        /// <summary>
        /// Shared body of every numbered factory. The sp argument must carry the resource context
        /// the lookup below resolves against. The brush is returned typed as object, so callers
        /// that need a brush must cast it.
        /// </summary>
        private static object CreateStaticBrush(global::System.IServiceProvider sp, object resourceKey)
        {
            // A new brush is made on every call, so two users of the same factory never share an
            // instance, and a value set on one brush never reaches another.
            var instance0 = new global::Avalonia.Media.SolidColorBrush();
            // The key is resolved the way a StaticResource markup extension in XAML resolves it:
            // once, when this method runs, with no tracking of later changes to the resource.
            var colorResource = new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension(resourceKey);
            // The lookup happens here. Its result is whatever object the resource holds, not
            // necessarily a color, so it is passed on untyped.
            var colorValue = colorResource.ProvideValue(sp);
            // BrushBinder decides how the resolved value is applied to the brush that was already
            // created. The brush is returned only after this call, so if the call throws, the
            // caller never receives a half-set brush.
            global::Bindings.BrushBinder.SetBrushValue(instance0, colorValue);
            return instance0;
        }
        /// <summary>
        /// Each numbered factory differs only in which TextTable method supplies its key. The key
        /// is fetched anew on every call and is not cached here.
        /// </summary>
        public static object CreateStaticBrush01(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pbe());
        }
        public static object CreateStaticBrush02(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pbf());
        }
        public static object CreateStaticBrush03(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pbg());
        }
        public static object CreateStaticBrush04(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pbh());
        }
        /// <summary>
        /// Nothing in these wrappers catches exceptions, so any failure from the key method, the
        /// resource lookup or BrushBinder reaches the caller unchanged.
        /// </summary>
        public static object CreateStaticBrush05(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pbi());
        }
        public static object CreateStaticBrush06(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pbj());
        }
        public static object CreateStaticBrush07(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pbk());
        }
        public static object CreateStaticBrush08(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pbl());
        }
        public static object CreateStaticBrush09(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pbm());
        }
        public static object CreateStaticBrush102(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pbn());
        }
        public static object CreateStaticBrush11(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pbo());
        }
        public static object CreateStaticBrush12(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pbp());
        }
        public static object CreateStaticBrush13(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pbq());
        }
        public static object CreateStaticBrush14(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pbr());
        }
        /// <summary>
        /// The provider is forwarded untouched, so each brush resolves its key against exactly the
        /// context of whoever calls the factory.
        /// </summary>
        public static object CreateStaticBrush15(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pbs());
        }
        public static object CreateStaticBrush16(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pbt());
        }
        public static object CreateStaticBrush17(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pbu());
        }
        public static object CreateStaticBrush18(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pbv());
        }
        public static object CreateStaticBrush19(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pbw());
        }
        public static object CreateStaticBrush20(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pbx());
        }
        public static object CreateStaticBrush21(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pby());
        }
        public static object CreateStaticBrush22(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pbz());
        }
        public static object CreateStaticBrush23(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pca());
        }
        public static object CreateStaticBrush24(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pcb());
        }
        /// <summary>
        /// Like the others, this factory returns a distinct brush per call even when the resource
        /// it resolves is the same.
        /// </summary>
        public static object CreateStaticBrush25(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pcc());
        }
        public static object CreateStaticBrush26(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pcd());
        }
        public static object CreateStaticBrush27(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pce());
        }
        public static object CreateStaticBrush28(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pcf());
        }
        public static object CreateStaticBrush29(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pcg());
        }
        public static object CreateStaticBrush30(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pch());
        }
        public static object CreateStaticBrush31(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pci());
        }
        public static object CreateStaticBrush32(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pcj());
        }
        public static object CreateStaticBrush33(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pck());
        }
        /// <summary>
        /// Supporting another key means adding one more wrapper of this shape; CreateStaticBrush
        /// itself needs no change.
        /// </summary>
        public static object CreateStaticBrush34(global::System.IServiceProvider sp)
        {
            return CreateStaticBrush(sp, global::EditHistoryStrings.TextTable.pcl());
        }
        }
    }
}

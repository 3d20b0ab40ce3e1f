/*
 * Maps a view model type to the Window type shown for it. It tries, in order, a cache, an explicit
 * table, a namespace convention, a plain name replacement and finally a scan of all loaded
 * assemblies. Every successful lookup is stored in _conventionViewTypeCache, so later calls for
 * the same view model return at once.
 */
using Avalonia.Controls;
using Peltebex.ProofMate.Features.Account;
using Peltebex.ProofMate.Features.Account.Views;
using Peltebex.ProofMate.Features.Update;
using Peltebex.ProofMate.Features.Update.Views;
using System;
using System.Collections.Generic;

namespace Peltebex.ProofMate.Services;

public sealed class DialogViewRegistry
{
    /// <summary>
    /// Explicit pairs, checked before any naming rule.
    /// </summary>
    private readonly Dictionary<Type, Type> _viewTypeCache = new()
    {
        [typeof(SettingsViewModel)] = typeof(SettingsDialogView),
        [typeof(UpdateViewModel)] = typeof(UpdateDialogView)
    };
    /// <summary>
    /// Holds the results of every strategy, explicit ones included, so the searches below run at
    /// most once per resolved view model type.
    /// </summary>
    private readonly Dictionary<Type, Type> _conventionViewTypeCache = [];

    public Type ResolveViewType(Type viewModelType)
    {
        ArgumentNullException.ThrowIfNull(viewModelType);

        if (_conventionViewTypeCache.TryGetValue(viewModelType, out var conventionViewType))
        {
            return conventionViewType;
        }

        if (_viewTypeCache.TryGetValue(viewModelType, out var viewType))
        {
            _conventionViewTypeCache[viewModelType] = viewType;
            return viewType;
        }

        // 先按命名约定解析，避免对程序集做全量扫描
        // 优先在 ViewModel 同命名空间下查找 Views 子命名空间
        var conventionTypeName = viewModelType.Namespace is { } ns && ns.StartsWith("Peltebex.ProofMate.", StringComparison.Ordinal)
            ? $"{ns}.Views.{viewModelType.Name.Replace("ViewModel", "View", StringComparison.Ordinal)}"
            : null;

        // For Peltebex.ProofMate.X.FooViewModel this looks for Peltebex.ProofMate.X.Views.FooView
        // in the view model's assembly. Other namespaces skip this step.
        if (conventionTypeName is not null)
        {
            // Giving the assembly name makes Type.GetType search the view model's assembly. A
            // found type that is not a Window is ignored, and the later steps are tried.
            var viewTypeByConvention = Type.GetType($"{conventionTypeName}, {viewModelType.Assembly.FullName}");

            if (viewTypeByConvention is not null && typeof(Window).IsAssignableFrom(viewTypeByConvention))
            {
                _conventionViewTypeCache[viewModelType] = viewTypeByConvention;
                return viewTypeByConvention;
            }
        }

        // 兼容旧路径：直接 ViewModel → View 命名
        var legacyTypeName = viewModelType.FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        // Replace changes every occurrence, namespace included, so
        // Peltebex.ProofMate.ViewModels.FooViewModel becomes Peltebex.ProofMate.Views.FooView.
        // Without an assembly name, GetType searches only the calling assembly and the core
        // library.
        var legacyViewType = Type.GetType(legacyTypeName);

        if (legacyViewType is not null && typeof(Window).IsAssignableFrom(legacyViewType))
        {
            _conventionViewTypeCache[viewModelType] = legacyViewType;
            return legacyViewType;
        }

        // 最后兜底：按类名在已加载程序集中查找
        var windowName = viewModelType.Name.Replace("ViewModel", "View", StringComparison.Ordinal);

        // The first Window type with the matching short name wins, whatever its namespace, e.g.
        // any FooView for FooViewModel.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            foreach (var type in assembly.GetTypes())
            {
                if (type.Name == windowName && typeof(Window).IsAssignableFrom(type))
                {
                    _conventionViewTypeCache[viewModelType] = type;
                    return type;
                }
            }
        }

        // The message names only the legacy candidate.
        throw new InvalidOperationException(
            $"No dialog view resolved for {viewModelType.Name}. Expected {legacyTypeName}.");
    }
}

using Avalonia;
using Avalonia.Styling;
using Peltebex.ProofMate.Abstractions;
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Services;

/// <summary>
/// 切换应用的明暗主题
/// </summary>
public sealed class ThemeService : IThemeService
{
    public void Apply(ThemeModeEnum mode)
    {
        if (Application.Current is not { } app) return;
        app.RequestedThemeVariant = mode switch
        {
            ThemeModeEnum.Light => ThemeVariant.Light,
            ThemeModeEnum.Dark => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };
    }
}

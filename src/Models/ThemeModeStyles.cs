/*
 * Maps a theme mode to a class name string.
 */
namespace Peltebex.ProofMate.Models;


public static class ThemeModeStyles
{
    /// <summary>
    /// Any value other than Light or Dark falls back to theme-auto, including values not defined in
    /// the enum.
    /// </summary>
    public static string GetClass(ThemeModeEnum mode) => mode switch
    {
        ThemeModeEnum.Light => "theme-light",
        ThemeModeEnum.Dark => "theme-dark",
        _ => "theme-auto"
    };
}

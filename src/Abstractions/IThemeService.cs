/*
 * Applies a theme mode: automatic, light or dark.
 */
using Peltebex.ProofMate.Models;

namespace Peltebex.ProofMate.Abstractions;

public interface IThemeService
{
    void Apply(ThemeModeEnum mode);
}

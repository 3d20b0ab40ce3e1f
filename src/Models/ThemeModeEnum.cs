/*
 * Theme choices: automatic, light or dark; Auto is the enum's default value.
 */
namespace Peltebex.ProofMate.Models;

public enum ThemeModeEnum
{
    Auto,
    Light,
    Dark,
}

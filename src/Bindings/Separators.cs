/*
 * Holds a shared single-space separator array for string splitting.
 */
namespace Bindings;

internal static class Separators
{
    public static readonly char[] SpaceChars = [' '];
}

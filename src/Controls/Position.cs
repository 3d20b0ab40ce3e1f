/*
 * Names the four sides: left, top, right and bottom.
 */
namespace Peltebex.ProofMate.Controls;

public enum Position
{
    Left,
    Top,
    Right,
    Bottom
}

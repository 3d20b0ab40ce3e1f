/*
 * Horizontal placement choices for a dialog: left, center or right.
 */
namespace Peltebex.ProofMate.Controls.Dialog.Options;

public enum HorizontalPosition
{
    Left,
    Center,
    Right
}

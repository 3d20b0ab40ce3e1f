/*
 * Vertical placement choices for a dialog: top, center or bottom.
 */
namespace Peltebex.ProofMate.Controls.Dialog.Options;

public enum VerticalPosition
{
    Top,
    Center,
    Bottom
}

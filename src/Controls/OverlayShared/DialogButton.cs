/*
 * Button sets for an overlay dialog, from none up to Yes/No/Cancel.
 */
namespace Peltebex.ProofMate.Controls.OverlayShared;

public enum DialogButton
{
    None,
    OK,
    OKCancel,
    YesNo,
    YesNoCancel
}

/*
 * Possible message box outcomes; None is a separate member from Cancel.
 */
namespace Peltebex.ProofMate.Controls.MessageBox;
public enum MessageBoxResult
{
    Cancel,
    No,
    None,
    OK,
    Yes,
}

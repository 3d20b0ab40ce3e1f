/*
 * Displays a toast; marked NotClientImplementable, so client code is not meant to implement it.
 */
using Avalonia.Metadata;

namespace Peltebex.ProofMate.Controls.Toast;

[NotClientImplementable]
public interface IToastManager
{
    void Show(IToast toast);
}

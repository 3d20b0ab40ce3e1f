/*
 * A toast message: IMessage settings plus the text content to display.
 */
using Peltebex.ProofMate.Controls.NotificationShared;

namespace Peltebex.ProofMate.Controls.Toast;

public interface IToast: IMessage
{
    string Content { get; }

}

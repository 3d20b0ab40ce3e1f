/*
 * A dialog context raises RequestClose with an object argument and offers Close.
 */
using System;

namespace Peltebex.ProofMate.Controls;

public interface IDialogContext
{
    event EventHandler<object?>? RequestClose;

    void Close();
}

/*
 * Shows toast notifications at four severity levels through methods with identical optional
 * parameters: expiration, icon and close-button visibility, click and close callbacks, and style
 * classes; Detach is also available.
 */
using System;

namespace Peltebex.ProofMate.Abstractions;

public interface IToastService
{
    void Detach();

    /// <summary>
    /// Expiration is nullable, so omitting it leaves the display duration to the implementation.
    /// </summary>
    void ShowInfo(
        string content,
        TimeSpan? expiration = null,
        bool showIcon = true,
        bool showClose = true,
        Action? onClick = null,
        Action? onClose = null,
        string[]? classes = null);

    void ShowSuccess(
        string content,
        TimeSpan? expiration = null,
        bool showIcon = true,
        bool showClose = true,
        Action? onClick = null,
        Action? onClose = null,
        string[]? classes = null);

    void ShowWarning(
        string content,
        TimeSpan? expiration = null,
        bool showIcon = true,
        bool showClose = true,
        Action? onClick = null,
        Action? onClose = null,
        string[]? classes = null);

    void ShowError(
        string content,
        TimeSpan? expiration = null,
        bool showIcon = true,
        bool showClose = true,
        Action? onClick = null,
        Action? onClose = null,
        string[]? classes = null);
}

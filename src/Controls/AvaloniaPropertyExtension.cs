/*
 * Extension methods that set one Avalonia property to the same value on many objects at
 * local-value priority, taking either a params array or any enumerable of controls.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Data;

namespace Peltebex.ProofMate.Controls;

public static class AvaloniaPropertyExtension
{
    public static void SetValue<T>(
        this AvaloniaProperty<T> property,
        T value,
        params AvaloniaObject[] objects)
    {
        // Null entries are skipped through the null-conditional call, so callers can pass template
        // parts that may be absent.
        foreach (var o in objects)
            o?.SetValue(property, value, BindingPriority.LocalValue);
    }

    public static void SetValue<T, TControl>(
        this AvaloniaProperty<T> property,
        T value,
        IEnumerable<TControl> objects)
        where TControl : AvaloniaObject
    {
        // Same rule as the array overload: null items are ignored and the loop does not stop.
        foreach (var o in objects)
            o?.SetValue(property, value, BindingPriority.LocalValue);
    }
}

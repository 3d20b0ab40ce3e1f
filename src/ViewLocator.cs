/*
 * Avalonia data template that finds a view for a view model by rewriting its full type name,
 * creating that type and setting the model as its DataContext.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Peltebex.ProofMate.ViewModels;

namespace Peltebex.ProofMate;

public class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is null)
            return null;

        // The ordinal Replace rewrites every occurrence, and Type.GetType must then resolve the
        // resulting name.
        var name = data.GetType().FullName!.Replace(EditHistoryStrings.TextTable.GetEntry339(), EditHistoryStrings.TextTable.GetEntry250(), StringComparison.Ordinal);
        var type = Type.GetType(name);

        if (type != null)
        {
            var control = (Control)Activator.CreateInstance(type)!;
            control.DataContext = data;
            return control;
        }

        // An unresolved name yields a text block showing it rather than an exception.
        return new TextBlock { Text = EditHistoryStrings.TextTable.GetEntry340() + name };
    }

    public bool Match(object? data)
    {
        // Only ViewModelBase instances are built by this template.
        return data is ViewModelBase;
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Peltebex.ProofMate.Features.Update.Views;

public class UpdateDialogView : Window
{
    public UpdateDialogView() { InitializeComponent(); }

    [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            global::Avalonia.Markup.Xaml.XamlLoader.Load(this);
        }
    }
}

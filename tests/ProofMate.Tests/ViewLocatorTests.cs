using Avalonia.Controls;
using Peltebex.ProofMate;
using Peltebex.ProofMate.ViewModels;
using Avalonia.Headless.XUnit;
using Xunit;

namespace Peltebex.ProofMate.Tests;

public class ViewLocatorTests
{
    private sealed class SampleViewModel : ViewModelBase { }

    [AvaloniaFact]
    public void Build_LooksUpTheViewNameForAViewModel()
    {
        // Type.GetType only searches the program's assembly, so a test view model is not found
        // and the fallback text shows the view name the locator looked up.
        var locator = new ViewLocator();
        var model = new SampleViewModel();

        Assert.True(locator.Match(model));
        var text = Assert.IsType<TextBlock>(locator.Build(model));
        Assert.EndsWith("ViewLocatorTests+SampleView", text.Text);
    }
}

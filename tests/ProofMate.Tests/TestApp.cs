using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Peltebex.ProofMate.Tests.TestAppBuilder))]

namespace Peltebex.ProofMate.Tests;

public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

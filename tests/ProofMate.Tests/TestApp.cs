using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Peltebex.ProofMate.Tests.TestAppBuilder))]
// The tests share the headless app, ConfigService.Instance and one stand-in server: run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Peltebex.ProofMate.Tests;

public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(SolvaDor.Tests.AppPruebas))]

namespace SolvaDor.Tests;

/// <summary>La aplicación de las pruebas: la del programa, sin ventana de verdad (Avalonia.Headless).</summary>
public static class AppPruebas
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<SolvaDor.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

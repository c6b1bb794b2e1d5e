using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Obvora.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obvora.Tests;

/// <summary>Points the program's config folder of this test run at a new temporary folder before anything reads it.</summary>
internal static class TestSetup
{
    public static readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "obvora-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(ConfigDir);
        Environment.SetEnvironmentVariable("V2RAYN_CONFIG_DIR", ConfigDir);
    }
}

/// <summary>The program's own app builder, on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        v2rayN.Desktop.Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

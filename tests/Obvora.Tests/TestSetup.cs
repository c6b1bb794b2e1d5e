using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Obvora.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
// One application and dispatcher for the whole run, as the program has.
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AssemblyFixture(typeof(StandInBackend))]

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
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(ConfigDir, "xdg"));
        // A core a test's window restarted in the background must not outlive the run.
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            foreach (var core in System.Diagnostics.Process.GetProcessesByName("v2ray"))
            {
                try
                {
                    if (File.ReadAllText($"/proc/{core.Id}/cmdline").Contains(ConfigDir))
                    {
                        core.Kill();
                    }
                }
                catch (IOException)
                {
                }
            }
        };
    }
}

/// <summary>The program's own app builder, on the headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        v2rayN.Desktop.Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

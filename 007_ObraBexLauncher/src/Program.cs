using Microsoft.Extensions.DependencyInjection;
using ObraBex.Launcher;

// The launcher's start: the settings, the composition root and one command.
var configuration = LauncherComposition.BuildConfiguration(Environment.GetEnvironmentVariable(LauncherComposition.SettingsVariable));
await using var services = new ServiceCollection().AddObraBexLauncher(configuration).BuildServiceProvider();

if (OperatingSystem.IsWindows() && !SingleInstance.TryAcquire())
{
    Console.WriteLine("Error: ObraBex is already running.");
    return 1;
}

try
{
    return await new LauncherCommands(services, Console.Out).RunAsync(args);
}
finally
{
    if (OperatingSystem.IsWindows())
    {
        SingleInstance.Release();
    }
}

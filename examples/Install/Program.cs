// Example: installs a NorroNix payload zip into a game folder with ClientCore's InstallerEngine.
// Usage: mono Install.exe PAYLOAD.zip TARGET
using NorroNix.ClientCore;

if (args.Length != 2) { Console.Error.WriteLine("Usage: Install.exe PAYLOAD.zip TARGET"); return 2; }
try
{
    using var payload = File.OpenRead(args[0]);
    var result = await InstallerEngine.InstallAsync(payload, args[1], new ConsoleProgress());
    Console.WriteLine($"Installed into {result.Target}; backup: {result.Backup ?? "none"}");
    return 0;
}
catch (Exception e) { Console.Error.WriteLine("Install failed: " + e.Message); return 1; }

sealed class ConsoleProgress : IProgress<InstallProgress> { public void Report(InstallProgress p) => Console.WriteLine($"{p.Percent,3}% {p.Message}"); }

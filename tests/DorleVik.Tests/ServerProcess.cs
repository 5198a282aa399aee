using System.Diagnostics;

namespace DorleVik.Tests;

/// <summary>
/// A web program of this repository started as its own process on a free loopback port; Url is
/// the address it reports listening on.
/// </summary>
public sealed class ServerProcess : IDisposable
{
    private readonly Process _process;
    public string Url { get; }

    /// <param name="project">The project file's path from the repository root, without ".csproj".</param>
    public ServerProcess(string project, string workingDirectory, Dictionary<string, string?>? environment = null)
    {
        // The program was built beside this test assembly, in the same configuration.
        var configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;
        var dll = Path.Combine(QrdmFixture.RepoRoot, Path.GetDirectoryName(project)!, "bin", configuration, "net10.0", Path.GetFileName(project) + ".dll");
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { dll, "--urls", "http://127.0.0.1:0" }) start.ArgumentList.Add(arg);
        foreach (var (name, value) in environment ?? new()) start.Environment[name] = value;
        _process = Process.Start(start)!;

        const string listening = "Now listening on: ";
        while (_process.StandardOutput.ReadLine() is { } line)
        {
            if (!line.Contains(listening)) continue;
            Url = line[(line.IndexOf(listening) + listening.Length)..].Trim();
            // Keep reading so that a full pipe never blocks the server.
            _ = _process.StandardOutput.ReadToEndAsync();
            return;
        }
        throw new InvalidOperationException($"{project} did not start: {_process.StandardError.ReadToEnd()}");
    }

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}

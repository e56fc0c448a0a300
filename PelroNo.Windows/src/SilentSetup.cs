using System.Diagnostics;

namespace PelroNo.Windows;

/// <summary>
/// Starts a downloaded update package as a silent Windows Installer install,
/// <c>msiexec /i &lt;package&gt; /qn /norestart</c>. It runs under a command shell that outlives
/// the service (the install stops it) and then writes msiexec's exit code, one line, to
/// <c>update-result.txt</c> under <see cref="AgentPaths.Logs"/>, which
/// <c>UpdateInstaller.ApplyLastResult</c> reads on the next start. Off Windows, <c>/bin/sh</c> runs
/// the <c>msiexec</c> found on PATH (the stand-in in stubs/msiexec).
/// </summary>
public static class SilentSetup
{
    /// <summary>Starts the install of the package at <paramref name="path"/> and returns at once.</summary>
    public static void Start(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string package = Path.GetFullPath(path);
        string result = Path.Combine(AgentPaths.Logs, "update-result.txt");

        // cmd: /v:on expands !errorlevel! after msiexec has run; the redirection comes first so
        // the code is never read as a handle number ("1> file").
        var start = OperatingSystem.IsWindows()
            ? new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"))
            {
                Arguments = $"/d /v:on /s /c \"msiexec.exe /i \"{package}\" /qn /norestart & >\"{result}\" echo !errorlevel!\"",
            }
            : new ProcessStartInfo("/bin/sh")
            {
                ArgumentList = { "-c", "msiexec /i \"$1\" /qn /norestart; echo $? > \"$2\"", "sh", package, result },
            };
        start.UseShellExecute = false;
        start.CreateNoWindow = true;

        using var process = Process.Start(start)
            ?? throw new InvalidOperationException("The update installer could not be started.");
    }
}

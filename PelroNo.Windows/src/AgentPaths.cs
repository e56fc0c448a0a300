using System.Security.AccessControl;
using System.Security.Principal;

namespace PelroNo.Windows;

/// <summary>Where the service keeps its files: ProgramData\PelroNo and below.</summary>
public static class AgentPaths
{
    /// <summary>Environment variable that, when set, replaces <see cref="Root"/> (tests, runs off Windows).</summary>
    public const string RootVariable = "PELRONO_ROOT";

    /// <summary>The agent's data folder: the common application data folder + PelroNo, or <see cref="RootVariable"/>.</summary>
    public static string Root =>
        Environment.GetEnvironmentVariable(RootVariable) is { Length: > 0 } root
            ? root
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelroNo");

    /// <summary>The daily log files.</summary>
    public static string Logs => Path.Combine(Root, "logs");

    /// <summary>
    /// Creates the folder (and its parents) readable by administrators only: on Windows an ACL of
    /// Administrators and SYSTEM without inherited entries, elsewhere owner-only mode. Returns the
    /// path.
    /// </summary>
    public static string EnsureAdminOnlyDirectory(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var directory = new DirectoryInfo(path);
        if (OperatingSystem.IsWindows())
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid })
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(sid, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }

            if (directory.Exists)
            {
                directory.SetAccessControl(security);
            }
            else
            {
                directory.Parent?.Create();
                directory.Create(security);
            }
        }
        else
        {
            directory.Create();
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        return path;
    }

    /// <summary>The id of this install, made on the first call and kept in a file under <see cref="Root"/>.</summary>
    public static Guid LoadOrCreateInstallId()
    {
        var file = Path.Combine(Root, "install-id");
        if (File.Exists(file) && Guid.TryParse(File.ReadAllText(file).Trim(), out var existing))
        {
            return existing;
        }

        var id = Guid.NewGuid();
        Directory.CreateDirectory(Root);
        File.WriteAllText(file, id.ToString("D"));
        return id;
    }
}

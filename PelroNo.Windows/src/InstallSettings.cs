using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PelroNo.Windows;

/// <summary>What the installer recorded, and the OS the service runs on.</summary>
public static class InstallSettings
{
    /// <summary>The installer's registry key; each value in it is a <c>PelroNo:*</c> setting.</summary>
    private const string Key = @"SOFTWARE\PelroNo";

    /// <summary>The install-time <c>PelroNo:*</c> values; none where there is no registry.</summary>
    public static IEnumerable<KeyValuePair<string, string?>> Read()
    {
        if (!OperatingSystem.IsWindows())
        {
            return [];
        }

        using var key = Registry.LocalMachine.OpenSubKey(Key);
        return key is null
            ? []
            : key.GetValueNames()
                .Select(name => new KeyValuePair<string, string?>("PelroNo:" + name, key.GetValue(name)?.ToString()))
                .ToArray();
    }

    /// <summary>The OS version text, e.g. "Microsoft Windows 10.0.22631".</summary>
    public static string WindowsVersion() => RuntimeInformation.OSDescription;
}

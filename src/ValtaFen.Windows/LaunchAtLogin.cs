/*
 * Keeps a per-user Run registry value that starts the app at login, but only for a copy running
 * from the per-user install folder; Set writes or removes it.
 */
using Microsoft.Win32;
using ValtaFen.Core;

namespace ValtaFen.Windows;

static class LaunchAtLogin
{
    const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Name = "ValtaFen";

    /// <summary>
    /// The path is quoted so that a path containing spaces is read as one program.
    /// </summary>
    static string Command => $"\"{Environment.ProcessPath}\"";

    public static bool IsInstalled =>
        string.Equals(
            Environment.ProcessPath,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", Name, "ValtaFen.exe"),
            StringComparison.OrdinalIgnoreCase);

    public static bool IsEnabled
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(Key);
            // A missing key or a non-string value counts as disabled.
            return key?.GetValue(Name) is string value && value.Equals(Command, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static void Set(bool enabled)
    {
        if (!IsInstalled)
        {
            throw new UserError("Install ValtaFen before enabling launch at login.");
        }

        using var key = Registry.CurrentUser.CreateSubKey(Key);
        if (enabled)
        {
            key.SetValue(Name, Command, RegistryValueKind.String);
        }
        else if (IsEnabled)
        {
            // Only a value that matches this executable's command is deleted, so an entry pointing
            // at another copy is left alone.
            key.DeleteValue(Name, false);
        }
    }
}

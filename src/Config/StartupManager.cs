/*
 * Turns launch at logon on or off for the current user by adding or removing a value under the
 * per-user Windows Run registry key.
 */
using Microsoft.Win32;

namespace EDCompanion.Reader.Config;

internal static class StartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "EDCompanionReader";

    public static bool IsEnabled()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        return key?.GetValue(ValueName) is not null;
    }

    public static void SetEnabled(bool enabled)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true)!;
        if (enabled)
        {
            string? exePath = Application.ExecutablePath;
            if (!string.IsNullOrEmpty(exePath))
            {
                // The path is quoted so that a folder containing spaces stays one command.
                key.SetValue(ValueName, $"\"{exePath}\"");
            }
        }
        else
        {
            // Removing an absent value does nothing, so disabling twice is harmless.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}

using Microsoft.Win32;

namespace RuneGains.Desktop.Services;

/// <summary>
/// Keeps the current user's Run key entry in step with the start-with-Windows preference. Other
/// systems have no Run key, so nothing changes there.
/// </summary>
public sealed class WindowsStartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "RuneGains";

    public Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows() || Environment.ProcessPath is not { } processPath)
        {
            return Task.CompletedTask;
        }

        using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
        {
            runKey.SetValue(ValueName, $"\"{processPath}\"");
        }
        else
        {
            runKey.DeleteValue(ValueName, throwOnMissingValue: false);
        }

        return Task.CompletedTask;
    }
}

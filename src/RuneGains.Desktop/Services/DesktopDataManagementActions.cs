using System.ComponentModel;
using System.Diagnostics;
using RuneGains.App.Services;

namespace RuneGains.Desktop.Services;

/// <summary>
/// Data management through the Windows shell: clipboard, Explorer, and the folder and file
/// pickers. Without that shell each action answers as NoOpDataManagementActions does.
/// </summary>
public sealed class DesktopDataManagementActions : IDataManagementActions
{
    public Task<bool> CopyTextAsync(string text, CancellationToken cancellationToken = default)
    {
#if WINDOWS
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await Clipboard.Default.SetTextAsync(text);
            return true;
        });
#else
        return Task.FromResult(false);
#endif
    }

    public Task<bool> OpenFolderAsync(string folderPath, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows() || !Directory.Exists(folderPath))
        {
            return Task.FromResult(false);
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folderPath}\"") { UseShellExecute = true });
            return Task.FromResult(true);
        }
        catch (Win32Exception)
        {
            return Task.FromResult(false);
        }
    }

    public Task<string?> BrowseForFolderAsync(string? initialFolderPath = null, CancellationToken cancellationToken = default)
    {
#if WINDOWS
        return MainThread.InvokeOnMainThreadAsync(async () =>
        {
            if (Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView is not Microsoft.UI.Xaml.Window window)
            {
                return null;
            }

            var picker = new global::Windows.Storage.Pickers.FolderPicker();
            picker.FileTypeFilter.Add("*");
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(window));
            var folder = await picker.PickSingleFolderAsync();
            return folder?.Path;
        });
#else
        return Task.FromResult<string?>(null);
#endif
    }

    public Task<string?> PickDatabaseFileAsync(CancellationToken cancellationToken = default)
    {
#if WINDOWS
        var options = new PickOptions
        {
            PickerTitle = "Choose a RuneGains backup",
            FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>> { [DevicePlatform.WinUI] = [".db"] })
        };
        return MainThread.InvokeOnMainThreadAsync(async () => (await FilePicker.Default.PickAsync(options))?.FullPath);
#else
        return Task.FromResult<string?>(null);
#endif
    }
}

/*
 * Part of the stand-in platform: stands in for the Windows shell's side of IDataManagementActions (the
 * WinUI folder picker, the MAUI file picker, the clipboard and Explorer), which the Windows build gets
 * from DesktopDataManagementActions. Each call is done in the browser that is the webview here: the
 * pickers ask with the browser's prompt dialog (a blank or cancelled answer is a cancelled picker), the
 * clipboard is the browser's, and opening a folder lists it on the platform's console.
 */
using Microsoft.JSInterop;
using RuneGains.App.Services;

namespace RuneGains.StandInPlatform;

internal sealed class StandInDataManagementActions(IJSRuntime jsRuntime) : IDataManagementActions
{
    private readonly IJSRuntime jsRuntime = jsRuntime;

    public async Task<bool> CopyTextAsync(string text, CancellationToken cancellationToken = default)
    {
        try
        {
            await jsRuntime.InvokeVoidAsync("navigator.clipboard.writeText", cancellationToken, text);
            return true;
        }
        catch (JSException)
        {
            return false;
        }
    }

    public Task<bool> OpenFolderAsync(string folderPath, CancellationToken cancellationToken = default)
    {
        if (!Directory.Exists(folderPath))
        {
            return Task.FromResult(false);
        }

        Console.WriteLine($"Opened folder {folderPath}:");
        foreach (var file in Directory.EnumerateFiles(folderPath))
        {
            Console.WriteLine($"  {Path.GetFileName(file)}");
        }

        return Task.FromResult(true);
    }

    public async Task<string?> BrowseForFolderAsync(string? initialFolderPath = null, CancellationToken cancellationToken = default)
    {
        var answer = await PromptAsync("Choose a folder (full path):", initialFolderPath, cancellationToken);
        return string.IsNullOrWhiteSpace(answer) ? null : answer.Trim();
    }

    public async Task<string?> PickDatabaseFileAsync(CancellationToken cancellationToken = default)
    {
        var answer = await PromptAsync("Choose a RuneGains backup (.db file, full path):", null, cancellationToken);
        return File.Exists(answer?.Trim()) ? answer.Trim() : null;
    }

    private ValueTask<string?> PromptAsync(string message, string? initialValue, CancellationToken cancellationToken) =>
        jsRuntime.InvokeAsync<string?>("prompt", cancellationToken, message, initialValue ?? string.Empty);
}

using System;
using System.Windows;
using Zenvalia.AV.UI.Resources;
using Zenvalia.AV.UI.ViewModels;

namespace Zenvalia.AV.UI.Services;

/// <summary>
/// Shared update error dialogs: maps update request and download failures to user-facing
/// messages.
/// </summary>
public static class UpdateDialog
{
    public static void ShowRequestFailure(Exception ex)
    {
        string message;
        MessageBoxImage icon;
        // Only an IpcException carries text from the service. Any other exception is treated as
        // the service being unreachable and gets the Error icon.
        if (ex is ServiceClient.IpcException typed)
        {
            // This is a case-insensitive substring match on the service's text, so rewording that
            // message changes which dialog appears.
            if (typed.Message.Contains("License required", StringComparison.OrdinalIgnoreCase))
            {
                message = Strings.UpdateDlg_NeedsActivation;
                icon = MessageBoxImage.Warning;
            }
            else
            {
                message = string.Format(Strings.UpdateDlg_Failed, typed.Message);
                icon = MessageBoxImage.Warning;
            }
        }
        else
        {
            message = Strings.UpdateDlg_ServiceOffline;
            icon = MessageBoxImage.Error;
        }
        Show(message, icon);
    }

    public static void ShowDownloadFailure(string? detail = null)
    {
        // Never print the raw OS error first — map it to user-facing copy and keep the technical
        // string only when we don't recognize the category.
        Show(ClassifyDownloadFailure(detail), MessageBoxImage.Warning);
    }

    /// <summary>
    /// Map a service-supplied error string (which can be OS-native or a .NET exception message)
    /// to one of three user-facing lines. Pattern-match first, fall back to the raw detail only
    /// when the error doesn't fit any known category.
    /// </summary>
    private static string ClassifyDownloadFailure(string? detail)
    {
        var d = (detail ?? "").ToLowerInvariant();
        // Lowercasing above makes every Contains check ignore case. Write checks run before
        // network checks, so text matching both, such as a permission error on a network path, is
        // reported as a write failure.
        if (d.Length == 0) return Strings.UpdateDlg_DownloadFailed;

        // Permission / write failure (Program Files / Documents without admin, etc.) — different
        // action set, so the user gets a dedicated message.
        if (d.Contains("can't create") || d.Contains("cannot create") || d.Contains("permission") ||
            d.Contains("access is denied") || d.Contains("read-only") || d.Contains("directory is locked") ||
            d.Contains("can't open") || d.Contains("can't write") || d.Contains("cannot write") ||
            d.Contains("no space"))
            return Strings.UpdateDlg_DownloadFailedWrite;

        // Network failure.
        if (d.Contains("can't connect") || d.Contains("connection") ||
            d.Contains("can't resolve") || d.Contains("resolve") ||
            d.Contains("timed out") || d.Contains("timeout") || d.Contains("network") ||
            d.Contains("can't download") ||
            d.Contains("can't get") || d.Contains("can't query") || d.Contains("getpatch") ||
            d.Contains("no internet") || d.Contains("dns") ||
            d.Contains("could not start") ||
            d.Contains("could not reach") ||
            d.Contains("update server") ||
            d.Contains("couldn't resolve") ||
            d.Contains("couldn't connect"))
            return Strings.UpdateDlg_DownloadFailed;

        // Unknown class — still show the detail string so support has something to read.
        return string.Format(Strings.UpdateDlg_DownloadFailedDetail, detail!.Trim());
    }

    private static void Show(string message, MessageBoxImage icon)
    {
        // Marshal to the Dispatcher — callers may be on a background thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Without a running Application there is no dispatcher, and the message is dropped without
        // being shown.
        if (dispatcher is null) return;
        // Invoke blocks the calling thread until the user closes the box.
        dispatcher.Invoke(() =>
        {
            // Owner-scoped MessageBox so the dismissal is tied to the main window — otherwise a
            // user who minimized could have the prompt left dangling behind another app.
            var owner = System.Windows.Application.Current?.MainWindow;
            // Falls back to an unowned box when there is no main window or it has not loaded yet.
            if (owner is not null && owner.IsLoaded)
                MessageBox.Show(owner, message, Strings.UpdateDlg_Title, MessageBoxButton.OK, icon);
            else
                MessageBox.Show(message, Strings.UpdateDlg_Title, MessageBoxButton.OK, icon);
        });
    }
}

/*
 * Backs the detail page for one quarantined item. Restore and delete send the item's id to the
 * service and put either a success message or the exception text in StatusText. Navigation goes
 * through the main view model.
 */
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Zenvalia.AV.UI.ViewModels;

public partial class QuarantineDetailViewModel : ObservableObject
{
    private readonly Services.ServiceClient _service;
    private readonly MainViewModel _mainVm;

    [ObservableProperty]
    private QuarantineItem? item;
    [ObservableProperty] private string statusText = "";

    public QuarantineDetailViewModel(Services.ServiceClient service, MainViewModel mainVm)
    {
        _service = service;
        _mainVm = mainVm;
    }

    [RelayCommand]
    private void GoBack() => _mainVm.Navigate("Quarantine");

    [RelayCommand]
    private async Task RestoreAsync()
    {
        // Both commands do nothing while no item is set.
        if (Item == null) return;
        try
        {
            // Task.Run unwraps the returned task, so this await waits for the call to finish and
            // its exceptions reach the catch below.
            await Task.Run(() => _service.CallAsync("RestoreQuarantine", new JsonObject { ["id"] = Item.Id }));
            StatusText = Resources.Strings.QuarantineDetail_FileRestored;
        }
        catch (Exception ex) { StatusText = string.Format(Resources.Strings.Quarantine_RestoreFailed, ex.Message); }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (Item == null) return;
        try
        {
            await Task.Run(() => _service.CallAsync("DeleteQuarantine", new JsonObject { ["id"] = Item.Id }));
            StatusText = Resources.Strings.QuarantineDetail_FileDeleted;
            // The pause keeps the deleted message visible before returning to the list. Restore
            // stays on the page.
            await Task.Delay(800);
            GoBack();
        }
        catch (Exception ex) { StatusText = string.Format(Resources.Strings.Quarantine_DeleteFailed, ex.Message); }
    }
}

namespace Zenvalia.AV.UI.ViewModels;

/// <summary>A page view model that MainViewModel.Navigate tells each time its page is shown.</summary>
public interface INavigationAware
{
    /// <summary>
    /// Called after the page's view becomes CurrentView and before its title and subtitle are set.
    /// </summary>
    void OnNavigatedTo();
}

/*
 * Shows the updates screen, taking its view model through the constructor and using it as the
 * binding source for the XAML controls.
 */
using System.Windows.Controls;
using Zenvalia.AV.UI.ViewModels;

namespace Zenvalia.AV.UI.Views
{
    /// <summary>Updates screen.</summary>
    public partial class UpdatesView : UserControl
    {
        public UpdatesView(UpdatesViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}

using System.Windows.Controls;
using Zenvalia.AV.UI.ViewModels;

namespace Zenvalia.AV.UI.Views
{
    /// <summary>Settings screen: general, appearance, notifications, scans and exclusions.</summary>
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// The injected view model is the binding source for every settings section.
        /// </summary>
        public SettingsView(SettingsViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}

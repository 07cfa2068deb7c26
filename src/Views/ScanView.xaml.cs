using System.Windows.Controls;
using Zenvalia.AV.UI.ViewModels;

namespace Zenvalia.AV.UI.Views
{
    /// <summary>Scan screen: choose, run and follow a virus scan.</summary>
    public partial class ScanView : UserControl
    {
        /// <summary>
        /// The injected view model becomes the binding source for the XAML.
        /// </summary>
        public ScanView(ScanViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}

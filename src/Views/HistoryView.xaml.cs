using System.Windows.Controls;
using Zenvalia.AV.UI.ViewModels;

namespace Zenvalia.AV.UI.Views
{
    /// <summary>Detection and scan history with their counters.</summary>
    public partial class HistoryView : UserControl
    {
        /// <summary>
        /// The injected view model becomes the binding source for the XAML.
        /// </summary>
        public HistoryView(HistoryViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}

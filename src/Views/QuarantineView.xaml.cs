using System.Windows.Controls;
using Zenvalia.AV.UI.ViewModels;

namespace Zenvalia.AV.UI.Views
{
    /// <summary>Quarantine screen: the quarantined files, restored or deleted.</summary>
    public partial class QuarantineView : UserControl
    {
        /// <summary>
        /// The injected view model is the binding source for this screen.
        /// </summary>
        public QuarantineView(QuarantineViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}

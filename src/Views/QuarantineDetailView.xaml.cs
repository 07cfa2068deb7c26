using System.Windows.Controls;
using Zenvalia.AV.UI.ViewModels;

namespace Zenvalia.AV.UI.Views
{
    /// <summary>Details of one quarantined file, with restore and delete.</summary>
    public partial class QuarantineDetailView : UserControl
    {
        public QuarantineDetailView()
        {
            InitializeComponent();
        }

        /// <summary>Shows <paramref name="item"/> through <paramref name="vm"/>.</summary>
        public void SetItem(QuarantineItem item, QuarantineDetailViewModel vm)
        {
            vm.Item = item;
            // Clears status left over from a previous item, since the same view model can show
            // several items.
            vm.StatusText = "";
            DataContext = vm;
        }
    }
}

/*
 * Shows the real-time protection screen, with the RTPViewModel it is given as its data context.
 */
using System.Windows.Controls;
using Zenvalia.AV.UI.ViewModels;

namespace Zenvalia.AV.UI.Views
{
    /// <summary>Real-time protection screen.</summary>
    public partial class RTPView : UserControl
    {
        public RTPView(RTPViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}

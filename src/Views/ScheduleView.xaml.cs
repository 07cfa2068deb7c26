/*
 * Shows the scheduled scans screen, bound to the ScheduleViewModel its creator passes in.
 */
using System.Windows.Controls;
using Zenvalia.AV.UI.ViewModels;

namespace Zenvalia.AV.UI.Views
{
    /// <summary>Scheduled quick and full scans.</summary>
    public partial class ScheduleView : UserControl
    {
        public ScheduleView(ScheduleViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}

/*
 * Binds the dashboard to the DashboardViewModel it is given and hands the view's hyperlinks to the
 * system.
 */
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;
using Zenvalia.AV.UI.ViewModels;

namespace Zenvalia.AV.UI.Views
{
    /// <summary>Dashboard screen.</summary>
    public partial class DashboardView : UserControl
    {
        public DashboardView(DashboardViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The shell opens the URI in its default handler, and marking the event handled stops
            // the hyperlink's own navigation.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}

/*
 * Binds the activation screen to the ActivationViewModel it is given and opens the view's
 * hyperlinks outside the app.
 */
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Navigation;
using Zenvalia.AV.UI.ViewModels;

namespace Zenvalia.AV.UI.Views
{
    /// <summary>License activation screen.</summary>
    public partial class ActivationView : UserControl
    {
        public ActivationView(ActivationViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute makes the shell open the URI with its registered handler; without
            // it, .NET would try to start the link as an executable.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}

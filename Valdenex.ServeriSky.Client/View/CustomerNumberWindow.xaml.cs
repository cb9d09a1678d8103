using System.Windows;

namespace Valdenex.ServeriSky.Client.View
{
    public partial class CustomerNumberWindow : Window
    {
        public CustomerNumberWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Click is raised before the button's command runs, and the command still runs on the closed window.
        /// </summary>
        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

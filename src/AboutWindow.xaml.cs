/*
 * Code-behind for the About dialog, which closes itself when its button is clicked.
 */
using System.Windows;

namespace DrameRo.FileShredder.UI
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}

/*
 * Hosts the main view with a fresh MainViewModel as its data context. It accepts files and folders
 * dragged onto the window and passes the non-blank dropped paths to the view model for queuing.
 */
using System.Linq;
using System.Windows;
using DrameRo.FileShredder.UI.ViewModels;

namespace DrameRo.FileShredder.UI
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainViewModel();
        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Copy only sets the cursor feedback; the dropped items themselves are not copied
                // anywhere.
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            // Marking the event handled keeps later handlers from overriding the effect chosen
            // here.
            e.Handled = true;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            if (DataContext is MainViewModel vm)
            {
                // FileDrop data is an array of full paths; passing false asks for no format
                // conversion.
                var paths = (string[])e.Data.GetData(DataFormats.FileDrop, false);
                vm.AddDroppedPaths(paths.Where(p => !string.IsNullOrWhiteSpace(p)).ToArray());
            }
        }
    }
}

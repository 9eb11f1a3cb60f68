/*
 * Confirms deleting a screenshot by name. The dialog result is true to delete and false to cancel,
 * and the window can be dragged by its surface.
 */
using System.Windows;
using System.Windows.Input;

namespace RalvaRel.App.Views
{
    public partial class DeleteScreenshotWindow
    {
        public DeleteScreenshotWindow(string screenshotName)
        {
            InitializeComponent();
            ScreenshotName.Text = screenshotName;
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            // Dragging is started only while the left button is held.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CancelDelete(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ConfirmDelete(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}

/*
 * Confirms removing a timer from the list. The detail line warns that a running timer will stop,
 * or otherwise that the removal cannot be undone. The dialog result is true to delete and false to
 * cancel.
 */
using System.Windows;
using System.Windows.Input;

namespace RalvaRel.App.Views
{
    public partial class DeleteTimerWindow
    {
        public DeleteTimerWindow(string timerName, bool isActive)
        {
            InitializeComponent();
            TimerPrompt.Text = $"Таймер «{timerName}» будет удалён из списка.";
            TimerDetail.Text = isActive
                ? "Запущенный таймер также остановится."
                : "Это действие нельзя отменить.";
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

/*
 * Shows startup status text and raises CancelRequested when the user closes the window.
 * CloseForTransition sets a flag before closing, so OnClosing can tell that close apart and skip
 * the event.
 */
using System.ComponentModel;
using System.Windows;
using RalvaRel.App.Infrastructure;

namespace RalvaRel.App.Views;

public partial class StartupWindow : Window
{
    private bool _closingForTransition;

    public StartupWindow()
    {
        InitializeComponent();
        WindowWorkArea.Attach(this);
    }

    public event EventHandler? CancelRequested;

    public void SetStatus(string text)
    {
        StatusText.Text = text;
    }

    public void ShowStatus(string text)
    {
        SetStatus(text);
        if (!IsVisible)
        {
            Show();
        }
    }

    public void CloseForTransition()
    {
        // Closing fires synchronously inside Close, so the flag must be set before the call.
        _closingForTransition = true;
        Close();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!_closingForTransition)
        {
            CancelRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}

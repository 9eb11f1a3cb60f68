/*
 * Shows a modal dialog that either asks for a name, for creating or renaming, or confirms a
 * deletion. The constructor fixes the mode and its look. In naming mode, Accept checks the entered
 * name through DiskPath.Name. On failure it keeps the dialog open and shows the exception message;
 * otherwise it closes with DialogResult true.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RalvaRel.Core.Services;

namespace RalvaRel.App.Views;

public partial class DiskDialog : Window
{
    private readonly bool _asksForName;
    public string EnteredName => NameInput.Text;

    public DiskDialog(string heading, string prompt, bool asksForName = false, string? initialName = null)
    {
        InitializeComponent();
        _asksForName = asksForName;
        (Heading.Text, Prompt.Text) = (heading, prompt);
        // A null initialName means create; any non-null value, even an empty one, means rename.
        AcceptButton.Content = asksForName
            ? initialName == null ? "Создать" : "Переименовать"
            : "Удалить";
        if (asksForName)
        {
            NameInput.Visibility = Visibility.Visible;
            NameInput.Text = initialName ?? "";
            // Focus and selection wait for Loaded, when the text box can take focus, so typing
            // replaces the initial name.
            Loaded += (_, _) => { NameInput.Focus(); NameInput.SelectAll(); };
            if (initialName != null)
            {
                HeadingIcon.Data = Geometry.Parse("M3 17 V21 H7 L21 7 L17 3 Z M14 6 L18 10");
            }
        }
        else
        {
            AcceptButton.Style = (Style)FindResource("DangerButton");
            HeadingIconBox.Background = new SolidColorBrush(Color.FromRgb(0x35, 0x22, 0x1C));
            HeadingIcon.Stroke = new SolidColorBrush(Color.FromRgb(0xF0, 0xA4, 0x9D));
            HeadingIcon.Data = Geometry.Parse("M4 6 H20 M9 6 V3 H15 V6 M6 6 L7 21 H17 L18 6 M10 10 V17 M14 10 V17");
        }
    }

    private void DragDialog(object sender, MouseButtonEventArgs e)
    {
        // DragMove works only while the left button is down.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private void Cancel(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Accept(object sender, RoutedEventArgs e)
    {
        if (_asksForName)
        {
            // Only the exception matters here; the returned value is discarded.
            try { DiskPath.Name(EnteredName); }
            catch (ArgumentException ex) { ErrorText.Text = ex.Message; return; }
        }
        DialogResult = true;
    }
}

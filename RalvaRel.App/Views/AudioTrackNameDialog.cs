/*
 * Single-field rename dialog. The name is limited to 40 characters and focused with its text
 * selected on load, Save is disabled while the text is blank after an edit, and TrackName returns
 * the trimmed text.
 */
using System.Windows.Controls;

namespace RalvaRel.App.Views;

internal sealed class AudioTrackNameDialog : AudioSettingsDialog
{
    private readonly TextBox _name;
    internal string TrackName => _name.Text.Trim();

    internal AudioTrackNameDialog(string name) : base("Название дорожки", "Сохранить", 450) {
        _name = Input(name);
        _name.MaxLength = 40;
        Body.Children.Add(_name);
        _name.TextChanged += (_, _) => ConfirmButton.IsEnabled = !string.IsNullOrWhiteSpace(_name.Text);
        Loaded += (_, _) => {
            _name.Focus();
            _name.SelectAll();
        };
    }
}

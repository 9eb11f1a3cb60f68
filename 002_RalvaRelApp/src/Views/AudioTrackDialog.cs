using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace RalvaRel.App.Views;

internal sealed class AudioTrackDialog : AudioSettingsDialog
{
    private readonly TextBox? _name;
    private readonly string _originalName;
    private readonly StackPanel _choices;
    private readonly List<(AudioRoutingSource Source, CheckBox Box)> _selections = [];

    /// <summary>
    /// Without a name box, the original name is returned unchanged; otherwise the entered text is
    /// returned trimmed.
    /// </summary>
    public string TrackName => _name?.Text.Trim() ?? _originalName;
    /// <summary>
    /// A fresh snapshot of the checked sources, taken in the order they were added, each time it is
    /// read.
    /// </summary>
    public IReadOnlyCollection<AudioRoutingSource> SelectedSources => [.. _selections
        .Where(item => item.Box.IsChecked == true)
        .Select(item => item.Source)];

    private void AddChoice(AudioRoutingSource source, bool selected) {
        CheckBox box = new() {
            Content = SourceLabel(source),
            IsChecked = selected,
            Style = (Style)FindResource("AudioSourceCheck"),
            Margin = new(0, 0, 0, 7)
        };
        // Screen readers announce the source name together with its description.
        AutomationProperties.SetName(
            box,
            "Записывать " + source.Name + ": " + source.Description);
        _selections.Add((source, box));
        _choices.Children.Add(box);
    }
}

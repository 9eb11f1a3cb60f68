/*
 * Lets the user choose which audio sources feed one track and, in create mode, name it too. Each
 * source becomes a checkbox stored alongside its source in _selections. A checkbox starts checked
 * when the source already has this track number. The add button passes this window to the supplied
 * callback and appends any returned source as a new checkbox. After the dialog closes, callers
 * read TrackName and SelectedSources.
 */
using System;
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
    /// <summary>
    /// Pairs each source with its checkbox in display order, so SelectedSources can map checked
    /// boxes back to their sources.
    /// </summary>
    private readonly List<(AudioRoutingSource Source, CheckBox Box)> _selections = [];

    /// <summary>
    /// A new track gets a name box; editing shows the name only, since renaming has its own
    /// dialog. Sources added from here arrive checked.
    /// </summary>
    internal AudioTrackDialog(int number, string name, IReadOnlyList<AudioRoutingSource> sources, bool create,
        Func<Window?, AudioRoutingSource?> addSource)
        : base(create ? "Новая дорожка" : "Источники дорожки", create ? "Создать" : "Сохранить") {
        _originalName = name;
        if (create) {
            Body.Children.Add(Text("Название", 14, true));
            _name = Input(name);
            _name.MaxLength = 40;
            Body.Children.Add(_name);
        }
        else {
            Body.Children.Add(Text($"{number}. {name}", 16, false, true));
        }
        Body.Children.Add(Text("Что записывать в эту дорожку", 14, true));
        _choices = new StackPanel { Margin = new(0, 8, 0, 4) };
        Body.Children.Add(_choices);
        foreach (var source in sources)
            AddChoice(source, source.HasTrack(number));
        Button add = MakeButton("Добавить источник", () => {
            // A null result from the callback adds nothing.
            if (addSource(this) is { } added) AddChoice(added, true);
        });
        add.HorizontalAlignment = HorizontalAlignment.Left;
        Body.Children.Add(add);
    }

    /// <summary>
    /// In edit mode there is no name box, so the name passed in is returned unchanged.
    /// </summary>
    public string TrackName => _name?.Text.Trim() ?? _originalName;
    /// <summary>
    /// IsChecked is a nullable bool, so only an explicit true counts. Each read builds a fresh
    /// snapshot of the current checkbox states.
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
        AutomationProperties.SetName(
            box,
            "Записывать " + source.Name + ": " + source.Description);
        _selections.Add((source, box));
        _choices.Children.Add(box);
    }
}

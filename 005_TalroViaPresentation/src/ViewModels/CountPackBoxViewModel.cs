/*
 * Holds the typed count for one packaging level of a stock-count line, along with its level,
 * label, name and an optional input rule used when the text is read. Setting Text raises
 * PropertyChanged and then Edited. A CountLineViewModel that adopts the box sets Owner and listens
 * to Edited to recompute its total.
 */
using System;
using System.ComponentModel;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Domain.Catalog;

namespace TalroVia.Presentation.ViewModels;

[EditionFeature(Feature.StockCount)]
public sealed class CountPackBoxViewModel : INotifyPropertyChanged
{
    private string text;

    public CountPackBoxViewModel(PackLevel level, string label, string name, string text)
    {
        Level = level;
        Label = label;
        Name = name;
        this.text = text;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler? Edited;

    public PackLevel Level
    {
        get;
    }

    public string Label
    {
        get;
    }

    public string Name
    {
        get;
    }

    public CountLineViewModel? Owner
    {
        get;
        internal set;
    }

    public IInputRule? Rule
    {
        get;
        init;
    }

    public string Text
    {
        get => text;
        set
        {
            // Null becomes empty, so readers can trim Text without a null check.
            text = value ?? string.Empty;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
            Edited?.Invoke(this, EventArgs.Empty);
        }
    }
}

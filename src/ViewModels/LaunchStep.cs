/*
 * Holds the title, detail text and state of one launch step, and maps the state to a glyph, an
 * icon brush and a title brush for display. Title is fixed at construction, while Detail and State
 * raise change notifications. Reset returns a step to Pending so the same objects can be reused
 * for every launch.
 */
using System.Windows.Media;
using BrinoVia.Core;

namespace BrinoVia.ViewModels;

/// <summary>Zustand eines Startschritts.</summary>
public enum StepState
{
    Pending,
    Running,
    Done,
    Warning,
    Failed
}

public class LaunchStep : ObservableObject
{
    private StepState _state = StepState.Pending;
    private string _detail = "";

    public LaunchStep(string title, string detail = "")
    {
        Title = title;
        _detail = detail;
    }

    public string Title { get; }

    public string Detail { get => _detail; set => Set(ref _detail, value); }

    public StepState State
    {
        get => _state;
        set
        {
            // Icon, IconBrush and TitleBrush are computed from State and have no setters, so
            // bindings only refresh through these notifications; they are skipped when Set reports
            // the value unchanged.
            if (!Set(ref _state, value)) return;
            OnPropertyChanged(nameof(Icon));
            OnPropertyChanged(nameof(IconBrush));
            OnPropertyChanged(nameof(TitleBrush));
        }
    }

    public string Icon => State switch
    {
        StepState.Done    => "\uE73E", // check
        StepState.Running => "\uE895", // sync
        StepState.Warning => "\uE7BA", // warning
        StepState.Failed  => "\uE711", // cancel
        _                 => "\uE91F", // dot
    };

    public Brush IconBrush => State switch
    {
        StepState.Done    => Hex("#2EE59D"),
        StepState.Running => Hex("#8B5CF6"),
        StepState.Warning => Hex("#F5C451"),
        StepState.Failed  => Hex("#FF3D6E"),
        _                 => Hex("#6F6890"),
    };

    /// <summary>
    /// Pending gets its own title brush; every other state shares the second one.
    /// </summary>
    public Brush TitleBrush => State == StepState.Pending ? Hex("#9A93B8") : Hex("#EBE9F7");

    public void Reset(string detail = "")
    {
        Detail = detail;
        State = StepState.Pending;
    }

    /// <summary>
    /// Builds and freezes a new brush on each call, so every read of IconBrush or TitleBrush
    /// allocates one; frozen brushes are immutable and usable from any thread.
    /// </summary>
    private static Brush Hex(string s)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(s));
        b.Freeze();
        return b;
    }
}

using BrinoVia.Models;

namespace BrinoVia.ViewModels;

/// <summary>Eine wählbare Startmethode in der Einstellungs-Combobox.</summary>
public record LaunchMethodOption(LaunchMethod Value, string Label)
{
    /// <summary>
    /// The combo box shows ToString when no template is set, so it displays Label.
    /// </summary>
    public override string ToString() => Label;
}

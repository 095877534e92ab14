/*
 * Wraps a report template for the chooser and exposes its fields and selection-dependent brush
 * colours as bindable properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using IxleLia.Domain.Templates;

namespace IxleLia.App.ViewModels;

/// <summary>View model for a report template card in the template chooser.</summary>
public sealed partial class TemplateOptionViewModel : ObservableObject
{
    [ObservableProperty]
    private bool isSelected;

    public TemplateOptionViewModel(ReportTemplate template)
    {
        Template = template;
    }

    public ReportTemplate Template { get; }

    public string Id => Template.Id;
    public string Name => Template.DisplayName;
    public string Description => Template.Description;
    public bool IsBuiltIn => Template.IsBuiltIn;

    /// <summary>
    /// The brushes are computed from IsSelected and have no setters, so they raise no notifications
    /// on their own.
    /// </summary>
    public string BackgroundBrush => IsSelected ? "#242e8bd0" : "#161b22";
    public string BorderBrush => IsSelected ? "#2e8bd0" : "#323b48";

    /// <summary>
    /// Generated hook that runs when IsSelected changes; it re-raises both brush properties so the
    /// card restyles.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        OnPropertyChanged(nameof(BackgroundBrush));
        OnPropertyChanged(nameof(BorderBrush));
    }
}

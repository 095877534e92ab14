/*
 * Wraps one language option as an observable toggle that calls a supplied callback whenever its
 * enabled flag changes. A locked toggle starts enabled and snaps back to enabled if anything
 * clears it.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using IxleLia.App.Localization;

namespace IxleLia.App.ViewModels;

public sealed partial class LanguageToggleViewModel : ObservableObject
{
    private readonly Action _onChanged;

    [ObservableProperty]
    private bool isEnabled;

    public LanguageToggleViewModel(
        LanguageOption language,
        bool enabled,
        bool locked,
        Action onChanged)
    {
        Language = language;
        Locked = locked;
        // Assigning the field directly sets the starting value without calling the callback. A
        // locked language starts enabled whatever the enabled argument says.
        isEnabled = enabled || locked;
        _onChanged = onChanged;
    }

    public LanguageOption Language { get; }

    public bool Locked { get; }

    public string Name => Language.Name;

    public string Label => Language.Caption;

    partial void OnIsEnabledChanged(bool value)
    {
        // Clearing a locked toggle sets it back to true. That nested change runs this method
        // again, which calls the callback, so returning here keeps the callback to one call.
        if (Locked && !value)
        {
            IsEnabled = true;
            return;
        }
        _onChanged();
    }
}

/*
 * Keeps one current interface language, looks up interface text for it in embedded resources, and
 * notifies bindings when the language changes. SetCulture turns the given code into a culture and
 * returns early when the language is the same. Otherwise it applies the culture to the whole
 * process, raises change notifications for the indexer, flow direction and language code, and then
 * raises CultureChanged. LanguageOption describes the six languages the user can choose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace IxleLia.App.Localization;

public sealed class LocalizationManager : INotifyPropertyChanged
{
    /// <summary>
    /// The constructor is private, so every binding and LocalizedString reads the state of this one
    /// instance.
    /// </summary>
    public static LocalizationManager Instance { get; } = new();

    /// <summary>
    /// Reads the embedded Strings resources; a culture with no entry of its own for a key falls
    /// back to the neutral resources.
    /// </summary>
    private static readonly ResourceManager Resources = new(
        "IxleLia.App.Localization.Strings",
        typeof(LocalizationManager).Assembly);

    public static IReadOnlyList<LanguageOption> Languages { get; } = new LanguageOption[]
    {
        new("en", "English", "English"),
        new("tr", "Türkçe", "Turkish"),
        new("de", "Deutsch", "German"),
        new("es", "Español", "Spanish"),
        new("ar", "العربية", "Arabic"),
        new("ru", "Русский", "Russian")
    };

    private CultureInfo _culture;
    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler? CultureChanged;

    private LocalizationManager()
    {
        _culture = CultureInfo.GetCultureInfo("en");
        // The process cultures switch to English as soon as Instance is first used, before any
        // SetCulture call.
        Apply(_culture);
    }

    /// <summary>
    /// Both the current and the default-thread cultures are set, so threads started later also use
    /// the chosen language for resources, dates and numbers.
    /// </summary>
    private static void Apply(CultureInfo c)
    {
        CultureInfo.CurrentUICulture = c;
        CultureInfo.CurrentCulture = c;
        CultureInfo.DefaultThreadCurrentUICulture = c;
        CultureInfo.DefaultThreadCurrentCulture = c;
    }

    /// <summary>
    /// A key missing from the resources comes back as the key itself, so an untranslated entry
    /// shows its key instead of blank text.
    /// </summary>
    public string this[string key] => Resources.GetString(key, _culture) ?? key;

    public string CurrentLanguageCode => _culture.TwoLetterISOLanguageName;

    public Avalonia.Media.FlowDirection FlowDirection =>
        _culture.TextInfo.IsRightToLeft
            ? Avalonia.Media.FlowDirection.RightToLeft
            : Avalonia.Media.FlowDirection.LeftToRight;

    public void SetCulture(string code)
    {
        // A null or blank code, or one that CultureInfo does not recognise, falls back to English.
        if (string.IsNullOrWhiteSpace(code)) code = "en";
        CultureInfo next;
        try { next = CultureInfo.GetCultureInfo(code); }
        catch (CultureNotFoundException) { next = CultureInfo.GetCultureInfo("en"); }

        // Only the language part is compared: "ar-SA" after "ar" gives "ar" both times, so the
        // method returns without changing the culture or raising any event.
        if (string.Equals(next.TwoLetterISOLanguageName, _culture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase))
            return;

        _culture = next;
        Apply(next);
        // "Item[]" makes every indexer binding re-read its key at once.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FlowDirection)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentLanguageCode)));
        // Raised last, so handlers see the new culture in every property.
        CultureChanged?.Invoke(this, EventArgs.Empty);
    }
}

public sealed record LanguageOption(string Code, string Name, string Label)
{
    /// <summary>
    /// Only the "ar" code counts here, apart from FlowDirection, which reads the culture's
    /// TextInfo; for Arabic, Caption gives "Arabic · RTL".
    /// </summary>
    public bool IsRtl => Code == "ar";
    public string Caption => IsRtl ? Label + " · RTL" : Label;
}

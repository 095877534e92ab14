/*
 * Lets XAML show interface text by key and keep it in step with language changes. Each use of the
 * markup creates a LocalizedString for its key. That object passes
 * LocalizationManager.CultureChanged on as a change to Value, so the one-way binding reads the
 * text again.
 */
using System;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace IxleLia.App.Localization;

/// <summary>
/// XAML markup extension: {loc:Loc Key=AppTitle} or {loc:Loc AppTitle}.
/// Returns a binding to <see cref="LocalizedString"/> that re-evaluates
/// when <see cref="LocalizationManager.CultureChanged"/> fires.
/// </summary>
public sealed class LocExtension : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    public LocExtension() { }
    public LocExtension(string key) { Key = key; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Each use of the markup gets its own source with its own CultureChanged subscription.
        var source = new LocalizedString(Key);
        return new Binding("Value", BindingMode.OneWay) { Source = source };
    }
}

public sealed class LocalizedString : System.ComponentModel.INotifyPropertyChanged
{
    private readonly string _key;

    public LocalizedString(string key)
    {
        _key = key;
    }

    // The handler only raises the change notification; Value fetches the current text each
    // time it is read.
    private void OnCultureChanged(object? sender, EventArgs e) =>
        _propertyChanged?.Invoke(this,
            new System.ComponentModel.PropertyChangedEventArgs("Value"));

    /// <summary>
    /// The text is looked up on every read, so after a switch the binding gets the new language's
    /// text, or the key when no translation exists.
    /// </summary>
    public string Value => LocalizationManager.Instance[_key];

    private System.ComponentModel.PropertyChangedEventHandler? _propertyChanged;

    /// <summary>
    /// The singleton is subscribed to only while a binding listens (Avalonia drops its weak
    /// listener once the bound control is gone), so discarded windows are not kept alive.
    /// </summary>
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged
    {
        add
        {
            if (_propertyChanged is null) LocalizationManager.Instance.CultureChanged += OnCultureChanged;
            _propertyChanged += value;
        }
        remove
        {
            _propertyChanged -= value;
            if (_propertyChanged is null) LocalizationManager.Instance.CultureChanged -= OnCultureChanged;
        }
    }
}

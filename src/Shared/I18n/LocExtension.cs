/*
 * Lets XAML name a translation key and get back a one-way binding to the shared TranslationProxy.
 */
using System;
using Avalonia.Data;
using Avalonia.Markup.Xaml;

namespace SolvaDor.Shared.I18n;

public class LocExtension : MarkupExtension
{
    public LocExtension(string key)
    {
        Key = key;
    }

    public string Key { get; }

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // The fallback is the translation at creation time, shown if the indexer binding yields
        // nothing.
        return new Binding($"[{Key}]")
        {
            Source = LanguageService.Instance,
            Mode = BindingMode.OneWay,
            FallbackValue = LanguageService.T(Key)
        };
    }
}

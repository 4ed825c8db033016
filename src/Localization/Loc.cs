using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Markup.Xaml.Styling;

namespace PdfApp.Localization;

// Language and interface direction. English and Arabic are the two languages:
// each keeps the same keys, so switching merges the other table in place and all
// {DynamicResource} bindings in the UI update live.
public static class Loc
{
    public const string English = "en";
    public const string Arabic = "ar";

    // Keys of the two common button labels, for code that names them with nameof.
    public const string OK = nameof(OK);
    public const string Set = nameof(Set);

    static ResourceInclude? _strings;

    public static string Language { get; private set; } = English;
    public static bool IsRightToLeft => Language == Arabic;
    public static FlowDirection FlowDirection => IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public static event EventHandler? Changed;

    // Startup: the saved language, else the OS language
    public static void Initialize()
    {
        // ReadSetting gives null for anything but the two codes, so a bad saved value falls back
        // to the OS language.
        string startup = ReadSetting()
            ?? (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == Arabic ? Arabic : English);
        Apply(startup);
    }

    public static void SetLanguage(string language)
    {
        // The null check makes the first call always load a table, even for the default English.
        if (language == Language && _strings != null) return;
        Apply(language);
        // Only a user's choice is saved and announced; Initialize does neither.
        SaveSetting(language);
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static void Toggle() => SetLanguage(IsRightToLeft ? English : Arabic);

    // The text for a key in the current language, for code that has to read it
    // eagerly instead of through a bound resource. A key with no text comes back
    // as itself.
    public static string T(string key)
    {
        if (Avalonia.Application.Current?.TryGetResource(key, null, out object? value) == true
            && value is string text)
            return text;
        return key;
    }

    public static string F(string key, params object?[] args)
    {
        string format = T(key);
        // Replaces from the highest index down, so "%10" is substituted before "%1" can eat its
        // prefix.
        for (int i = args.Length; i >= 1; i--)
            format = format.Replace("%" + i, Convert.ToString(args[i - 1], CultureInfo.CurrentCulture));
        return format;
    }

    // A binding to a translatable value, for text the markup can't carry itself
    // — a window title, say, built in a window's constructor rather than XAML.
    // The binding watches the key, so the text still follows a language change.
    public static void Bind(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // Only resource hosts can resolve the key; other targets are left unbound.
        if (target is not IResourceHost host) return;
        target.Bind(property,
            host.GetResourceObservable(key),
            BindingPriority.LocalValue);
    }

    // ---- internals ----------------------------------------------------------

    static void Apply(string language)
    {
        var app = Avalonia.Application.Current ?? throw new InvalidOperationException("No application.");
        // Any code other than Arabic loads the English table.
        language = language == Arabic ? Arabic : English;
        string assembly = typeof(Loc).Assembly.GetName().Name!;
        var include = new ResourceInclude(new Uri($"avares://{assembly}/"))
        {
            Source = new Uri($"avares://{assembly}/Localization/Strings.{language}.axaml"),
        };
        var merged = app.Resources.MergedDictionaries;
        // The previous table is removed first, so only one language's strings are merged at a
        // time.
        if (_strings != null) merged.Remove(_strings);
        merged.Add(include);
        _strings = include;
        Language = language;
    }

    // The saved language, if it is one of the two
    static string? ReadSetting()
    {
        string? saved = Settings.Get("language");
        return saved is English or Arabic ? saved : null;
    }

    static void SaveSetting(string language) => Settings.Set("language", language);
}

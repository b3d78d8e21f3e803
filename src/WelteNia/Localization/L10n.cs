using System.Collections.Generic;
using System.Globalization;

namespace WelteNia.Localization;

/// <summary>
/// The mod's texts in the player's language: English is the key, a registered table per language code
/// gives the translation.
/// </summary>
[SourceNotice(SourceNotice.Short)]
internal static class L10n
{
    private static readonly Dictionary<string, Dictionary<string, string>> _tables = new();

    /// <summary>The lower-case two-letter code of the system UI language, read once at start.</summary>
    internal static string Language { get; } =
        (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName ?? "").ToLowerInvariant();

    internal static void Register(string lang, Dictionary<string, string> table)
        => _tables[lang] = table;

    /// <summary>
    /// The current language's text for <paramref name="en"/>, else <paramref name="en"/> unchanged;
    /// filled in only when arguments are given.
    /// </summary>
    internal static string T(string en, params object[] args)
    {
        if (en == null) return null;
        var text = _tables.TryGetValue(Language, out var table) && table.TryGetValue(en, out var t) ? t : en;
        return args is { Length: > 0 } ? string.Format(text, args) : text;
    }
}

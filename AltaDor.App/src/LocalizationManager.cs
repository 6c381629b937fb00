/*
 * Switches the UI language at runtime by setting CurrentLanguage, replacing the app-wide font
 * resources and swapping the merged string dictionary. When a window is passed, it also adjusts
 * that window's font, digit shaping and flow direction.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace AltaDor.App;

public static class LocalizationManager
{
    public static string CurrentLanguage { get; private set; } = "en";

    public static void Apply(string language, Window? window = null)
    {
        // Anything outside en, ru and zh, such as "de" or null, becomes "fa".
        language = language is "en" or "ru" or "zh" ? language : "fa";
        CurrentLanguage = language;
        var resources = Application.Current.Resources;
        // Persian uses the bundled Vazir face for the regular, medium and bold keys alike.
        var font = language == "fa" ? new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#Vazir") : new FontFamily("Segoe UI");
        var medium = language == "fa" ? new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#Vazir") : new FontFamily("Segoe UI Semibold");
        resources["AppFont"] = font;
        resources["AppMediumFont"] = medium;
        var bold = language == "fa" ? new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#Vazir") : new FontFamily("Segoe UI Bold");
        resources["AppBoldFont"] = bold;
        if (window != null)
        {
            window.SetValue(TextElement.FontFamilyProperty, font);
            window.FontFamily = font;
            // Language and number substitution stay en-US with European digits even for fa, so
            // numbers keep Latin digits.
            window.Language = XmlLanguage.GetLanguage("en-US");
            NumberSubstitution.SetCultureSource(window, NumberCultureSource.Override);
            NumberSubstitution.SetCultureOverride(window, CultureInfo.GetCultureInfo("en-US"));
            NumberSubstitution.SetSubstitution(window, NumberSubstitutionMethod.European);
        }

        var merged = Application.Current.Resources.MergedDictionaries;
        // The first merged dictionary whose source contains "Localization/Strings." is removed
        // before the new one is added, so repeated calls swap strings instead of stacking them.
        var old = merged.FirstOrDefault(dictionary => dictionary.Source?.OriginalString.Contains("Localization/Strings.", StringComparison.OrdinalIgnoreCase) == true);
        if (old != null) merged.Remove(old);
        merged.Add(new ResourceDictionary { Source = new Uri($"Localization/Strings.{language}.xaml", UriKind.Relative) });
        if (window != null) window.FlowDirection = language == "fa" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }
}

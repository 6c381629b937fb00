/*
 * Builds a small WPF element that shows a country flag for a loosely formatted country code. The
 * input is first reduced to a lowercase two-letter code. Codes in the embedded set get a clipped
 * PNG from the app's Flags assets. Other two-letter alphabetic codes become regional-indicator
 * emoji text, and anything else falls back to the "unknown" image.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AltaDor.App;

internal static class CountryFlagProvider
{
    private static readonly HashSet<string> EmbeddedCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "ae","am","ar","at","au","az","bd","be","bg","bo","br","by","ca","ch","ci","cn","co","cr","cz","de",
        "dk","ec","ee","eg","es","fi","fr","gb","gn","hk","hr","hu","id","ie","il","in","iq","ir","is","it",
        "jp","lt","lu","lv","mc","ml","mx","my","ng","nl","no","nz","pe","ph","pl","pt","py","qa","ro","rs",
        "ru","sa","se","sg","si","sk","sy","td","th","tr","ua","us","ve","vn","ye","za"
    };

    public static FrameworkElement Create(string rawCountryCode)
    {
        var code = Normalize(rawCountryCode);
        // Two-letter codes without an embedded flag are rendered as regional-indicator emoji.
        if (!EmbeddedCodes.Contains(code) && code.Length == 2 && code.All(char.IsLetter))
        {
            var upper = code.ToUpperInvariant();
            const int regionalA = 127462;
            // Each letter maps to regionalA plus its offset from 'A'. For "KE", K gives 127462+10
            // and E gives 127462+4, and the two code points together render as one flag glyph.
            var emoji = string.Concat(upper.Select(ch => char.ConvertFromUtf32(regionalA + (ch - 'A'))));
            return new TextBlock
            {
                Text = emoji,
                FontSize = 20,
                Width = 28,
                TextAlignment = System.Windows.TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0,0,7,0),
                ToolTip = upper,
                FontFamily = new FontFamily("Segoe UI Emoji")
            };
        }
        // This line is reached for embedded codes, for "unknown", and for two-character codes
        // containing non-letters such as "1a". Those load unknown.png but keep "1A" as the
        // tooltip.
        var resolved = EmbeddedCodes.Contains(code) ? code : "unknown";
        var image = new Image { Width = 25, Height = 17, Stretch = Stretch.UniformToFill, SnapsToDevicePixels = true, Source = Load(resolved), ToolTip = code.ToUpperInvariant() };
        return new Border { Width = 25, Height = 17, CornerRadius = new CornerRadius(2), ClipToBounds = true, BorderThickness = new Thickness(0.7), BorderBrush = new SolidColorBrush(Color.FromArgb(90,255,255,255)), Child = image, Margin = new Thickness(0,0,7,0), VerticalAlignment = VerticalAlignment.Center };
    }

    private static BitmapImage Load(string code)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the image fully at EndInit, and Freeze makes the bitmap immutable so it can
        // be used from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri("pack://application:,,,/AltaDor;component/Assets/Flags/" + code + ".png", UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static string Normalize(string? value)
    {
        var code = (value ?? "").Trim().ToLowerInvariant();
        // Known three-letter and alias forms are mapped first. Otherwise the first two characters
        // are kept, so "Brazil" becomes "br", while null, empty or one-character input becomes
        // "unknown".
        return code switch { "uk" => "gb", "uae" => "ae", "ger" => "de", "nld" => "nl", "fra" => "fr", "usa" => "us", "tur" => "tr", "rus" => "ru", "jpn" => "jp", "chn" => "cn", "irn" => "ir", _ => code.Length >= 2 ? code[..2] : "unknown" };
    }
}

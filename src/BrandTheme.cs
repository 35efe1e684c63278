/*
 * Applies the brand colours to a WPF resource dictionary and can be called again to switch theme.
 * Apply first removes the merged dictionaries and keys that an earlier call added, which it tracks
 * through the Folder marker and the static Own set. It then loads Brand.xaml plus the light or
 * dark token file. It copies their colours onto the Wpf.Ui resource keys as either Color values or
 * frozen brushes. In high contrast it loads no brand files and maps keys to system brushes
 * instead.
 */
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Dalnerix.OptimaSaaS.Installer;

/// Instalator stosuje tokeny marki, nie kontrolki aplikacji WPF. Jasny, ciemny i wysoki kontrast
/// mają osobne słowniki; nazwy używane w XAML pozostają adapterem semantyk Wpf.Ui.
public static class BrandTheme
{
    /// <summary>
    /// Serves both as part of the resource URI in Load and as the substring used to spot
    /// dictionaries added by an earlier Apply.
    /// </summary>
    const string Folder = "component/Themes/";

    /// <summary>
    /// Every key written by Set or Put. Because it is static, the next Apply can remove exactly
    /// those keys before it writes new ones.
    /// </summary>
    static readonly HashSet<string> Own = [];

    public static void Apply(ResourceDictionary resources, ApplicationTheme theme, bool highContrast = false)
    {
        foreach (var stale in resources.MergedDictionaries
            .Where(d => d.Source?.OriginalString.Contains(Folder, StringComparison.Ordinal) ?? false).ToList())
        {
            resources.MergedDictionaries.Remove(stale);
        }
        foreach (var key in Own) { resources.Remove(key); }
        Own.Clear();

        // High contrast loads no brand dictionaries and leaves the accent colour untouched.
        if (highContrast) { ApplySystemColours(resources); return; }

        // Any theme value other than Dark loads the light tokens.
        var variant = theme == ApplicationTheme.Dark ? "Dark" : "Light";

        var brand = Load("Brand.xaml");
        var tokens = Load($"Tokens.{variant}.xaml");
        resources.MergedDictionaries.Add(brand);
        resources.MergedDictionaries.Add(tokens);

        var primary = ColorOf(brand["Primary"]);
        var onPrimary = ColorOf(brand["OnColor"]);
        // All four accent shades take the same Primary colour.
        ApplicationAccentColorManager.Apply(primary, primary, primary, primary);
        Set(resources, "TextOnAccentFillColorPrimary", onPrimary);
        Set(resources, "TextOnAccentFillColorPrimaryBrush", onPrimary);
        Set(resources, "AccentButtonForeground", onPrimary);
        Set(resources, "AccentButtonForegroundPointerOver", onPrimary);
        Set(resources, "AccentButtonForegroundPressed", onPrimary);
        Set(resources, "AccentButtonBackgroundPointerOver", ColorOf(brand["PrimaryHover"]));
        Set(resources, "AccentButtonBackgroundPressed", ColorOf(brand["PrimaryPressed"]));
        Set(resources, "BrandProgressBrush", ColorOf(brand["Teal"]));

        // Each token fans out to several keys, for example PageFill sets both
        // ApplicationBackgroundColor and ApplicationBackgroundBrush.
        Map(resources, tokens, "PageFill", "ApplicationBackgroundColor", "ApplicationBackgroundBrush");
        Map(resources, tokens, "CardFill", "CardBackgroundFillColorDefault", "CardBackgroundFillColorDefaultBrush", "CardBackground");
        Map(resources, tokens, "Text", "TextFillColorPrimary", "TextFillColorPrimaryBrush");
        Map(resources, tokens, "Muted", "TextFillColorSecondary", "TextFillColorSecondaryBrush");
        Map(resources, tokens, "Ink", "BrandInkBrush");
        Map(resources, tokens, "Line", "BrandLineBrush");
        Map(resources, tokens, "InfoText", "BrandLinkBrush");
        Map(resources, tokens, "WarningText", "BrandWarningTextBrush");
        Map(resources, tokens, "ErrorText", "BrandErrorTextBrush");

        // For example, "Success" writes InfoBarSuccessSeverityBackgroundBrush from SuccessFill and
        // InfoBarSuccessSeverityIconBackground from SuccessText.
        Severity(resources, tokens, "Success", "SuccessFill", "SuccessText");
        Severity(resources, tokens, "Warning", "NoticeFill", "NoticeIcon");
        Severity(resources, tokens, "Informational", "InfoFill", "InfoText");
        Severity(resources, tokens, "Error", "DangerFill", "Danger");

        // Builds a new InfoBar style based on the current implicit one, with
        // SystemAccentColorSecondary overridden inside it, and puts it in place of the implicit
        // style.
        var infoStyle = new Style(typeof(Wpf.Ui.Controls.InfoBar), resources[typeof(Wpf.Ui.Controls.InfoBar)] as Style);
        infoStyle.Resources["SystemAccentColorSecondary"] = ColorOf(tokens["InfoText"]);
        resources[typeof(Wpf.Ui.Controls.InfoBar)] = infoStyle;
    }

    static void ApplySystemColours(ResourceDictionary resources)
    {
        Put(resources, SystemColors.WindowBrush, "CardFill", "PageFill", "TealTint", "InfoTint", "WarningFill");
        Put(resources, SystemColors.WindowTextBrush, "Ink", "Text", "Muted", "Line", "TealDark", "InfoText", "WarningText", "BrandInkBrush", "BrandLineBrush", "BrandWarningTextBrush", "BrandErrorTextBrush");
        Put(resources, SystemColors.HotTrackBrush, "BrandLinkBrush");
        Put(resources, SystemColors.HighlightBrush, "BrandProgressBrush");
    }

    static void Put(ResourceDictionary resources, Brush brush, params string[] keys)
    {
        foreach (var key in keys) { resources[key] = brush; Own.Add(key); }
    }

    static ResourceDictionary Load(string file) => new()
        { Source = new Uri($"/{typeof(BrandTheme).Assembly.GetName().Name};{Folder}{file}", UriKind.Relative) };

    static void Severity(ResourceDictionary resources, ResourceDictionary tokens, string severity, string fill, string icon)
    {
        Map(resources, tokens, fill, $"InfoBar{severity}SeverityBackgroundBrush");
        Map(resources, tokens, icon, $"InfoBar{severity}SeverityIconBackground");
    }

    static void Map(ResourceDictionary resources, ResourceDictionary tokens, string token, params string[] keys)
    {
        var color = ColorOf(tokens[token]);
        foreach (var key in keys) { Set(resources, key, color); }
    }

    /// <summary>
    /// Writes a Color when the key already resolves to a Color or ends with "Color", and a frozen
    /// brush otherwise. For example, ApplicationBackgroundColor receives a Color while
    /// ApplicationBackgroundBrush receives a brush.
    /// </summary>
    static void Set(ResourceDictionary resources, string key, Color color)
    {
        resources[key] = Application.Current?.TryFindResource(key) is Color
            || key.EndsWith("Color", StringComparison.Ordinal) ? color : Frozen(color);
        Own.Add(key);
    }

    /// <summary>
    /// Tokens may be brushes or colours; any other value makes Apply throw.
    /// </summary>
    static Color ColorOf(object value) => value switch
    {
        SolidColorBrush brush => brush.Color,
        Color color => color,
        _ => throw new InvalidOperationException($"Token nie jest kolorem: {value}")
    };

    /// <summary>
    /// A frozen brush cannot be changed and can be shared freely.
    /// </summary>
    static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}

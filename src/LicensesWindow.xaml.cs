using System.IO;

namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>Shows the third-party licence notices.</summary>
public partial class LicensesWindow
{
    private const double PreferredWidth = 760d;
    private const double PreferredHeight = 640d;

    private const double OwnerMargin = 40d;

    /// <param name="ownerWidth">The wizard window's width.</param>
    /// <param name="ownerHeight">The wizard window's height.</param>
    public LicensesWindow(double ownerWidth, double ownerHeight)
    {
        InitializeComponent();
        // Smaller than the owner by a margin, but never below 360 by 320.
        Width = Math.Min(PreferredWidth, Math.Max(ownerWidth - OwnerMargin, 360));
        Height = Math.Min(PreferredHeight, Math.Max(ownerHeight - OwnerMargin, 320));
        TitleText.Text = Strings.ThirdPartyLicenses;
        IntroText.Text = Strings.ThirdPartyIntro;
        CloseButton.Content = Strings.CloseWindow;
        NoticesText.Text = Notices();
    }

    /// <summary>The notices embedded in the assembly, or an empty string when they are missing.</summary>
    public static string Notices()
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("third-party-notices.txt");
        // A missing resource leaves the text box empty instead of failing the window.
        if (stream is null)
        {
            return "";
        }
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private void OnClose(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }

    private void OnDrag(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so other buttons are ignored.
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
        {
            DragMove();
        }
    }
}

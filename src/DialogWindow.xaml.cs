/*
 * Shows a modal question, information or warning dialog and records which button closed it. The
 * constructor picks the icon and its theme colours, builds one button per caption, and attaches
 * the optional footer links before the window loads. Each button's click handler stores that
 * button's index in Result and closes the window. Any other way of closing leaves Result at -1.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;

namespace Dalnerix.OptimaSaaS.Installer;

/// Okno dialogowe: ikona, tytul, tresc, linki w stopce i pozioma paleta przyciskow.
/// Wybrany przycisk trafia do Result (-1, gdy okno zamknieto inaczej).
public partial class DialogWindow : Window
{
    /// <summary>
    /// Holds an index into the buttons array passed to the constructor, not a position on screen,
    /// because the buttons are reordered for display.
    /// </summary>
    public int Result { get; private set; } = -1;

    public DialogWindow(string title, string message, string[] buttons, int primaryIndex,
        DialogKind kind = DialogKind.Question, bool cancelByDefault = false, IReadOnlyList<DialogLink>? links = null,
        bool primaryIsSafe = false)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;

        var (geometry, tint, glyph) = kind switch
        {
            DialogKind.Information => (InfoIcon, "InfoTint", "InfoText"),
            DialogKind.Warning => (WarningIcon, "WarningFill", "WarningText"),
            _ => (QuestionIcon, "TealTint", "TealDark")
        };
        // Colours are bound with SetResourceReference rather than read once, so the icon follows
        // later changes to these resources.
        IconPath.Data = Geometry.Parse(geometry);
        IconTile.SetResourceReference(BackgroundProperty, tint);
        IconPath.SetResourceReference(Shape.StrokeProperty, glyph);

        // Przyciski w kolejnosci systemu Windows: glowny najbardziej po prawej,
        // pozostale po jego lewej w podanej kolejnosci
        var order = Enumerable.Range(0, buttons.Length).Where(i => i != primaryIndex).Append(primaryIndex).ToList();
        // The cancel button is the one directly left of the primary. For example, with three
        // buttons and primaryIndex 0, order is [1, 2, 0] and cancelIndex is 2. With a single
        // button, cancel is the primary button itself.
        var cancelIndex = order.Count > 1 ? order[^2] : primaryIndex;
        Wpf.Ui.Controls.Button? focused = null;
        foreach (var index in order)
        {
            // Enter triggers the cancel button only when cancelByDefault is set and primaryIsSafe
            // is not. Escape triggers the primary button when primaryIsSafe is set, and the cancel
            // button otherwise.
            var button = new Wpf.Ui.Controls.Button
            {
                Content = buttons[index],
                MinHeight = 32, MinWidth = 110,
                FontSize = 14,
                FontWeight = FontWeights.Normal,
                Margin = new Thickness(Buttons.Children.Count == 0 ? 0 : 10, 0, 0, 0),
                Cursor = Cursors.Hand,
                Appearance = index == primaryIndex ? Wpf.Ui.Controls.ControlAppearance.Primary : Wpf.Ui.Controls.ControlAppearance.Secondary,
                IsDefault = cancelByDefault && !primaryIsSafe ? index == cancelIndex : index == primaryIndex,
                IsCancel = primaryIsSafe ? index == primaryIndex : index == cancelIndex
            };
            // The lambda captures this iteration's index, so each button reports its own index.
            button.Click += (_, _) => { Result = index; Close(); };
            Buttons.Children.Add(button);
            // The button that Enter triggers is remembered so it can take keyboard focus.
            if (button.IsDefault)
                focused = button;
        }

        // Linki w stopce - po lewej stronie przyciskow
        foreach (var link in links ?? [])
            Links.Children.Add(CreateLink(link));

        // The footer row is collapsed when there are no links, so it takes no space.
        Links.Visibility = Links.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Focus is deferred to Loaded, after the window's content is shown. If no button was
        // default, nothing is focused.
        Loaded += (_, _) => focused?.Focus();
    }

    /// Hiperlacze w kolorze marki; po udanym poleceniu na 2 sekundy pokazuje
    /// tekst potwierdzenia, potem wraca do pierwotnego.
    private static TextBlock CreateLink(DialogLink link)
    {
        var text = new Run(link.Text);
        var runLink = new Hyperlink(text);
        runLink.SetResourceReference(TextElement.ForegroundProperty, "BrandLinkBrush");

        var restore = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        restore.Tick += (_, _) => { restore.Stop(); text.Text = link.Text; };

        runLink.Click += (_, _) =>
        {
            // When Run returns false the link text stays as it was.
            if (!link.Run())
                return;
            if (link.Done != null)
            {
                text.Text = link.Done;   // potwierdzenie wykonania przez zmiane tekstu
                restore.Stop();
                restore.Start();
            }
        };

        return new TextBlock(runLink)
        {
            FontSize = 14,
            Margin = new Thickness(0, 0, 18, 0)
        };
    }

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        // Only the left button starts a drag, because DragMove needs the left mouse button to be
        // pressed.
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    // Ikony: znak zapytania, informacja, ostrzezenie
    private const string QuestionIcon = "M9,9 A3,3 0 1 1 12.5,12 C12,12.3 12,13 12,14 M12,17.5 V18 M12,2 A10,10 0 1 0 12.001,2 Z";
    /// <summary>
    /// In each circle the arc ends 0.001 away from its start point, because an arc whose end equals
    /// its start would draw nothing.
    /// </summary>
    private const string InfoIcon = "M12,11 V17 M12,7 V7.6 M12,2 A10,10 0 1 0 12.001,2 Z";
    private const string WarningIcon = "M12,3 L22,20 H2 Z M12,9 V14 M12,16.8 V17.4";
}

// Stand-in for the WPF-UI library, written from what the installer calls.
using System.Windows;
using System.Windows.Shell;

namespace Wpf.Ui.Controls;

/// <summary>A window that can draw its own title bar (a <see cref="TitleBar"/> in its content).</summary>
public class FluentWindow : Window
{
    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty = DependencyProperty.Register(
        nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
        new PropertyMetadata(false, (d, _) => ((FluentWindow)d).ApplyChrome()));

    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    /// <summary>When true the system title bar is removed and the content draws the title bar row.</summary>
    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }

    void ApplyChrome()
    {
        if (ExtendsContentIntoTitleBar)
        {
            WindowStyle = WindowStyle.None;
            // No caption area: TitleBar moves the window itself; the border still resizes it.
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 0,
                GlassFrameThickness = new Thickness(0),
                ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
                UseAeroCaptionButtons = false
            });
        }
        else
        {
            ClearValue(WindowChrome.WindowChromeProperty);
            WindowStyle = WindowStyle.SingleBorderWindow;
        }
    }
}

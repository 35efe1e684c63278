// Stand-in for the WPF-UI library, written from what the installer calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Wpf.Ui.Controls;

/// <summary>The title bar row of a <see cref="FluentWindow"/>: icon, title, minimise and close.</summary>
[TemplatePart(Name = "PART_Minimize", Type = typeof(ButtonBase))]
[TemplatePart(Name = "PART_Close", Type = typeof(ButtonBase))]
public class TitleBar : Control
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(TitleBar), new PropertyMetadata(""));

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(object), typeof(TitleBar), new PropertyMetadata(null));

    static TitleBar() => DefaultStyleKeyProperty.OverrideMetadata(typeof(TitleBar), new FrameworkPropertyMetadata(typeof(TitleBar)));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>Shown left of the title, for example an <see cref="ImageIcon"/>.</summary>
    public object? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_Minimize") is ButtonBase minimize)
        {
            minimize.Click += (_, _) => { if (Window.GetWindow(this) is { } w) { w.WindowState = WindowState.Minimized; } };
        }
        if (GetTemplateChild("PART_Close") is ButtonBase close)
        {
            close.Click += (_, _) => Window.GetWindow(this)?.Close();
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        // The buttons handle their own presses, so only the free area of the bar drags.
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            Window.GetWindow(this)?.DragMove();
        }
    }
}

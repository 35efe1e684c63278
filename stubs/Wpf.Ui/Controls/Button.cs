// Stand-in for the WPF-UI library, written from what the installer calls.
using System.Windows;

namespace Wpf.Ui.Controls;

public enum ControlAppearance
{
    Primary,
    Secondary
}

/// <summary>A button whose <see cref="Appearance"/> picks the accent (Primary) or the plain look.</summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button), new PropertyMetadata(ControlAppearance.Secondary));

    static Button() => DefaultStyleKeyProperty.OverrideMetadata(typeof(Button), new FrameworkPropertyMetadata(typeof(Button)));

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }
}

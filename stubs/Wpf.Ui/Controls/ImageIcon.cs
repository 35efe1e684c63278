// Stand-in for the WPF-UI library, written from what the installer calls.
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>An icon drawn from an image (<c>Source</c>).</summary>
public class ImageIcon : Image
{
}
